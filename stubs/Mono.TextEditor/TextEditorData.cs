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
		public TextEditor Parent { get; private set; }
		public TextDocument Document { get { return Parent.Document; } }
		public Caret Caret { get { return Parent.Caret; } }
		public TextEditorOptions Options { get { return Parent.Options; } }

		public Selection MainSelection
		{
			get { return Parent.MainSelection; }
			set { Parent.MainSelection = value; }
		}

		public bool IsSomethingSelected { get { return Parent.IsSomethingSelected; } }
		public TextSegment SelectionRange { get { return Parent.SelectionRange; } }
		public string SelectedText { get { return Parent.SelectedText; } }

		/// <summary>Whether the user may edit the caret line (and every selected line).</summary>
		public bool CanEditSelection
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

		public void DeleteSelectedText()
		{
			Parent.DeleteSelectedText();
		}

		public void InsertAtCaret(string text)
		{
			Parent.InsertAtCaret(text);
		}
	}
}
