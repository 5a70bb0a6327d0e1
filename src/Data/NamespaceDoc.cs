namespace Intuit.Spc.Authorization.Data
{
	/// <summary>
	/// Class that exists to support the container namespace (folder structure translated to namespace hierarchy) that is compacted on export.
	/// </summary>
	class NamespaceDoc { }
}
