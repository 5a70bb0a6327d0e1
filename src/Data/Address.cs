using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// An address of the user.
    /// </summary>
    [DataContract]
    public class Address
    {
    }
}
