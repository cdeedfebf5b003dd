/*
 * Wraps a Gtk ComboBox in a toolbar item and forwards its selection members. The first constructor
 * makes either an editable entry combo or a text combo. When createListStore is set, that
 * constructor replaces the combo's model with a two-column store of display text and an attached
 * object. The second constructor shows a caller-supplied TreeStore instead. SelectedValue reads
 * column 1 of the active row from whichever model was stored.
 */
using System;
using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	public class ToolbarComboBox : Gtk.ToolItem
	{
		public ToolbarComboBox (int width, int activeIndex ,bool allowEntry, bool createListStore ,params string[] contents)
		{
			if (allowEntry) 
			{
				ComboBox = new Gtk.ComboBoxEntry (contents);
			} 
			else
			{
				// CreateComboBox is virtual, so subclasses can supply another combo for both the
				// list and the tree constructor.
				ComboBox = CreateComboBox();
				// With a list store, the strings go into the store as rows rather than through
				// AppendText.
				if(!createListStore && contents != null)
				{
					foreach(string content in contents)
						ComboBox.AppendText(content);
				}
			}
			
			if(createListStore)
			{
				Model = new ListStore(typeof(string), typeof(object));
				if(contents != null)
				{
					// Each row's object column starts as null.
					foreach(string content in contents)
						((ListStore)Model).AppendValues(content, null);
				}
				ComboBox.Model = Model;
			}

			// A negative index leaves nothing selected.
			if (activeIndex >= 0) ComboBox.Active = activeIndex;
			ComboBox.AddEvents ((int)Gdk.EventMask.ButtonPressMask);
			ComboBox.WidthRequest = width;
			ComboBox.Show ();
			base.Add (ComboBox);
			base.Show ();
		}

		public ToolbarComboBox (int width, Gtk.TreeStore tv)
		{
			ComboBox = CreateComboBox();
			ComboBox.Model = Model = tv;
			ComboBox.AddEvents ((int)Gdk.EventMask.ButtonPressMask);
			ComboBox.WidthRequest = width;
			ComboBox.Show ();
			base.Add (ComboBox);
			base.Show ();
		}

		public ComboBox ComboBox { get; private set; }

		public TreeModel Model { get; private set; }

		public Gtk.Entry Entry
		{
			// Valid only when the first constructor was called with allowEntry; any other combo
			// fails the cast.
			get { return ((Gtk.ComboBoxEntry)this.ComboBox).Entry; }
		}

		public event EventHandler Changed 
		{
			add { ComboBox.Changed += value; }
			remove { ComboBox.Changed -= value; }
		}

		public int Active {
			get { return ComboBox.Active; }
			set { ComboBox.Active = value; }
		}

		public bool GetActiveIter (out Gtk.TreeIter iter)
		{
			return ComboBox.GetActiveIter (out iter);
		}
		
		public void SetActiveIter (Gtk.TreeIter iter) 
		{
			ComboBox.SetActiveIter (iter);
		}

		public string ActiveText 
		{
			get { return ComboBox.ActiveText; }
		}

		protected virtual Gtk.ComboBox CreateComboBox()
		{
			return Gtk.ComboBox.NewText ();
		}

		public object SelectedValue
		{
			get
			{
				Gtk.TreeIter iter;
				if(this.Model != null && this.ComboBox.GetActiveIter(out iter))
				{
					// Column 1 is the object column of the list store; a TreeStore model needs a
					// second column for this read.
					return this.Model.GetValue(iter, 1);
				}
				else return null;
			}
		}
	}
}
