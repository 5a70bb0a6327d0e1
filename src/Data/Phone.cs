using System.Runtime.Serialization;

namespace Intuit.Spc.Authorization.Data
{
    /// <summary>
    /// A phone of the user.
    /// </summary>
    [DataContract]
    public class Phone
    {
    }
}
