using System;
using System.Collections.Generic;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The result of a sign in.
    /// </summary>
    public class SignInResult
    {        
        /// <summary>
        /// The values are stored as given; the nullable flags may be null when the service has not
        /// decided yet.
        /// </summary>
        internal SignInResult(string username, IReadOnlyCollection<String> scopes, bool? staySignedIn, bool? rememberMe)
        {
            Username = username;
            Scopes = scopes;
            StaySignedIn = staySignedIn;
            RememberMe = rememberMe;
        }

        /// <summary>
        /// Gets the username.
        /// </summary>
        /// <value>The user name.</value>
        public string Username { get; private set; }

        /// <summary>
        /// Gets the scopes.
        /// </summary>
        /// <value>The scopes.</value>
        public IReadOnlyCollection<string> Scopes { get; private set; }

        /// <summary>
        /// Gets a flag indicating whether the service has not yet determined if user wants to
        /// remain signed in.
        /// </summary>
        public bool? StaySignedIn { get; private set; }

        /// <summary>
        /// Internal, so it is not part of the public result.
        /// </summary>
        internal bool? RememberMe { get; private set; }
    }
}
