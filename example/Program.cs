/*
 * Runs one authorization round trip from the command line: risk profiling, activation, sign in
 * with the given username and password, an authorization check, a call to a protected resource,
 * sign out and a second check. The steps must stay in this order, since the Bearer header used for
 * the resource call comes from the check after sign in. An AuthorizationException ends the run
 * with exit code 1, and any other exception propagates.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Intuit.Spc.Authorization;

namespace Example
{
    /// <summary>
    /// Drives ClientContext against the identity service: activate, sign in, check, call the
    /// protected resource, sign out, check again. Usage: Example.exe username password
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException, so the AuthorizationException catch below can match it.
                RunAsync(args[0], args[1]).GetAwaiter().GetResult();
                return 0;
            }
            catch (AuthorizationException exception)
            {
                Console.WriteLine("Authorization failed: " + exception.Message + " (server error: " + exception.ServerError + ")");
                return 1;
            }
        }

        private static async Task RunAsync(string username, string password)
        {
            var riskProfilingHeaders = await new RiskProfilerClient("example-offering", IdentityEnvironment.EndToEnd).PerformRiskProfilingAsync();
            Console.WriteLine("Risk profiling header: " + Encoding.UTF8.GetString(Convert.FromBase64String(riskProfilingHeaders["intuit_riskprofilinginfo"])));

            var clientContext = new ClientContext("example-offering", "example-app-token", IdentityEnvironment.EndToEnd, DataStorageScope.User);
            await clientContext.ActivateAsync("example-client", "example-secret");
            Console.WriteLine("Activated");

            var signInResult = await clientContext.SignInAsync(username, password, new[] { "openid", "profile" }, true, false);
            Console.WriteLine("Signed in: " + signInResult.Username + ", scopes: " + string.Join(" ", signInResult.Scopes));

            var checkResult = await clientContext.CheckAuthorizationAsync();
            // Prints only the token's length, so the access token itself never reaches the
            // console.
            Console.WriteLine("Check: " + checkResult.AuthorizationState + ", header: " + checkResult.AuthenticationHeaderValue.Scheme + " <" + checkResult.AuthenticationHeaderValue.Parameter.Length + " characters>");

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = checkResult.AuthenticationHeaderValue;
                // A relative Uri replaces the base's last path segment unless the configured base
                // URL ends with a slash.
                var response = await httpClient.GetAsync(new Uri(new Uri(ConfigurationManager.AppSettings["Intuit.Spc.Authorization.OAuthServerBaseUrl"]), "v1/resource"));
                Console.WriteLine("Protected resource: " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            }

            await clientContext.SignOutAsync();
            Console.WriteLine("Signed out");

            checkResult = await clientContext.CheckAuthorizationAsync();
            // Only the state is printed, because the check fills in the headers only when the user
            // is signed in.
            Console.WriteLine("Check: " + checkResult.AuthorizationState);
        }
    }
}
