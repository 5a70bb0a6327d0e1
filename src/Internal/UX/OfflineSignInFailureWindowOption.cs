namespace Intuit.Spc.Authorization.Internal.UX
{
    /// <summary>
    /// The choice made in the offline sign-in failure window.
    /// </summary>
    internal enum OfflineSignInFailureWindowOption
    {
        /// <summary>
        /// The window was closed without a choice.
        /// </summary>
        Cancel,

        /// <summary>
        /// Try the offline sign-in again.
        /// </summary>
        TryAgain,

        /// <summary>
        /// Sign in online instead.
        /// </summary>
        SignInOnline
    }
}
