/*
 * Data contract for the token endpoint's JSON reply, with DataMember names mapping the snake_case
 * fields. Absent numeric fields stay 0, which the token transaction's validation rejects for
 * expires_in and, when a refresh token is present, for its lifetime.
 */
using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Internal.Transactions.RequestAccessToken
{
    [DataContract]
    internal class RequestAccessTokenResponse
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in")]
        public long ExpiresIn { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "x_refresh_token_expires_in")]
        public long RefreshTokenExpiresIn { get; set; }

        [DataMember(Name = "scope")]
        public string Scope { get; set; }
    }
}
