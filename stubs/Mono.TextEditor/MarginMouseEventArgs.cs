// Stands in for Mono.TextEditor.MarginMouseEventArgs: a mouse event on a margin of the editor.
using System;

namespace Mono.TextEditor
{
	/// <summary>A click on a margin: the button and the line under the mouse.</summary>
	public class MarginMouseEventArgs : EventArgs
	{
		readonly TextEditor editor;

		internal MarginMouseEventArgs(TextEditor editor, uint button, double y)
		{
			this.editor = editor;
			Button = button;
			LineNumber = editor.YToLine(y);
		}

		public uint Button { get; private set; }

		/// <summary>The 1-based line under the mouse.</summary>
		public int LineNumber { get; private set; }
		internal DocumentLine LineSegment { get { return editor.GetLine(LineNumber); } }
	}
}
