// Stands in for Mono.TextEditor.IExtendingTextMarker: a marker that draws over (and may heighten) its line.
namespace Mono.TextEditor
{
	/// <summary>A marker that draws over the area of its line and tells the height it needs.</summary>
	public interface IExtendingTextMarker
	{
		/// <summary>Draws over the line area (window coordinates of the text area).</summary>
		void Draw(TextEditor editor, Cairo.Context cr, int lineNr, Cairo.Rectangle lineArea);

		/// <summary>The height the line needs; more than the editor's LineHeight adds room below the line.</summary>
		double GetLineHeight(TextEditor editor);
	}
}
