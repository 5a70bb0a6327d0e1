using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IdentityService;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    /// <summary>
    /// The tests that run library code share the identity service stand-in, and run one at a time
    /// after it has started.
    /// </summary>
    [CollectionDefinition(TestIdentityService.CollectionName)]
    public class TestIdentityServiceCollection : ICollectionFixture<TestIdentityService>
    {
    }

    /// <summary>
    /// Runs the identity service stand-in in the test process and points the library at it through
    /// the appSettings key Intuit.Spc.Authorization.OAuthServerBaseUrl. Mono reads the appSettings
    /// once, so the file is written before any test runs library code.
    /// </summary>
    public class TestIdentityService
    {
        public const string CollectionName = "IdentityService";
        public const string ClientId = "test-client";
        public const string ClientSecret = "test-secret";
        public const string Username = "alice";
        public const string Password = "secret-password";

        /// <summary>
        /// Access tokens live 32 seconds; the library treats one as expired 30 seconds early.
        /// </summary>
        public const int AccessTokenLifetimeInSeconds = 32;

        private static readonly int sPort;
        private static IdentityServer sServer;

        static TestIdentityService()
        {
            // A free port is not looked up with a socket, which would make Mono read the file first.
            sPort = new Random().Next(20000, 40000);
            File.WriteAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"Intuit.Spc.Authorization.OAuthServerBaseUrl\" value=\"" + BaseUrl + "\" />" +
                "</appSettings></configuration>");
            ConfigurationManager.RefreshSection("appSettings");
            Start();
        }

        public static string BaseUrl
        {
            get { return "http://127.0.0.1:" + sPort + "/"; }
        }

        public static Uri ResourceUrl
        {
            get { return new Uri(BaseUrl + "v1/resource"); }
        }

        public static void Start()
        {
            sServer = new IdentityServer(sPort, new Dictionary<string, string> { { ClientId, ClientSecret } },
                new Dictionary<string, string> { { Username, Password } }, AccessTokenLifetimeInSeconds, 3600);
            sServer.Start();
        }

        public static void Stop()
        {
            sServer.Stop();
        }

        /// <summary>
        /// A context with storage of its own: local storage under a new app token, or the provider given.
        /// </summary>
        public static ClientContext CreateClientContext(SecureStorageProvider secureStorageProvider = null)
        {
            string appToken = Guid.NewGuid().ToString("N");
            return secureStorageProvider == null
                ? new ClientContext("test-offering", appToken, IdentityEnvironment.EndToEnd, DataStorageScope.User)
                : new ClientContext("test-offering", appToken, IdentityEnvironment.EndToEnd, secureStorageProvider);
        }

        public static async Task<ClientContext> SignInAsync(SecureStorageProvider secureStorageProvider = null)
        {
            var clientContext = CreateClientContext(secureStorageProvider);
            await clientContext.ActivateAsync(ClientId, ClientSecret);
            await clientContext.SignInAsync(Username, Password, new[] { "openid" }, true, false);
            return clientContext;
        }

        public static async Task<HttpResponseMessage> GetResourceAsync(AuthenticationHeaderValue authorization)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = authorization;
                return await httpClient.GetAsync(ResourceUrl);
            }
        }

        /// <summary>
        /// Revokes a token at the service, as another party would.
        /// </summary>
        public static async Task RevokeAsync(string token)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret)));
                var response = await httpClient.PostAsync(BaseUrl + "oauth2/v1/tokens/revoke", new StringContent("token=" + Uri.EscapeDataString(token), Encoding.UTF8, "application/x-www-form-urlencoded"));
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
