/*
 * Carries the details of a context-menu request from the widget that raised it to its handlers.
 * These are the widget, its Gdk window, whether a right click started it and the pointer position,
 * all set in the constructor.
 */
using System;
using Gdk;
using GLib;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
    /// <summary>
    /// Represents the ContextMenu event args
    /// </summary>
    public class ContextMenuEventArgs : EventArgs
    {
        Widget widget;
        private Gdk.Window window;
        /// <summary>
        /// MousePosition is a public field, unlike the other three values, so handlers can read it
        /// and also overwrite it after construction.
        /// </summary>
        public Gdk.Point MousePosition;
        private bool rightClick;

        public ContextMenuEventArgs(Widget widget, Gdk.Window window, bool rightClick, Gdk.Point MousePosition)
        {
            this.widget = widget;
            this.window = window;
            this.rightClick = rightClick;
            this.MousePosition = MousePosition;
        }

        public Widget Widget
        {
            get
            {
                return widget;
            }
        }

        public Gdk.Window Window
        {
            get
            {
                return window;
            }
        }

        public bool RightClick
        {
            get
            {
                return rightClick;
            }
        }

      
    }
}
