/*
 * Builds the session manager dialog's widgets in code: a scrolled list of sessions beside a column
 * of buttons, a startup checkbox below them, and a Close button in the action area. Build creates
 * each widget, sets its properties, adds it to its parent and then adjusts its packing, so a child
 * must be added before its BoxChild is fetched. The fields keep the widgets for the constructor in
 * the other part of the class, which wires them up after Build returns.
 */
namespace Quasar.Redshift.GUI.Dialogs
{
	public partial class SessionManagerDialog
	{
		private global::Gtk.VBox vbox2;
		private global::Gtk.HBox hbox1;
		private global::Gtk.ScrolledWindow scrolledwindow1;
		private global::Gtk.NodeView lstSessions;
		private global::Gtk.VBox vbox3;
		private global::Gtk.Button btNewSession;
		private global::Gtk.Button btDelete;
		private global::Gtk.Button btDuplicate;
		private global::Gtk.Button btRename;
		private global::Gtk.Button btSwitchTo;
		private global::Gtk.CheckButton chkRestoreLastSession;
		private global::Gtk.Button buttonClose;

		protected virtual void Build ()
		{
			// Runs before any widget is created or any icon is loaded.
			global::Stetic.Gui.Initialize (this);
			this.Name = "Quasar.Redshift.GUI.Dialogs.SessionManagerDialog";
			// Catalog.GetString looks up a translation for the current locale and falls back to
			// the given text.
			this.Title = global::Mono.Unix.Catalog.GetString ("Session Manager");
			this.WindowPosition = global::Gtk.WindowPosition.Center;
			this.Gravity = global::Gdk.Gravity.Center;

			global::Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = ((uint)(2));

			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;

			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;

			this.scrolledwindow1 = new global::Gtk.ScrolledWindow ();
			this.scrolledwindow1.CanFocus = true;
			this.scrolledwindow1.Name = "scrolledwindow1";
			// Only vertical scrolling is offered; with Never, the scrolled window sizes itself to
			// the list's width instead of scrolling sideways.
			this.scrolledwindow1.HscrollbarPolicy = global::Gtk.PolicyType.Never;
			this.scrolledwindow1.ShadowType = global::Gtk.ShadowType.In;

			this.lstSessions = new global::Gtk.NodeView ();
			this.lstSessions.CanFocus = true;
			this.lstSessions.Name = "lstSessions";
			this.scrolledwindow1.Add (this.lstSessions);
			this.hbox1.Add (this.scrolledwindow1);
			// The BoxChild indexer returns the packing properties of a widget that has already
			// been added, so Position and Expand can only be set after Add. Left at its defaults,
			// the list expands to take the spare width.
			global::Gtk.Box.BoxChild scrolledChild = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.scrolledwindow1]));
			scrolledChild.Position = 0;

			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;

			this.btNewSession = new global::Gtk.Button ();
			this.btNewSession.CanFocus = true;
			this.btNewSession.Name = "btNewSession";
			this.btNewSession.UseUnderline = true;
			this.btNewSession.Label = global::Mono.Unix.Catalog.GetString ("New session");
			global::Gtk.Image newImage = new global::Gtk.Image ();
			newImage.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-add", global::Gtk.IconSize.Menu);
			this.btNewSession.Image = newImage;
			this.vbox3.Add (this.btNewSession);
			global::Gtk.Box.BoxChild newChild = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btNewSession]));
			newChild.Position = 0;
			// Expand and Fill false keep each button at its natural height, stacked at the top of
			// the column rather than spread over the list's height.
			newChild.Expand = false;
			newChild.Fill = false;

			this.btDelete = new global::Gtk.Button ();
			this.btDelete.CanFocus = true;
			this.btDelete.Name = "btDelete";
			this.btDelete.UseUnderline = true;
			this.btDelete.Label = global::Mono.Unix.Catalog.GetString ("Remove session");
			global::Gtk.Image deleteImage = new global::Gtk.Image ();
			deleteImage.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-remove", global::Gtk.IconSize.Menu);
			this.btDelete.Image = deleteImage;
			this.vbox3.Add (this.btDelete);
			global::Gtk.Box.BoxChild deleteChild = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btDelete]));
			deleteChild.Position = 1;
			deleteChild.Expand = false;
			deleteChild.Fill = false;

			this.btDuplicate = new global::Gtk.Button ();
			this.btDuplicate.CanFocus = true;
			this.btDuplicate.Name = "btDuplicate";
			this.btDuplicate.UseUnderline = true;
			this.btDuplicate.Label = global::Mono.Unix.Catalog.GetString ("Duplicate");
			this.vbox3.Add (this.btDuplicate);
			global::Gtk.Box.BoxChild duplicateChild = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btDuplicate]));
			duplicateChild.Position = 2;
			duplicateChild.Expand = false;
			duplicateChild.Fill = false;

			this.btRename = new global::Gtk.Button ();
			this.btRename.CanFocus = true;
			this.btRename.Name = "btRename";
			this.btRename.UseUnderline = true;
			this.btRename.Label = global::Mono.Unix.Catalog.GetString ("Rename");
			this.vbox3.Add (this.btRename);
			global::Gtk.Box.BoxChild renameChild = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btRename]));
			renameChild.Position = 3;
			renameChild.Expand = false;
			renameChild.Fill = false;

			this.btSwitchTo = new global::Gtk.Button ();
			// CanDefault lets this button become the dialog's default widget, which the HasDefault
			// assignment at the end of Build does.
			this.btSwitchTo.CanDefault = true;
			this.btSwitchTo.CanFocus = true;
			this.btSwitchTo.Name = "btSwitchTo";
			this.btSwitchTo.UseUnderline = true;
			// The underscore together with UseUnderline makes S a mnemonic, so Alt+S presses this
			// button.
			this.btSwitchTo.Label = global::Mono.Unix.Catalog.GetString ("_Switch to");
			global::Gtk.Image switchImage = new global::Gtk.Image ();
			switchImage.Pixbuf = global::Stetic.IconLoader.LoadIcon (this, "gtk-jump-to", global::Gtk.IconSize.Menu);
			this.btSwitchTo.Image = switchImage;
			this.vbox3.Add (this.btSwitchTo);
			global::Gtk.Box.BoxChild switchChild = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.btSwitchTo]));
			switchChild.Position = 4;
			switchChild.Expand = false;
			switchChild.Fill = false;

			this.hbox1.Add (this.vbox3);
			global::Gtk.Box.BoxChild buttonsChild = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.vbox3]));
			buttonsChild.Position = 1;
			// Not expanding keeps the button column at its natural width, so the session list gets
			// the extra horizontal space.
			buttonsChild.Expand = false;
			buttonsChild.Fill = false;

			this.vbox2.Add (this.hbox1);
			global::Gtk.Box.BoxChild hboxChild = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.hbox1]));
			hboxChild.Position = 0;

			this.chkRestoreLastSession = new global::Gtk.CheckButton ();
			this.chkRestoreLastSession.CanFocus = true;
			this.chkRestoreLastSession.Name = "chkRestoreLastSession";
			this.chkRestoreLastSession.Label = global::Mono.Unix.Catalog.GetString ("Restore last session on startup");
			// Starts checked; the dialog constructor hides this checkbox after Build returns.
			this.chkRestoreLastSession.Active = true;
			this.chkRestoreLastSession.DrawIndicator = true;
			this.chkRestoreLastSession.UseUnderline = true;
			this.vbox2.Add (this.chkRestoreLastSession);
			global::Gtk.Box.BoxChild restoreChild = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.chkRestoreLastSession]));
			restoreChild.Position = 1;
			restoreChild.Expand = false;
			restoreChild.Fill = false;

			dialogBox.Add (this.vbox2);
			global::Gtk.Box.BoxChild contentChild = ((global::Gtk.Box.BoxChild)(dialogBox [this.vbox2]));
			contentChild.Position = 0;

			global::Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = ((uint)(5));
			actionArea.LayoutStyle = global::Gtk.ButtonBoxStyle.End;

			this.buttonClose = new global::Gtk.Button ();
			this.buttonClose.CanDefault = true;
			this.buttonClose.CanFocus = true;
			this.buttonClose.Name = "buttonClose";
			// With UseStock the label is a stock id, so GTK supplies the translated Close text and
			// icon instead of showing gtk-close literally.
			this.buttonClose.UseStock = true;
			this.buttonClose.UseUnderline = true;
			this.buttonClose.Label = "gtk-close";
			// Clicking this button makes the dialog emit Response with ResponseType.Close, so Run,
			// if used, returns Close.
			this.AddActionWidget (this.buttonClose, global::Gtk.ResponseType.Close);
			global::Gtk.ButtonBox.ButtonBoxChild closeChild = ((global::Gtk.ButtonBox.ButtonBoxChild)(actionArea [this.buttonClose]));
			closeChild.Expand = false;
			closeChild.Fill = false;

			// ShowAll makes every widget built above visible, so anything meant to stay hidden has
			// to be hidden after Build returns, as the constructor does with the checkbox.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 400;
			this.DefaultHeight = 355;
			// Marks Switch to as the dialog's default button, which Enter can activate; this needs
			// the CanDefault set earlier.
			this.btSwitchTo.HasDefault = true;
			this.Show ();
		}
	}
}
