using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A tree view cell drawn by the Draw delegate with Cairo, e.g. the bar charts of the profiler
	/// comparison. The cell data function sets Draw for each row before the cell is rendered.
	/// </summary>
	public class CustomCellRenderer : CellRenderer
	{
		const int MinWidth = 100, MinHeight = 16;

		public delegate void DrawDelegate(Cairo.Context ctx, Cairo.Rectangle rect);

		/// <summary>
		/// Draws the cell into rect (the cell area less the padding); null leaves the cell empty.
		/// </summary>
		public DrawDelegate Draw;

		public override void GetSize(Widget widget, ref Gdk.Rectangle cell_area, out int x_offset, out int y_offset, out int width, out int height)
		{
			x_offset = y_offset = 0;
			width = MinWidth + 2 * (int)Xpad;
			height = MinHeight + 2 * (int)Ypad;
		}

		protected override void Render(Gdk.Drawable window, Widget widget, Gdk.Rectangle background_area, Gdk.Rectangle cell_area, Gdk.Rectangle expose_area, CellRendererState flags)
		{
			if (Draw == null)
				return;
			using (Cairo.Context ctx = Gdk.CairoHelper.Create(window))
			{
				ctx.Rectangle(expose_area.X, expose_area.Y, expose_area.Width, expose_area.Height);
				ctx.Clip();
				Draw(ctx, new Cairo.Rectangle(cell_area.X + Xpad, cell_area.Y + Ypad, cell_area.Width - 2 * Xpad, cell_area.Height - 2 * Ypad));
			}
		}
	}
}
