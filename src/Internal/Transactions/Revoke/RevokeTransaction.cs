/*
 * Builds a POST to the revoke endpoint that sends one stored token, authenticated with the
 * client's Basic credentials. Unlike the token request it attaches no risk-profiling headers, so
 * RiskProfilingHeaders may stay unset. Responses go through the base HandleResponseMessageAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;

namespace Intuit.Spc.Authorization.Internal.Transactions.Revoke
{
    internal class RevokeTransaction : HttpTransaction
    {
        public RevokeTransaction(SecureDataAccessor secureDataAccessor) 
            : base(secureDataAccessor)
        {
        }

        public async Task<HttpRequestMessage> GenerateRequestAsync(Uri baseUrl)
        {
            var httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.RequestUri = new Uri(baseUrl, "oauth2/v1/tokens/revoke");
            AttachDefaultHeaders(httpRequestMessage);
            httpRequestMessage.Headers.Authorization = await LoadClientBasicAuthorizationHeaderAsync();
            httpRequestMessage.Method = HttpMethod.Post;

            var contentText = "token=";

            var secureDataElement = await SecureDataAccessor.RetrieveSecureDataElementAsync();

            // The refresh token is preferred when it isn't blank; otherwise the access token is
            // sent, e.g. "abc+1" becomes "token=abc%2B1".
            if (!string.IsNullOrWhiteSpace(secureDataElement.RefreshToken))
            {
                contentText += Uri.EscapeDataString(secureDataElement.RefreshToken);
            }
            else 
            {
                contentText += Uri.EscapeDataString(secureDataElement.AccessToken);
            }

            httpRequestMessage.Content = new StringContent(contentText, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            return httpRequestMessage;
        }
    }
}
