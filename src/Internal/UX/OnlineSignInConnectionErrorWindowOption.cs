namespace Intuit.Spc.Authorization.Internal.UX
{
    /// <summary>
    /// The choice made in the online sign-in connection error window.
    /// </summary>
    internal enum OnlineSignInConnectionErrorWindowOption
    {
        /// <summary>
        /// The window was closed without a choice.
        /// </summary>
        Cancel,

        /// <summary>
        /// Try the online sign-in again.
        /// </summary>
        TryAgain,

        /// <summary>
        /// Open the network diagnostics.
        /// </summary>
        TroubleshootInternet,

        /// <summary>
        /// Sign in offline instead.
        /// </summary>
        SignInOffline
    }
}
