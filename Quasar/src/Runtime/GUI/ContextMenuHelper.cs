using System;
using Gdk;
using Gtk;

namespace Quasar.Runtime.GUI {
    /// <summary>
    /// Raises a context-menu event for a widget: on a right click (with the mouse position) and
    /// on the keyboard's popup-menu key (position 0,0).
    /// </summary>
    public class ContextMenuHelper
    {
        private readonly Widget widget;
        private readonly EventHandler<ContextMenuEventArgs> handler;

        public ContextMenuHelper(Widget widget, EventHandler<ContextMenuEventArgs> handler)
        {
            this.widget = widget;
            this.handler = handler;
            widget.AddEvents((int)EventMask.ButtonPressMask);
            widget.ButtonPressEvent += OnButtonPress;
            widget.PopupMenu += OnPopupMenu;
        }

        /// <summary>
        /// Attaches handler to the context-menu events of widget.
        /// </summary>
        public static ContextMenuHelper Add(Widget widget, EventHandler<ContextMenuEventArgs> handler)
        {
            return new ContextMenuHelper(widget, handler);
        }

        [GLib.ConnectBefore]
        private void OnButtonPress(object sender, ButtonPressEventArgs args)
        {
            EventButton evnt = args.Event;
            if (evnt.Button != 3 || evnt.Type != EventType.ButtonPress)
                return;
            handler(widget, new ContextMenuEventArgs(widget, evnt.Window, true, new Point((int)evnt.X, (int)evnt.Y)));
            args.RetVal = true;
        }

        private void OnPopupMenu(object sender, PopupMenuArgs args)
        {
            handler(widget, new ContextMenuEventArgs(widget, widget.GdkWindow, false, new Point(0, 0)));
            args.RetVal = true;
        }
    }
}
