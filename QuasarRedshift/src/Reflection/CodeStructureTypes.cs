namespace Quasar.Redshift.Reflection
{
	/// <summary>
	/// The kind of an <see cref="ICodeStructure"/> node.
	/// </summary>
	public enum CodeStructureTypes
	{
		Program,
		ModuleImport,
		ModuleImportRef,
		Function,
		DataStructure,
		TypeAlias,
		Variable,
		Reduction,
		Macro,
		CodeAttribute,
		Comment
	}
}
