/*
 * Lays out the widget as a vertical box with three parts: a device table with a bold header, a
 * framed scrollable view for kernel function rows, and a framed fixed-height view for per-device
 * details. Only the widgets and their packing are set up here; columns, models and rows are added
 * later by Initialize. Build is called once from the constructor. It shows the contents but leaves
 * the widget itself hidden, so its owner has to show it.
 */
namespace Quasar.Redshift.GUI.Widgets
{
    public partial class ProfilerAccuracyComparisonWidget
    {
        private global::Gtk.VBox vbox3;
        private global::Gtk.Table tableOverview;
        private global::Gtk.Label label1;
        private global::Gtk.Frame codeLineFrame;
        private global::Gtk.Alignment GtkAlignment2;
        private global::Gtk.ScrolledWindow GtkScrolledWindow;
        private global::Gtk.NodeView tvFunctionSummary;
        private global::Gtk.Label GtkLabel2;
        private global::Gtk.Frame codeLineFrame1;
        private global::Gtk.Alignment GtkAlignment3;
        private global::Gtk.ScrolledWindow GtkScrolledWindow1;
        private global::Gtk.NodeView tvArgumentDetails;
        private global::Gtk.Label GtkLabel3;

        protected virtual void Build ()
        {
            // Initialization has to come before any child widget is created or attached below.
            global::Stetic.Gui.Initialize (this);
            // Widget Quasar.Redshift.GUI.Widgets.ProfilerAccuracyComparisonWidget
            global::Stetic.BinContainer.Attach (this);
            this.Name = "Quasar.Redshift.GUI.Widgets.ProfilerAccuracyComparisonWidget";
            // Container child Quasar.Redshift.GUI.Widgets.ProfilerAccuracyComparisonWidget.Gtk.Container+ContainerChild
            this.vbox3 = new global::Gtk.VBox ();
            this.vbox3.Name = "vbox3";
            this.vbox3.Spacing = 6;
            // Container child vbox3.Gtk.Box+BoxChild
            this.tableOverview = new global::Gtk.Table (((uint)(3)), ((uint)(6)), false);
            this.tableOverview.Name = "tableOverview";
            this.tableOverview.RowSpacing = ((uint)(6));
            this.tableOverview.ColumnSpacing = ((uint)(6));
            this.tableOverview.BorderWidth = ((uint)(6));
            // Container child tableOverview.Gtk.Table+TableChild
            this.label1 = new global::Gtk.Label ();
            this.label1.Name = "label1";
            this.label1.Xalign = 0F;
            // The bold tags only take effect because UseMarkup is set next; the same pairing is
            // used for the two frame labels.
            this.label1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Computation device</b>");
            this.label1.UseMarkup = true;
            this.tableOverview.Add (this.label1);
            // Fill on both axes lets the header label take its cell's full size. Because the label
            // is left-aligned (Xalign 0), its text stays at the left edge.
            global::Gtk.Table.TableChild w1 = ((global::Gtk.Table.TableChild)(this.tableOverview [this.label1]));
            w1.XOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
            w1.YOptions = ((global::Gtk.AttachOptions)(global::Gtk.AttachOptions.Fill));
            this.vbox3.Add (this.tableOverview);
            global::Gtk.Box.BoxChild w2 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.tableOverview]));
            w2.Position = 0;
            // Without expansion the table keeps its natural height, so any extra vertical space
            // goes to the frames below.
            w2.Expand = false;
            // Container child vbox3.Gtk.Box+BoxChild
            this.codeLineFrame = new global::Gtk.Frame ();
            this.codeLineFrame.Name = "codeLineFrame";
            this.codeLineFrame.BorderWidth = ((uint)(5));
            // Container child codeLineFrame.Gtk.Container+ContainerChild
            this.GtkAlignment2 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
            this.GtkAlignment2.Name = "GtkAlignment2";
            this.GtkAlignment2.LeftPadding = ((uint)(12));
            // Container child GtkAlignment2.Gtk.Container+ContainerChild
            this.GtkScrolledWindow = new global::Gtk.ScrolledWindow ();
            this.GtkScrolledWindow.Name = "GtkScrolledWindow";
            // With no horizontal scrollbar, the scrolled window requests the view's full width.
            // With the column widths set in Initialize, this is at least 660 pixels for the
            // function view and 690 for the details view.
            this.GtkScrolledWindow.HscrollbarPolicy = ((global::Gtk.PolicyType)(global::Gtk.PolicyType.Never));
            this.GtkScrolledWindow.ShadowType = ((global::Gtk.ShadowType)(global::Gtk.ShadowType.In));
            this.GtkScrolledWindow.BorderWidth = ((uint)(5));
            // Container child GtkScrolledWindow.Gtk.Container+ContainerChild
            this.tvFunctionSummary = new global::Gtk.NodeView ();
            this.tvFunctionSummary.CanFocus = true;
            this.tvFunctionSummary.Name = "tvFunctionSummary";
            this.GtkScrolledWindow.Add (this.tvFunctionSummary);
            this.GtkAlignment2.Add (this.GtkScrolledWindow);
            this.codeLineFrame.Add (this.GtkAlignment2);
            this.GtkLabel2 = new global::Gtk.Label ();
            this.GtkLabel2.Name = "GtkLabel2";
            this.GtkLabel2.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Kernel function calls</b>");
            this.GtkLabel2.UseMarkup = true;
            this.codeLineFrame.LabelWidget = this.GtkLabel2;
            this.vbox3.Add (this.codeLineFrame);
            global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.codeLineFrame]));
            // Expand stays at its default here, so the function view is the part that grows when
            // the widget is resized.
            w3.Position = 1;
            // Container child vbox3.Gtk.Box+BoxChild
            this.codeLineFrame1 = new global::Gtk.Frame ();
            this.codeLineFrame1.Name = "codeLineFrame1";
            this.codeLineFrame1.BorderWidth = ((uint)(5));
            // Container child codeLineFrame1.Gtk.Container+ContainerChild
            this.GtkAlignment3 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
            // Fixes the details area at 140 pixels high, since this frame is packed without
            // expansion below.
            this.GtkAlignment3.HeightRequest = 140;
            this.GtkAlignment3.Name = "GtkAlignment3";
            this.GtkAlignment3.LeftPadding = ((uint)(12));
            // Container child GtkAlignment3.Gtk.Container+ContainerChild
            this.GtkScrolledWindow1 = new global::Gtk.ScrolledWindow ();
            this.GtkScrolledWindow1.Name = "GtkScrolledWindow1";
            // The horizontal scrollbar is turned off; rows beyond the fixed height are reached
            // with the vertical scrollbar.
            this.GtkScrolledWindow1.VscrollbarPolicy = ((global::Gtk.PolicyType)(global::Gtk.PolicyType.Automatic));
            this.GtkScrolledWindow1.HscrollbarPolicy = ((global::Gtk.PolicyType)(global::Gtk.PolicyType.Never));
            this.GtkScrolledWindow1.ShadowType = ((global::Gtk.ShadowType)(global::Gtk.ShadowType.In));
            this.GtkScrolledWindow1.BorderWidth = ((uint)(5));
            // Container child GtkScrolledWindow1.Gtk.Container+ContainerChild
            this.tvArgumentDetails = new global::Gtk.NodeView ();
            this.tvArgumentDetails.CanFocus = true;
            this.tvArgumentDetails.Name = "tvArgumentDetails";
            this.GtkScrolledWindow1.Add (this.tvArgumentDetails);
            this.GtkAlignment3.Add (this.GtkScrolledWindow1);
            this.codeLineFrame1.Add (this.GtkAlignment3);
            this.GtkLabel3 = new global::Gtk.Label ();
            this.GtkLabel3.Name = "GtkLabel3";
            this.GtkLabel3.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Details</b>");
            this.GtkLabel3.UseMarkup = true;
            this.codeLineFrame1.LabelWidget = this.GtkLabel3;
            this.vbox3.Add (this.codeLineFrame1);
            global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.codeLineFrame1]));
            w4.Position = 2;
            // Keeps the details frame at its requested height instead of sharing spare space with
            // the function frame.
            w4.Expand = false;
            this.Add (this.vbox3);
            if ((this.Child != null)) {
                // Makes every child visible now; widgets attached later by Initialize are not
                // covered by this call.
                this.Child.ShowAll ();
            }
            // The container itself is left hidden, so the contents appear only when the owner
            // shows this widget.
            this.Hide ();
        }
    }
}
