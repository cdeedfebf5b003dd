using System;
using Gtk;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Raises a context menu request for a widget when it is right-clicked or when the menu key
	/// (or Shift+F10) is pressed on it. The handler receives the widget, the window and the
	/// pointer position of the request, and pops up its menu.
	/// </summary>
	public class ContextMenuHelper
	{
		const uint RightButton = 3;

		readonly Widget widget;
		readonly EventHandler<ContextMenuEventArgs> handler;

		public ContextMenuHelper(Widget widget, EventHandler<ContextMenuEventArgs> handler)
		{
			this.widget = widget;
			this.handler = handler;
			widget.Events |= Gdk.EventMask.ButtonPressMask;
			widget.ButtonPressEvent += Widget_ButtonPressEvent;
			widget.PopupMenu += Widget_PopupMenu;
		}

		[GLib.ConnectBefore]
		void Widget_ButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			if (args.Event.Type == Gdk.EventType.ButtonPress && args.Event.Button == RightButton)
			{
				handler(widget, new ContextMenuEventArgs(widget, args.Event.Window, true,
					new Gdk.Point((int)args.Event.X, (int)args.Event.Y)));
				// A tree view would otherwise change its selection under the menu.
				args.RetVal = !(widget is TreeView);
			}
		}

		void Widget_PopupMenu(object o, PopupMenuArgs args)
		{
			handler(widget, new ContextMenuEventArgs(widget, widget.GdkWindow, false, new Gdk.Point(0, 0)));
			args.RetVal = true;
		}
	}
}
