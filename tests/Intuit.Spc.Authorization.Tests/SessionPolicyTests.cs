/*
 * Tests automatic sign-out under a session policy, both after idle time and after the offline time
 * limit that follows an offline sign-in. Each test subscribes to the AutomaticSignOut event before
 * it sets the policy. It then races the event against a 20-second delay, so a missing sign-out
 * fails the test instead of hanging it.
 */
using System;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.DataStorage;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    [Collection(TestIdentityService.CollectionName)]
    public class SessionPolicyTests
    {
        private static Task<AutomaticSignOutReason> WaitForAutomaticSignOut(ClientContext clientContext)
        {
            var automaticSignOut = new TaskCompletionSource<AutomaticSignOutReason>();
            // TrySetResult keeps a second event from throwing once the task is already complete.
            clientContext.AutomaticSignOut += (sender, e) => automaticSignOut.TrySetResult(e.AutomaticSignOutReason);
            return automaticSignOut.Task;
        }

        [Fact]
        public async Task IdleTimeSignsOut()
        {
            var clientContext = await TestIdentityService.SignInAsync();
            var automaticSignOut = WaitForAutomaticSignOut(clientContext);

            clientContext.SessionPolicy = new SessionPolicy { MaxIdleTimeUntilAutomaticSignOut = TimeSpan.FromSeconds(2) };

            Assert.Same(automaticSignOut, await Task.WhenAny(automaticSignOut, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Equal(AutomaticSignOutReason.MaxIdleTimeExceeded, await automaticSignOut);
            Assert.Equal(AuthorizationState.SignedOut, (await clientContext.CheckAuthorizationAsync()).AuthorizationState);
        }

        [Fact]
        public async Task OfflineSignInChecksSavedPasswordAndEndsAfterOfflineTimeLimit()
        {
            var provider = new InMemorySecureStorageProvider();
            // A fixed app token, unlike the new one CreateClientContext makes, lets the accessor
            // below open the same stored data.
            var clientContext = new ClientContext("test-offering", "offline-test", IdentityEnvironment.EndToEnd, provider);
            await clientContext.ActivateAsync(TestIdentityService.ClientId, TestIdentityService.ClientSecret);
            // An online sign-in and sign-out come first, so the offline sign-in has saved
            // credentials to check against.
            await clientContext.SignInAsync(TestIdentityService.Username, TestIdentityService.Password, null, null, null);
            await clientContext.SignOutAsync();
            var automaticSignOut = WaitForAutomaticSignOut(clientContext);

            // A wrong password gives null and records one failed attempt in the stored data.
            Assert.Null(await clientContext.SignInOfflineAsync(TestIdentityService.Username, "wrong", null, null, null));
            var secureDataAccessor = new CustomSecureDataAccessor(provider, "127.0.0.1", "offline-test", null);
            Assert.Equal(1, (await secureDataAccessor.RetrieveSecureDataElementAsync()).OfflineSignInAttemptCount);
            Assert.NotNull(await clientContext.SignInOfflineAsync(TestIdentityService.Username, TestIdentityService.Password, null, null, null));
            Assert.Equal(AuthorizationState.SignedInOffline, (await clientContext.CheckAuthorizationAsync()).AuthorizationState);

            // A one-second offline limit ends the offline session well within the 20-second wait.
            clientContext.SessionPolicy = new SessionPolicy { OfflineMaxTimeUntilAutomaticSignOut = TimeSpan.FromSeconds(1) };

            Assert.Same(automaticSignOut, await Task.WhenAny(automaticSignOut, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.Equal(AutomaticSignOutReason.OfflineMaxTimeExceeded, await automaticSignOut);
            Assert.Equal(AuthorizationState.SignedOut, (await clientContext.CheckAuthorizationAsync()).AuthorizationState);
        }
    }
}
