using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// A challenge question and answer of the user's profile.
    /// </summary>
    [DataContract]
    internal class ChallengeQuestionAnswer
    {
    }
}
