namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The authorization state as the stored data gives it, including activation and the need to refresh.
    /// </summary>
    internal enum InternalAuthorizationState
    {
        /// <summary>
        /// The stored data could not be read.
        /// </summary>
        Unknown,

        /// <summary>
        /// No client credentials are stored.
        /// </summary>
        ActivationRequired,

        /// <summary>
        /// A valid access token is stored.
        /// </summary>
        SignedIn,

        /// <summary>
        /// The access token has expired but a valid refresh token is stored.
        /// </summary>
        RefreshAccessTokenRequired,

        /// <summary>
        /// A user is signed in offline.
        /// </summary>
        SignedInOffline,

        /// <summary>
        /// No valid token is stored.
        /// </summary>
        SignedOut
    }
}
