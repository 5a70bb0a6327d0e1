using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// The email information of the user.
    /// </summary>
    [DataContract]
    public class Email
    {
    }
}
