// Stands in for Mono.TextEditor.Caret: the editor's insertion point (the buffer's insert mark).
using System;
using Gtk;

namespace Mono.TextEditor
{
	/// <summary>The caret of an editor: offset, 1-based line/column and the PositionChanged event.</summary>
	public class Caret
	{
		readonly TextEditor editor;
		DocumentLocation last;

		internal Caret(TextEditor editor)
		{
			this.editor = editor;
		}

		TextBuffer Buffer { get { return editor.Document.Buffer; } }

		/// <summary>Raised after the caret moved, with the location it had before.</summary>
		public event EventHandler<DocumentLocationEventArgs> PositionChanged;

		/// <summary>When set, moving the caret keeps the selection anchor where it is.</summary>
		public bool PreserveSelection { get; set; }

		public int Offset
		{
			get { return Buffer.GetIterAtMark(Buffer.InsertMark).Offset; }
			set
			{
				TextIter it = editor.Document.IterAt(value);
				if (PreserveSelection)
					Buffer.MoveMark(Buffer.InsertMark, it);
				else
					Buffer.PlaceCursor(it);
				CheckMoved();
			}
		}

		public DocumentLocation Location
		{
			get { return editor.Document.OffsetToLocation(Offset); }
			set { Offset = editor.Document.LocationToOffset(value); }
		}

		public int Line
		{
			get { return Location.Line; }
			set { Location = new DocumentLocation(value, Column); }
		}

		public int Column
		{
			get { return Location.Column; }
			set { Location = new DocumentLocation(Line, value); }
		}

		/// <summary>Raises PositionChanged when the caret is not where it was last seen.</summary>
		internal void CheckMoved()
		{
			DocumentLocation now = Location;
			if (now == last)
				return;
			DocumentLocation before = last;
			last = now;
			if (PositionChanged != null)
				PositionChanged(this, new DocumentLocationEventArgs(before));
		}
	}
}
