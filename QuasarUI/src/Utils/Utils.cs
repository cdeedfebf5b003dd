/*
 * Holds event data for context-menu requests, plus extension helpers. They attach a context menu,
 * flatten 2D arrays in row order and convert System.Drawing images to GTK Pixbufs through PNG.
 * Null-tolerant Dispose and Release helpers clear the caller's variable after acting, and Addref
 * bumps a count only when the object is non-null.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Gtk;
using Gdk;
using sd = System.Drawing;
using sdi = System.Drawing.Imaging;

namespace Quasar.UI.Utils
{
	public class ContextMenuEventArgs : EventArgs
	{
		private Gtk.Widget widget;
		private Gdk.Window window;
		public Gdk.Point MousePosition;
		private bool rightClick;

		public ContextMenuEventArgs (Gtk.Widget widget, Gdk.Window window, bool rightClick, Gdk.Point MousePosition)
		{
			this.widget = widget;
			this.window = window;
			this.rightClick = rightClick;
			this.MousePosition = MousePosition;
		}

		public Gtk.Widget Widget {
			get { return widget; }
		}

		public Gdk.Window Window {
			get { return window; }
		}

		public bool RightClick {
			get { return rightClick; }
		}
	}
	
	

	public static class Utils
	{
		public static void AddContextMenu (this Gtk.Widget widget, EventHandler<ContextMenuEventArgs> handler)
		{
			// Only the helper is constructed here, with the widget and handler; the returned
			// object is not kept.
			var x = new ContextMenuHelper (widget, handler);
		}
		
		public static IEnumerable<T> Flatten<T>(this T[,] map)
		{
			for(int row = 0; row < map.GetLength(0); row++) {
				for(int col = 0; col < map.GetLength(1); col++) {
					// Row order: [[1,2],[3,4]] yields 1, 2, 3, 4; enumeration is lazy, so the
					// array is read as items are consumed.
					yield return map[row,col];
				}
			}
		}
		
		public static Pixbuf ToPixbuf(this sd.Image image)
		{
			using (MemoryStream stream = new MemoryStream ()) {
				image.Save (stream, sdi.ImageFormat.Png);
				// The stream is rewound after saving so Pixbuf reads the PNG from its start.
				stream.Position = 0;
				return new Pixbuf (stream);
			}			
		}
		
		public static void Dispose<T>(ref T obj) where T:class,IDisposable
		{
			if(obj!=null) {
				obj.Dispose();
				// Setting the caller's reference to null makes a repeat call do nothing.
				obj = null;
			}
		}
		
		public static void Addref<T>(T obj) where T:class,Quasar.Computations.IRefCountable
		{
			if(obj!=null) obj.Addref();
		}
		
		public static void Release<T>(ref T obj) where T:class,Quasar.Computations.IRefCountable
		{
			if(obj != null) {
				((Quasar.Computations.IRefCountable)obj).Release();
				// Drops one reference and clears the variable, so the caller cannot use the object
				// after releasing it.
				obj = null;
			}
		}
	}
}
