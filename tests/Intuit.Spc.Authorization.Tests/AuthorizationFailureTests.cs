using System;
using System.Net;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Intuit.Spc.Authorization.Internal.Transactions;
using Intuit.Spc.Authorization.Internal.Utilities;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    [Collection(TestIdentityService.CollectionName)]
    public class AuthorizationFailureTests
    {
        [Fact]
        public async Task RefusedTokenIsDroppedAndNextCheckRefreshes()
        {
            var clientContext = await TestIdentityService.SignInAsync();
            var authorization = (await clientContext.CheckAuthorizationAsync()).AuthenticationHeaderValue;
            // The token is revoked through the service, not the context, so the context still
            // holds a token it takes as valid and the refusal comes only from the resource.
            await TestIdentityService.RevokeAsync(authorization.Parameter);

            // HttpResponseMessage form
            var response = await TestIdentityService.GetResourceAsync(authorization);
            Assert.True(clientContext.HasAuthorizationFailureResponse(response));
            // The context first recognises the refusal, then turns it into an
            // AuthorizationException that carries the parsed server error, status and description.
            var exception = await Assert.ThrowsAsync<AuthorizationException>(() => clientContext.HandleAuthorizationFailureResponseAsync(response));
            Assert.Equal(AuthorizationServerError.InvalidToken, exception.ServerError);
            Assert.Equal(HttpStatusCode.Unauthorized, exception.HttpStatusCode);
            Assert.Equal("The access token is invalid, expired or revoked.", exception.ServerErrorDescription);

            var result = await clientContext.CheckAuthorizationAsync();
            // A different token after the refusal shows the refused one was dropped rather than
            // reused.
            Assert.NotEqual(authorization.Parameter, result.AuthenticationHeaderValue.Parameter);
            Assert.Equal(HttpStatusCode.OK, (await TestIdentityService.GetResourceAsync(result.AuthenticationHeaderValue)).StatusCode);

            // WebException form
            await TestIdentityService.RevokeAsync(result.AuthenticationHeaderValue.Parameter);
            var request = WebRequest.CreateHttp(TestIdentityService.ResourceUrl);
            request.Headers = result.WebRequestAuthorizationHeaders;
            // HttpWebRequest throws on the 401 answer, so the refusal reaches the context as the
            // exception itself, which is then kept as the inner exception.
            var webException = await Assert.ThrowsAsync<WebException>(() => request.GetResponseAsync());
            Assert.True(clientContext.HasAuthorizationFailureResponse(webException));
            exception = await Assert.ThrowsAsync<AuthorizationException>(() => clientContext.HandleAuthorizationFailureResponseAsync(webException));
            Assert.Equal(AuthorizationServerError.InvalidToken, exception.ServerError);
            Assert.Same(webException, exception.InnerException);

            var next = await clientContext.CheckAuthorizationAsync();
            Assert.NotEqual(result.AuthenticationHeaderValue.Parameter, next.AuthenticationHeaderValue.Parameter);
            Assert.Equal(HttpStatusCode.OK, (await TestIdentityService.GetResourceAsync(next.AuthenticationHeaderValue)).StatusCode);
        }

        [Fact]
        public void WwwAuthenticateParserReadsValuesAndReportsPosition()
        {
            // A quoted value and an unquoted value are both read into the Bearer challenge.
            var bearer = (BearerChallenge)WwwAuthenticateHeaderParser.Parse("Bearer realm=\"example\", error=invalid_token, error_description=\"The token expired\"").Challenges[0];
            Assert.Equal("example", bearer.Realm);
            Assert.Equal("invalid_token", bearer.Error);
            Assert.Equal("The token expired", bearer.ErrorDescription);

            var basic = WwwAuthenticateHeaderParser.Parse("Basic realm=\"example\"").Challenges[0];
            Assert.IsNotType<BearerChallenge>(basic);
            Assert.Equal("Basic", basic.Scheme);

            // The '(' is the thirteenth character of the header, which is the position the message
            // reports.
            var formatException = Assert.Throws<FormatException>(() => WwwAuthenticateHeaderParser.Parse("Bearer realm(=\"x\""));
            Assert.Contains("Expecting attribute name end but found character: '(' at position 13", formatException.Message);
            // A realm alone, with no error parameter, is not taken as a bearer-token formatted
            // header.
            Assert.False(WwwAuthenticateHeaderParser.IsHeaderLikelyToBeBearerTokenWwwAuthenticateFormatted("Bearer realm=\"example\""));
        }

        [Theory]
        [InlineData(HttpStatusCode.Unauthorized, "invalid_token", true)]
        [InlineData(HttpStatusCode.Forbidden, "insufficient_scope", true)]
        [InlineData(HttpStatusCode.Unauthorized, "insufficient_scope", false)]
        [InlineData(HttpStatusCode.BadRequest, "invalid_request", false)]
        public async Task OnlyMatchingStatusAndErrorDropTheAccessToken(HttpStatusCode httpStatusCode, string error, bool dropped)
        {
            var secureDataAccessor = new CustomSecureDataAccessor(new InMemorySecureStorageProvider(), "127.0.0.1", "app", null);
            await secureDataAccessor.SaveClientIdAndSecretAsync("client", "secret");
            // Client credentials and a token pair are saved first, so there is a stored access
            // token for the response to drop.
            await secureDataAccessor.SaveTokenDataAsync("access", 3600, null, "refresh", 7200, null, null);

            // Every case throws and reports the error text, but only 401 with invalid_token and
            // 403 with insufficient_scope drop the token. For example, 401 with insufficient_scope
            // keeps "access".
            var exception = await Assert.ThrowsAsync<AuthorizationException>(() => new ApplicationHttpTransaction(secureDataAccessor).HandleResponseAsync(httpStatusCode, "Bearer realm=\"example\", error=\"" + error + "\"", null));

            Assert.Equal(error, exception.ServerErrorText);
            Assert.Equal(dropped ? null : "access", (await secureDataAccessor.RetrieveSecureDataElementAsync()).AccessToken);
        }
    }
}
