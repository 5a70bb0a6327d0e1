using System.Runtime.InteropServices;

namespace Intuit.Spc.Authorization.Internal.Native
{
    /// <summary>
    /// The time of the last input event, as GetLastInputInfo fills it. cbSize must hold the
    /// structure's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LASTINPUTINFO
    {
        public uint cbSize;

        /// <summary>
        /// The tick count when the last input event was received.
        /// </summary>
        public uint dwTime;
    }
}
