// Part of the Mono.TextEditor stand-in: the margin that shows line numbers (Mono.TextEditor's GutterMargin).
namespace Mono.TextEditor
{
	/// <summary>Draws the 1-based line numbers right-aligned; wide enough for the largest number.</summary>
	class LineNumberMargin : Margin
	{
		readonly TextEditor editor;

		internal LineNumberMargin(TextEditor editor)
		{
			this.editor = editor;
		}

		public override double Width
		{
			get { return editor.CharWidth * System.Math.Max(3, editor.Document.LineCount.ToString().Length) + 8; }
		}

		protected internal override void Draw(Cairo.Context cr, Cairo.Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
		{
			Cairo.Color bg = editor.Colors.MarginBg, fg = lineNumber == editor.Caret.Line ? editor.Colors.Text : editor.Colors.LineNumber;
			cr.Rectangle(x, y, Width, lineHeight);
			cr.SetSourceRGB(bg.R, bg.G, bg.B);
			cr.Fill();
			using (Pango.Layout layout = editor.CreatePangoLayout(lineNumber.ToString()))
			{
				int w, h;
				layout.GetPixelSize(out w, out h);
				cr.MoveTo(x + Width - 4 - w, y + (lineHeight - h) / 2);
				cr.SetSourceRGB(fg.R, fg.G, fg.B);
				Pango.CairoHelper.ShowLayout(cr, layout);
			}
		}
	}
}
