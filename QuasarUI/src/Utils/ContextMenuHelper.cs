using System;

using Gtk;
using Gdk;

namespace Quasar.UI.Utils
{
	/// <summary>
	/// Raises a context-menu event for a widget: on a right click (with the mouse position) and on
	/// the keyboard's popup-menu key (position 0,0). The widget's signal handlers keep the helper
	/// alive, so callers need not store it.
	/// </summary>
	public class ContextMenuHelper
	{
		private readonly Gtk.Widget widget;
		private readonly EventHandler<ContextMenuEventArgs> handler;

		public ContextMenuHelper (Gtk.Widget widget, EventHandler<ContextMenuEventArgs> handler)
		{
			this.widget = widget;
			this.handler = handler;
			widget.AddEvents ((int)EventMask.ButtonPressMask);
			widget.ButtonPressEvent += OnButtonPress;
			widget.PopupMenu += OnPopupMenu;
		}

		[GLib.ConnectBefore]
		private void OnButtonPress (object sender, ButtonPressEventArgs args)
		{
			EventButton evnt = args.Event;
			if (evnt.Button != 3 || evnt.Type != EventType.ButtonPress)
				return;
			handler (widget, new ContextMenuEventArgs (widget, evnt.Window, true, new Gdk.Point ((int)evnt.X, (int)evnt.Y)));
			args.RetVal = true;
		}

		private void OnPopupMenu (object sender, PopupMenuArgs args)
		{
			handler (widget, new ContextMenuEventArgs (widget, widget.GdkWindow, false, new Gdk.Point (0, 0)));
			args.RetVal = true;
		}
	}
}
