namespace Intuit.Spc.Authorization.UX
{
    /// <summary>
    /// The context in which the user asked to learn more.
    /// </summary>
    public enum LearnMoreContext
    {
        /// <summary>
        /// No particular context.
        /// </summary>
        Default,

        /// <summary>
        /// The online sign-in page.
        /// </summary>
        OnlineSignIn,

        /// <summary>
        /// The online create-account page.
        /// </summary>
        OnlineCreateAccount
    }
}
