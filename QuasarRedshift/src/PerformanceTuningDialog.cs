/*
 * Builds a modal form that explains the CloudTuning profiling step and asks the user to confirm it
 * with OK or Cancel. The constructor runs Build and then loads a bitmap from
 * RedshiftCore.Resources into the image on the left of a two-column table. A scrolled, wrapped
 * markup label on the right holds the explanation. The buttons only report a response, and nothing
 * in this code starts profiling.
 */
using Quasar.Redshift.DocSystem;
using Quasar.Redshift.Core;
using Mono.Unix;
using Gtk;

namespace Quasar.Redshift
{
	public class PerformanceTuningDialog : Gtk.Dialog
	{
		private Gtk.Table table1;
		private Gtk.Image img;
		private Gtk.ScrolledWindow scrolledwindow1;
		private Gtk.Label lblContent;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

		public PerformanceTuningDialog ()
		{
			this.Build ();
			// img exists only after Build, so this load must follow it.
			img.Pixbuf = RedshiftCore.Resources.GetBitmap ("Large.CloudTuner.jpg");
		}

		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "Quasar.Redshift.PerformanceTuningDialog";
			this.Title = Catalog.GetString ("Quasar CloudTuning (beta)");
			this.Icon = Stetic.IconLoader.LoadIcon (this, "gtk-jump-to", Gtk.IconSize.Menu);
			this.WindowPosition = Gtk.WindowPosition.CenterAlways;

			Gtk.VBox dialogBox = this.VBox;
			dialogBox.Name = "dialog1_VBox";
			dialogBox.BorderWidth = 2;

			// One row and two columns: the image takes column 0 and the text takes column 1.
			this.table1 = new Gtk.Table (1, 2, false);
			this.table1.Name = "table1";
			this.table1.RowSpacing = 6;
			this.table1.ColumnSpacing = 6;
			this.table1.BorderWidth = 6;

			this.img = new Gtk.Image ();
			// The image requests 360x480 pixels whatever size the loaded bitmap has.
			this.img.WidthRequest = 360;
			this.img.HeightRequest = 480;
			this.img.Name = "img";
			// Table.Add attaches the image to the first cell, column 0 to 1 and row 0 to 1. With
			// Fill and no Expand, this column does not grow when the dialog is widened.
			this.table1.Add (this.img);
			Gtk.Table.TableChild imageChild = (Gtk.Table.TableChild)this.table1 [this.img];
			imageChild.XOptions = Gtk.AttachOptions.Fill;
			imageChild.YOptions = Gtk.AttachOptions.Fill;

			this.scrolledwindow1 = new Gtk.ScrolledWindow ();
			this.scrolledwindow1.CanFocus = true;
			this.scrolledwindow1.Name = "scrolledwindow1";
			// With no horizontal scrollbar, the label wraps to the width it is given, so it only
			// scrolls vertically.
			this.scrolledwindow1.HscrollbarPolicy = Gtk.PolicyType.Never;
			this.scrolledwindow1.ShadowType = Gtk.ShadowType.In;

			// A Label cannot scroll by itself, so it is wrapped in a Viewport before it goes into
			// the ScrolledWindow.
			Gtk.Viewport viewport = new Gtk.Viewport ();
			viewport.ShadowType = Gtk.ShadowType.None;

			this.lblContent = new Gtk.Label ();
			this.lblContent.Name = "lblContent";
			this.lblContent.Xpad = 5;
			this.lblContent.Xalign = 0F;
			this.lblContent.LabelProp = Catalog.GetString ("The <span foreground='blue'>Quasar CloudTuning</span> technology works as follows:\n\n• Your Quasar program will be run in a special profiling mode (which may typically be much slower than execution using the CPU/GPU device).\n\n•  During the profiling we collect detailed statistics about your program.\n\n•  When the program finishes, the statistics will be sent back to the Quasar Headquarters.\n\n•  Results of a careful analysis of the profiling information will be incorporated in the next version of Quasar.\n\n•  Your program will run faster in the future.\n\n<b>Notes:</b>\n\n•  Run-time errors will cause the tuning to fail.\n\n•  Please avoid using your computer for other tasks as this may influence the measurements.\n\n<b>- Press OK to start profiling of your code -</b>");
			// UseMarkup makes the span and b tags in the text render as colour and bold instead of
			// showing as literal text.
			this.lblContent.UseMarkup = true;
			this.lblContent.Wrap = true;
			this.lblContent.Justify = Gtk.Justification.Fill;
			viewport.Add (this.lblContent);
			this.scrolledwindow1.Add (viewport);

			this.table1.Add (this.scrolledwindow1);
			Gtk.Table.TableChild textChild = (Gtk.Table.TableChild)this.table1 [this.scrolledwindow1];
			textChild.LeftAttach = 1;
			// Attaches to column 1. XOptions keeps its default of Expand and Fill, so this column
			// takes any extra width.
			textChild.RightAttach = 2;
			textChild.YOptions = Gtk.AttachOptions.Fill;

			dialogBox.Add (this.table1);
			Gtk.Box.BoxChild tableChild = (Gtk.Box.BoxChild)dialogBox [this.table1];
			tableChild.Position = 0;
			// With Expand and Fill off, the table stays at its requested height rather than
			// filling the content area.
			tableChild.Expand = false;
			tableChild.Fill = false;

			Gtk.HButtonBox actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

			this.buttonCancel = new Gtk.Button ();
			this.buttonCancel.CanDefault = true;
			this.buttonCancel.CanFocus = true;
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.UseStock = true;
			this.buttonCancel.UseUnderline = true;
			this.buttonCancel.Label = "gtk-cancel";
			this.AddActionWidget (this.buttonCancel, Gtk.ResponseType.Cancel);
			Gtk.ButtonBox.ButtonBoxChild cancelChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonCancel];
			cancelChild.Expand = false;
			cancelChild.Fill = false;

			this.buttonOk = new Gtk.Button ();
			this.buttonOk.CanDefault = true;
			this.buttonOk.CanFocus = true;
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.UseStock = true;
			this.buttonOk.UseUnderline = true;
			this.buttonOk.Label = "gtk-ok";
			// Clicking OK emits ResponseType.Ok and Cancel emits ResponseType.Cancel. The caller
			// decides what to do with each.
			this.AddActionWidget (this.buttonOk, Gtk.ResponseType.Ok);
			Gtk.ButtonBox.ButtonBoxChild okChild = (Gtk.ButtonBox.ButtonBoxChild)actionArea [this.buttonOk];
			okChild.Position = 1;
			okChild.Expand = false;
			okChild.Fill = false;

			if (this.Child != null) {
				this.Child.ShowAll ();
			}
			// The default 779x577 is wider than the 360-pixel image request, leaving room for the
			// text column.
			this.DefaultWidth = 779;
			this.DefaultHeight = 577;
			this.Show ();
		}
	}
}
