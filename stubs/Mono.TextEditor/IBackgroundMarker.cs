// Stands in for Mono.TextEditor.IBackgroundMarker: a marker that paints the background of its line.
namespace Mono.TextEditor
{
	/// <summary>A marker that paints under the text of its line.</summary>
	public interface IBackgroundMarker
	{
		/// <summary>
		/// Paints the background of the line between startXPos and endXPos at y (window coordinates of the text
		/// area). Sets drawBg when it painted the background itself; returns whether it drew.
		/// </summary>
		bool DrawBackground(TextEditor Editor, Cairo.Context cr, TextViewMargin.LayoutWrapper layout, int selectionStart, int selectionEnd,
			int startOffset, int endOffset, double y, double startXPos, double endXPos, ref bool drawBg);
	}
}
