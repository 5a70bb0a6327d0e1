/*
 * Changes a WPF window's native style bits. One method clears the maximize and minimize boxes; the
 * other two clear or set the system-menu bit that carries the close button. Each method reads the
 * current style, changes only its own bits and writes the result back, leaving all other bits as
 * they were.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Intuit.Spc.Authorization.Internal.Native;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal static class WindowExtensions
    {
        internal static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            // The handle is zero until the native window exists, so these calls only take effect
            // after the window has been created.
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int value = User32NativeMethods.GetWindowLong(hwnd, CTNativeMethods.GWL_STYLE);
            User32NativeMethods.SetWindowLong(hwnd, CTNativeMethods.GWL_STYLE, value & ~CTNativeMethods.WS_MAXIMIZEBOX & ~CTNativeMethods.WS_MINIMIZEBOX);
        }

        internal static void DisableClose(this Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int value = User32NativeMethods.GetWindowLong(hwnd, CTNativeMethods.GWL_STYLE);
            User32NativeMethods.SetWindowLong(hwnd, CTNativeMethods.GWL_STYLE, value & ~CTNativeMethods.WS_SYSMENU);
        }

        internal static void EnableClose(this Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            int value = User32NativeMethods.GetWindowLong(hwnd, CTNativeMethods.GWL_STYLE);
            User32NativeMethods.SetWindowLong(hwnd, CTNativeMethods.GWL_STYLE, value | CTNativeMethods.WS_SYSMENU);
        }
    }
}
