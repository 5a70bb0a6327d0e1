using System.Runtime.CompilerServices;

namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// Authorization framework library
    /// </summary>
    [CompilerGenerated]
    class NamespaceDoc
    {
    }
}
