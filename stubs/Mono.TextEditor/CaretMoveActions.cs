// Stands in for Mono.TextEditor.CaretMoveActions: caret movement commands.
namespace Mono.TextEditor
{
	public static class CaretMoveActions
	{
		/// <summary>Moves the caret behind the last character (keeping the selection anchor if PreserveSelection is set).</summary>
		public static void ToDocumentEnd(TextEditorData data)
		{
			data.Caret.Offset = data.Document.TextLength;
			data.Parent.ScrollToCaret();
		}
	}
}
