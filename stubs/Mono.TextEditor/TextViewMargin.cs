// Stands in for Mono.TextEditor.TextViewMargin: the text area of the editor, seen as the last margin.
namespace Mono.TextEditor
{
	/// <summary>The text area. Its XOffset is where the text starts; Gtk.TextView draws the text itself.</summary>
	public class TextViewMargin : Margin
	{
		readonly TextEditor editor;

		/// <summary>The Pango layout of one line, handed to background markers.</summary>
		public class LayoutWrapper
		{
			internal LayoutWrapper(Pango.Layout layout)
			{
				Layout = layout;
			}

			public Pango.Layout Layout { get; private set; }
		}

		internal TextViewMargin(TextEditor editor)
		{
			this.editor = editor;
		}

		public override double Width { get { return editor.Allocation.Width - XOffset; } }

		protected internal override void Draw(Cairo.Context cr, Cairo.Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
		{
			// Gtk.TextView paints the text area itself (TextEditor.OnExposeEvent); this paints one line the same way.
			using (Pango.Layout layout = editor.CreatePangoLayout(line.Length > 0 ? editor.Document.GetTextAt(line.Segment) : string.Empty))
			{
				cr.MoveTo(x + editor.LeftMargin, y + editor.PixelsAboveLines);
				Pango.CairoHelper.ShowLayout(cr, layout);
			}
		}
	}
}
