/*
 * Carries a context-menu request to event handlers: the widget and Gdk window it concerns, whether
 * a right click raised it, and the mouse position, all set by the constructor.
 */
using System;
using Gdk;
using Gtk;

namespace Quasar.Runtime.GUI {
    public class ContextMenuEventArgs : System.EventArgs
    {
        private Widget widget;
        private Gdk.Window window;
        /// <summary>
        /// Unlike the other values, this is a public field, so any handler can change it after
        /// construction.
        /// </summary>
        public Point MousePosition;
        private bool rightClick;

        public ContextMenuEventArgs(Widget widget, Gdk.Window window, bool rightClick, Point MousePosition)
        {
            this.widget = widget;
            this.window = window;
            this.rightClick = rightClick;
            this.MousePosition = MousePosition;
        }

        public Widget Widget {
            get {
                return widget;
            }
        }

        public Gdk.Window Window {
            get {
                return window;
            }
        }

        public bool RightClick {
            get {
                return rightClick;
            }
        }
    }
}
