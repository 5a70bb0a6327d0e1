using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// Gets the information for the authenticated user based on the access token
    /// </summary>
    [DataContract]
    public class UserInfoResponse
    {
        /// <summary>
        /// Internal, so instances are created only inside this assembly. The serializer binds to
        /// the DataMember names, not the property names, so renaming a property keeps binding
        /// working but changing a Name breaks it. SecurityLevel and ChallengeQuestionAnswer are
        /// internal but still carry DataMember, so data-contract serialization fills them even
        /// though callers outside the assembly cannot read them.
        /// </summary>
        internal UserInfoResponse()
        {
        }
        /// <summary>
        /// Unique identifier of the user being queried.
        /// </summary>
        [DataMember(Name = "userId")]
        public string UserId { get; internal set; }

        /// <summary>
        /// Username for the user being queried.
        /// </summary>
        [DataMember(Name = "username")]
        public string Username { get; internal set; }

        /// <summary>
        /// Namespace for the user being queried.
        /// </summary>
        [DataMember(Name = "namespaceId")]
        public string NamespaceId { get; internal set; }


        /// <summary>
        /// The security level of the user being queried.
        /// </summary>
        [DataMember(Name = "securityLevel")]
        internal string SecurityLevel { get; set; }

        /// <summary>
        /// A list of user profile challenge Q/A panel.
        /// </summary>
        [DataMember(Name = "challengeQuestionAnswer")]
        internal List<ChallengeQuestionAnswer> ChallengeQuestionAnswer { get; set; }
        
        /// <summary>
        /// A list of first, last and sur name of the user.
        /// </summary>
        [DataMember(Name = "fullName")]
        public List<FullName> FullNames { get; set; }

        /// <summary>
        /// Users display name.
        /// </summary>
        [DataMember(Name = "displayName")]
        public List<string> DisplayName { get; set; }

        /// <summary>
        /// A list of user's address.
        /// </summary>
        [DataMember(Name = "address")]
        public List<Address> Addresses { get; set; }

        /// <summary>
        /// A list of phone associated with the user.
        /// </summary>
        [DataMember(Name = "phone")]
        public List<Phone> Phones { get; set; }

        /// <summary>
        /// Email information of the user.
        /// </summary>
        [DataMember(Name = "email")]
        public Email Emails { get; set; }
    }
}
