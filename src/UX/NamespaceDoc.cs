using System.Runtime.CompilerServices;

namespace Intuit.Spc.Authorization.UX
{
    /// <summary>
    /// ux classes for authorization.
    /// </summary>
    [CompilerGenerated]
    class NamespaceDoc
    {
    }
}
