namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The authorization state of the application's user.
    /// </summary>
    public enum AuthorizationState
    {
        /// <summary>
        /// A user is signed in.
        /// </summary>
        SignedIn,

        /// <summary>
        /// No user is signed in.
        /// </summary>
        SignedOut,

        /// <summary>
        /// A user is signed in offline, without the authorization server.
        /// </summary>
        SignedInOffline
    }
}
