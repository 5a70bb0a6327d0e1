using System;
using System.Threading.Tasks;
using Intuit.Spc.Authorization.Internal.Tracing;
using Intuit.Spc.Authorization.Internal.Utilities;

namespace Intuit.Spc.Authorization.Internal.Security
{
    /// <summary>
    /// Gives the session id under which this device is profiled for the screening organization of
    /// an environment and screening context. The screening vendor's own service is not called.
    /// </summary>
    internal class RiskProfiler
    {
        private readonly string mOfferingId;
        private readonly IdentityEnvironment mIdentityEnvironment;
        private readonly RiskScreeningServiceContext mContext;
        private readonly string mUserAgent;
        private string mSessionId;

        private RiskProfiler(string offeringId, IdentityEnvironment identityEnvironment, RiskScreeningServiceContext context, string userAgent)
        {
            mOfferingId = offeringId;
            mIdentityEnvironment = identityEnvironment;
            mContext = context;
            mUserAgent = userAgent;
        }

        public static RiskProfiler Instance(string offeringId, IdentityEnvironment identityEnvironment, RiskScreeningServiceContext context, string userAgent)
        {
            return new RiskProfiler(offeringId, identityEnvironment, context, userAgent);
        }

        /// <summary>
        /// Returns this profiler's session id, made fresh and random on first use or when
        /// <paramref name="forceNewSession"/> is set. Any failure is thrown as
        /// RiskProfilingException carrying the session id.
        /// </summary>
        public Task<string> RetrieveSessionIdAsync(bool forceNewSession)
        {
            if (mSessionId == null || forceNewSession)
            {
                mSessionId = Guid.NewGuid().ToString("N");
            }

            try
            {
                string organizationId = ConfigurationUtilities.GetThreatMetrixOrganizationId(mIdentityEnvironment, mContext);
                CustomTraceSource.Instance.Info("Risk profiling session: '" + mSessionId + "' for offering: '" + mOfferingId + "', organization: '" + organizationId + "', user agent: '" + mUserAgent + "'");
                return Task.FromResult(mSessionId);
            }
            catch (Exception exception)
            {
                throw new RiskProfilingException(mSessionId, exception.Message, exception);
            }
        }
    }
}
