using System;
using System.Net.Http;
using System.Globalization;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The exception that is thrown when an unexpected or error result is received from the authorization server. 
    /// </summary>
    [Serializable]
    public sealed class NetworkCommunicationException : AuthorizationException
    {
        /// <summary>
        /// Raised when a response has no Content-Type header at all.
        /// </summary>
        internal static NetworkCommunicationException CreateMissingContentTypeException()
        {
            return new NetworkCommunicationException("Missing 'Content-Type'.");
        }

        /// <summary>
        /// Reports the expected media type and the one received, in that order.
        /// </summary>
        internal static NetworkCommunicationException CreateUnexpectedMediaTypeException(string expected, string actual)
        {
            return new NetworkCommunicationException(string.Format(CultureInfo.InvariantCulture,
                "Network communication error. Expected media type of '{0}' in 'Content-Type' header, but received '{1}'.",
                expected, actual));
        }

        /// <summary>
        /// Reports the expected charset and the one received, in that order.
        /// </summary>
        internal static NetworkCommunicationException CreateUnexpectedCharSetException(string expected, string actual)
        {
            return new NetworkCommunicationException(string.Format(CultureInfo.InvariantCulture,
                "Network communication error. Expected charset of '{0}' in 'Content-Type' header, but received '{1}'.",
                expected, actual));
        }

        /// <summary>
        /// Both lengths are unsigned, and both are shown in the message so the size of the mismatch
        /// is visible.
        /// </summary>
        internal static NetworkCommunicationException CreateContentLengthMismatchException(ulong advertisedContentLength, ulong actualContentLength)
        {
            return new NetworkCommunicationException(string.Format(CultureInfo.InvariantCulture,
                "Network communication error. 'Content-Length' response header: '{0}' does not match length of received content: '{1}'.",
                advertisedContentLength, actualContentLength));
        }

        /// <summary>
        /// The received content is copied into the message as is, so the message may be as long as
        /// the content.
        /// </summary>
        internal static NetworkCommunicationException CreateUnexpectedContentException(string actualContent)
        {
            return new NetworkCommunicationException(string.Format(CultureInfo.InvariantCulture,
                "Network communication error. Unexpected response content received: '{0}'.",
                actualContent));
        }

        /// <summary>
        /// Same message as the overload above, but also keeps the parsing exception as
        /// InnerException.
        /// </summary>
        internal static NetworkCommunicationException CreateUnexpectedContentException(string actualContent, Exception exception)
        {
            return new NetworkCommunicationException(string.Format(CultureInfo.InvariantCulture,
                "Network communication error. Unexpected response content received: '{0}'.",
                actualContent), exception);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkCommunicationException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public NetworkCommunicationException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkCommunicationException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public NetworkCommunicationException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkCommunicationException"/> class.
        /// </summary>
        /// <param name="httpResponseMessage">The HTTP response message that is having problems.</param>
        public NetworkCommunicationException(HttpResponseMessage httpResponseMessage)
            : base("Network communication error. Status code: '" + (int)httpResponseMessage.StatusCode + "' " + httpResponseMessage.ReasonPhrase)
        { }
    }
}
