using System;
using Cairo;
using Gtk;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Writes what a widget shows on screen to a one-page PDF file (A4), under a title line. The
	/// picture is scaled down to fit the page and never scaled up.
	/// </summary>
	public class CairoPdfExporter
	{
		const double PageWidth = 595, PageHeight = 842, Margin = 36, TitleHeight = 28;

		readonly Container widget;
		readonly string title;
		readonly bool useLandscape;

		public CairoPdfExporter(Container widget, string title, bool useLandscape)
		{
			this.widget = widget;
			this.title = title;
			this.useLandscape = useLandscape;
		}

		/// <summary>
		/// Captures the widget and writes the PDF. The widget must be on screen.
		/// </summary>
		public void GeneratePdf(string fileName)
		{
			if (widget.GdkWindow == null || !widget.IsMapped)
				throw new InvalidOperationException("Only a widget that is shown on screen can be exported.");

			Gdk.Rectangle area = widget.Allocation;
			// A widget with its own window is drawn from (0, 0) of that window, otherwise from its
			// allocation within the parent window.
			int x = widget.IsNoWindow ? area.X : 0, y = widget.IsNoWindow ? area.Y : 0;
			Gdk.Pixbuf picture = Gdk.Pixbuf.FromDrawable(widget.GdkWindow, widget.GdkWindow.Colormap, x, y, 0, 0, area.Width, area.Height);

			double pageW = useLandscape ? PageHeight : PageWidth, pageH = useLandscape ? PageWidth : PageHeight;
			using (var surface = new PdfSurface(fileName, pageW, pageH))
			using (var cr = new Context(surface))
			{
				cr.SetSourceRGB(0, 0, 0);
				cr.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
				cr.SetFontSize(14);
				cr.MoveTo(Margin, Margin + 14);
				cr.ShowText(title ?? string.Empty);

				double availW = pageW - 2 * Margin, availH = pageH - 2 * Margin - TitleHeight;
				double scale = Math.Min(1.0, Math.Min(availW / picture.Width, availH / picture.Height));
				cr.Translate(Margin, Margin + TitleHeight);
				cr.Scale(scale, scale);
				Gdk.CairoHelper.SetSourcePixbuf(cr, picture, 0, 0);
				cr.Paint();
				cr.ShowPage();
			}
			picture.Dispose();
		}
	}
}
