/*
 * Checks that risk profiling returns a header whose value is base64 of a JSON object that holds
 * only a 32-digit lowercase hex session id.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    [Collection(TestIdentityService.CollectionName)]
    public class RiskProfilingTests
    {
        [Fact]
        public async Task PerformRiskProfilingGivesBase64JsonWithSessionId()
        {
            var headers = await new RiskProfilerClient("offering", IdentityEnvironment.EndToEnd).PerformRiskProfilingAsync();

            string json = Encoding.UTF8.GetString(Convert.FromBase64String(headers["intuit_riskprofilinginfo"]));
            Assert.Matches("^\\{\"sessionId\":\"[0-9a-f]{32}\"\\}$", json);
        }
    }
}
