/*
 * Data contract for an OAuth error body, with DataMember names mapping the JSON fields, including
 * the x_-prefixed reason fields. Error is mapped to an enum by AuthorizationServerErrorParser, and
 * absent fields stay null.
 */
using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Internal.Transactions
{
    [DataContract]
    internal class ServerErrorResponse
    {
        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "error_description")]
        public string ErrorDescription { get; set; }

        [DataMember(Name = "error_uri")]
        public string ErrorUri { get; set; }

        [DataMember(Name = "x_error_reason")]
        public string ErrorReason { get; set; }

        [DataMember(Name = "x_error_reason_detail")]
        public string ErrorReasonDetail { get; set; }
    }
}
