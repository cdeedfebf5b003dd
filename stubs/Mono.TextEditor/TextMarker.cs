// Stands in for Mono.TextEditor.TextMarker: the base of the markers that a document attaches to its lines.
namespace Mono.TextEditor
{
	/// <summary>
	/// A marker on a line. The editor paints markers that implement IBackgroundMarker under the text of their
	/// line and calls IExtendingTextMarker.Draw over the line area.
	/// </summary>
	public class TextMarker
	{
		/// <summary>The line the marker is attached to, or null once removed.</summary>
		public DocumentLine LineSegment { get; set; }
	}
}
