/*
 * Shows an accuracy comparison of several profiled devices. Initialize builds a comparison report
 * from the profilers, lists the device names in a table and fills the function view with one row
 * per report entry. Selecting a row fills the details view with per-device statistics, read from
 * the entry stored on that row. Activating a row opens the matching source file at the entry's
 * line and brings the canvas forward. Initialize must run after the constructor, because it fills
 * views created by Build, and before any selection, because the handlers read profilingData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mono.Unix;
using Quasar.Profiler;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Widgets
{
    [System.ComponentModel.ToolboxItem (true)]
    public partial class ProfilerAccuracyComparisonWidget : Gtk.Bin
    {
        /// <summary>
        /// Profilers in the order given to Initialize. Row i of the details view takes its device
        /// name from element i, so this order must match the order of every entry's paramStats.
        /// </summary>
        private Quasar.Profiler.AccuracyProfiler[] profilingData;
        public Quasar.Profiler.AccuracyProfiler[] ProfilingData { get { return profilingData; } }

        /// <summary>
        /// Build must run first, because it creates tableOverview and both node views that
        /// Initialize fills.
        /// </summary>
        public ProfilerAccuracyComparisonWidget ()
        {
            this.Build ();
        }

        /// <summary>
        /// Throws ApplicationException with the report's error text when the profilers cannot be
        /// compared; by then the table's row count has already been changed.
        /// </summary>
        public void Initialize (Quasar.Profiler.AccuracyProfiler[] p)
        {
            // Row 0 holds the header label from Build, and devices take rows 1 to p.Length; for
            // example, two profilers give a 3-row table with devices in rows 1 and 2.
            tableOverview.NRows = (uint)(1 + p.Length); // header + devices
            profilingData = p;

            // create a makeshift referencereport
            StringBuilder errorResult = new StringBuilder();
            StringWriter sw = new StringWriter(errorResult);
            // Error text is written into sw, so a null report means failure and errorResult holds
            // the reason for the exception below.
            var rowresult = AccuracyProfiler.MakeComparisonReport(p, sw);
            if (rowresult == null)
            {
                throw new ApplicationException(errorResult.ToString());
            }

            // First, fill up the device table
            for (int i = 0; i < p.Length; ++i)
            {
                Gtk.Label namelabel = new Gtk.Label(p[i].DeviceName);
                namelabel.SetAlignment(0.0f, 0.5f);
                tableOverview.Attach(namelabel, 0, 1, (uint)(1 + i), (uint)(2 + i));
            }

            // Second, create the "CUDA function report"
            string[] columns = new string[]
            {
                Catalog.GetString("Kernel"),
                Catalog.GetString("Module"),
                Catalog.GetString("Line number"),
                Catalog.GetString("Parameter type"),
                Catalog.GetString("Parameter name"),
                Catalog.GetString("# launches"),

            };
            int[] columnsizes = new int[]
            {
                190, 60, 150, 100, 100, 60
            };
            for (int i = 0; i < columns.Length; ++i)
            {
                // Copied on each pass because the lambda runs later, at render time; capturing i
                // itself would read its final value, columns.Length, which is out of range for
                // values.
                int columnIndex = i;
                Gtk.TreeViewColumn col = GtkExtensions.NewColumn(columns[i], columnsizes[i]);
                Gtk.CellRendererText crt = new Gtk.CellRendererText();
                col.PackStart(crt, true);
                col.SetCellDataFunc(crt, (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model1, Gtk.TreeIter iter) =>
                {
                    // Each row stores a single MyTreeNode in model column 0, and the node's values
                    // array supplies every visible column by index.
                    MyTreeNode node = (MyTreeNode)model1.GetValue(iter, 0);
                    object nodedata = node.values[columnIndex];

                    Gtk.CellRendererText ctr = cell as Gtk.CellRendererText;
                    // The text is applied as Pango markup, so each value is parsed as markup
                    // rather than shown literally.
                    if (ctr != null) ctr.Markup = nodedata.ToString();
                });
                this.tvFunctionSummary.AppendColumn(col);
            }

            //создаем _TreeStore_
            Gtk.TreeStore model = new Gtk.TreeStore(typeof(MyTreeNode));
            this.tvFunctionSummary.Model = model;

            // hook treeview
            // bind selection to change hook
            this.tvFunctionSummary.Selection.Changed += new EventHandler(tvFunctionSummary_SelectionChanged);
            this.tvFunctionSummary.RowActivated += new Gtk.RowActivatedHandler(tvFunctionSummary_RowActivated);

            // Each report entry becomes one top-level row, and the entry is kept in data so both
            // handlers can reach its statistics and its source location.
            foreach (var entry in rowresult.entries)
            {
                // Any paramType other than InputParameter is displayed as "output".
                model.AppendValues(new MyTreeNode(
                        entry.kernelName,
                        entry.moduleName + ".q", // append the missing file extension
                        entry.lineNumber,
                        entry.paramType == AccuracyProfiler.ParamTypes.InputParameter ? "input" : "output",
                        entry.argName,
                        entry.numLaunches
                    )
                {
                    data = entry
                });
            }

            // Last, fill up the argument details
            string[] argumentcolumns = new string[]
            {
                Catalog.GetString("Device"),
                Catalog.GetString("Parameter name"),
                Catalog.GetString("Minimum"),
                Catalog.GetString("Maximum"),
                Catalog.GetString("L1 norm"),
                Catalog.GetString("L2 norm")
            };
            int[] argumentcolumnsizes = new int[]
            {
                190, 100, 100, 100, 100, 100
            };
            for (int i = 0; i < argumentcolumns.Length; ++i)
            {
                int columnIndex = i;
                Gtk.TreeViewColumn col = GtkExtensions.NewColumn(argumentcolumns[i], argumentcolumnsizes[i]);
                Gtk.CellRendererText crt = new Gtk.CellRendererText();
                col.PackStart(crt, true);
                col.SetCellDataFunc(crt, (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model2, Gtk.TreeIter iter) =>
                {
                    MyTreeNode node = (MyTreeNode)model2.GetValue(iter, 0);
                    object nodedata = node.values[columnIndex];

                    Gtk.CellRendererText ctr = cell as Gtk.CellRendererText;
                    if (ctr != null) ctr.Markup = nodedata.ToString();
                });
                this.tvArgumentDetails.AppendColumn(col);
            }
            // This view stays empty until a row is selected in the function view.
            this.tvArgumentDetails.Model = new Gtk.TreeStore(typeof(MyTreeNode));
        }

        private void tvFunctionSummary_RowActivated(object o, Gtk.RowActivatedArgs args)
        {
            Gtk.TreeIter it;
            if (tvFunctionSummary.Model.GetIter(out it, args.Path))
            {
                MyTreeNode node = (MyTreeNode)this.tvFunctionSummary.Model.GetValue(it, 0);
                AccuracyProfiler.ComparisonEntry entry = (AccuracyProfiler.ComparisonEntry)node.data;
                    
                // open the document at that line
                string path = entry.moduleName + ".q";
                List<string> pathResults = new List<string>();
                // path is passed by ref, so the value handed to OpenDocument is whatever
                // LocateFile leaves there. If the file is not found, nothing opens, but the canvas
                // is still presented.
                if (RuntimeSystem.LocateFile(ref path, ref pathResults))
                {
                    RedshiftCore.Workspace.OpenDocument(path, (int)entry.lineNumber, true);
                }

                RedshiftCore.Canvas.Present();
            }
        }

        private void tvFunctionSummary_SelectionChanged(object sender, EventArgs e)
        {
            MyTreeNode node = tvFunctionSummary.GetSelectedValue<MyTreeNode>(0);
            // When nothing is selected, the details view keeps its previous rows.
            if (node == null) return;
            AccuracyProfiler.ComparisonEntry entry = (AccuracyProfiler.ComparisonEntry)node.data;
            Gtk.TreeStore model = (Gtk.TreeStore)tvArgumentDetails.Model;
            // Cleared first so that only the newly selected entry's rows are shown.
            model.Clear();
            // for every device, add the respective arg name entry

            for (int i = 0; i < entry.paramStats.Length; ++i )
            {
                // One row per device: element i of paramStats is paired with profilingData[i], and
                // the argument name repeats on every row.
                var ps = entry.paramStats[i];
                model.AppendValues(new MyTreeNode(
                        profilingData[i].DeviceName,
                        entry.argName,
                        ps.minValStat,
                        ps.maxValStat,
                        ps.l1norm,
                        ps.l2norm
                    ));
            }
        }


        public override void Destroy ()
        {
            // Drops the reference to the profilers before the base widget is torn down.
            profilingData = null;
            base.Destroy ();
        }

        private class MyTreeNode : Gtk.TreeNode
        {
            /// <summary>
            /// One value per visible column, in the order the columns were appended. data holds the
            /// report entry on function rows and stays unset on detail rows.
            /// </summary>
            public object[] values;
            public object data;

            public MyTreeNode(params object[] values)
            {
                this.values = values;
            }
        }
    
}
}
