using System;
using System.Linq;
using System.Reflection;
using Gdk;
using Gtk;

namespace Quasar.Redshift.GUI.Dialogs
{
	/// <summary>
	/// The banner of the About dialog: the "About.Image.png" picture with the names and versions
	/// of the loaded Quasar assemblies scrolling upwards over it. The scrolling runs on a GLib
	/// timer whose source id is TimerHandle; the owner removes it when the dialog closes.
	/// </summary>
	public class ScrollBox : DrawingArea
	{
		const uint TimerInterval = 40;
		const int LineSpacing = 4;

		readonly Pixbuf image;
		readonly Pango.Layout layout;
		int scroll;

		/// <summary>
		/// The GLib source id of the scroll timer.
		/// </summary>
		public uint TimerHandle { get; private set; }

		public ScrollBox()
		{
			image = Core.RedshiftCore.Resources.GetBitmap("About.Image.png");

			string text = string.Join("\n", AppDomain.CurrentDomain.GetAssemblies()
				.Select(a => a.GetName())
				.Where(n => n.Name.StartsWith("Quasar") || n.Name == "Redshift" || n.Name == "Spectroscope")
				.OrderBy(n => n.Name)
				.Select(n => string.Format("{0} {1}", n.Name, n.Version)));
			layout = CreatePangoLayout(text);
			layout.Alignment = Pango.Alignment.Center;
			layout.Spacing = LineSpacing * (int)Pango.Scale.PangoScale;
			// The box fits both the picture and the text, so that a picture smaller than the text
			// (the placeholder of a missing resource) neither wraps nor cuts the lines.
			int w, h;
			layout.GetPixelSize(out w, out h);
			layout.Width = Math.Max(image.Width, w) * (int)Pango.Scale.PangoScale;
			SetSizeRequest(Math.Max(image.Width, w), Math.Max(image.Height, h));
			scroll = Math.Max(image.Height, h);

			TimerHandle = GLib.Timeout.Add(TimerInterval, ScrollDown);
		}

		/// <summary>
		/// Moves the text one pixel up; once it has left the top it starts again below the bottom.
		/// </summary>
		bool ScrollDown()
		{
			int w, h;
			layout.GetPixelSize(out w, out h);
			if (--scroll < -h)
				scroll = Allocation.Height;
			QueueDraw();
			return true;
		}

		protected override bool OnExposeEvent(EventExpose evnt)
		{
			int x = Math.Max(0, (Allocation.Width - image.Width) / 2);
			GdkWindow.DrawPixbuf(Style.BlackGC, image, 0, 0, x, 0, image.Width, image.Height, RgbDither.None, 0, 0);
			GdkWindow.DrawLayout(Style.TextGC(StateType.Normal), Math.Max(0, (Allocation.Width - layout.Width / (int)Pango.Scale.PangoScale) / 2), scroll, layout);
			return true;
		}

		protected override void OnDestroyed()
		{
			layout.Dispose();
			base.OnDestroyed();
		}
	}
}
