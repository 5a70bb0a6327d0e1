using System;
using System.Runtime.InteropServices;

namespace Intuit.Spc.Authorization.Internal.Native
{
    /// <summary>
    /// Declarations of the Network Diagnostics Framework (ndfapi.dll) functions; each returns an
    /// HRESULT, zero on success.
    /// </summary>
    internal static class NdfapiNativeMethods
    {
        [DllImport("ndfapi.dll")]
        internal static extern int NdfCreateConnectivityIncident(out IntPtr handle);

        [DllImport("ndfapi.dll")]
        internal static extern int NdfExecuteDiagnosis(IntPtr handle, IntPtr hwnd);

        [DllImport("ndfapi.dll")]
        internal static extern int NdfCloseIncident(IntPtr handle);
    }
}
