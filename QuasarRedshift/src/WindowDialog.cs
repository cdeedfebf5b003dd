/*
 * Builds the dialog's widget tree in code. A horizontal box holds a scrolled node view on the left
 * and a column of three buttons on the right, and an OK button sits in the action area. Build must
 * run before the constructor uses lvWindows or the buttons, because it is what creates them, so
 * the constructor calls it first. Labels pass through the translation catalog, and with
 * UseUnderline set, the underscore in each label marks its mnemonic key.
 */
namespace Quasar.Redshift
{
	
	
	public partial class WindowDialog
	{

		private Gtk.HBox hbox1;

		private Gtk.ScrolledWindow scrolledWindow;

		private Gtk.NodeView lvWindows;

		private Gtk.VBox vbox2;

		private Gtk.Button btActivate;

		private Gtk.Button btSave;

		private Gtk.Button btCloseWindows;

		private Gtk.Button btOK;

		/// <summary>
		/// Virtual, so a subclass may replace the layout. An override must still assign every field
		/// that the constructor and handlers use, or those calls hit null.
		/// </summary>
		protected virtual void Build()
		{
			global::Stetic.Gui.Initialize(this);
			// Widget Quasar.Redshift.WindowDialog
			this.Name = "Quasar.Redshift.WindowDialog";
			this.Title = global::Mono.Unix.Catalog.GetString("Window list");
			this.Icon = global::Stetic.IconLoader.LoadIcon(this, "gtk-dnd-multiple", global::Gtk.IconSize.Menu);
			this.WindowPosition = ((global::Gtk.WindowPosition)(1));
			// Modal blocks input to the application's other windows while the list is open, and
			// SkipTaskbarHint keeps the dialog out of the taskbar.
			this.Modal = true;
			this.SkipTaskbarHint = true;
			// Internal child Quasar.Redshift.WindowDialog.VBox
			global::Gtk.VBox w1 = this.VBox;
			w1.Name = "dialog1_VBox";
			w1.BorderWidth = ((uint)(2));
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.hbox1 = new global::Gtk.HBox();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.scrolledWindow = new global::Gtk.ScrolledWindow();
			this.scrolledWindow.Name = "scrolledWindow";
			this.scrolledWindow.ShadowType = ((global::Gtk.ShadowType)(1));
			// Container child scrolledWindow.Gtk.Container+ContainerChild
			this.lvWindows = new global::Gtk.NodeView();
			this.lvWindows.CanFocus = true;
			this.lvWindows.Name = "lvWindows";
			this.scrolledWindow.Add(this.lvWindows);
			this.hbox1.Add(this.scrolledWindow);
			// Packing is changed through the BoxChild that the box returns for each child. The
			// scrolled list keeps the default Expand and Fill, unlike vbox2 below, so it takes the
			// dialog's spare width and height.
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.scrolledWindow]));
			w3.Position = 0;
			// Container child hbox1.Gtk.Box+BoxChild
			this.vbox2 = new global::Gtk.VBox();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			// Container child vbox2.Gtk.Box+BoxChild
			this.btActivate = new global::Gtk.Button();
			this.btActivate.CanFocus = true;
			this.btActivate.Name = "btActivate";
			this.btActivate.UseUnderline = true;
			this.btActivate.Label = global::Mono.Unix.Catalog.GetString("_Activate");
			this.vbox2.Add(this.btActivate);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.btActivate]));
			w4.Position = 0;
			// Expand and Fill set to false keep each button at its natural height instead of
			// stretching down the column.
			w4.Expand = false;
			w4.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.btSave = new global::Gtk.Button();
			this.btSave.CanFocus = true;
			this.btSave.Name = "btSave";
			this.btSave.UseUnderline = true;
			this.btSave.Label = global::Mono.Unix.Catalog.GetString("_Save");
			this.vbox2.Add(this.btSave);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.btSave]));
			w5.Position = 1;
			w5.Expand = false;
			w5.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.btCloseWindows = new global::Gtk.Button();
			this.btCloseWindows.CanFocus = true;
			this.btCloseWindows.Name = "btCloseWindows";
			this.btCloseWindows.UseUnderline = true;
			this.btCloseWindows.Label = global::Mono.Unix.Catalog.GetString("Close _Windows");
			this.vbox2.Add(this.btCloseWindows);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.btCloseWindows]));
			w6.Position = 2;
			w6.Expand = false;
			w6.Fill = false;
			this.hbox1.Add(this.vbox2);
			global::Gtk.Box.BoxChild w7 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.vbox2]));
			w7.Position = 1;
			// The button column stays only as wide as its widest button, and the rest of the width
			// goes to the list.
			w7.Expand = false;
			w7.Fill = false;
			w1.Add(this.hbox1);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(w1[this.hbox1]));
			w8.Position = 0;
			// Internal child Quasar.Redshift.WindowDialog.ActionArea
			global::Gtk.HButtonBox w9 = this.ActionArea;
			w9.Name = "dialog1_ActionArea";
			w9.Spacing = 6;
			w9.BorderWidth = ((uint)(3));
			w9.LayoutStyle = ((global::Gtk.ButtonBoxStyle)(4));
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.btOK = new global::Gtk.Button();
			this.btOK.CanFocus = true;
			this.btOK.Name = "btOK";
			this.btOK.UseUnderline = true;
			this.btOK.Label = global::Mono.Unix.Catalog.GetString("_OK");
			// AddActionWidget ties the button to a response id, so a click emits the dialog's
			// Response signal with that id; no Clicked handler is attached here.
			this.AddActionWidget(this.btOK, -5);
			global::Gtk.ButtonBox.ButtonBoxChild w10 = ((global::Gtk.ButtonBox.ButtonBoxChild)(w9[this.btOK]));
			w10.Expand = false;
			w10.Fill = false;
			// ShowAll makes every nested widget visible, since new GTK widgets start hidden and
			// would not appear when the dialog is shown.
			if ((this.Child != null))
			{
				this.Child.ShowAll();
			}
			// The default size of 440 by 392 pixels is set before Show, so it applies to the first
			// display.
			this.DefaultWidth = 440;
			this.DefaultHeight = 392;
			this.Show();
		}
	}
}
