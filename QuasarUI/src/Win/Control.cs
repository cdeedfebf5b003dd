#region

using System;
using System.CodeDom;
using System.ComponentModel;
using Gtk;
using OpenTK;
using OpenTK.Graphics;
using Quasar.Computations;
using Quasar.GUI;
using Quasar.UI.Events;
using Quasar.UI.Utils;
using Buffer = System.Buffer;
using Object = System.Object;
using Widget = Gtk.Widget;

#endregion

namespace Quasar.UI.Win
{
    /// <summary>
    /// Base class for all windowed user interface controls.
    /// </summary>
    [QObject.ClassVisible("qcontrol"),
    Description("Base class for all user interface controls"), ]
    public abstract class Control : QObject
    {
        public ControlContainer parent;

        // back field for width
        protected int requestedWidth = -1;

        // back field for height
        protected int requestedHeight = -1;

        protected string _htmlTooltip = String.Empty;

        public abstract Widget Widget { get; }

        protected QValue _backColorVal = new QValue("default");

        public T WidgetAs<T>() where T : Widget { return (T)Widget; }

        /// <summary>
        /// Event raised when the user starts pressing a key using the keyboard.
        /// </summary>
        [MemberVisible(),
        Description("Event raised when the user starts pressing a key using the keyboard."), ]
        public Event on_key_press = new Event();

        /// <summary>
        /// Event raised when the user releases a keyboard key.
        /// </summary>
        [MemberVisible(),
        Description("Event raised when the user releases a keyboard key."), ]
        public Event on_key_release = new Event();

        /// <summary>
        /// Initializes a new instance of the <see cref="Control" /> class.
        /// </summary>
        protected Control()
        {
        }

        /// <summary>
        /// Handles the KeyPress event of the control widget.
        /// </summary>
        /// <param name="o">
        /// The <see cref="Object" /> Source of the event.
        /// </param>
        /// <param name="args">
        /// The <see cref="KeyPressEventArgs" /> instance containing the event data.
        /// </param>
        [GLib.ConnectBefore()]
        void KeyPressEvent(object o, Gtk.KeyPressEventArgs args)
        {
            if (on_key_press != null)
                on_key_press.fire(new KeyEvent(args.Event.Key, args.Event.State));
        }

        /// <summary>
        /// ConnectBefore runs the handler ahead of the widget's own default handling, so scripts
        /// see the release even when the widget would consume it.
        /// </summary>
        [GLib.ConnectBefore()]
        void KeyReleaseEvent(object o, KeyReleaseEventArgs args)
        {
            if (on_key_release != null)
                on_key_release.fire(new KeyEvent(args.Event.Key, args.Event.State));
        }

        protected virtual void OnWidgetCreated(Widget widget)
        {
            // Without these mask bits GDK may not deliver key events to widgets that do not
            // request them by default, so the handlers below would never run.
            widget.Events |= Gdk.EventMask.KeyPressMask |
                             Gdk.EventMask.KeyReleaseMask;

            // Subclasses must call this once their widget exists; until then key events are never
            // forwarded to scripts.
            widget.KeyPressEvent += KeyPressEvent;
            widget.KeyReleaseEvent += KeyReleaseEvent;
        }

        /// <summary>
        /// Sets or gets the tooltip text for this control
        /// </summary>
        /// <value>
        /// The control tooltip text
        /// </value>
        [MemberVisible(callOnMainThread = true),
        Description("Sets or gets the tooltip text for this control")]
        public string tooltip
        {
            get { return (this.Widget.TooltipText ?? String.Empty); }
            // The plain text is escaped so htmltooltip returns markup that shows the same literal
            // text, for example "a<b" is stored as "a&lt;b".
            set { Widget.TooltipText = value; _htmlTooltip = GLib.Markup.EscapeText(value); }
        }

        /// <summary>
        /// Gets or sets the back color value
        /// </summary>
        /// <value>
        /// The back color value
        /// </value>
        [MemberVisible(callOnMainThread = true),
        Description("Sets or gets the background color of this control")]
        public QValue backcolor
        {
            get { return _backColorVal; }
            set
            {
                // The old colour is released before being replaced and the new one retained, so
                // this control always holds exactly one reference to the current colour value.
                _backColorVal.Dispose();
                _backColorVal = value;
                _backColorVal.Retain();

                // Color4 channels are floats in the 0 to 1 range and are scaled to bytes, for
                // example 0.5 becomes 127 after truncation.
                OpenTK.Graphics.Color4 c = Interface.ParseColor(value);
                Widget.ModifyBg(StateType.Normal,
                                new Gdk.Color((byte)(255f * c.R), (byte)(255f * c.G), (byte)(255f * c.B)));
            }
        }

        /// <summary>
        /// Gets or sets the tooltip text for this control
        /// </summary>
        /// <value>
        /// The tooltip text (HTML format)
        /// </value>
        [MemberVisible(callOnMainThread = true),
        Description("Sets or gets the tooltip text for this control")]
        public string htmltooltip
        {
            get { return _htmlTooltip; }
            // The markup is stored unchanged, so reading tooltip afterwards returns whatever plain
            // text Gtk derives from it.
            set { Widget.TooltipMarkup = value; _htmlTooltip = value; }
        }

        public virtual ControlContainer.LayoutModes PreferredLayoutMode
        {
            get
            {
                return ControlContainer.LayoutModes.Vertical;
            }
        }

        /// <summary>
        /// Sets or gets the control height
        /// </summary>
        /// <value>
        /// The control height (in pixels)
        /// </value>
        [MemberVisible(callOnMainThread = true),
        Description("The control height (in pixels)"), ]
        public int height
        {
            // With no widget the last requested value is returned; otherwise the actual allocation
            // is returned, which can differ from the request once layout has run.
            get { return (Widget == null ? this.requestedHeight : Widget.Allocation.Height); }
            // The request is kept in the back field as well so it can still be read while no
            // widget exists.
            set { Widget.HeightRequest = requestedHeight = value; }
        }

        /// <summary>
        /// Sets or Gets the control width
        /// </summary>
        /// <value>
        /// The control width (in pixels)
        /// </value>
        [MemberVisible(callOnMainThread = true),
        Description("The control width (in pixels)"), ]
        public int width
        {
            get
            {
                // Same rule as height, so the width reads -1 until a value is set or a widget
                // exists.
                return (Widget == null) ? this.requestedWidth : Widget.Allocation.Width; }
            set
            { Widget.WidthRequest = requestedWidth = value; }
        }

        public virtual bool AutoExpand { get { return false; } }
        public virtual bool AutoFill { get { return false; } }

        /// <summary>
        /// Returns the first window (the topmost) in the Gtk window hierarchy
        /// </summary>
        /// <returns>The topmost gtk window</returns>
        protected Gtk.Window GetParentWindow()
        {
            Gtk.Widget parent = Widget;

            // Walks up to the root widget, which is a window only when the control is placed
            // inside one; otherwise the result is null.
            while (parent.Parent != null)
                parent = parent.Parent;

            return parent as Gtk.Window;
        }

        public virtual void Show()
        {
            Widget.ShowAll();
        }

        /// <summary>
        /// Releases all resource objects used by this <see cref="Control" /> object.
        /// </summary>
        public override void Dispose()
        {
            _backColorVal.Dispose();

            // Both events are released after the colour and before base disposal, so scripts
            // holding them no longer receive key events.
            Utils.Utils.Release(ref on_key_press);
            Utils.Utils.Release(ref on_key_release);

            base.Dispose();
        }
    }
}
