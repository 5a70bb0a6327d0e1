/*
 * Carries which learn-more context was requested, given either directly as a LearnMoreContext or
 * as a text value mapped onto one.
 */
using System;

namespace Intuit.Spc.Authorization.UX
{
    /// <summary>
    /// Provides data for the learn more requested event.
    /// </summary>
    public class LearnMoreRequestedEventArgs : EventArgs
    {
        internal LearnMoreRequestedEventArgs(String context)
        {
            // Matching ignores case, so "Sign-Up" gives OnlineCreateAccount. Any other text,
            // including an empty string, gives Default. Context must not be null, since Equals is
            // called on it.
            if (context.Equals("sign-in", StringComparison.InvariantCultureIgnoreCase))
            {
                Context = LearnMoreContext.OnlineSignIn;
            }
            else if (context.Equals("sign-up", StringComparison.InvariantCultureIgnoreCase))
            {
                Context = LearnMoreContext.OnlineCreateAccount;
            }
            else
            {
                Context = LearnMoreContext.Default;
            }
        }

        internal LearnMoreRequestedEventArgs(LearnMoreContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <value>The context.</value>
        public LearnMoreContext Context { get; private set; }
    }
}
