/*
 * Declares the user32.dll calls that read and change a window's style value and read the tick
 * count of the last input event.
 */
using System;
using System.Runtime.InteropServices;

namespace Intuit.Spc.Authorization.Internal.Native
{
    /// <summary>
    /// Declarations of the user32.dll functions the library calls.
    /// </summary>
    internal static class User32NativeMethods
    {
        /// <summary>
        /// SetLastError lets the error code of a failed call be read afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    }
}
