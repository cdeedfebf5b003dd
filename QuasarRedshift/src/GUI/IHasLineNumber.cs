namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// A text marker that knows the line it belongs to, so it can be added to a document by
	/// line number.
	/// </summary>
	public interface IHasLineNumber
	{
		/// <summary>The 1-based line number.</summary>
		int LineNumber { get; }
	}
}
