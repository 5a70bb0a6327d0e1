using System;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The <see cref="Exception"/> that is issued when unable to sign out because a user is not signed in.
    /// </summary>
    [Serializable()]
    public sealed class UserNotSignedInException : AuthorizationException
    {
        /// <summary>
        /// Only this library raises it; it is still catchable as AuthorizationException.
        /// </summary>
        internal UserNotSignedInException(string message)
            : base(message)
        {}
    }
}
