// Stands in for Gtk.GLWidget (the OpenTK GTK# 2 GL widget): a DrawingArea that makes an OpenTK 2.0
// GraphicsContext on its X11 window (Mesa under Xvfb here) and raises Initialized, RenderFrame and
// ShuttingDown around it.
using System;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;

namespace Gtk
{
	/// <summary>
	/// A drawing area rendered with OpenGL. The context is made on the first expose, once the X11 window
	/// exists; every expose then makes it current, raises RenderFrame and swaps the buffers.
	/// </summary>
	public class GLWidget : DrawingArea
	{
		const string GdkLib = "libgdk-x11-2.0.so.0";
		const string X11Lib = "libX11.so.6";

		[DllImport(GdkLib)] static extern IntPtr gdk_x11_display_get_xdisplay(IntPtr display);
		[DllImport(GdkLib)] static extern IntPtr gdk_x11_drawable_get_xid(IntPtr drawable);
		[DllImport(GdkLib)] static extern IntPtr gdk_x11_screen_lookup_visual(IntPtr screen, uint xvisualid);
		[DllImport(GdkLib)] static extern IntPtr gdk_x11_visual_get_xvisual(IntPtr visual);
		[DllImport(X11Lib)] static extern IntPtr XVisualIDFromVisual(IntPtr visual);
		[DllImport(X11Lib)] static extern IntPtr XGetVisualInfo(IntPtr display, IntPtr mask, IntPtr template, out int count);
		[DllImport(X11Lib)] static extern int XFree(IntPtr data);

		readonly GraphicsMode graphicsMode;
		IGraphicsContext graphicsContext;
		IWindowInfo windowInfo;

		/// <summary>Raised once the GL context exists and is current.</summary>
		public event EventHandler Initialized;

		/// <summary>Raised on every expose with the context current; the buffers are swapped afterwards.</summary>
		public event EventHandler RenderFrame;

		/// <summary>Raised with the context current, before it is destroyed.</summary>
		public event EventHandler ShuttingDown;

		public GLWidget() : this(GetDefaultMode())
		{
		}

		public GLWidget(GraphicsMode mode)
		{
			graphicsMode = mode;
			// GL draws the whole window: GTK must neither paint a background nor buffer the drawing.
			DoubleBuffered = false;
			AppPaintable = true;
			// The X window must get the visual that OpenTK selects for the mode, or the context cannot be
			// made current on it.
			if (mode.Index.HasValue)
			{
				IntPtr visual = gdk_x11_screen_lookup_visual(Gdk.Screen.Default.Handle, (uint)mode.Index.Value.ToInt64());
				if (visual != IntPtr.Zero)
					Colormap = new Gdk.Colormap(new Gdk.Visual(visual), false);
			}
		}

		/// <summary>The default framebuffer format: the display's color depth, depth and stencil buffers, double buffered.</summary>
		public static GraphicsMode GetDefaultMode()
		{
			return GraphicsMode.Default;
		}

		/// <summary>The major OpenGL version of the context (0 before it exists).</summary>
		public int GlVersionMajor { get; private set; }

		/// <summary>The minor OpenGL version of the context.</summary>
		public int GlVersionMinor { get; private set; }

		/// <summary>The OpenGL extensions of the context, separated by spaces.</summary>
		public string Extensions { get; private set; }

		/// <summary>Makes the widget's context current on the calling thread.</summary>
		public void MakeCurrent()
		{
			if (graphicsContext != null)
				graphicsContext.MakeCurrent(windowInfo);
		}

		void CreateContext()
		{
			IntPtr display = gdk_x11_display_get_xdisplay(Display.Handle);
			IntPtr xid = gdk_x11_drawable_get_xid(GdkWindow.Handle);
			IntPtr root = gdk_x11_drawable_get_xid(RootWindow.Handle);
			IntPtr template = Marshal.AllocHGlobal(128);
			try
			{
				for (int i = 0; i < 128; i++)
					Marshal.WriteByte(template, i, 0);
				// XVisualInfo.visualid follows the Visual pointer; mask 1 is VisualIDMask.
				Marshal.WriteIntPtr(template, IntPtr.Size, XVisualIDFromVisual(gdk_x11_visual_get_xvisual(Visual.Handle)));
				int count;
				IntPtr visualInfo = XGetVisualInfo(display, new IntPtr(1), template, out count);
				windowInfo = Utilities.CreateX11WindowInfo(display, Screen.Number, xid, root, visualInfo);
				if (visualInfo != IntPtr.Zero)
					XFree(visualInfo);
			}
			finally
			{
				Marshal.FreeHGlobal(template);
			}
			graphicsContext = new GraphicsContext(graphicsMode, windowInfo);
			graphicsContext.MakeCurrent(windowInfo);
			((IGraphicsContextInternal)graphicsContext).LoadAll();

			string version = GL.GetString(StringName.Version) ?? string.Empty;
			string[] parts = version.Split(' ')[0].Split('.');
			int major, minor;
			GlVersionMajor = parts.Length > 0 && int.TryParse(parts[0], out major) ? major : 0;
			GlVersionMinor = parts.Length > 1 && int.TryParse(parts[1], out minor) ? minor : 0;
			Extensions = GL.GetString(StringName.Extensions) ?? string.Empty;

			if (Initialized != null)
				Initialized(this, EventArgs.Empty);
		}

		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			if (graphicsContext == null)
				CreateContext();
			else
				MakeCurrent();
			if (RenderFrame != null)
				RenderFrame(this, EventArgs.Empty);
			graphicsContext.SwapBuffers();
			return true;
		}

		protected override bool OnConfigureEvent(Gdk.EventConfigure evnt)
		{
			bool result = base.OnConfigureEvent(evnt);
			if (graphicsContext != null)
				graphicsContext.Update(windowInfo);
			return result;
		}

		protected override void OnUnrealized()
		{
			if (graphicsContext != null)
			{
				MakeCurrent();
				if (ShuttingDown != null)
					ShuttingDown(this, EventArgs.Empty);
				graphicsContext.Dispose();
				graphicsContext = null;
				windowInfo.Dispose();
				windowInfo = null;
			}
			base.OnUnrealized();
		}
	}
}
