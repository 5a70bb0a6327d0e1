namespace Intuit.Spc.Authorization.Internal.Native
{
    /// <summary>
    /// Window style constants used with GetWindowLong and SetWindowLong.
    /// </summary>
    internal static class CTNativeMethods
    {
        internal const int GWL_STYLE = -16;
        internal const int WS_MAXIMIZEBOX = 0x00010000;
        internal const int WS_MINIMIZEBOX = 0x00020000;
        internal const int WS_SYSMENU = 0x00080000;
    }
}
