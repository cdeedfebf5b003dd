/*
 * Builds the dialog's widget tree. The top holds a two-row table with the name and short-name
 * entries, followed by a "Components:" label. Below it, a scrolling node view sits beside a column
 * with Add and Delete buttons. The action area holds Cancel and OK buttons, which end the dialog
 * with the Cancel and Ok responses. The constructor calls Build before anything else, because the
 * other part of the class uses the widget fields assigned here.
 */
namespace Quasar.Redshift
{
	public partial class EditDeviceDialog
	{
		/// <summary>
		/// Each widget field is assigned in Build and stays null until Build runs.
		/// </summary>
		private Gtk.VBox vbox2;
		private Gtk.Table table1;
		private Gtk.Label label1;
		private Gtk.Label label3;
		private Gtk.Entry txtDeviceName;
		private Gtk.Entry txtShortDeviceName;
		private Gtk.Label label2;
		private Gtk.HBox hbox1;
		private Gtk.ScrolledWindow sw;
		private Gtk.NodeView nodeView;
		private Gtk.VBox vbox3;
		private Gtk.Button btAddDevice;
		private Gtk.Button btDeleteDevice;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		/// <summary>
		/// Steps run in this order: initialise, set the dialog's properties, build the content
		/// area, build the action area, show, and finally connect the button handlers.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			// Widget Quasar.Redshift.EditDeviceDialog
			this.Name = "Quasar.Redshift.EditDeviceDialog";
			this.Title = Mono.Unix.Catalog.GetString ("Edit device");
			this.Icon = Stetic.IconLoader.LoadIcon (this, "gtk-execute", Gtk.IconSize.SmallToolbar);
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;
			// Internal child Quasar.Redshift.EditDeviceDialog.VBox
			Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;
			// Container child dialog1_VBox.Gtk.Box+BoxChild
			this.vbox2 = new Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			this.vbox2.BorderWidth = 8;
			// Container child vbox2.Gtk.Box+BoxChild
			this.table1 = new Gtk.Table (2, 3, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;
			// Container child table1.Gtk.Table+TableChild
			this.label1 = new Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.LabelProp = Mono.Unix.Catalog.GetString ("Device name:");
			this.table1.Add (this.label1);
			// The table's indexer returns the packing child, so attach options can be set after
			// Add.
			Gtk.Table.TableChild label1Child = (Gtk.Table.TableChild)this.table1 [this.label1];
			label1Child.XOptions = Gtk.AttachOptions.Fill;
			label1Child.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.label3 = new Gtk.Label ();
			this.label3.Name = "label3";
			this.label3.LabelProp = Mono.Unix.Catalog.GetString ("Short name:");
			this.table1.Add (this.label3);
			Gtk.Table.TableChild label3Child = (Gtk.Table.TableChild)this.table1 [this.label3];
			label3Child.TopAttach = 1;
			label3Child.BottomAttach = 2;
			label3Child.XOptions = Gtk.AttachOptions.Fill;
			label3Child.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.txtDeviceName = new Gtk.Entry ();
			this.txtDeviceName.WidthRequest = 240;
			this.txtDeviceName.CanFocus = true;
			this.txtDeviceName.Name = "txtDeviceName";
			this.txtDeviceName.IsEditable = true;
			this.txtDeviceName.InvisibleChar = '●';
			this.table1.Add (this.txtDeviceName);
			Gtk.Table.TableChild deviceNameChild = (Gtk.Table.TableChild)this.table1 [this.txtDeviceName];
			deviceNameChild.LeftAttach = 1;
			deviceNameChild.RightAttach = 2;
			deviceNameChild.YOptions = Gtk.AttachOptions.Fill;
			// Container child table1.Gtk.Table+TableChild
			this.txtShortDeviceName = new Gtk.Entry ();
			this.txtShortDeviceName.WidthRequest = 240;
			this.txtShortDeviceName.CanFocus = true;
			this.txtShortDeviceName.Name = "txtShortDeviceName";
			this.txtShortDeviceName.IsEditable = true;
			this.txtShortDeviceName.InvisibleChar = '●';
			this.table1.Add (this.txtShortDeviceName);
			Gtk.Table.TableChild shortDeviceNameChild = (Gtk.Table.TableChild)this.table1 [this.txtShortDeviceName];
			shortDeviceNameChild.TopAttach = 1;
			shortDeviceNameChild.BottomAttach = 2;
			shortDeviceNameChild.LeftAttach = 1;
			shortDeviceNameChild.RightAttach = 2;
			shortDeviceNameChild.YOptions = Gtk.AttachOptions.Fill;
			this.vbox2.Add (this.table1);
			Gtk.Box.BoxChild table1Child = (Gtk.Box.BoxChild)this.vbox2 [this.table1];
			// In vbox2 the table is at position 0, the label at 1 and hbox1 at 2. Only hbox1 keeps
			// the default expansion, so extra height goes to the device list.
			table1Child.Position = 0;
			table1Child.Expand = false;
			table1Child.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.label2 = new Gtk.Label ();
			this.label2.Name = "label2";
			this.label2.Xalign = 0F;
			this.label2.LabelProp = Mono.Unix.Catalog.GetString ("Components:");
			this.vbox2.Add (this.label2);
			Gtk.Box.BoxChild label2Child = (Gtk.Box.BoxChild)this.vbox2 [this.label2];
			label2Child.Position = 1;
			label2Child.Expand = false;
			label2Child.Fill = false;
			// Container child vbox2.Gtk.Box+BoxChild
			this.hbox1 = new Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1.Gtk.Box+BoxChild
			this.sw = new Gtk.ScrolledWindow ();
			this.sw.Name = "sw";
			// There is never a horizontal scrollbar; only vertical scrolling is possible.
			this.sw.HscrollbarPolicy = Gtk.PolicyType.Never;
			this.sw.ShadowType = Gtk.ShadowType.EtchedIn;
			// Container child sw.Gtk.Container+ContainerChild
			this.nodeView = new Gtk.NodeView ();
			this.nodeView.CanFocus = true;
			this.nodeView.Name = "nodeView";
			this.sw.Add (this.nodeView);
			this.hbox1.Add (this.sw);
			Gtk.Box.BoxChild swChild = (Gtk.Box.BoxChild)this.hbox1 [this.sw];
			// The scrolled list keeps the default expansion and takes the spare width, while vbox3
			// has Expand false and stays as narrow as its buttons.
			swChild.Position = 0;
			// Container child hbox1.Gtk.Box+BoxChild
			this.vbox3 = new Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btAddDevice = new Gtk.Button ();
			this.btAddDevice.CanFocus = true;
			this.btAddDevice.Name = "btAddDevice";
			this.btAddDevice.UseUnderline = true;
			this.btAddDevice.Label = Mono.Unix.Catalog.GetString ("Add");
			Gtk.Image addImage = new Gtk.Image ();
			addImage.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-add", Gtk.IconSize.Menu);
			this.btAddDevice.Image = addImage;
			this.vbox3.Add (this.btAddDevice);
			Gtk.Box.BoxChild addChild = (Gtk.Box.BoxChild)this.vbox3 [this.btAddDevice];
			addChild.Position = 0;
			addChild.Expand = false;
			addChild.Fill = false;
			// Container child vbox3.Gtk.Box+BoxChild
			this.btDeleteDevice = new Gtk.Button ();
			this.btDeleteDevice.CanFocus = true;
			this.btDeleteDevice.Name = "btDeleteDevice";
			this.btDeleteDevice.UseUnderline = true;
			this.btDeleteDevice.Label = Mono.Unix.Catalog.GetString ("Delete");
			Gtk.Image deleteImage = new Gtk.Image ();
			deleteImage.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-delete", Gtk.IconSize.Menu);
			this.btDeleteDevice.Image = deleteImage;
			this.vbox3.Add (this.btDeleteDevice);
			Gtk.Box.BoxChild deleteChild = (Gtk.Box.BoxChild)this.vbox3 [this.btDeleteDevice];
			deleteChild.Position = 1;
			deleteChild.Expand = false;
			deleteChild.Fill = false;
			this.hbox1.Add (this.vbox3);
			Gtk.Box.BoxChild vbox3Child = (Gtk.Box.BoxChild)this.hbox1 [this.vbox3];
			vbox3Child.Position = 1;
			vbox3Child.Expand = false;
			vbox3Child.Fill = false;
			this.vbox2.Add (this.hbox1);
			Gtk.Box.BoxChild hbox1Child = (Gtk.Box.BoxChild)this.vbox2 [this.hbox1];
			hbox1Child.Position = 2;
			dialogBox.Add (this.vbox2);
			Gtk.Box.BoxChild vbox2Child = (Gtk.Box.BoxChild)dialogBox [this.vbox2];
			vbox2Child.Position = 0;
			// Internal child Quasar.Redshift.EditDeviceDialog.ActionArea
			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonCancel = new Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			// A click on this button ends the dialog with ResponseType.Cancel.
			this.AddActionWidget (this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild cancelChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonCancel];
			cancelChild.Expand = false;
			cancelChild.Fill = false;
			// Container child dialog1_ActionArea.Gtk.ButtonBox+ButtonBoxChild
			this.buttonOk = new Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// A click on this button ends the dialog with ResponseType.Ok.
			this.AddActionWidget (this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild okChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonOk];
			okChild.Position = 1;
			okChild.Expand = false;
			okChild.Fill = false;
			// ShowAll makes every nested widget visible before the dialog itself is shown.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Initial size in pixels, 857 by 367.
			this.DefaultWidth = 857;
			this.DefaultHeight = 367;
			this.Show ();
			// The handlers are connected last, once both buttons exist. Add and Delete then change
			// nodeView's store through btAdd_Clicked and btDelete_Clicked.
			this.btAddDevice.Clicked += new System.EventHandler (this.btAdd_Clicked);
			this.btDeleteDevice.Clicked += new System.EventHandler (this.btDelete_Clicked);
		}
	}
}
