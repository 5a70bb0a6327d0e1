using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// A name of the user.
    /// </summary>
    [DataContract]
    public class FullName
    {
    }
}
