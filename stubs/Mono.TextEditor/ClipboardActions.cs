// Stands in for Mono.TextEditor.ClipboardActions: cut, copy and paste between an editor and the Gtk clipboard.
namespace Mono.TextEditor
{
	/// <summary>Clipboard commands of the editor (the CLIPBOARD selection; PRIMARY only for ClearPrimary).</summary>
	public static class ClipboardActions
	{
		static Gtk.Clipboard Clipboard { get { return Gtk.Clipboard.Get(Gdk.Selection.Clipboard); } }

		/// <summary>Copies the selection, or the caret line (with its line break) when nothing is selected.</summary>
		public static void Copy(TextEditorData data)
		{
			string text;
			if (data.IsSomethingSelected)
			{
				text = data.SelectedText;
			}
			else
			{
				DocumentLine line = data.Document.GetLine(data.Caret.Line);
				text = data.Document.GetTextAt(line.Offset, line.LengthIncludingDelimiter);
			}
			if (!string.IsNullOrEmpty(text))
				Clipboard.Text = text;
		}

		/// <summary>Copies the selection (or the caret line) and removes it.</summary>
		public static void Cut(TextEditorData data)
		{
			if (!data.CanEditSelection)
				return;
			Copy(data);
			data.Document.BeginAtomicUndo();
			if (data.IsSomethingSelected)
			{
				data.DeleteSelectedText();
			}
			else
			{
				DocumentLine line = data.Document.GetLine(data.Caret.Line);
				data.Document.Remove(line.Offset, line.LengthIncludingDelimiter);
			}
			data.Document.EndAtomicUndo();
		}

		/// <summary>Replaces the selection by the clipboard text.</summary>
		public static void Paste(TextEditorData data)
		{
			if (!data.CanEditSelection)
				return;
			string text = Clipboard.WaitForText();
			if (text != null)
				data.InsertAtCaret(text);
		}

		/// <summary>Empties the PRIMARY selection (the X11 middle-click buffer).</summary>
		public static void ClearPrimary()
		{
			Gtk.Clipboard.Get(Gdk.Selection.Primary).Clear();
		}
	}
}
