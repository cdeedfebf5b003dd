namespace Quasar.Redshift.DocSystem
{
	/// <summary>
	/// The kind of a documentation node or content table entry.
	/// </summary>
	public enum DocNodeTypes
	{
		Category,
		Section,
		Function,
		Class,
		Property
	}
}
