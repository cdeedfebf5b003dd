/*
 * Wraps a 150-pixel horizontal scale with the given range, step and start value in a toolbar item.
 * The value is printed left of the bar, and the scale is exposed as Slider.
 */
using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	public class ToolbarSlider : Gtk.ToolItem
	{
		public ToolbarSlider (double min, double max, double step, double value)
		{
			hscale = new HScale (min, max, step);
			hscale.WidthRequest = 150;
			hscale.Value = value;
			hscale.ValuePos = PositionType.Left;
			hscale.Show ();
			base.Add (hscale);
			base.Show ();
		}

		private HScale hscale;

		public HScale Slider
		{
			get { return hscale; }
		}
	}
}
