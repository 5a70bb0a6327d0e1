using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Transactions.RequestAccessToken;

namespace Intuit.Spc.Authorization.Internal.Transactions.RefreshAccessToken
{
    /// <summary>
    /// Requests a new access token with the stored refresh token (the refresh_token grant); the
    /// response is handled and saved as for any other token request.
    /// </summary>
    internal class RefreshAccessTokenTransaction : RequestAccessTokenTransaction
    {
        public RefreshAccessTokenTransaction(SecureDataAccessor secureDataAccessor)
            : base(secureDataAccessor)
        {
        }

        public override async Task<HttpRequestMessage> GenerateRequestAsync(Uri baseUrl)
        {
            // The base request carries the headers and client credentials; only its content differs.
            var httpRequestMessage = await base.GenerateRequestAsync(baseUrl);
            var refreshToken = await SecureDataAccessor.RetrieveRefreshTokenAsync();
            var contentText = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);
            httpRequestMessage.Content = new StringContent(contentText, Encoding.UTF8, "application/x-www-form-urlencoded");
            return httpRequestMessage;
        }
    }
}
