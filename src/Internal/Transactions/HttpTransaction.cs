/*
 * Base for the token-endpoint transactions: it keeps the shared SecureDataAccessor, builds common
 * request headers and client Basic credentials, and turns failed responses into exceptions.
 * Subclasses build a request with AttachDefaultHeaders, optionally AttachRiskProfilingHeaders, and
 * LoadClientBasicAuthorizationHeaderAsync, then pass the response to HandleResponseMessageAsync. A
 * failed response with a JSON body is parsed as an OAuth error, which may delete stored
 * credentials or tokens before an AuthorizationException is thrown; a failure without one becomes
 * a NetworkCommunicationException. The static validators check media type, charset and
 * Content-Length for subclasses that read successful bodies.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Http;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Transactions
{
    internal abstract class HttpTransaction
    {
        /// <summary>
        /// When null or empty, no intuit_offeringid header is sent.
        /// </summary>
        public string OfferingId;

        /// <summary>
        /// Copied header by header onto requests by AttachRiskProfilingHeaders; it has no default
        /// value, so it must be assigned before that method runs.
        /// </summary>
        public WebHeaderCollection RiskProfilingHeaders;

        /// <summary>
        /// Set once by the constructor; subclasses use it to read client credentials and to delete
        /// or save token data.
        /// </summary>
        protected SecureDataAccessor SecureDataAccessor { get; private set; }

        public HttpTransaction(SecureDataAccessor secureDataAccessor)
        {
            SecureDataAccessor = secureDataAccessor;
        }

        /// <summary>
        /// Always throws, with the original exception as inner exception. The offline prefix is
        /// added only when NetworkInterface reports no available network at the moment of the call.
        /// </summary>
        public void HandleResponseError(Exception exception)
        {
            string message;
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                message = "The Internet connection appears to be offline. " + exception.Message;
            }
            else
            {
                message = exception.Message;
            }

            throw new NetworkCommunicationException(message, exception);
        }

        public virtual async Task HandleResponseMessageAsync(HttpResponseMessage httpResponseMessage)
        {
            // Successful responses are left to the caller; failures go to
            // HandleUnsuccessfulResponseMessageAsync, which always throws.
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                await HandleUnsuccessfulResponseMessageAsync(httpResponseMessage);
            }
        }

        /// <summary>
        /// Item1 is used as client id and Item2 as secret, so the header reflects whatever
        /// credentials are stored when the request is built.
        /// </summary>
        protected async Task<AuthenticationHeaderValue> LoadClientBasicAuthorizationHeaderAsync()
        {
            var clientBasicAccountCredentials = await SecureDataAccessor.RetrieveClientIdAndSecretAsync();
            return CreateClientBasicAuthorizationHeader(clientBasicAccountCredentials.Item1, clientBasicAccountCredentials.Item2);
        }

        /// <summary>
        /// Example: id "abc" and secret "xyz" join to "abc:xyz", which encodes to "YWJjOnh5eg=="
        /// and gives the header "Basic YWJjOnh5eg==".
        /// </summary>
        internal static AuthenticationHeaderValue CreateClientBasicAuthorizationHeader(string clientId, string clientSecret)
        {
            // According to spec, clientID and clientSecret must be UTF-8 encoded before being Base64 encoded.
            return AuthenticationHeaderValue.Parse("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
        }

        /// <summary>
        /// Locale, language and country come from the current culture at call time, so requests
        /// built under different cultures carry different values.
        /// </summary>
        protected void AttachDefaultHeaders(HttpRequestMessage httpRequestMessage)
        {
            httpRequestMessage.Headers.Add("User-Agent", HttpUserAgent.Instance.Text);
            httpRequestMessage.Headers.Add("Accept-Language", CultureInfo.CurrentCulture.ToString());
            httpRequestMessage.Headers.Add("Cache-Control", "no-cache, no-store");
            // A fresh GUID on each call, so every request carries its own transaction id;
            // intuit_flowid below is generated separately and differs from it.
            httpRequestMessage.Headers.Add("intuit_tid", Guid.NewGuid().ToString());
            httpRequestMessage.Headers.Add("intuit_locale", CultureInfo.CurrentCulture.ToString());
            // A neutral culture such as "en" gives the region of its specific culture; the invariant
            // culture has no region, so no country is sent.
            string specificCultureName = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name).Name;
            if (specificCultureName.Length > 0)
            {
                httpRequestMessage.Headers.Add("intuit_country", new RegionInfo(specificCultureName).TwoLetterISORegionName);
            }
            httpRequestMessage.Headers.Add("intuit_device_info", DeviceInfoProvider.Instance.JsonText);
            httpRequestMessage.Headers.Add("intuit_deviceid", DeviceIdProvider.Instance.DeviceId);
            httpRequestMessage.Headers.Add("intuit_flowid", Guid.NewGuid().ToString());

            if (!string.IsNullOrEmpty(OfferingId))
            {
                httpRequestMessage.Headers.Add("intuit_offeringid", OfferingId);
            }
        }

        /// <summary>
        /// Each key's value is read through the collection indexer; for a key holding several
        /// values that indexer returns them joined by commas as one header value.
        /// </summary>
        protected void AttachRiskProfilingHeaders(HttpRequestMessage httpRequestMessage)
        {
            foreach (string headerName in this.RiskProfilingHeaders.Keys)
            {
                httpRequestMessage.Headers.Add(headerName,this.RiskProfilingHeaders[headerName]);
            }
        }

        /// <summary>
        /// Always throws. A body that isn't JSON by its Content-Type gives a
        /// NetworkCommunicationException right away; a JSON body is deserialized into
        /// ServerErrorResponse, its error code may clear stored data, and an AuthorizationException
        /// carrying all the error fields follows.
        /// </summary>
        protected async Task HandleUnsuccessfulResponseMessageAsync(HttpResponseMessage httpResponseMessage)
        {
            if (!IsResponseContentJsonUtf8(httpResponseMessage))
            {
                throw new NetworkCommunicationException(httpResponseMessage);
            }

            ValidateResponseContentTypeIsJsonUtf8(httpResponseMessage);
            try
            {
                // The body text is turned back into UTF-8 bytes because DataContractJsonSerializer
                // reads from a stream.
                var serverErrorResponseJson = await httpResponseMessage.Content.ReadAsStringAsync();

                ServerErrorResponse serverErrorResponse = null;
                using (var responseContentStream = new MemoryStream(Encoding.UTF8.GetBytes(serverErrorResponseJson)))
                {
                    var dataContractJsonSerializer = new DataContractJsonSerializer(typeof (ServerErrorResponse));
                    serverErrorResponse = (ServerErrorResponse)dataContractJsonSerializer.ReadObject(responseContentStream);
                }

                var serverError = AuthorizationServerErrorParser.Parse(serverErrorResponse.Error);

                // Example: "invalid_client" or "unauthorized_client" deletes all stored data,
                // "invalid_grant" deletes only token data, and any other code, including Unknown
                // for a missing error, deletes nothing.
                switch (serverError)
                {
                    case AuthorizationServerError.InvalidClient:
                    case AuthorizationServerError.UnauthorizedClient:
                        await SecureDataAccessor.DeleteAllDataAsync();
                        break;
                    case AuthorizationServerError.InvalidGrant:
                        await SecureDataAccessor.DeleteTokenDataAsync();
                        break;
                    case AuthorizationServerError.UnsupportedGrantType:
                        break;
                    default:
                        break;
                }

                // Thrown only after any deletion has finished, so storage is already cleared when
                // the caller sees the exception.
                throw AuthorizationException.CreateServerErrorException(httpResponseMessage.StatusCode, serverErrorResponse.Error, serverError, serverErrorResponse.ErrorDescription, serverErrorResponse.ErrorReason, serverErrorResponse.ErrorReasonDetail, null);
            }
            catch (AuthorizationException)
            {
                // Keeps the exception built above from being wrapped by the general handler below.
                throw;
            }
            catch (Exception exception)
            {
                // Malformed JSON, an error code the parser can't map, or a failing deletion is
                // traced and then reported with only the HTTP reason phrase and no inner
                // exception.
                CustomTraceSource.Instance.Error(exception);

                throw new AuthorizationException(httpResponseMessage.ReasonPhrase);
            }
        }

        /// <summary>
        /// Non-throwing twin of ValidateResponseContentTypeIsJsonUtf8. Example: "application/json"
        /// and "application/json; charset=utf-8" pass, while "text/html" or "application/json;
        /// charset=ISO-8859-1" fail; a missing charset is accepted as UTF-8.
        /// </summary>
        private static bool IsResponseContentJsonUtf8(HttpResponseMessage httpResponseMessage)
        {
            if (httpResponseMessage.Content.Headers.ContentType == null)
            {
                return false;
            }

            var expectedMediaType = "application/json";
            var actualMediaType = httpResponseMessage.Content.Headers.ContentType.MediaType;

            if (string.Compare(expectedMediaType, actualMediaType, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            var expectedCharSet = "UTF-8";
            var actualCharSet = httpResponseMessage.Content.Headers.ContentType.CharSet;

            if (string.IsNullOrWhiteSpace(actualCharSet))
            {
                return true;
            }

            if (string.Compare(expectedCharSet, actualCharSet, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same rules as IsResponseContentJsonUtf8, but each failure throws its own exception
        /// naming the expected and actual values.
        /// </summary>
        protected static void ValidateResponseContentTypeIsJsonUtf8(HttpResponseMessage httpResponseMessage)
        {
            if (httpResponseMessage.Content.Headers.ContentType == null)
            {
                throw NetworkCommunicationException.CreateMissingContentTypeException();
            }

            var expectedMediaType = "application/json";
            var actualMediaType = httpResponseMessage.Content.Headers.ContentType.MediaType;

            if (string.Compare(expectedMediaType, actualMediaType, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw NetworkCommunicationException.CreateUnexpectedMediaTypeException(expectedMediaType, actualMediaType);
            }

            var expectedCharSet = "UTF-8";
            var actualCharSet = httpResponseMessage.Content.Headers.ContentType.CharSet;

            if (string.IsNullOrWhiteSpace(actualCharSet))
            {
                return;
            }

            if (string.Compare(expectedCharSet, actualCharSet, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw NetworkCommunicationException.CreateUnexpectedCharSetException(expectedCharSet, actualCharSet);
            }
        }

        /// <summary>
        /// Skipped when no Content-Length is advertised; otherwise the whole body is read as bytes.
        /// Example: Content-Length 120 with 100 bytes read throws a mismatch exception carrying 120
        /// and 100.
        /// </summary>
        protected static async Task ValidateResponseContentAsync(HttpResponseMessage httpResponseMessage)
        {
            var advertisedContentLength = httpResponseMessage.Content.Headers.ContentLength;
            if (!advertisedContentLength.HasValue)
            {
                return;
            }

            var responseContent = await httpResponseMessage.Content.ReadAsByteArrayAsync();
            if (advertisedContentLength != responseContent.Length)
            {
                throw NetworkCommunicationException.CreateContentLengthMismatchException((ulong)advertisedContentLength.Value, (ulong)responseContent.Length);
            }
        }
    }
}
