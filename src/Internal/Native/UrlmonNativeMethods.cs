using System.Runtime.InteropServices;
using System.Text;

namespace Intuit.Spc.Authorization.Internal.Native
{
    /// <summary>
    /// Declarations of the urlmon.dll functions that read and set the browser control's user agent.
    /// </summary>
    internal static class UrlmonNativeMethods
    {
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        internal static extern int ObtainUserAgentString(int dwOption, StringBuilder pcszUAOut, ref int cbSize);

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        internal static extern int UrlMkGetSessionOption(int dwOption, StringBuilder pBuffer, int dwBufferLength, ref int pdwBufferLength, int dwReserved);

        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        internal static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);
    }
}
