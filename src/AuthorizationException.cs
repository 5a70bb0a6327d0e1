using System;
using System.Net;
using System.Runtime.Serialization;
using Intuit.Spc.Authorization.Internal.Transactions;
using Intuit.Spc.Authorization.Internal.Tracing;
using System.Globalization;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The exception thrown by when a method encounters difficulties performing an authorization action.
    /// </summary>
    [Serializable]
    public class AuthorizationException : Exception
    {
        /// <summary>
        /// Wraps any activation failure under one fixed message; the original error stays reachable
        /// through InnerException.
        /// </summary>
        internal static AuthorizationException CreateActivationException(Exception innerException)
        {
            return new AuthorizationException("Activation failed.", innerException);
        }

        /// <summary>
        /// Same pattern as activation: a fixed message, with the underlying cause kept as
        /// InnerException.
        /// </summary>
        internal static AuthorizationException CreateRequestAccessTokenException(Exception innerException)
        {
            return new AuthorizationException("Request Access Token failed.", innerException);
        }

        /// <summary>
        /// Builds the exception for an error response from the authorization server over HTTP. The
        /// message always starts with the error text; description, reason and reason detail are
        /// appended only when non-empty. For example, error "invalid_grant" with description
        /// "expired" gives "Error: 'invalid_grant', Description: 'expired'".
        /// </summary>
        internal static AuthorizationException CreateServerErrorException(HttpStatusCode httpStatusCode,
            string error, AuthorizationServerError authorizationServerError, string errorDescription, string errorReason, string errorReasonDetail, WebException innerException)
        {
            string messageText = string.Format("Error: '{0}'", error);
            if (!string.IsNullOrEmpty(errorDescription)) { messageText += string.Format(", Description: '{0}'", errorDescription); }
            if (!string.IsNullOrEmpty(errorReason)) { messageText += string.Format(", Error reason: '{0}'", errorReason); }
            if (!string.IsNullOrEmpty(errorReasonDetail)) { messageText += string.Format(", Error reason detail: '{0}'", errorReasonDetail); }
            AuthorizationException result;
            // innerException may be null here, so the constructor without an inner exception is
            // chosen in that case.
            if (innerException != null) { result = new AuthorizationException(messageText, innerException); }
            else { result = new AuthorizationException(messageText); }
            // Every raw server value is also kept on its own property, so callers can branch on it
            // without parsing Message.
            result.HttpStatusCode = httpStatusCode;
            result.ServerErrorText = error;
            result.ServerError = authorizationServerError;
            result.ServerErrorDescription = errorDescription;
            result.ServerErrorReason = errorReason;
            result.ServerErrorReasonDetail = errorReasonDetail;
            return result;
        }

        /// <summary>
        /// Overload for errors that carry an error URI and state instead of an HTTP status.
        /// HttpStatusCode keeps its default, and the reason fields stay null.
        /// </summary>
        internal static AuthorizationException CreateServerErrorException(string error,
            string errorDescription, string errorUri, string state)
        {
            // The parsed enum goes in ServerError, and the raw string is kept in ServerErrorText,
            // so an unrecognised value is not lost.
            AuthorizationServerError authorizationServerError = AuthorizationServerErrorParser.Parse(error);
            string messageText = string.Format("Error: '{0}'", error);
            if (!string.IsNullOrEmpty(errorDescription)) { messageText += string.Format(", Description: '{0}'", errorDescription); }
            AuthorizationException result = new AuthorizationException(messageText);
            result.ServerErrorText = error;
            result.ServerError = authorizationServerError;
            result.ServerErrorDescription = errorDescription;
            // An unparsable URI is only traced. ServerErrorUri stays null and the exception is
            // still returned, so a bad URI never hides the server error.
            if (!string.IsNullOrEmpty(errorUri))
            {
                try { result.ServerErrorUri = new Uri(errorUri); }
                catch (Exception ex) { CustomTraceSource.Instance.Error(ex); }
            }
            return result;
        }

        internal static AuthorizationException CreateSignOutException(Exception innerException)
        {
            return new AuthorizationException("Sign Out failed.", innerException);
        }

        /// <summary>
        /// The item name is formatted with the invariant culture, so the message does not change
        /// with the user's locale.
        /// </summary>
        internal static AuthorizationException CreateMissingResponseValueException(string itemName)
        {
            return new AuthorizationException(string.Format(CultureInfo.InvariantCulture,
                "Missing response value for '{0}'.", itemName));
        }

        /// <summary>
        /// itemValue is formatted with the invariant culture too, so numbers and dates read the
        /// same on every machine.
        /// </summary>
        internal static AuthorizationException CreateInvalidResponseValueException(string itemName,
            object itemValue)
        {
            return new AuthorizationException(string.Format(CultureInfo.InvariantCulture,
                "Invalid response value for '{0}'. Value is '{1}", itemName, itemValue));
        }

        internal static AuthorizationException CreateRefreshAccessTokenException()
        {
            return new AuthorizationException("Refresh Access Token failed");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class.
        /// </summary>
        public AuthorizationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public AuthorizationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public AuthorizationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Serializes this instance.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Gets the HTTP status code returned by the authorization server with the error.
        /// </summary>
        /// <value>The HTTP status code.</value>
        public HttpStatusCode HttpStatusCode { get; protected set; }

        /// <summary>
        /// Gets the authorization server error.
        /// </summary>
        /// <value>The authorization server error.</value>
        public AuthorizationServerError ServerError { get; protected set; }

        /// <summary>
        /// Gets the authorization server error as provided by the authorization server.
        /// </summary>
        /// <value>The authorization server error.</value>
        public string ServerErrorText { get; protected set; }

        /// <summary>
        /// Gets the authorization server error description as provided by the authorization server.
        /// </summary>
        /// <value>The authorization server error description.</value>
        public string ServerErrorDescription { get; protected set; }

        /// <summary>
        /// Gets the authorization server error URI as provided by the authorization server.
        /// </summary>
        /// <value>The authorization server error URI.</value>
        public Uri ServerErrorUri { get; protected set; }

        /// <summary>
        /// Gets the error reason that gets returned from IdentityService Authorize
        /// </summary>
        public String ServerErrorReason { get; protected set; }

        /// <summary>
        /// Gets the error reason detail that gets returned from IdentityService if Authorize call encounter 'analytics rejection'
        /// </summary>
        public String ServerErrorReasonDetail { get; protected set; }
    }
}
