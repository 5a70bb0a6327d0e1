namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The reason for an automatic sign out.
    /// </summary>
    public enum AutomaticSignOutReason
    {
        /// <summary>
        /// The user was idle for longer than the session policy allows.
        /// </summary>
        MaxIdleTimeExceeded,

        /// <summary>
        /// The user was signed in offline for longer than the session policy allows.
        /// </summary>
        OfflineMaxTimeExceeded
    }
}
