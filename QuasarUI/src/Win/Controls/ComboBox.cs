/*
 * Shows a label beside a GTK combo box whose model stores only integer indices; each row's text is
 * computed at render time by looking that index up in the items Matrix. Replacing items rebuilds
 * the model while suppressOnChanged is set, so rebuilding does not fire onchange, while selection
 * changes made by the user or a script do. label and htmllabel write the same Label, with
 * _htmlLabel keeping the markup form of the text.
 */
using System;

using Gtk;

using static Quasar.Computations.QObject;
using Quasar.Computations.Math;
using Quasar.Computations;

using Quasar.UI.Events;

using GLib;

namespace Quasar.UI.Win.Controls
{
    [ClassVisible("qcombobox")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("Represents a selection control with a dropdown box")]
    public class ComboBox : Control
    {
        Gtk.ComboBox comboBox;
        Label textlabel;
        Box box;
        string _htmlLabel;

        public ComboBox() : this("Combobox", null) { }

        [MemberVisible]
        [System.ComponentModel.Description("This event is raised when the value of the combobox has been changed.")]
        public Event onchange = new Event();

        public ComboBox(string text, Matrix items)
        {            
            box = new HBox(false, 4);
            textlabel = new Label(text);
            comboBox = new Gtk.ComboBox();
            // The single int column holds row positions 0 to numel-1; the text itself lives only
            // in _items.
            comboBox.Model = new ListStore(typeof(int));
            
            CellRendererText ct = new CellRendererText()
            {
                Xalign = 0, // text is left-aligned in column 
                Alignment = Pango.Alignment.Left,
            };
            comboBox.PackStart(ct, true);
            // The renderer reads the stored index from column 0 and asks GetItemText for the text,
            // so changes in items appear after a redraw.
            comboBox.SetCellDataFunc(ct, (cell_layout, cell, model, iter) =>
            {
                int index = (int)model.GetValue(iter, 0);
                ((CellRendererText)cell).Text = GetItemText(index);
            });
            this._items = items;
            // This reference is released by the items setter or by Dispose.
            if (_items != null)
                _items.Addref();
            UpdateComboBoxModel();

            box.PackStart(textlabel, false, true, 0);
            box.PackEnd(comboBox, true, true, 0);
            if (!RuntimeSystem.SilentMode)
                box.ShowAll();

            comboBox.Changed += comboBox_Changed;
        }

        /// <summary>
        /// An in-range index gives the element's ToString. Any other index gives "#" plus the
        /// number; for example -1 with no selection gives "#-1". Any exception, including a null
        /// _items, gives an empty string.
        /// </summary>
        private string GetItemText(int index)
        {
            string text;
            try
            {
                if (index >= 0 && index < _items.numel)
                {
                    text = _items.GetAt(index).ToString();
                }
                else text = "#" + index.ToString();
            }
            catch (Exception)
            {
                text = string.Empty;
            }
            return text;
        }

        void comboBox_Changed(object sender, EventArgs e)
        {
            // While the model is being rebuilt, Changed signals are swallowed instead of firing
            // onchange.
            if (!suppressOnChanged)
                onchange.fire();
        }

        [MemberVisible(callOnMainThread=true)]
        [System.ComponentModel.Description("Gets or sets the items for this combobox")]
        public Matrix items
        {
            get
            {
                return _items;
            }
            set
            {
                // Swaps the reference-counted matrix, rebuilds the index rows and queues a redraw
                // so the cells re-read their text.
                Utils.Utils.Release(ref _items);
                _items = value;
                Utils.Utils.Addref(_items);
                UpdateComboBoxModel();
                comboBox.QueueDraw();
            }
        }

        bool suppressOnChanged = false;

        private void UpdateComboBoxModel()
        {
            ListStore list = (ListStore)comboBox.Model;
            try
            {
                // The flag is set before Clear, so Changed signals raised while the list is
                // emptied and refilled do not fire onchange. The finally block resets it even if
                // rebuilding throws.
                suppressOnChanged = true;
                list.Clear();
                if (_items != null)
                {
                    for (int i = 0; i < _items.numel; i++)
                    {
                        // For example, numel 3 appends rows holding 0, 1 and 2.
                        list.AppendValues(i);
                    }
                }
            }
            finally
            {
                suppressOnChanged = false;
            }
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Gets the text label for this combobox")]
        public string label
        {
            get
            {
                return textlabel.Text;
            }
            set
            {
                textlabel.Text = value;
                // Stores an escaped copy so htmllabel returns markup that matches the plain text;
                // for example, a<b becomes a&lt;b.
                _htmlLabel = Markup.EscapeText(value);
            }
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Gets or sets the text label (in HTML markup) for this combobox")]
        public string htmllabel
        {
            get
            {
                return _htmlLabel;
            }
            set
            {
                // The value is interpreted as Pango markup, and the same string is returned
                // unchanged by the getter.
                textlabel.Markup = value;
                _htmlLabel = value;
            }
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Gets or sets the index of the selected item of a dropdown combobox")]
        public int selectedindex
        {
            get
            {
                // Returns -1 when nothing is selected; setting a value here fires onchange,
                // because suppression is off outside UpdateComboBoxModel.
                return comboBox.Active;
            }
            set
            {
                comboBox.Active = value;
            }
        }

        [MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description("Gets or sets the text corresponding to the selected item of a dropdown combobox")]
        public string selectedtext
        {
            get
            {
                int index = comboBox.Active;
                return GetItemText(index);
            }
            set
            {
                // Picks the first item whose text equals the value, so duplicates resolve to the
                // lowest index. If nothing matches, the selection is left unchanged.
                for (int i = 0; _items != null && i < _items.numel; i++)
                {
                    // In this case we allow linear search for simplicity
                    if (GetItemText(i) == value)
                    {
                        comboBox.Active = i;
                        break;
                    }
                }
            }
        }

        public override Widget Widget
        {
            get
            {
                // Exposing the outer box means the label and the combo box are packed and moved
                // together.
                return box;
            }
        }

        private Matrix _items;
        public override void Dispose()
        {
            // After base disposal, releases the onchange event and the items matrix.
            base.Dispose();
            Utils.Utils.Release(ref onchange);
            Utils.Utils.Release(ref _items);
        }
    }
}
