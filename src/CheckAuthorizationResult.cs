using System.Net;
using System.Net.Http.Headers;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Provides results of a call of the <see cref="Intuit.Spc.Authorization.ClientContext.CheckAuthorizationAsync"/> method.
    /// </summary>
    public class CheckAuthorizationResult
    {
        /// <summary>
        /// Only this library creates results; callers read them, and each property is set
        /// internally after construction.
        /// </summary>
        internal CheckAuthorizationResult()
        { }

        /// <summary>
        /// Gets the authorization state.
        /// </summary>
        /// <value>The authorization state.</value>
        public AuthorizationState AuthorizationState { get; internal set; }

        /// <summary>
        /// Gets the HTTP request headers that can be used to authorize a web service or web page request with an HTTP user agent.
        /// </summary>
        /// <value>The HTTP request headers.</value>
        public WebHeaderCollection WebRequestAuthorizationHeaders { get; internal set; }

        /// <summary>
        /// Gets the authentication header value that can be used to authorize system.http request with HttpClient.
        /// </summary>
        /// <value>The HTTP request headers.</value>
        public AuthenticationHeaderValue AuthenticationHeaderValue { get; internal set; }
    }
}
