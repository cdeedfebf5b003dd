/*
 * Small GTK helpers: a one-time initialization flag, an icon loader that falls back step by step
 * until it can return an image, and an action-group lookup.
 */
using System;
using Gtk;
using Gdk;

namespace Stetic {
	internal class Gui
	{
		static bool initialized = false;

		internal static void Initialize (Gtk.Widget iconRenderer)
		{
			// Repeated calls return at once; the call only sets the flag.
			if (initialized)
				return;
			
			initialized = true;
		}
	}

	internal class IconLoader
	{
		public static Gdk.Pixbuf LoadIcon (Gtk.Widget widget, string name, IconSize size)
		{
			// Tries the widget's stock rendering first, then the default icon theme at the width
			// matching the size, then the missing-image icon, and finally a drawn placeholder.
			Pixbuf pix = widget.RenderIcon (name, size, null);
			if (pix != null)
				return pix;
			else {
				int width, height;
				Gtk.Icon.SizeLookup (size, out width, out height);
				try {
					return IconTheme.Default.LoadIcon (name, width, 0);
				} catch (Exception) {
					// The recursion stops after one retry, because the retry uses the
					// missing-image name itself.
					if (name != "gtk-missing-image")
						return LoadIcon (widget, "gtk-missing-image", size);
					else {
						// The placeholder is a white square of the icon's width, with a black
						// border and a red cross drawn through it.
						Pixmap pm = new Pixmap (Gdk.Screen.Default.RootWindow, width, width);
						Gdk.GC gc = new Gdk.GC (pm);
						gc.RgbFgColor = new Gdk.Color (255, 255, 255);
						pm.DrawRectangle (gc, true, 0, 0, width, width);
						gc.RgbFgColor = new Gdk.Color (0, 0, 0);
						pm.DrawRectangle (gc, false, 0, 0, width-1, width-1);
						gc.SetLineAttributes (3, Gdk.LineStyle.Solid, Gdk.CapStyle.Round, Gdk.JoinStyle.Round);
						gc.RgbFgColor = new Gdk.Color (255, 0, 0);
						pm.DrawLine (gc, width/4, width/4, width-1-width/4, width-1-width/4);
						pm.DrawLine (gc, width-1-width/4, width/4, width/4, width-1-width/4);
						return Pixbuf.FromDrawable (pm, pm.Colormap, 0, 0, 0, 0, width, width);
					}
				}
			}
		}
	}
	
	internal class ActionGroups
	{
		public static ActionGroup GetActionGroup (Type type)
		{
			return GetActionGroup (type.FullName);
		}
		
		public static ActionGroup GetActionGroup (string name)
		{
			// No action group is returned for any name.
			return null;
		}
	}
}
