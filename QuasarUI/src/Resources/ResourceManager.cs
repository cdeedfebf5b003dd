/*
 * Static helpers for loading icons and embedded text. GetIcon first tries the current GTK icon
 * theme, then a PNG embedded under "Quasar.UI.Resources.Png.". On any exception it logs the
 * message and retries with the stock missing-image icon. If that also fails, it draws a
 * placeholder. GetText reads a manifest resource under the "Quasar.src." prefix.
 */
using System;
using System.IO;
using System.Reflection;
using Gtk;
using Gdk;
using Mono.Unix;

namespace Quasar.UI.Resources
{
	public class ResourceManager
	{
		public ResourceManager ()
		{
		}

		public static Pixbuf GetIcon (string name)
		{
			return GetIcon(name, 16);
		}

		public static Pixbuf GetIcon (string name, int size)
		{
			try {
				if (Gtk.IconTheme.Default.HasIcon(name))
					return Gtk.IconTheme.Default.LoadIcon (name, size, IconLookupFlags.UseBuiltin);
				else return Pixbuf.LoadFromResource("Quasar.UI.Resources.Png." + name);
			}
			catch(Exception e) {
				Console.Error.WriteLine(e.Message);
				
				// This guard stops the recursion: if the missing-image icon itself fails, a drawn
				// image is returned instead.
				if(name != Gtk.Stock.MissingImage)
					return GetIcon(Gtk.Stock.MissingImage, size);
				else return CreateMissingImage(size);
			}
		}
		
		/// <summary>
		/// Draws a white square with a black one-pixel border and a red X inset by a quarter of the
		/// size; size 16 draws lines from (4,4) to (11,11) and from (11,4) to (4,11).
		/// </summary>
		private static Pixbuf CreateMissingImage(int size)
		{
			Pixmap pixmap = new Pixmap(Gdk.Screen.Default.RootWindow, size, size);
			Gdk.GC gc = new Gdk.GC(pixmap);
			gc.RgbFgColor = new Color(255, 255, 255);
			pixmap.DrawRectangle(gc, true, 0, 0, size, size);
			gc.RgbFgColor = new Color(0, 0, 0);
			pixmap.DrawRectangle(gc, false, 0, 0, size - 1, size - 1);
			gc.SetLineAttributes(3, Gdk.LineStyle.Solid, Gdk.CapStyle.Round, Gdk.JoinStyle.Round);
			gc.RgbFgColor = new Color(255, 0, 0);
			pixmap.DrawLine(gc, size / 4, size / 4, size - 1 - size / 4, size - 1 - size / 4);
			pixmap.DrawLine(gc, size - 1 -  size / 4, size / 4, size / 4, size - 1 - size / 4);
			return Pixbuf.FromDrawable(pixmap, pixmap.Colormap, 0, 0, 0, 0, size, size);
		}
		
		public static string GetText(Type type, string resourceName)
		{
			// The name is appended to the prefix, so "a.txt" looks up "Quasar.src.a.txt" in the
			// assembly that defines type.
			System.IO.Stream manifestResourceStream = type.Assembly.GetManifestResourceStream("Quasar.src." + resourceName);
			StreamReader reader = new StreamReader(manifestResourceStream);
			return reader.ReadToEnd();
		}
	}
}
