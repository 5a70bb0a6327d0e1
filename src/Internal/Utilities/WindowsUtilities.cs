/*
 * Windows helpers that measure how long the user has been idle, build a text id for the current
 * process, and launch the system network diagnostics for a connectivity problem. The idle-time and
 * diagnostics helpers go through native calls. Their failures come back as a zero span, a trace
 * entry or a message box, not as an exception to the caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Intuit.Spc.Authorization.Internal.Native;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal class WindowsUtilities
    {
        internal static TimeSpan GetTimeSinceLastInputActivity()
        {
            LASTINPUTINFO lii = new LASTINPUTINFO();
            // The native call requires cbSize to hold the structure's size before it is made.
            lii.cbSize = (uint) Marshal.SizeOf(lii);
            lii.dwTime = 0;

            if (!User32NativeMethods.GetLastInputInfo(ref lii))
            {
                return TimeSpan.Zero;
            }

            // Both values count milliseconds since system start. For example, a tick count of
            // 10000 and a last-input time of 7500 give 2500 ms, about 2.5 seconds idle.
            int tickCount = Environment.TickCount;

            int millisecondsSinceLastInputActivity = tickCount - (int) lii.dwTime;

            // A zero or negative difference is reported as no idle time rather than as a negative
            // span.
            if (millisecondsSinceLastInputActivity <= 0)
            {
                return TimeSpan.Zero;
            }

            return TimeSpan.FromMilliseconds(millisecondsSinceLastInputActivity);
        }

        internal static string GetProcessContextId()
        {
            // Pairs the process id with its start time as a UTC file time, so two processes that
            // reuse one id still get different values. For example, the result is "4321-" followed
            // by the start time's file-time count.
            Process process = Process.GetCurrentProcess();
            return process.Id + "-" + process.StartTime.ToFileTimeUtc();
        }

        //See https://msdn.microsoft.com/en-us/library/windows/desktop/aa369733(v=vs.85).aspx
        internal static void OpenNetworkDiagnosticsFrameworkUI(Window owner)
        {
            IntPtr connectivityIncident = IntPtr.Zero;
            try
            {
                int resultCode = NdfapiNativeMethods.NdfCreateConnectivityIncident(out connectivityIncident);
                if (resultCode != 0)
                {
                    throw new System.ComponentModel.Win32Exception(resultCode);
                }

                // With no owner the handle stays zero, and the diagnosis runs without a parent
                // window.
                IntPtr ownerWindowHandle = IntPtr.Zero;
                if (owner != null)
                {
                    ownerWindowHandle = new WindowInteropHelper(owner).Handle;
                }
                
                // A failing diagnosis is only traced at Info level and shows no message box,
                // unlike a failure to create the incident.
                resultCode = NdfapiNativeMethods.NdfExecuteDiagnosis(connectivityIncident, ownerWindowHandle);
                if (resultCode != 0)
                {
                    CustomTraceSource.Instance.Info("NdfExecuteDiagnosis returned '" + resultCode + "'. Message: '" + new System.ComponentModel.Win32Exception(resultCode).Message + "'");
                }
            }
            catch (Exception exception)
            {
                //Note: the Network Diagnostics framework will show its own UI if it fails to find and invoke the connectivity tool.

                CustomTraceSource.Instance.Error(exception);

                string message = "An error occurred opening the Network Connectivity Diagnostics tool. Details: '" + exception.Message + "'";
                // The overload that takes an owner throws when the owner is null.
                if (owner == null)
                {
                    MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(owner, message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs whether or not an error occurred, and closes the incident only if one was
                // created. A failure to close it is traced, not thrown.
                if (connectivityIncident != IntPtr.Zero)
                {
                    int resultCode = NdfapiNativeMethods.NdfCloseIncident(connectivityIncident);
                    if (resultCode != 0)
                    {
                        CustomTraceSource.Instance.Error(new System.ComponentModel.Win32Exception(resultCode));
                    }
                }
            }
        }
    }
}
