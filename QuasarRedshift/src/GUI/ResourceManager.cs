using System;
using System.Collections.Generic;
using System.IO;
using Gdk;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Hands out the pictures and texts that are embedded in the Redshift assembly under the
	/// "Quasar.Redshift.Resources." prefix. A GTK stock id ("gtk-...") gives the stock icon. Any
	/// other picture that is not embedded is drawn as a plain placeholder (a framed square whose
	/// colour follows from the name), so every icon name the interface asks for gives a usable
	/// picture. Pictures are cached by name and size.
	/// </summary>
	public class ResourceManager
	{
		const string ResourcePrefix = "Quasar.Redshift.Resources.";
		const int IconSize = 16;
		const int LargeWidth = 536, LargeHeight = 340;

		static readonly Dictionary<string, Pixbuf> cache = new Dictionary<string, Pixbuf>();

		/// <summary>
		/// Returns the icon with the given resource name (e.g. "Icon.Help.png") at its own size,
		/// 16 pixels for a placeholder.
		/// </summary>
		public Pixbuf GetIcon(string name)
		{
			return Load(name, 0);
		}

		/// <summary>
		/// Returns the icon with the given resource name scaled to size x size pixels.
		/// </summary>
		public static Pixbuf GetIcon(string name, int size)
		{
			return Load(name, size);
		}

		/// <summary>
		/// Returns the picture with the given resource name (e.g. "Large.Splashscreen.png") at its
		/// own size. A placeholder for a "Large." name has the size of the splash screen picture.
		/// </summary>
		public Pixbuf GetBitmap(string name)
		{
			return Load(name, 0);
		}

		/// <summary>
		/// Returns an embedded text resource of the Redshift assembly by its full name.
		/// </summary>
		public string GetText(string resourceName)
		{
			return GetText(typeof(ResourceManager), resourceName);
		}

		/// <summary>
		/// Returns an embedded text resource of the assembly of the given type by its full name.
		/// </summary>
		/// <exception cref="FileNotFoundException">The assembly holds no such resource.</exception>
		public static string GetText(Type type, string resourceName)
		{
			using (Stream stream = type.Assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null)
					throw new FileNotFoundException("Embedded resource not found: " + resourceName, resourceName);
				using (var reader = new StreamReader(stream))
					return reader.ReadToEnd();
			}
		}

		static Pixbuf Load(string name, int size)
		{
			string key = name + "@" + size;
			Pixbuf pixbuf;
			lock (cache)
			{
				if (cache.TryGetValue(key, out pixbuf))
					return pixbuf;
			}

			using (Stream stream = typeof(ResourceManager).Assembly.GetManifestResourceStream(ResourcePrefix + name))
			{
				if (stream != null)
					pixbuf = new Pixbuf(stream);
				else if (name.StartsWith("gtk-", StringComparison.Ordinal))
					pixbuf = RenderStockIcon(name);
				else
					pixbuf = CreatePlaceholder(name);
			}
			if (size > 0 && (pixbuf.Width != size || pixbuf.Height != size))
				pixbuf = pixbuf.ScaleSimple(size, size, InterpType.Bilinear);

			lock (cache)
				cache[key] = pixbuf;
			return pixbuf;
		}

		/// <summary>
		/// Renders a GTK stock icon (an action's stock id such as "gtk-open") at menu size; an
		/// unknown stock id gives a placeholder.
		/// </summary>
		static Pixbuf RenderStockIcon(string stockId)
		{
			var widget = new Gtk.Invisible();
			try
			{
				return widget.RenderIcon(stockId, Gtk.IconSize.Menu, null) ?? CreatePlaceholder(stockId);
			}
			finally
			{
				widget.Destroy();
			}
		}

		/// <summary>
		/// Draws a framed square (a wide rectangle for "Large." names) whose colour is derived
		/// from the name, so that different icons look different.
		/// </summary>
		static Pixbuf CreatePlaceholder(string name)
		{
			bool large = name.StartsWith("Large.", StringComparison.Ordinal);
			int width = large ? LargeWidth : IconSize, height = large ? LargeHeight : IconSize;

			uint hash = 17;
			foreach (char c in name)
				hash = hash * 31 + c;
			byte r = (byte)(64 + hash % 160), g = (byte)(64 + (hash / 160) % 160), b = (byte)(64 + (hash / 25600) % 160);

			var pixbuf = new Pixbuf(Colorspace.Rgb, true, 8, width, height);
			pixbuf.Fill(Rgba((byte)(r / 2), (byte)(g / 2), (byte)(b / 2)));
			using (var inner = new Pixbuf(Colorspace.Rgb, true, 8, width - 2, height - 2))
			{
				inner.Fill(Rgba(r, g, b));
				inner.CopyArea(0, 0, width - 2, height - 2, pixbuf, 1, 1);
			}
			return pixbuf;
		}

		static uint Rgba(byte r, byte g, byte b)
		{
			return ((uint)r << 24) | ((uint)g << 16) | ((uint)b << 8) | 0xFF;
		}
	}
}
