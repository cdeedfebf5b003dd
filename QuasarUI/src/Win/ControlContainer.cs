/*
 * Keeps child controls inside a GTK container. Children are packed into one vertical box, and
 * children that prefer a horizontal layout go into a horizontal row nested in that box. add
 * switches the layout mode from the child's PreferredLayoutMode, records the child, takes a
 * reference and sets its parent; remove undoes those steps without disposing the child. The add_*
 * factory methods each build one kind of control and route it through add, so they all share its
 * parent check and packing. Dispose releases the references that add took. In silent mode widgets
 * are packed but not shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Computations;
using static Quasar.Computations.QObject;
using Quasar.UI.Events;
using Gtk;

namespace Quasar.UI.Win
{
    [ClassVisible("qcontrolcontainer")]
    [System.ComponentModel.Description("Base class for all user interface control containers")]
    public abstract class ControlContainer : Control
    {
        /// <summary>
        /// The container comes from the caller and receives vbox once in the constructor. Every
        /// child widget ends up inside vbox, either directly or inside a row.
        /// </summary>
        protected readonly Container bin;
        protected readonly Box vbox;
        /// <summary>
        /// The current horizontal row. It is null until the first horizontal child and set back to
        /// null when the layout returns to vertical, so the next horizontal run starts a fresh row.
        /// </summary>
        protected Box hbox;
        public enum LayoutModes
        {
            Vertical,
            Horizontal
        }
        /// <summary>
        /// Decides which box add packs into; it changes only through BeginLayout.
        /// </summary>
        protected LayoutModes layoutMode = LayoutModes.Vertical;
        /// <summary>
        /// Each entry had Addref called when it was added; remove or Dispose balances that with
        /// Release.
        /// </summary>
        protected List<Control> controls = new List<Control>();

        /// <summary>
        /// The container is shown only when isVisible is true and the runtime is not silent;
        /// otherwise Show must be called later.
        /// </summary>
        public ControlContainer(Container bin, bool isVisible = true)
        {
            this.bin = bin;
            this.vbox = new VBox();
            vbox.Spacing = 4;
            vbox.Homogeneous = false;
            this.bin.BorderWidth = 4;
            this.bin.Add(vbox);
            if (isVisible && !RuntimeSystem.SilentMode)
                this.bin.ShowAll();
        }

        /// <summary>
        /// Opens a new row on a switch from vertical to horizontal, packing an HBox at the end of
        /// vbox. Horizontal followed by horizontal keeps the same hbox, so consecutive horizontal
        /// children share a row. Horizontal to vertical drops the reference, but the row stays in
        /// vbox. Example: adding button, button, slider puts both buttons in one HBox and the
        /// slider below it in vbox.
        /// </summary>
        protected virtual void BeginLayout(LayoutModes mode)
        {
            if (layoutMode == LayoutModes.Vertical)
            {
                if (mode == LayoutModes.Horizontal)
                {
                    hbox = new HBox();
                    if (!RuntimeSystem.SilentMode)
                        hbox.ShowAll();
                    // The row is packed without expand or fill, so it takes only the height its
                    // children need.
                    vbox.PackStart(hbox, false, false, 0);
                }
            }
            else
            {
                if (mode == LayoutModes.Vertical)
                {
                    hbox = null;
                }
            }
            layoutMode = mode;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Gets or sets the border width of this control container")]
        public int borderwidth { get { return (int) bin.BorderWidth; } set { bin.BorderWidth = (uint)value; } }

        [MemberVisible(callOnMainThread=true)]
        [System.ComponentModel.Description("Function: qcontainer.add\n\nAdds the specified control to this container\n\n:function [] = qcontainer.add(obj)\n")]
        public void add(Control obj)
        {
            // A control may belong to only one container at a time; remove clears parent so the
            // control can be added again.
            if (obj.parent != null)
                throw new InvalidOperationException("The control already has a parent!");
            // The layout is switched before packing so that selectedBox refers to a row created
            // for this child.
            BeginLayout(obj.PreferredLayoutMode);
            controls.Add(obj);
            obj.Addref();
            obj.parent = this;
            Box selectedBox = layoutMode == LayoutModes.Vertical ? vbox : hbox;
            // Expansion and fill come from the child itself; the padding is fixed at 2 pixels.
            selectedBox.PackStart(obj.Widget, obj.AutoExpand, obj.AutoFill, 2);
            if (!RuntimeSystem.SilentMode)
                obj.Widget.Show();
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.remove\n\nRemoves the specified control\n\n:function [] = qcontainer.remove(obj)\n")]
        public void remove(Control obj)
        {
            // The check uses parent rather than the list, so a control owned elsewhere is rejected
            // before any state changes.
            if (obj.parent != this)
                throw new InvalidOperationException("The control is not a member of this container!");
            controls.Remove(obj);
            obj.Release();
            obj.parent = null;
            // Removes the widget from its actual GTK parent, because a child may sit in an older
            // row that hbox no longer points to.
            Container w = (Container)obj.Widget.Parent;
            w.Remove(obj.Widget);
            // Note that we do not Dispose the object here, 
            // allowing to re-add the object if necessary
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.clear\n\nRemoves all controls from this container\n\n:function [] = qcontainer.clear()\n")]
        public void clear()
        {
            // Iterates over a copy because remove deletes entries from controls during the loop.
            foreach (Control c in controls.ToArray())
                remove(c);
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_heading\n\nAdds a heading to this container\n\n:function [y : qheading] = qcontainer.add_heading(title)\n\nParameters\ntitle - the title to be displayed")]
        public Controls.Heading add_heading(string title)
        {
            Controls.Heading c = new Controls.Heading(title);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_slider\n\nAdds a slider control to this container\n\n:function [y : qslider] = qcontainer.add_slider(name, defValue, minValue, maxValue)\n\nParameters:\nname - the text to be shown on the slider\ndefValue - the default value of the slider\nminValue - the minimum value\nmaxValue - the maximum value\n")]
        public Controls.Slider add_slider(string name, double defValue, double minValue, double maxValue)
        {
            Controls.Slider c = new Controls.Slider(name, defValue, minValue, maxValue);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_checkbox\n\nAdds a check box to this container\n\n:function [y : qcheckbox] = qcontainer.add_checkbox(text, value)\n\nParameters:\ntext - the label of the check box\nvalue - the state of the check box (false=unchecked, true=checked)")]
        public Controls.CheckBox add_checkbox(string text, bool value)
        {
            Controls.CheckBox c = new Controls.CheckBox(text, value);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_button\n\nAdds a button to this container\n\n:function [y : qbutton] = qcontainer.add_button(text)\n\nParameters:\ntext - the text to be displayed on the button")]
        public Controls.Button add_button(string text)
        {
            Controls.Button c = new Controls.Button(text);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_display\n\nAdds a display to this container\nA display is useful for showing images, graphs or raw text\n\n:function [y : qdisplay] = qcontainer.add_display(autofill:=val1,homogeneous:=val2)\n\nParameters:\nautofill - indicates whether the display should fill the entire parent control\nhomogeneous - indicates whether the display subplots are sized in a homogeneous way")]
        public Controls.Display add_display(params QValue[] args)
        {
            // Both options default to true. Only named parameters are accepted, and unknown names
            // are ignored. Example: add_display(autofill:=false) gives autofill false and
            // homogeneous true, while any positional argument throws.
            bool autofill = true, homogeneous = true;
            foreach (var arg in args)
            {
                switch (arg.type)
                {
                    case QValue.Types.QVT_NAMED_PARAM:
                        {
                            QNamedParam np = (QNamedParam)arg.value;
                            switch (np.paramName)
                            {
                                case "autofill": autofill = np.value.ToBoolean(); break;
                                case "homogeneous": homogeneous = np.value.ToBoolean(); break;
                            }
                            break;
                        }
                    default: throw new ArgumentException("add_display: Invalid parameter passed");
                }
            }
            Controls.Display c = new Controls.Display(autofill, homogeneous);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_combobox\n\nAdds a new dropdown combobox to this container\n\n:function [y : qcombobox] = qcontainer.add_combobox(label : string, items : vec[??])")]
        public Controls.ComboBox add_combobox(string text, [ArgType("vec[??]")] Computations.Math.Matrix items)
        {
            Controls.ComboBox c = new Controls.ComboBox(text, items);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_progressbar\n\nAdds a new progress bar to this container\n\n:function [y : qcombobox] = qcontainer.add_progressbar(min_value : scalar, max_value : scalar)")]
        public Controls.ProgressBar add_progressbar(double min_value, double max_value)
        {
            Controls.ProgressBar c = new Controls.ProgressBar(min_value, max_value);
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_horizontallayout\n\nAdds a new horizontal layout (for arranging items horizontally) to this container\n\n:function [layout : qhorizontallayout] = qcontainer.add_horizontallayout()")]
        public Controls.HorizontalLayout add_horizontallayout()
        {
            Controls.HorizontalLayout c = new Controls.HorizontalLayout();
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_verticallayout\n\nAdds a new vertical layout (for arranging items vertically) to this container\n\n:function [layout : qverticallayout] = qcontainer.add_verticallayout()")]
        public Controls.VerticalLayout add_verticallayout()
        {
            Controls.VerticalLayout c = new Controls.VerticalLayout();
            this.add(c);
            return c;
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Function: qcontainer.add_menubar\n\nAdds a new menubar to this container\n\n:function [] = qcontainer.add_menubar()")]
        public Controls.Menu add_menubar()
        {
            // Builds a Menu of MenuBar type with an empty title and passes null as its last
            // argument.
            Controls.Menu c = new Controls.Menu(string.Empty, Controls.Menu.MenuTypes.MenuBar, null);
            this.add(c);
            return c;
        }


        /// <summary>
        /// Shows the container, both boxes when they exist, and each child, so widgets left hidden
        /// at construction become visible.
        /// </summary>
        public override void Show()
        {
            bin.Show();
            if (vbox != null) vbox.Show();
            if (hbox != null) hbox.Show();
            foreach (Control c in controls)
                c.Show();
        }

        /// <summary>
        /// Releases each child's reference and empties the list before base disposal. The
        /// children's parent fields are not cleared here.
        /// </summary>
        public override void Dispose()
        {
            foreach (Control c in controls)
                c.Release();
            controls.Clear();
            base.Dispose();
        }
    }
}
