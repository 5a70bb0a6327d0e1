using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Internal.Security
{
    /// <summary>
    /// The risk profiling payload sent in the intuit_riskprofilinginfo header as JSON.
    /// </summary>
    [DataContract]
    internal class RiskProfilingData
    {
        private RiskProfilingData()
        {
        }

        public static RiskProfilingData CreateInstance()
        {
            return new RiskProfilingData();
        }

        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }

        /// <summary>
        /// Left out of the JSON when profiling succeeded.
        /// </summary>
        [DataMember(Name = "errorInfo", EmitDefaultValue = false)]
        public string ErrorInfo { get; set; }
    }
}
