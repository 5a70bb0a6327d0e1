/*
 * Recognizes and handles authorization failures from bearer-token protected calls: a response
 * counts as one when its status is 400, 401 or 403 and its WWW-Authenticate header looks like a
 * Bearer challenge. The HasAuthorizationFailureResponse overloads accept a WebException, a status
 * plus WebHeaderCollection, or an HttpResponseMessage, and each reduces to the same status test
 * followed by a header test. The handler overloads pull out the status and the WWW-Authenticate
 * text and funnel into the string-based HandleResponseAsync. That method always ends by throwing
 * an AuthorizationException, and for 401 invalid_token or 403 insufficient_scope it first deletes
 * the stored access token.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.Transactions
{
    /// <summary>
    /// Uses the SecureDataAccessor kept by the base class, so token deletion acts on the same
    /// storage the other transactions read and write.
    /// </summary>
    internal class ApplicationHttpTransaction : HttpTransaction
    {
        public ApplicationHttpTransaction(SecureDataAccessor secureDataAccessor)
            : base(secureDataAccessor)
        {
        }

        /// <summary>
        /// Only a ProtocolError status means the server sent an HTTP response; a timeout or a
        /// name-resolution failure returns false here before Response is cast.
        /// </summary>
        public static bool HasAuthorizationFailureResponse(WebException webException)
        {
            if (webException.Status != WebExceptionStatus.ProtocolError)
            {
                return false;
            }

            var httpWebResponse = (HttpWebResponse)webException.Response;
            if (!IsAuthorizationFailureHttpStatusCode(httpWebResponse.StatusCode))
            {
                return false;
            }

            return HasBearerTokenWwwAuthenticateHeader(httpWebResponse.Headers);
        }

        public static bool HasAuthorizationFailureResponse(HttpStatusCode httpStatusCode, WebHeaderCollection responseHeaders)
        {
            if (!IsAuthorizationFailureHttpStatusCode(httpStatusCode))
            {
                return false;
            }

            return HasBearerTokenWwwAuthenticateHeader(responseHeaders);
        }

        public static bool HasAuthorizationFailureResponse(System.Net.Http.HttpResponseMessage httpResponseMessage)
        {
            if (!IsAuthorizationFailureHttpStatusCode(httpResponseMessage.StatusCode))
            {
                return false;
            }

            return HasBearerTokenWwwAuthenticateHeader(httpResponseMessage.Headers);
        }

        /// <summary>
        /// Example: 401 gives true, while 500 or 404 gives false, so those are never treated as
        /// token problems even when a Bearer header is present.
        /// </summary>
        private static bool IsAuthorizationFailureHttpStatusCode(HttpStatusCode httpStatusCode)
        {
            if (httpStatusCode == HttpStatusCode.BadRequest
                || httpStatusCode == HttpStatusCode.Unauthorized
                || httpStatusCode == HttpStatusCode.Forbidden)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An absent or empty header gives false; otherwise the raw header text decides through the
        /// parser's heuristic.
        /// </summary>
        private static bool HasBearerTokenWwwAuthenticateHeader(WebHeaderCollection responseHeaders)
        {
            var wwwAuthenticateHeader = responseHeaders["WWW-Authenticate"];

            if (string.IsNullOrEmpty(wwwAuthenticateHeader))
            {
                return false;
            }

            if (WwwAuthenticateHeaderParser.IsHeaderLikelyToBeBearerTokenWwwAuthenticateFormatted(wwwAuthenticateHeader))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first challenge is examined. Its scheme is compared case-insensitively, so
        /// "bearer" and "Bearer" both pass, and the challenge's full text is then still run through
        /// the same heuristic as the string overload.
        /// </summary>
        private static bool HasBearerTokenWwwAuthenticateHeader(HttpResponseHeaders responseHeaders)
        {
            if (responseHeaders.WwwAuthenticate == null)
            {
                return false;
            }

            if (responseHeaders.WwwAuthenticate.Count <= 0)
            {
                return false;
            }

            var authenticationHeader = responseHeaders.WwwAuthenticate.FirstOrDefault();
            if (authenticationHeader.Scheme == null)
            {
                return false;
            }

            if (string.Compare(authenticationHeader.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (WwwAuthenticateHeaderParser.IsHeaderLikelyToBeBearerTokenWwwAuthenticateFormatted(authenticationHeader.ToString()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expects a WebException whose Response is an HttpWebResponse; any other exception type
        /// fails the cast here.
        /// </summary>
        public Task HandleResponse(Exception exception)
        {
            return HandleResponseAsync((WebException)exception);
        }

        public async Task HandleResponseAsync(WebException webException)
        {
            var httpWebResponse = (HttpWebResponse)webException.Response;
            // The WebException is passed on so the thrown AuthorizationException can carry it as
            // inner exception and reuse its message.
            await HandleResponseAsync(httpWebResponse.StatusCode, httpWebResponse.Headers["WWW-Authenticate"], webException);
        }

        public async Task HandleResponseAsync(HttpStatusCode httpStatusCode, WebHeaderCollection responseHeaders)
        {
            // No WebException exists on this path, so the fallback exceptions further on get a
            // null message and no inner exception.
            await HandleResponseAsync(httpStatusCode, responseHeaders["WWW-Authenticate"], null);
        }

        public override async Task HandleResponseMessageAsync(System.Net.Http.HttpResponseMessage httpResponseMessage)
        {
            var wwwAuthenticateHeader = httpResponseMessage.Headers.WwwAuthenticate.FirstOrDefault().ToString();
            await HandleResponseAsync(httpResponseMessage.StatusCode, wwwAuthenticateHeader, null);
        }

        /// <summary>
        /// Every path throws: a missing header, a non-Bearer first challenge, and every Bearer
        /// challenge, including the 400 invalid_request case that keeps stored data.
        /// </summary>
        public async Task HandleResponseAsync(HttpStatusCode httpStatusCode, string wwwAuthenticateHeader, WebException webException)
        {
            try
            {
                if (string.IsNullOrEmpty(wwwAuthenticateHeader))
                {
                    // Example: a 401 without the header yields the message "Server error:
                    // 'Unauthorized'", since the enum value prints as its name.
                    throw new AuthorizationException("Server error: '" + httpStatusCode + "'", webException);
                }

                var wwwAuthenticateHeaderData = WwwAuthenticateHeaderParser.Parse(wwwAuthenticateHeader);

                // Only the first parsed challenge matters; later challenges in the same header are
                // ignored.
                if (!(wwwAuthenticateHeaderData.Challenges[0] is BearerChallenge))
                {
                    throw new AuthorizationException(webException?.Message, webException);
                }

                var bearerChallenge = (BearerChallenge)wwwAuthenticateHeaderData.Challenges[0];
                // An error such as "invalid_token" maps to InvalidToken; a missing error maps to
                // Unknown, which matches none of the branches below.
                var serverError = AuthorizationServerErrorParser.Parse(bearerChallenge.Error);

                // A token is deleted only when status and error agree: a 401 carrying
                // insufficient_scope, for example, keeps the stored token.
                if (httpStatusCode == HttpStatusCode.BadRequest && serverError == AuthorizationServerError.InvalidRequest)
                {
                    // intentional no-op
                }
                else if (httpStatusCode == HttpStatusCode.Unauthorized && serverError == AuthorizationServerError.InvalidToken)
                {
                    await SecureDataAccessor.DeleteAccessTokenDataAsync();
                }
                else if (httpStatusCode == HttpStatusCode.Forbidden && serverError == AuthorizationServerError.InsufficientScope)
                {
                    await SecureDataAccessor.DeleteAccessTokenDataAsync();
                }

                // Reached for every Bearer challenge, so callers get the status, raw error text,
                // parsed error and description; the two nulls stand where the JSON error path
                // passes x_error_reason and its detail.
                throw AuthorizationException.CreateServerErrorException(httpStatusCode, bearerChallenge.Error, serverError, bearerChallenge.ErrorDescription, null, null, webException);
            }
            catch (AuthorizationException)
            {
                // Rethrowing here keeps the specific exceptions above from being caught and
                // flattened by the general handler below.
                throw;
            }
            catch (Exception exception)
            {
                // Other failures, such as an error code Enum.Parse doesn't recognize or a failing
                // token deletion, are traced and then reported as a plain AuthorizationException.
                CustomTraceSource.Instance.Error(exception);

                throw new AuthorizationException(webException?.Message, webException);
            }
        }
    }
}
