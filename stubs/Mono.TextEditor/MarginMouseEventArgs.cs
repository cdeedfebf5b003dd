// Stands in for Mono.TextEditor.MarginMouseEventArgs: a mouse event on a margin of the editor.
using System;

namespace Mono.TextEditor
{
	/// <summary>A click or move on a margin: the button, the line under the mouse and the position.</summary>
	public class MarginMouseEventArgs : EventArgs
	{
		public MarginMouseEventArgs(TextEditor editor, Gdk.EventType type, uint button, double x, double y, Gdk.ModifierType modifierState)
		{
			Editor = editor;
			Type = type;
			Button = button;
			X = x;
			Y = y;
			ModifierState = modifierState;
			LineNumber = editor.YToLine(y);
		}

		public TextEditor Editor { get; private set; }
		public Gdk.EventType Type { get; private set; }
		public uint Button { get; private set; }
		public double X { get; private set; }
		public double Y { get; private set; }
		public Gdk.ModifierType ModifierState { get; private set; }

		/// <summary>The 1-based line under the mouse.</summary>
		public int LineNumber { get; private set; }
		public DocumentLine LineSegment { get { return Editor.GetLine(LineNumber); } }
	}
}
