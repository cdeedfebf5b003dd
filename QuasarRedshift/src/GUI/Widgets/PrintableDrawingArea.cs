using System;
using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A drawing area whose content is drawn by the OnDraw handlers on a Cairo context, so the
	/// same drawing code can target the screen or any other Cairo surface.
	/// </summary>
	public class PrintableDrawingArea : DrawingArea
	{
		/// <summary>
		/// The Cairo context to draw on; it is disposed after the handlers return.
		/// </summary>
		public class DrawEventArgs : EventArgs
		{
			public readonly Cairo.Context context;

			public DrawEventArgs(Cairo.Context context)
			{
				this.context = context;
			}
		}

		/// <summary>
		/// Raised for every expose of the area, with a context clipped to the exposed region.
		/// </summary>
		public event EventHandler<DrawEventArgs> OnDraw;

		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			if (OnDraw != null)
			{
				using (Cairo.Context ctx = Gdk.CairoHelper.Create(GdkWindow))
				{
					Gdk.CairoHelper.Region(ctx, evnt.Region);
					ctx.Clip();
					OnDraw(this, new DrawEventArgs(ctx));
				}
			}
			return true;
		}
	}
}
