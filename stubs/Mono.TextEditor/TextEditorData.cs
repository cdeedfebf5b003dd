// Stands in for Mono.TextEditor.TextEditorData: the editing state (document, caret, selection) the edit actions
// (ClipboardActions, DeleteActions, CaretMoveActions) work on.
namespace Mono.TextEditor
{
	/// <summary>The document, caret and selection of one editor, as the edit actions see them.</summary>
	public class TextEditorData
	{
		internal TextEditorData(TextEditor editor)
		{
			Parent = editor;
		}

		/// <summary>The editor this data belongs to.</summary>
		internal TextEditor Parent { get; private set; }
		public TextDocument Document { get { return Parent.Document; } }
		public Caret Caret { get { return Parent.Caret; } }
		internal bool IsSomethingSelected { get { return Parent.IsSomethingSelected; } }
		internal string SelectedText { get { return Parent.SelectedText; } }

		/// <summary>Whether the user may edit the caret line (and every selected line).</summary>
		internal bool CanEditSelection
		{
			get
			{
				foreach (DocumentLine line in Parent.SelectedLines)
				{
					if (!Document.CanEdit(line.LineNumber))
						return false;
				}
				return true;
			}
		}

		internal void DeleteSelectedText()
		{
			Parent.DeleteSelectedText();
		}

		internal void InsertAtCaret(string text)
		{
			Parent.InsertAtCaret(text);
		}
	}
}
