using System;
using Cairo;
using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A container that paints a rounded, filled rectangle behind its single child, used for the
	/// search and go-to-line bars of the code listing.
	/// </summary>
	public class RoundedFrame : Bin
	{
		const int Border = 4;
		const double Radius = 6;

		Cairo.Color fillColor = new Cairo.Color(0.95, 0.95, 0.95);

		public RoundedFrame()
		{
			AppPaintable = true;
		}

		/// <summary>
		/// Sets the colour that fills the frame.
		/// </summary>
		public void SetFillColor(Cairo.Color color)
		{
			fillColor = color;
			QueueDraw();
		}

		protected override void OnSizeRequested(ref Requisition requisition)
		{
			requisition.Width = requisition.Height = 2 * Border;
			if (Child != null && Child.Visible)
			{
				Requisition child = Child.SizeRequest();
				requisition.Width += child.Width;
				requisition.Height += child.Height;
			}
		}

		protected override void OnSizeAllocated(Gdk.Rectangle allocation)
		{
			base.OnSizeAllocated(allocation);
			if (Child != null && Child.Visible)
				Child.SizeAllocate(new Gdk.Rectangle(allocation.X + Border, allocation.Y + Border,
					Math.Max(1, allocation.Width - 2 * Border), Math.Max(1, allocation.Height - 2 * Border)));
		}

		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			using (Context cr = Gdk.CairoHelper.Create(evnt.Window))
			{
				Gdk.Rectangle a = Allocation;
				double x = a.X + 0.5, y = a.Y + 0.5, w = a.Width - 1, h = a.Height - 1;
				cr.MoveTo(x + Radius, y);
				cr.Arc(x + w - Radius, y + Radius, Radius, -Math.PI / 2, 0);
				cr.Arc(x + w - Radius, y + h - Radius, Radius, 0, Math.PI / 2);
				cr.Arc(x + Radius, y + h - Radius, Radius, Math.PI / 2, Math.PI);
				cr.Arc(x + Radius, y + Radius, Radius, Math.PI, 3 * Math.PI / 2);
				cr.ClosePath();
				cr.SetSourceRGB(fillColor.R, fillColor.G, fillColor.B);
				cr.FillPreserve();
				cr.SetSourceRGB(fillColor.R * 0.7, fillColor.G * 0.7, fillColor.B * 0.7);
				cr.LineWidth = 1;
				cr.Stroke();
			}
			return base.OnExposeEvent(evnt);
		}
	}
}
