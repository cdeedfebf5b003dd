namespace Quasar.Redshift.DocSystem
{
	/// <summary>
	/// What a <see cref="Hyperlink"/> opens.
	/// </summary>
	public enum HyperlinkTypes
	{
		/// <summary>The documentation page of a node.</summary>
		DocLink,
		/// <summary>The source file at the node's line.</summary>
		Sourcelink,
		/// <summary>A category of the content table.</summary>
		CategoryLink,
		/// <summary>The topic page of a category.</summary>
		CategoryTopicPageLink
	}
}
