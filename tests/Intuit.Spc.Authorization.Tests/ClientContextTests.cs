using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    [Collection(TestIdentityService.CollectionName)]
    public class ClientContextTests
    {
        [Fact]
        public async Task SignInThenCheckGivesBearerHeadersTheServiceAccepts()
        {
            var clientContext = TestIdentityService.CreateClientContext();
            await clientContext.ActivateAsync(TestIdentityService.ClientId, TestIdentityService.ClientSecret);

            var signInResult = await clientContext.SignInAsync(TestIdentityService.Username, TestIdentityService.Password, new[] { "openid", "profile" }, true, false);
            var result = await clientContext.CheckAuthorizationAsync();

            Assert.Equal(new[] { "openid", "profile" }, signInResult.Scopes);
            Assert.Equal(AuthorizationState.SignedIn, result.AuthorizationState);
            // The WebRequest header set holds the same token as the HttpClient header value,
            // prefixed with the Bearer scheme.
            Assert.Equal("Bearer " + result.AuthenticationHeaderValue.Parameter, result.WebRequestAuthorizationHeaders[HttpRequestHeader.Authorization]);
            var response = await TestIdentityService.GetResourceAsync(result.AuthenticationHeaderValue);
            // The resource answers with the name of the user the token was issued to.
            Assert.Equal(TestIdentityService.Username, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SignInWorksUnderCulturesWithoutRegion()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // "en" is a neutral culture and "" is the invariant culture; neither has a region,
                // and sign-in must still succeed under both.
                foreach (var cultureName in new[] { "en", "" })
                {
                    CultureInfo.CurrentCulture = new CultureInfo(cultureName);
                    await TestIdentityService.SignInAsync();
                }
            }
            finally
            {
                // Restored in finally so that a failing sign-in does not leave a changed culture
                // for later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task CheckRefreshesExpiredAccessToken()
        {
            var clientContext = await TestIdentityService.SignInAsync();
            string firstToken = (await clientContext.CheckAuthorizationAsync()).AuthenticationHeaderValue.Parameter;

            // With 32-second tokens treated as expired 30 seconds early, a token counts as expired
            // after 2 seconds. Waiting 32 - 29 = 3 seconds passes that point with a second to
            // spare, so the check must refresh.
            await Task.Delay(TimeSpan.FromSeconds(TestIdentityService.AccessTokenLifetimeInSeconds - 29));
            var result = await clientContext.CheckAuthorizationAsync();

            Assert.Equal(AuthorizationState.SignedIn, result.AuthorizationState);
            Assert.NotEqual(firstToken, result.AuthenticationHeaderValue.Parameter);
            Assert.Equal(HttpStatusCode.OK, (await TestIdentityService.GetResourceAsync(result.AuthenticationHeaderValue)).StatusCode);
        }

        [Fact]
        public async Task SignOutRevokesAtServiceAndDeletesTokens()
        {
            var clientContext = await TestIdentityService.SignInAsync();
            var authorization = (await clientContext.CheckAuthorizationAsync()).AuthenticationHeaderValue;

            await clientContext.SignOutAsync();

            // The old token now fails at the resource, so sign-out revoked it at the service and
            // did not only delete it locally.
            Assert.Equal(HttpStatusCode.Unauthorized, (await TestIdentityService.GetResourceAsync(authorization)).StatusCode);
            Assert.Equal(AuthorizationState.SignedOut, (await clientContext.CheckAuthorizationAsync()).AuthorizationState);
            // A second sign-out with no user signed in throws.
            await Assert.ThrowsAsync<UserNotSignedInException>(() => clientContext.SignOutAsync());
            // The client credentials outlive the tokens in the stored file, which is saved shorter now.
            await clientContext.SignInAsync(TestIdentityService.Username, TestIdentityService.Password, null, null, null);
        }

        [Fact]
        public async Task CallerStorageProviderHoldsEncryptedDataUnderWriteLock()
        {
            var provider = new InMemorySecureStorageProvider();

            var clientContext = await TestIdentityService.SignInAsync(provider);
            var result = await clientContext.CheckAuthorizationAsync();

            Assert.Equal(AuthorizationState.SignedIn, result.AuthorizationState);
            // Exactly two data items end up in the caller's provider.
            Assert.Equal(2, provider.Data.Count);
            // At least two write locks were taken, and every one was released.
            Assert.True(provider.LocksAcquired >= 2);
            Assert.Equal(provider.LocksAcquired, provider.LocksReleased);
        }

        [Fact]
        public async Task WrongPasswordGivesInvalidGrant()
        {
            var clientContext = TestIdentityService.CreateClientContext();
            await clientContext.ActivateAsync(TestIdentityService.ClientId, TestIdentityService.ClientSecret);

            var exception = await Assert.ThrowsAsync<AuthorizationException>(() => clientContext.SignInAsync(TestIdentityService.Username, "wrong", null, null, null));

            Assert.Equal(AuthorizationServerError.InvalidGrant, exception.ServerError);
            Assert.Equal(HttpStatusCode.BadRequest, exception.HttpStatusCode);
        }

        [Fact]
        public async Task UnknownClientGivesInvalidClientAndDeletesAllData()
        {
            var provider = new InMemorySecureStorageProvider();
            var clientContext = TestIdentityService.CreateClientContext(provider);
            // Activation with an unknown client succeeds; the service rejects the client only at
            // sign-in.
            await clientContext.ActivateAsync("unknown-client", "secret");

            var exception = await Assert.ThrowsAsync<AuthorizationException>(() => clientContext.SignInAsync(TestIdentityService.Username, TestIdentityService.Password, null, null, null));

            Assert.Equal(AuthorizationServerError.InvalidClient, exception.ServerError);
            // An invalid_client answer empties the provider, including the saved client
            // credentials.
            Assert.Empty(provider.Data);
        }

        [Fact]
        public async Task UnreachableServiceGivesNetworkCommunicationException()
        {
            var clientContext = TestIdentityService.CreateClientContext();
            await clientContext.ActivateAsync(TestIdentityService.ClientId, TestIdentityService.ClientSecret);

            // The service is stopped after activation so that the failure comes from sign-in's
            // network call.
            TestIdentityService.Stop();
            try
            {
                await Assert.ThrowsAsync<NetworkCommunicationException>(() => clientContext.SignInAsync(TestIdentityService.Username, TestIdentityService.Password, null, null, null));
            }
            finally
            {
                // Restarted in finally on the same port, so later tests in the collection find the
                // service again.
                TestIdentityService.Start();
            }
        }
    }
}
