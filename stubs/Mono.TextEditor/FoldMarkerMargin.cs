// Part of the Mono.TextEditor stand-in: the margin with the [+]/[-] boxes that fold and unfold FoldSegments.
using System.Linq;

namespace Mono.TextEditor
{
	/// <summary>Shows a box on every line where a fold segment starts; a click on it folds or unfolds the segment.</summary>
	class FoldMarkerMargin : Margin
	{
		readonly TextEditor editor;

		internal FoldMarkerMargin(TextEditor editor)
		{
			this.editor = editor;
		}

		public override double Width { get { return 14; } }

		protected internal override void Draw(Cairo.Context cr, Cairo.Rectangle area, DocumentLine line, int lineNumber, double x, double y, double lineHeight)
		{
			Cairo.Color bg = editor.Colors.MarginBg, fg = editor.Colors.LineNumber;
			cr.Rectangle(x, y, Width, lineHeight);
			cr.SetSourceRGB(bg.R, bg.G, bg.B);
			cr.Fill();
			cr.SetSourceRGB(fg.R, fg.G, fg.B);
			cr.LineWidth = 1;
			FoldSegment start = editor.Document.GetStartFoldings(line).FirstOrDefault();
			double cx = x + Width / 2, cy = y + lineHeight / 2;
			if (start != null)
			{
				cr.Rectangle(cx - 4.5, cy - 4.5, 9, 9);
				cr.MoveTo(cx - 2.5, cy);
				cr.LineTo(cx + 2.5, cy);
				if (start.IsFolded)
				{
					cr.MoveTo(cx, cy - 2.5);
					cr.LineTo(cx, cy + 2.5);
				}
				cr.Stroke();
			}
			else if (editor.Document.FoldSegments.Any(f => !f.IsFolded && f.Offset < line.Offset && f.EndOffset >= line.Offset))
			{
				cr.MoveTo(cx, y);
				cr.LineTo(cx, y + lineHeight);
				cr.Stroke();
			}
		}

		protected internal override void MousePressed(MarginMouseEventArgs args)
		{
			base.MousePressed(args);
			FoldSegment segment = editor.Document.GetStartFoldings(args.LineSegment).FirstOrDefault();
			if (args.Button != 1 || segment == null)
				return;
			bool fold = !segment.IsFolded;
			segment.IsFolded = fold;
			editor.Document.ApplyFolding();
		}
	}
}
