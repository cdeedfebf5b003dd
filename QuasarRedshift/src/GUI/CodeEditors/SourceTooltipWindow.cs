using Gtk;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// Base of the editor's tooltip windows: an undecorated popup with a thin frame, drawn in the
	/// theme's tooltip colours. Subclasses add their content with Add.
	/// </summary>
	public class SourceTooltipWindow : Gtk.Window
	{
		public SourceTooltipWindow() : base(WindowType.Popup)
		{
			Name = "gtk-tooltip";
			AppPaintable = true;
			BorderWidth = 6;
			Resizable = false;
			TypeHint = Gdk.WindowTypeHint.Tooltip;
		}

		/// <summary>
		/// Whether the window stays open while the mouse moves over it (for windows with buttons
		/// or links). Plain tooltips are not interactive.
		/// </summary>
		public virtual bool IsInteractive()
		{
			return false;
		}

		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			int w, h;
			GdkWindow.GetSize(out w, out h);
			Style.PaintFlatBox(Style, GdkWindow, StateType.Normal, ShadowType.Out, evnt.Area, this, "tooltip", 0, 0, w, h);
			GdkWindow.DrawRectangle(Style.DarkGC(StateType.Normal), false, 0, 0, w - 1, h - 1);
			return base.OnExposeEvent(evnt);
		}
	}
}
