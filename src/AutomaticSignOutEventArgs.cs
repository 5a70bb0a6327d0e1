using System;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Provides data for the automatic sign out event.
    /// </summary>
    public class AutomaticSignOutEventArgs : EventArgs
    {
        /// <summary>
        /// The reason is fixed at construction and cannot be changed by handlers.
        /// </summary>
        internal AutomaticSignOutEventArgs(AutomaticSignOutReason automaticSignOutReason)
        {
            AutomaticSignOutReason = automaticSignOutReason;
        }
        
        /// <summary>
        /// Gets the reason for the automatic sign out.
        /// </summary>
        /// <value>The automatic sign out reason.</value>
        public AutomaticSignOutReason AutomaticSignOutReason { get; private set; }
    }
}
