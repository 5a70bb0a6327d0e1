/*
 * Builds the risk-profiling header that a caller attaches to its requests. The constructor checks
 * and stores an offering id and an identity environment. PerformRiskProfilingAsync uses those to
 * get a profiler and asks it for a session id. It writes the result into a data object, serializes
 * that object to JSON and returns it base64-encoded in a one-entry header collection. A failure to
 * get the session id is recorded in the data instead of being thrown. Any other failure is traced
 * and surfaces as an AuthorizationException.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using ParamValidator = Intuit.Spc.Authorization.Internal.Utilities.ParamValidator;
using CustomTraceSource = Intuit.Spc.Authorization.Internal.Tracing.CustomTraceSource;
using RiskProfilingException = Intuit.Spc.Authorization.Internal.Security.RiskProfilingException;
using RiskProfilingData = Intuit.Spc.Authorization.Internal.Security.RiskProfilingData;
using RiskProfiler = Intuit.Spc.Authorization.Internal.Security.RiskProfiler;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Provides functionality to profile risk to the transaction using the 
    /// on prem product toolkit library service providers
    /// </summary>
    public class RiskProfilerClient
    {
        string mOfferingId;
        IdentityEnvironment mIdentityEnvironment;

        /// <summary>
        /// Initializes a new instance of the <see cref="RiskProfilerClient"/> class.
        /// </summary>
        /// <param name="offeringId">The offering id.</param>
        /// <param name="identityEnvironment">The identity environment.</param>
        public RiskProfilerClient(string offeringId, IdentityEnvironment identityEnvironment)
        {
            // Both arguments are checked before either field is assigned.
            ParamValidator.CheckIsNotNullOrWhitespaceOnlyString(offeringId, "offeringId");
            ParamValidator.CheckIsValidEnum(identityEnvironment, "identityEnvironment");

            mOfferingId = offeringId;
            mIdentityEnvironment = identityEnvironment;
        }

        /// <summary>
        /// Perform risk profiling to calculate transaction fraud score
        /// </summary>
        /// <returns>
        /// The collection holding the risk profiling data serialized as JSON and base64-encoded.
        /// </returns>
        public async Task<WebHeaderCollection> PerformRiskProfilingAsync()
        {
            try
            {
                CustomTraceSource.Instance.AsyncMethod(this);

                // A profiler is requested on every call from the stored offering id and
                // environment, with a fixed FinancialDataServices context and the library's HTTP
                // user agent text.
                RiskProfiler riskProfiler = RiskProfiler.Instance(mOfferingId, mIdentityEnvironment, RiskScreeningServiceContext.FinancialDataServices, Internal.Http.HttpUserAgent.Instance.Text);
                RiskProfilingData riskProfilingData = RiskProfilingData.CreateInstance();
                

                try
                {
                    riskProfilingData.SessionId = await riskProfiler.RetrieveSessionIdAsync(false);
                }
                catch (RiskProfilingException riskProfilingException)
                {
                    CustomTraceSource.Instance.Error(riskProfilingException);

                    riskProfilingData.SessionId = riskProfilingException.SessionId;
                    riskProfilingData.ErrorInfo = riskProfilingException.Message;
                }

                // Serialize
                string json;
                using (MemoryStream stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(RiskProfilingData)).WriteObject(stream, riskProfilingData);
                    // The serializer leaves the position at the end of the stream, so without this
                    // rewind ReadToEnd would return an empty string.
                    stream.Position = 0;
                    json = new StreamReader(stream).ReadToEnd();
                }

                WebHeaderCollection riskProfilingInfo = new WebHeaderCollection();
                // The JSON's UTF-8 bytes are base64-encoded so the header value is plain ASCII,
                // for example the JSON {} becomes e30=.
                string converted = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                riskProfilingInfo.Add("intuit_riskprofilinginfo", converted);                
                return riskProfilingInfo;
            }
            catch (Exception ex)
            {
                CustomTraceSource.Instance.Error(ex);
                // Exceptions of other types are wrapped with their message kept and the original
                // as inner exception. An AuthorizationException, or a subclass of it, is rethrown
                // as it is with its stack trace.
                if (!(ex is AuthorizationException)) { throw new AuthorizationException(ex.Message, ex); }
                throw;
            }
        }
    }
}
