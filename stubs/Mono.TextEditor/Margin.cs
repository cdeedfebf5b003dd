// Stands in for Mono.TextEditor.Margin: the base of the strips drawn left of the editor's text.
using System;

namespace Mono.TextEditor
{
	/// <summary>
	/// A strip left of the text (icons, line numbers, folds, or one of the caller's). The editor lays the visible
	/// margins out from left to right, sets XOffset and calls Draw for every visible line.
	/// </summary>
	public abstract class Margin
	{
		/// <summary>The width in pixels.</summary>
		public abstract double Width { get; }

		internal bool IsVisible { get; set; } = true;

		/// <summary>The x position of the margin in the editor.</summary>
		public double XOffset { get; internal set; }

		public event EventHandler<MarginMouseEventArgs> ButtonPressed;

		/// <summary>Draws the part of the margin beside one line; x, y are its top left, lineHeight its height.</summary>
		protected internal abstract void Draw(Cairo.Context cr, Cairo.Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight);

		protected internal virtual void MousePressed(MarginMouseEventArgs args)
		{
			if (ButtonPressed != null)
				ButtonPressed(this, args);
		}
	}
}
