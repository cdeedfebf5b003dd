/*
 * Wraps a GTK button whose content is an image followed by a text label, and raises the scriptable
 * onclick event when the button is clicked. Clicks reach onclick through a Gtk.Action connected as
 * a proxy to the button. The icon property holds a reference-counted Matrix and turns its data
 * into a bitmap and then a pixbuf for the image. Because the preferred layout is horizontal,
 * consecutive buttons added to a ControlContainer share one row.
 */
using System;

using System.ComponentModel;
using Quasar.Computations;
using static Quasar.Computations.QObject;
using Quasar.UI.Events;
using Gtk;
using Quasar.UI.Utils;
using Quasar.Computations.Math;

namespace Quasar.UI.Win.Controls
{
    [ClassVisible("qbutton")]
    [Category("User interfaces")]
    [Description("A simple GUI element that can contain text and/or an image and where the user can click on.")]
    public class Button : Control
    {
        protected Gtk.Action action;
        protected Gtk.Button button;
        protected Gtk.Label label;
        protected Gtk.Image image;
        protected Gtk.Box box;
        protected Matrix _icon;

        public Button() : this("Button") { }

        [MemberVisible]
        [Description("Event is triggered when the user clicks on the button")]
        public Event onclick = new Event();

        public Button(string text)
        {
            button = new Gtk.Button();
            label = new Gtk.Label(text);
            image = new Gtk.Image();
            box = new Gtk.HBox();
            // The image is packed at the start without expanding, and the label takes the
            // remaining width.
            box.PackStart(image, false, false, 0);
            box.PackEnd(label, true, true, 0);
            button.Add(box);
            if (!RuntimeSystem.SilentMode)
                button.ShowAll();
            OnWidgetCreated(button);

            // The action uses the text as both its name and its label, and the button's clicks
            // raise its Activated event.
            action = new Gtk.Action(text, text, null, null);
            action.ConnectProxy(button);
            action.Activated += new EventHandler(action_Activated);       
        }

        void action_Activated(object sender, EventArgs e)
        {
            if (onclick != null)
                onclick.fire();
        }

        [MemberVisible(callOnMainThread=true)]
        [Description("Gets or sets the text label for this slider")]
        public string text { get { return label.Text; } set { label.Text = value; } }

        [MemberVisible(callOnMainThread = true)]
        [Description("Gets or sets the icon associated to this button")]
        public Matrix icon
        {
            get
            {
                return _icon;
            }
            // Releases the previous icon and takes a reference on the new one. A null value clears
            // the stored matrix but leaves the last pixbuf on the image, because only non-null
            // values update it.
            set
            {
                Utils.Utils.Release(ref _icon);
                _icon = value;
                Utils.Utils.Addref(_icon);
                if (value != null)
                {
                    // BeginRead is called before raw is read. The bitmap is disposed once it has
                    // been converted to a pixbuf.
                    value.BeginRead();
                    using (System.Drawing.Bitmap bmp = CoreLibrary.BitmapFromData(value.elemTypeId, value.raw, value.dims))
                        image.Pixbuf = bmp.ToPixbuf();
                }
            }
        }

        public override Widget Widget
        {
            get { return button; }
        }

        public override ControlContainer.LayoutModes PreferredLayoutMode
        {
            get
            {
                return ControlContainer.LayoutModes.Horizontal;
            }
        }

        /// <summary>
        /// After base disposal, releases the icon and the onclick event that this control holds.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Utils.Utils.Release(ref _icon);
            Utils.Utils.Release(ref onclick);
        }
    }
}
