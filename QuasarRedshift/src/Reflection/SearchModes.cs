namespace Quasar.Redshift.Reflection
{
	/// <summary>
	/// How <see cref="ReflectionServiceManager"/> walks a structure tree.
	/// </summary>
	public enum SearchModes
	{
		/// <summary>Only the direct children are tested.</summary>
		NonRecursive,
		/// <summary>A node is tested before its children (pre-order).</summary>
		ChildrenLast,
		/// <summary>A node is tested after its children (post-order).</summary>
		ChildrenFirst
	}
}
