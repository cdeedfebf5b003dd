/*
 * A GTK dialog for choosing kernel metrics to profile. When the window is realized, it asks the
 * PerfWorks profiler for the metric names of device 0's chip and splits each name on dots. The
 * second part fills a shared aggregator dropdown. The first part becomes a row in the left view,
 * and the third parts become that row's submetric dropdown. The user sets an aggregator, submetric
 * and kind on a row, and ">>" joins them into a dotted name in the right list. MetricNames reads
 * and writes the right list as CustomMetric values, and since that store is attached in the
 * constructor, it can be set before the dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Gtk;
using Mono.Unix;
using Pango;
using Quasar.Computations.CUDA;
using Quasar.Computations.Runtime;
using Quasar.Profiler;
using Quasar.Redshift.Core;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI.Dialogs
{
    public class KernelMetricSelectionDialog : Dialog
    {
        VBox vbox2;
        HBox hbox1;
        Label lblProfile;
        ComboBox cmbProfiles;
        Button btSave;
        Button btRename;
        Button btDelete;
        HBox hbox2;
        Frame frameLeft;
        Gtk.Alignment GtkAlignment2;
        ScrolledWindow GtkScrolledWindow;
        NodeView nvMetrics;
        Label GtkLabel7;
        VButtonBox vbuttonbox1;
        Button btAdd;
        Button btRemove;
        Button btUp;
        Button btDown;
        Frame frameRight;
        Gtk.Alignment GtkAlignment3;
        ScrolledWindow scrolledwindow1;
        NodeView nvSelectedMetrics;
        Label GtkLabel8;
        Button buttonCancel;
        Button buttonOk;

        /// <summary>
        /// Stays null until OnRealized builds it: one node per distinct first name part, sorted by
        /// name.
        /// </summary>
        MetricNode[] metricNames = null;
        /// <summary>
        /// Cache used by CreateSubmetricModel, so metrics with the same submetric list share one
        /// ListStore instead of each getting a copy.
        /// </summary>
        List<SubmetricTreeModel> submetricTreeModels = new List<SubmetricTreeModel>();

        /// <summary>
        /// Created at the end of the constructor but only attached to nvMetrics in OnRealized,
        /// after all nodes are added.
        /// </summary>
        NodeStore nodeStore;
        /// <summary>
        /// A single aggregator list that every row's combo uses; it is empty until OnRealized
        /// appends the distinct aggregators.
        /// </summary>
        ListStore aggregatorListStore;
        ListStore kindListStore;

        CellRendererCombo aggregatorRenderer;
        CellRendererCombo submetricsRenderer;
        CellRendererCombo kindRenderer;

        public KernelMetricSelectionDialog()
            : base()
        {
            Build();

            // Build runs first and sets CenterOnParent, so this CenterAlways is the value that
            // takes effect.
            WindowPosition = Gtk.WindowPosition.CenterAlways;
            Title = Catalog.GetString("Select kernel metrics");
            SkipTaskbarHint = true;

            // Hides the profile row (label, combo, Save/Rename/Delete), so only the two metric
            // lists and the move buttons show.
            hbox1.Visible = false;


            nvMetrics.EnableGridLines = TreeViewGridLines.Both;
            nvMetrics.EnableTreeLines = true;
            nvMetrics.Events |= Gdk.EventMask.ButtonPressMask;

            btAdd.Clicked += BtAdd_Clicked;
            btRemove.Clicked += BtRemove_Clicked;
            btUp.Clicked += BtUp_Clicked;
            btDown.Clicked += BtDown_Clicked;

            // Choices for the Kind combo. The leading empty entry lets the user clear a kind back
            // to an empty string.
            kindListStore = new ListStore(typeof(string));
            kindListStore.AppendValues(string.Empty);
            kindListStore.AppendValues("utilization");
            kindListStore.AppendValues("percentage");
            kindListStore.AppendValues("throughput");
            kindListStore.AppendValues("integer");

            var colName = GtkExtensions.NewColumn("Metric", 260);
            var cellName = new CellRendererText();
            colName.PackStart(cellName, true);
            colName.AddAttribute(cellName, "text", 0);
            cellName.Ellipsize = Pango.EllipsizeMode.End;

            var colAggregator = GtkExtensions.NewColumn("Aggregator", 120);
            aggregatorRenderer = new CellRendererCombo();
            aggregatorRenderer.Ellipsize = Pango.EllipsizeMode.End;
            aggregatorRenderer.HasEntry = false;
            aggregatorRenderer.Editable = true;
            aggregatorRenderer.Model = aggregatorListStore = new ListStore(typeof(string));
            aggregatorRenderer.TextColumn = 0;
          
            colAggregator.PackStart(aggregatorRenderer, true);
            // One renderer object draws every row, so this callback sets its text from column 1
            // (aggregatorName) before each cell is drawn; an unedited row shows null, which is
            // blank.
            colAggregator.SetCellDataFunc(aggregatorRenderer, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    aggregatorRenderer.Text = (string)model.GetValue(iter, 1);
                });
            // args.Path is the string path of the edited row. Only the node field changes, which
            // raises no row-changed signal, so the view is asked to repaint to show the new value.
            aggregatorRenderer.Edited += (o, args) =>
                {
                    var path = new TreePath(args.Path);
                    var node = (MetricNode)nvMetrics.NodeStore.GetNode(path);
                    if (node != null)
                    {
                        node.aggregatorName = args.NewText;
                        nvMetrics.QueueDraw();
                    }
                };

            var colSubmetric = GtkExtensions.NewColumn("Submetric", 160);
            submetricsRenderer = new CellRendererCombo();
            submetricsRenderer.Ellipsize = Pango.EllipsizeMode.End;
            submetricsRenderer.HasEntry = false;
            submetricsRenderer.Editable = true;
            // No Model is set here, because the submetric choices differ per metric; the selection
            // handler below swaps in the selected row's own list.
            submetricsRenderer.TextColumn = 0;

            colSubmetric.PackStart(submetricsRenderer, true);
            colSubmetric.SetCellDataFunc(submetricsRenderer, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    // Column 2 maps to MetricNode.submetricName through its TreeNodeValue
                    // attribute.
                    submetricsRenderer.Text = (string)model.GetValue(iter, 2);
                });
            submetricsRenderer.Edited += (o, args) =>
                {
                    var path = new TreePath(args.Path);
                    var node = (MetricNode)nvMetrics.NodeStore.GetNode(path);
                    if (node != null)
                    {
                        node.submetricName = args.NewText;
                        nvMetrics.QueueDraw();
                    }
                };

            var colKind = GtkExtensions.NewColumn("Kind", 120);
            kindRenderer = new CellRendererCombo();
            kindRenderer.Ellipsize = Pango.EllipsizeMode.End;
            kindRenderer.HasEntry = false;
            kindRenderer.Editable = true;
            kindRenderer.Model = kindListStore;
            kindRenderer.TextColumn = 0;

            colKind.PackStart(kindRenderer, true);
            colKind.SetCellDataFunc(kindRenderer, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    // Column 3 maps to MetricNode.kind.
                    kindRenderer.Text = (string)model.GetValue(iter, 3);
                });
            kindRenderer.Edited += (o, args) =>
                {
                    var path = new TreePath(args.Path);
                    var node = (MetricNode)nvMetrics.NodeStore.GetNode(path);
                    if (node != null)
                    {
                        node.kind = args.NewText;
                        nvMetrics.QueueDraw();
                    }
                };

            nvMetrics.AppendColumn(colName);
            nvMetrics.AppendColumn(colAggregator);
            nvMetrics.AppendColumn(colSubmetric);
            nvMetrics.AppendColumn(colKind);

            nvMetrics.EnableSearch = true;
            nvMetrics.SearchColumn = 0;
            // GTK search treats a false return as a match, so a row matches when its metric name
            // starts with the typed key; the comparison is case-sensitive.
            nvMetrics.SearchEqualFunc = (model, column, key, iter) => 
            {
                string s = (string)model.GetValue(iter, 0);
                return !s.StartsWith(key);
            };

            // Points the submetric combo at the newly selected metric's submetric list, so opening
            // it offers only that metric's third name parts.
            nvMetrics.Selection.Changed += (o, args) =>
            {
                var metric = (MetricNode)nvMetrics.NodeSelection.SelectedNode;
                if (metric != null)
                    submetricsRenderer.Model = metric.submetricTreeModel;  
            };

            #region Selected metrics
            // The right view shows only name and kind, columns 0 and 1 of SelectedMetricNode.
            colName = GtkExtensions.NewColumn("Metric", 150);
            cellName = new CellRendererText();
            colName.PackStart(cellName, true);
            colName.AddAttribute(cellName, "text", 0);
            cellName.Ellipsize = Pango.EllipsizeMode.End;

            colKind = GtkExtensions.NewColumn("Kind", 100);
            var cellKind = new CellRendererText();
            colKind.PackStart(cellKind, true);
            colKind.AddAttribute(cellKind, "text", 1);
            cellKind.Ellipsize = Pango.EllipsizeMode.End;

            nvSelectedMetrics.AppendColumn(colName);
            nvSelectedMetrics.AppendColumn(colKind);

            // The selected-metrics store is attached now, not on realize, so the MetricNames
            // setter works on a dialog that has not been shown yet.
            GtkWorkarounds.SetNodeViewStore(nvSelectedMetrics, new NodeStore(typeof(SelectedMetricNode)));
            #endregion

            nodeStore = new NodeStore(typeof(MetricNode));
        }

        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            Name = "Quasar.Redshift.GUI.Dialogs.KernelMetricSelectionDialog";
            Title = Catalog.GetString("Select kernel metrics");
            Icon = Stetic.IconLoader.LoadIcon(this, "gtk-add", IconSize.Menu);
            WindowPosition = Gtk.WindowPosition.CenterOnParent;
            BorderWidth = 2;

            // Layout: vbox2 holds the hidden profile row (hbox1) above hbox2, which has the
            // available-metrics frame, a column of move buttons, and the selected-metrics frame.
            VBox dialogVBox = this.VBox;
            dialogVBox.Name = "dialog1_VBox";
            dialogVBox.BorderWidth = 2;

            vbox2 = new VBox();
            vbox2.Name = "vbox2";
            vbox2.Spacing = 6;

            hbox1 = new HBox();
            hbox1.Name = "hbox1";
            hbox1.Spacing = 6;
            hbox1.BorderWidth = 2;

            lblProfile = new Label();
            lblProfile.Name = "lblProfile";
            lblProfile.LabelProp = Catalog.GetString("Profile:");
            hbox1.Add(lblProfile);
            var lblProfileChild = (Box.BoxChild)hbox1[lblProfile];
            lblProfileChild.Position = 0;
            lblProfileChild.Expand = false;
            lblProfileChild.Fill = false;

            cmbProfiles = ComboBox.NewText();
            cmbProfiles.WidthRequest = 150;
            cmbProfiles.Name = "cmbProfiles";
            hbox1.Add(cmbProfiles);
            var cmbProfilesChild = (Box.BoxChild)hbox1[cmbProfiles];
            cmbProfilesChild.Position = 1;
            cmbProfilesChild.Expand = false;
            cmbProfilesChild.Fill = false;

            btSave = new Button();
            btSave.CanFocus = true;
            btSave.Name = "btSave";
            btSave.UseUnderline = true;
            btSave.Label = Catalog.GetString("Save...");
            hbox1.Add(btSave);
            var btSaveChild = (Box.BoxChild)hbox1[btSave];
            btSaveChild.Position = 2;
            btSaveChild.Expand = false;
            btSaveChild.Fill = false;

            btRename = new Button();
            btRename.CanFocus = true;
            btRename.Name = "btRename";
            btRename.UseUnderline = true;
            btRename.Label = Catalog.GetString("Rename");
            hbox1.Add(btRename);
            var btRenameChild = (Box.BoxChild)hbox1[btRename];
            btRenameChild.Position = 3;
            btRenameChild.Expand = false;
            btRenameChild.Fill = false;

            btDelete = new Button();
            btDelete.CanFocus = true;
            btDelete.Name = "btDelete";
            btDelete.UseUnderline = true;
            btDelete.Label = Catalog.GetString("Delete");
            hbox1.Add(btDelete);
            var btDeleteChild = (Box.BoxChild)hbox1[btDelete];
            btDeleteChild.Position = 4;
            btDeleteChild.Expand = false;
            btDeleteChild.Fill = false;

            vbox2.Add(hbox1);
            var hbox1Child = (Box.BoxChild)vbox2[hbox1];
            hbox1Child.Position = 0;
            hbox1Child.Expand = false;
            hbox1Child.Fill = false;

            hbox2 = new HBox();
            hbox2.Name = "hbox2";
            hbox2.Spacing = 6;
            hbox2.BorderWidth = 10;

            frameLeft = new Frame();
            frameLeft.Name = "frameLeft";
            frameLeft.ShadowType = ShadowType.None;

            GtkAlignment2 = new Gtk.Alignment(0f, 0f, 1f, 1f);
            GtkAlignment2.Name = "GtkAlignment2";

            GtkScrolledWindow = new ScrolledWindow();
            GtkScrolledWindow.Name = "GtkScrolledWindow";
            GtkScrolledWindow.ShadowType = ShadowType.In;

            nvMetrics = new NodeView();
            nvMetrics.WidthRequest = 500;
            nvMetrics.CanFocus = true;
            nvMetrics.Name = "nvMetrics";
            GtkScrolledWindow.Add(nvMetrics);
            GtkAlignment2.Add(GtkScrolledWindow);
            frameLeft.Add(GtkAlignment2);

            GtkLabel7 = new Label();
            GtkLabel7.Name = "GtkLabel7";
            GtkLabel7.LabelProp = Catalog.GetString("<b>Available metrics</b>");
            GtkLabel7.UseMarkup = true;
            frameLeft.LabelWidget = GtkLabel7;
            hbox2.Add(frameLeft);
            var frameLeftChild = (Box.BoxChild)hbox2[frameLeft];
            frameLeftChild.Position = 0;

            vbuttonbox1 = new VButtonBox();
            vbuttonbox1.Name = "vbuttonbox1";
            vbuttonbox1.BorderWidth = 6;
            vbuttonbox1.LayoutStyle = ButtonBoxStyle.Spread;

            btAdd = new Button();
            btAdd.CanFocus = true;
            btAdd.Name = "btAdd";
            btAdd.UseUnderline = true;
            btAdd.Label = Catalog.GetString(">>");
            vbuttonbox1.Add(btAdd);
            var btAddChild = (ButtonBox.ButtonBoxChild)vbuttonbox1[btAdd];
            btAddChild.Expand = false;
            btAddChild.Fill = false;

            btRemove = new Button();
            btRemove.CanFocus = true;
            btRemove.Name = "btRemove";
            btRemove.UseUnderline = true;
            btRemove.Label = Catalog.GetString("<<");
            vbuttonbox1.Add(btRemove);
            var btRemoveChild = (ButtonBox.ButtonBoxChild)vbuttonbox1[btRemove];
            btRemoveChild.Position = 1;
            btRemoveChild.Expand = false;
            btRemoveChild.Fill = false;

            btUp = new Button();
            btUp.CanFocus = true;
            btUp.Name = "btUp";
            btUp.UseStock = true;
            btUp.UseUnderline = true;
            btUp.Label = "gtk-go-up";
            vbuttonbox1.Add(btUp);
            var btUpChild = (ButtonBox.ButtonBoxChild)vbuttonbox1[btUp];
            btUpChild.Position = 2;
            btUpChild.Expand = false;
            btUpChild.Fill = false;

            btDown = new Button();
            btDown.CanFocus = true;
            btDown.Name = "btDown";
            btDown.UseStock = true;
            btDown.UseUnderline = true;
            btDown.Label = "gtk-go-down";
            vbuttonbox1.Add(btDown);
            var btDownChild = (ButtonBox.ButtonBoxChild)vbuttonbox1[btDown];
            btDownChild.Position = 3;
            btDownChild.Expand = false;
            btDownChild.Fill = false;

            hbox2.Add(vbuttonbox1);
            var vbuttonbox1Child = (Box.BoxChild)hbox2[vbuttonbox1];
            vbuttonbox1Child.Position = 1;
            vbuttonbox1Child.Expand = false;
            vbuttonbox1Child.Fill = false;

            frameRight = new Frame();
            frameRight.Name = "frameRight";
            frameRight.ShadowType = ShadowType.None;

            GtkAlignment3 = new Gtk.Alignment(0f, 0f, 1f, 1f);
            GtkAlignment3.Name = "GtkAlignment3";

            scrolledwindow1 = new ScrolledWindow();
            scrolledwindow1.CanFocus = true;
            scrolledwindow1.Name = "scrolledwindow1";
            scrolledwindow1.ShadowType = ShadowType.In;

            nvSelectedMetrics = new NodeView();
            nvSelectedMetrics.CanFocus = true;
            nvSelectedMetrics.Name = "nvSelectedMetrics";
            scrolledwindow1.Add(nvSelectedMetrics);
            GtkAlignment3.Add(scrolledwindow1);
            frameRight.Add(GtkAlignment3);

            GtkLabel8 = new Label();
            GtkLabel8.Name = "GtkLabel8";
            GtkLabel8.LabelProp = Catalog.GetString("<b>Selected metrics</b>");
            GtkLabel8.UseMarkup = true;
            frameRight.LabelWidget = GtkLabel8;
            hbox2.Add(frameRight);
            var frameRightChild = (Box.BoxChild)hbox2[frameRight];
            frameRightChild.Position = 2;

            vbox2.Add(hbox2);
            var hbox2Child = (Box.BoxChild)vbox2[hbox2];
            hbox2Child.Position = 1;

            dialogVBox.Add(vbox2);
            var vbox2Child = (Box.BoxChild)dialogVBox[vbox2];
            vbox2Child.Position = 0;

            HButtonBox actionArea = this.ActionArea;
            actionArea.Name = "dialog1_ActionArea";
            actionArea.Spacing = 10;
            actionArea.BorderWidth = 5;
            actionArea.LayoutStyle = ButtonBoxStyle.End;

            buttonCancel = new Button();
            buttonCancel.CanDefault = true;
            buttonCancel.CanFocus = true;
            buttonCancel.Name = "buttonCancel";
            buttonCancel.UseStock = true;
            buttonCancel.UseUnderline = true;
            buttonCancel.Label = "gtk-cancel";
            // Cancel and OK are response buttons, so Run() on this dialog returns
            // ResponseType.Cancel or ResponseType.Ok.
            AddActionWidget(buttonCancel, ResponseType.Cancel);
            var buttonCancelChild = (ButtonBox.ButtonBoxChild)actionArea[buttonCancel];
            buttonCancelChild.Expand = false;
            buttonCancelChild.Fill = false;

            buttonOk = new Button();
            buttonOk.CanDefault = true;
            buttonOk.CanFocus = true;
            buttonOk.Name = "buttonOk";
            buttonOk.UseStock = true;
            buttonOk.UseUnderline = true;
            buttonOk.Label = "gtk-ok";
            AddActionWidget(buttonOk, ResponseType.Ok);
            var buttonOkChild = (ButtonBox.ButtonBoxChild)actionArea[buttonOk];
            buttonOkChild.Position = 1;
            buttonOkChild.Expand = false;
            buttonOkChild.Fill = false;

            // Shows every child widget; the constructor then hides hbox1 again afterward.
            if (Child != null)
            {
                Child.ShowAll();
            }
            DefaultWidth = 1057;
            DefaultHeight = 473;
        }

        /// <summary>
        /// Loads the available metrics once the window exists, so building the dialog does not
        /// touch the profiler. Any exception from the profiler calls still passes through the
        /// finally block and then propagates.
        /// </summary>
        protected override void OnRealized()
        {
            base.OnRealized();

            try
            {
                // The wait cursor covers the profiler queries; the finally block always restores
                // the default cursor.
                RedshiftCore.System.WaitCursor();

                PerfWorksKernelMetricProfiler.InitializeCuPTI();
                PerfWorksKernelMetricProfiler.InitializeProfilerHost();

                // Only device 0's chip is queried, so the list reflects that device.
                string chipName = PerfWorksKernelMetricProfiler.GetChipName(0);
                string[] metrics = PerfWorksKernelMetricProfiler.GetMetricNames(chipName);

                // The aggregator is name part 1, so every metric name must contain at least one
                // dot or the indexing throws. Example: "m.sum" and "m.avg.x" give aggregators
                // "sum" and "avg"; Distinct keeps each once.
                var aggregators = metrics.Select(metricName => metricName.Split('.')[1])
                                         .Distinct()
                                         .ToArray();
                foreach (var aggregator in aggregators)
                {
                    aggregatorListStore.AppendValues(aggregator);
                }

                // Builds (first part, third part or empty) pairs and drops duplicates, then groups
                // by first part. Example: "m.sum", "m.avg.x", "m.max.x" give (m,""), (m,x), (m,x),
                // then distinct (m,""), (m,x), so node "m" gets submetrics ["", "x"]. The empty
                // entry lets the user pick no submetric, and any parts after the third are
                // ignored.
                metricNames = metrics.Select(metricName => metricName.Split('.'))
                                     .Select(split => new KeyValuePair<string, string>(split[0], (split.Length > 2) ? split[2] : string.Empty))
                                     .Distinct()
                                     .GroupBy(split => split.Key)
                                     .Select(group => new MetricNode(group.Key, 
                                                                     CreateSubmetricModel(group.Select(g => g.Value).ToArray())))
                                     .OrderBy(group => group.name)
                                     .ToArray();
                foreach (var metric in metricNames)
                {
                    nodeStore.AddNode(metric);
                }

                // The store is attached only after all nodes are added.
                GtkWorkarounds.SetNodeViewStore(nvMetrics, nodeStore);
            }
            finally
            {
                // Runs on both success and failure, so CuPTI is deinitialized even when a query
                // throws.
                PerfWorksKernelMetricProfiler.DeinitializeCuPTI();
                RedshiftCore.System.DefaultCursor();
            }
        }

        /// <summary>
        /// Getter returns one CustomMetric per right-hand row in store order, so Up/Down moves set
        /// the result order. Setter clears the list and refills it; a null value throws when
        /// enumerated.
        /// </summary>
        public CustomMetric[] MetricNames
        {
            get { return nvSelectedMetrics.NodeStore.OfType<SelectedMetricNode>()
                                    .Select(node => new CustomMetric(node.name, node.kind))
                                    .ToArray(); }
            set 
            {
                nvSelectedMetrics.NodeStore.Clear();

                foreach (var metric in value)
                {
                    nvSelectedMetrics.NodeStore.AddNode(new SelectedMetricNode(metric.name, metric.kind));
                }
            }
        }

        void BtDown_Clicked(object sender, EventArgs e)
        {
            // The move applies to the selected row in the right list.
            nvSelectedMetrics.MoveSelectedNodeOneDown();
        }

        void BtUp_Clicked(object sender, EventArgs e)
        {
            nvSelectedMetrics.MoveSelectedNodeOneUp();
        }

        void BtRemove_Clicked(object sender, EventArgs e)
        {
            // Does nothing when no row is selected.
            var node = (SelectedMetricNode)nvSelectedMetrics.NodeSelection.SelectedNode;
            if (node != null)
            {
                nvSelectedMetrics.NodeStore.RemoveNode(node);
                TreeIter it;
                // After removal the first remaining row is selected, not the removed row's
                // neighbour, so repeated clicks remove from the top. When the list is empty
                // nothing is selected.
                if (nvSelectedMetrics.Model.GetIterFirst(out it))
                {
                    var path = nvSelectedMetrics.Model.GetPath(it);
                    var selectedNode = (SelectedMetricNode)nvSelectedMetrics.NodeStore.GetNode(path);
                    nvSelectedMetrics.NodeSelection.SelectNode(selectedNode);
                    path.Dispose();
                }
            }
        }

        void BtAdd_Clicked(object sender, EventArgs e)
        {
            // Ends any combo edit still open in the three renderers before the selected node's
            // fields are read.
            aggregatorRenderer.StopEditing(false);
            submetricsRenderer.StopEditing(false);
            kindRenderer.StopEditing(false);

            //NOTE: Workaround for Gtk problem
            Gtk.Application.Invoke((a, b) =>
            {
                var selectedMetric = (MetricNode)nvMetrics.NodeSelection.SelectedNode;
                if (selectedMetric != null)
                {
                    // Joins name, aggregator and submetric with dots and skips empty or null
                    // parts. Example: name "m", aggregator "sum", submetric "" gives "m.sum"; with
                    // no aggregator and submetric "x" it gives "m.x".
                    var name = new StringBuilder();
                    name.Append(selectedMetric.name);
                    if (!string.IsNullOrEmpty(selectedMetric.aggregatorName))
                    {
                        name.Append(".");
                        name.Append(selectedMetric.aggregatorName);
                    }
                    if (!string.IsNullOrEmpty(selectedMetric.submetricName))
                    {
                        name.Append(".");
                        name.Append(selectedMetric.submetricName);
                    }
                    // There is no duplicate check, so adding the same combination twice gives two
                    // rows. The kind can still be null if it was never edited.
                    nvSelectedMetrics.NodeStore.AddNode(new SelectedMetricNode(name.ToString(), selectedMetric.kind));
                }
            });
        }

        /// <summary>
        /// Returns a cached SubmetricTreeModel for the exact same list or creates and caches a new
        /// one. XOR of string hashes ignores order, so the hash only narrows candidates and
        /// SequenceEqual decides, which does respect order.
        /// </summary>
        SubmetricTreeModel CreateSubmetricModel(string[] metricNames)
        {
            // Computed the same way as SubmetricTreeModel's constructor, so it can be compared
            // with the cached models' GetHashCode.
            int hashCode = metricNames.Aggregate(0, (a, b) => a ^ b.GetHashCode());
            var model = submetricTreeModels.FirstOrDefault(subtreeModel => subtreeModel.GetHashCode() == hashCode &&
                                                                           subtreeModel.subMetrics.SequenceEqual(metricNames));
            if (model != null) return model;

            model = new SubmetricTreeModel(metricNames);
            submetricTreeModels.Add(model);

            return model;
        }

        /// <summary>
        /// A row of the available-metrics view. name and the shared submetric list are fixed when
        /// the node is built; the other three fields start null and are written by the combo Edited
        /// handlers.
        /// </summary>
        [TreeNode(ListOnly = true)]
        class MetricNode : TreeNode
        {
            [TreeNodeValue(Column = 0)]
            public readonly string name;
            /// <summary>
            /// Shared with other nodes that have the same submetric list, so it must not be changed
            /// for one metric alone.
            /// </summary>
            public readonly SubmetricTreeModel submetricTreeModel;

            [TreeNodeValue(Column = 1)]
            public string aggregatorName;
            [TreeNodeValue(Column = 2)]
            public string submetricName;
            [TreeNodeValue(Column = 3)]
            public string kind;

            public MetricNode(string name, SubmetricTreeModel submetricTreeModel) 
            {
                this.name = name;
                this.submetricTreeModel = submetricTreeModel;
            }
        }

        /// <summary>
        /// A row of the selected-metrics view. Both values are fixed when it is created; edits on
        /// the left do not reach rows already added.
        /// </summary>
        [TreeNode(ListOnly = true)]
        class SelectedMetricNode : TreeNode
        {
            [TreeNodeValue(Column = 0)]
            public readonly string name;
            [TreeNodeValue(Column = 1)]
            public readonly string kind;

            public SelectedMetricNode(string name, string kind)
            {
                this.name = name;
                this.kind = kind;
            }
        }

        /// <summary>
        /// A one-column ListStore with a row per submetric string in the given order; it works
        /// directly as a combo model and is also used as a cache key.
        /// </summary>
        class SubmetricTreeModel : ListStore
        {
            public readonly string[] subMetrics;
            /// <summary>
            /// XOR of the submetric hashes, computed once when the model is built; the subMetrics
            /// array is kept by reference, not copied.
            /// </summary>
            readonly int hashCode;
            
            public SubmetricTreeModel(string[] subMetrics)
                : base(typeof(string))
            {
                this.subMetrics = subMetrics;
                int tmpHash = 0;
                foreach (var submetricName in subMetrics)
                {
                    this.AppendValues(submetricName);
                    tmpHash ^= submetricName.GetHashCode();
                }
                this.hashCode = tmpHash;
            }

            public override int GetHashCode()
            {
                return hashCode;
            }

            /// <summary>
            /// Equality is order-sensitive, unlike the hash, and is based on the submetric strings,
            /// not the store's rows.
            /// </summary>
            public override bool Equals(object obj)
            {
                SubmetricTreeModel other = obj as SubmetricTreeModel;
                return other != null && other.subMetrics.SequenceEqual(subMetrics); 
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to Demo are compiled out of builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Demo()
        {
            // A CuEngine for device 0 is constructed before the dialog, whose realize handler
            // queries the profiler for device 0.
            new CuEngine(0, new RuntimeSettings() { TypeEnvironment = new TypeEnvironment() });
            
            var dialog = new KernelMetricSelectionDialog();
            dialog.Show();
            // Application.Run blocks until the dialog is destroyed, which quits the main loop.
            dialog.Destroyed += (a, b) => { Gtk.Application.Quit(); };
            Gtk.Application.Run();
        }
    }
}
