// Stands in for Mono.TextEditor.IconMargin: the leftmost margin, where breakpoints and bookmarks are clicked.
namespace Mono.TextEditor
{
	/// <summary>The icon strip on the far left; callers listen to ButtonPressed to toggle breakpoints.</summary>
	public class IconMargin : Margin
	{
		readonly TextEditor editor;

		internal IconMargin(TextEditor editor)
		{
			this.editor = editor;
		}

		public override double Width { get { return 18; } }

		protected internal override void Draw(Cairo.Context cr, Cairo.Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
		{
			cr.Rectangle(x, y, Width, lineHeight);
			cr.SetSourceRGB(editor.Colors.MarginBg.R, editor.Colors.MarginBg.G, editor.Colors.MarginBg.B);
			cr.Fill();
			cr.MoveTo(x + Width - 0.5, y);
			cr.LineTo(x + Width - 0.5, y + lineHeight);
			cr.SetSourceRGB(editor.Colors.MarginLine.R, editor.Colors.MarginLine.G, editor.Colors.MarginLine.B);
			cr.LineWidth = 1;
			cr.Stroke();
		}
	}
}
