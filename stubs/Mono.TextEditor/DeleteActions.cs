// Stands in for Mono.TextEditor.DeleteActions: the editor's Delete command.
namespace Mono.TextEditor
{
	public static class DeleteActions
	{
		/// <summary>Deletes the selection, or the character (or line break) after the caret.</summary>
		public static void Delete(TextEditorData data)
		{
			if (!data.CanEditSelection)
				return;
			if (data.IsSomethingSelected)
			{
				data.DeleteSelectedText();
				return;
			}
			int offset = data.Caret.Offset;
			if (offset < data.Document.TextLength)
				data.Document.Remove(offset, 1);
		}
	}
}
