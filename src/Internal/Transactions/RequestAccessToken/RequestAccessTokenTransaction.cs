/*
 * Requests an OAuth bearer token from the token endpoint and stores the result. The caller sets
 * the credential, scope, realm and namespace properties plus RiskProfilingHeaders, then calls
 * GenerateRequestAsync to get a form-encoded POST authenticated with the client's Basic
 * credentials. The response goes to HandleResponseMessageAsync, which throws on failure, validates
 * the type, length and token fields of a success, saves the tokens with the expiration overrides
 * and realm, and replaces Scopes with the granted scopes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Transactions.RequestAccessToken
{
    internal class RequestAccessTokenTransaction : HttpTransaction
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public IReadOnlyCollection<string> Scopes { get; set; }

        public string RealmId { get; set; }

        public string NamespaceId { get; set; }

        /// <summary>
        /// Both overrides are passed unchanged to SaveTokenDataAsync alongside the lifetimes the
        /// server sent.
        /// </summary>
        public int? AccessTokenExpirationOverride { get; set; }

        public int? RefreshTokenExpirationOverride { get; set; }

        public RequestAccessTokenTransaction(SecureDataAccessor secureDataAccessor)
            : base(secureDataAccessor)
        {
        }

        public virtual async Task<HttpRequestMessage> GenerateRequestAsync(Uri baseUrl)
        {
            var httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.RequestUri = new Uri(baseUrl, "oauth2/v1/tokens/bearer");
            AttachDefaultHeaders(httpRequestMessage);
            // RiskProfilingHeaders must be non-null here because it is enumerated without a check.
            AttachRiskProfilingHeaders(httpRequestMessage);
            httpRequestMessage.Headers.Authorization = await LoadClientBasicAuthorizationHeaderAsync();
            httpRequestMessage.Method = HttpMethod.Post;

            string contentText;
            // A non-null Username selects the password grant, and Password must then be non-null
            // as well because it is escaped; otherwise the client credentials grant is used.
            if (this.Username != null)
            {
                contentText = "grant_type=password&username=" + Uri.EscapeDataString(Username) + "&password=" + Uri.EscapeDataString(Password);
            }
            else
            {
                contentText = "grant_type=client_credentials";
            }

            // Example: Scopes {"openid", "profile"} builds "openid profile ", trims to "openid
            // profile" and appends "&scope=openid%20profile".
            if (this.Scopes != null && this.Scopes.Count > 0)
            {
                var scope = new StringBuilder();
                foreach (var s in this.Scopes)
                {
                    scope.AppendFormat("{0} ", s);
                }

                contentText += ("&scope=" + Uri.EscapeDataString(scope.ToString().TrimEnd()));
            }

            // Realm and namespace are sent only when non-empty, each escaped, e.g.
            // "&x_realm_id=123".
            if (!string.IsNullOrEmpty(this.RealmId))
            {
                contentText += ("&x_realm_id=" + Uri.EscapeDataString(this.RealmId));
            }

            if (!string.IsNullOrEmpty(this.NamespaceId))
            {
                contentText += ("&x_namespace_id=" + Uri.EscapeDataString(this.NamespaceId));
            }

            httpRequestMessage.Content = new StringContent(contentText, Encoding.UTF8, "application/x-www-form-urlencoded");
            return httpRequestMessage;
        }

        public override async Task HandleResponseMessageAsync(System.Net.Http.HttpResponseMessage httpResponseMessage)
        {
            // HandleUnsuccessfulResponseMessageAsync always throws, so the rest of this method
            // runs only for a success status.
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                await HandleUnsuccessfulResponseMessageAsync(httpResponseMessage);
            }

            // Type and length are checked before parsing, so a non-JSON or short body fails as a
            // network error rather than as a deserialization error.
            ValidateResponseContentTypeIsJsonUtf8(httpResponseMessage);
            await ValidateResponseContentAsync(httpResponseMessage);

            var responseContent = await httpResponseMessage.Content.ReadAsStringAsync();

            var dataContractJsonSerializer = new DataContractJsonSerializer(typeof(RequestAccessTokenResponse));
            RequestAccessTokenResponse requestAccessTokenResponse;
            try
            {
                using (var responseContentStream = new MemoryStream(Encoding.UTF8.GetBytes(responseContent)))
                {
                    requestAccessTokenResponse = (RequestAccessTokenResponse)dataContractJsonSerializer.ReadObject(responseContentStream);
                }
            }
            catch (Exception exception)
            {
                // The raw body text and the serializer's exception are both kept in the thrown
                // exception.
                throw NetworkCommunicationException.CreateUnexpectedContentException(responseContent, exception);
            }

            // Nothing is saved unless every check passes.
            ValidateRequestAccessTokenResponse(requestAccessTokenResponse);

            // RealmId is stored with the tokens exactly as it was sent in the request.
            await SecureDataAccessor.SaveTokenDataAsync(requestAccessTokenResponse.AccessToken,
                                                        requestAccessTokenResponse.ExpiresIn,
                                                        this.AccessTokenExpirationOverride,
                                                        requestAccessTokenResponse.RefreshToken,
                                                        requestAccessTokenResponse.RefreshTokenExpiresIn,
                                                        this.RefreshTokenExpirationOverride,
                                                        this.RealmId);

            // After a success Scopes holds the granted scopes instead of the requested ones: a
            // null or empty scope gives an empty collection, and "a b" gives ["a", "b"].
            if (requestAccessTokenResponse.Scope == null)
            {
                Scopes = new ReadOnlyCollection<string>(new Collection<string>());
            }
            else if (requestAccessTokenResponse.Scope.Length == 0)
            {
                Scopes = new ReadOnlyCollection<string>(new Collection<string>());
            }
            else if (requestAccessTokenResponse.Scope.Length > 0)
            {
                var scopes = requestAccessTokenResponse.Scope.Split(' ');
                Scopes = new ReadOnlyCollection<string>(scopes);
            }
        }

        /// <summary>
        /// Example: token_type "bearer" passes because of the upper-casing; an empty access_token
        /// or an expires_in of 0, which is also what an absent field leaves, fails. A missing
        /// refresh_token is allowed and ends the checks, while a present but empty one, or one
        /// whose x_refresh_token_expires_in isn't positive, fails.
        /// </summary>
        private static void ValidateRequestAccessTokenResponse(RequestAccessTokenResponse requestAccessTokenResponse)
        {
            // An absent token_type is an invalid value too.
            if (requestAccessTokenResponse.TokenType?.ToUpperInvariant() != "BEARER")
            {
                throw AuthorizationException.CreateInvalidResponseValueException("token_type", requestAccessTokenResponse.TokenType);
            }

            if (string.IsNullOrEmpty(requestAccessTokenResponse.AccessToken))
            {
                throw AuthorizationException.CreateMissingResponseValueException("access_token");
            }

            if (requestAccessTokenResponse.ExpiresIn <= 0)
            {
                throw AuthorizationException.CreateMissingResponseValueException("expires_in");
            }

            if (requestAccessTokenResponse.RefreshToken == null)
            {
                return;
            }

            if (requestAccessTokenResponse.RefreshToken.Length == 0)
            {
                throw AuthorizationException.CreateInvalidResponseValueException("refresh_token", requestAccessTokenResponse.RefreshToken);
            }

            if (requestAccessTokenResponse.RefreshTokenExpiresIn <= 0)
            {
                throw AuthorizationException.CreateMissingResponseValueException("x_refresh_token_expires_in");
            }
        }
    }
}
