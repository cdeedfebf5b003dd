/*
 * Builds the profiler pad's summary pages: Gtk tree tables that turn an ExtendedProfiler's
 * collected data into per-line call statistics, per-kernel rows and memory-transfer rows, plus a
 * page that hosts the details of one kernel. Every page derives from ProfilerPage. Assigning a
 * page's Profiler property stores the profiler and then runs that page's Profiler_Update override,
 * which clears its TreeStore and refills it with ProfilerNode-based rows. Each page constructor
 * hands its tree view to the pad for column setup. The pad reaches pages through FillToolbar, the
 * Supports*Export flags and the Export methods, while ProfilerNode supplies per-column sorting and
 * display text.
 */
namespace Quasar.Redshift.GUI {
    using Quasar.Compiler;
    using Quasar.Redshift.GUI.Widgets;
    using Quasar.Profiler;
    using Quasar.Redshift.Core;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quasar.Runtime.GUI;

    public sealed partial class ProfilerPad : IDockPad {
        #region Nested types

        private partial class ProfilerNode : Gtk.TreeNode, IColumnText {
            /// <summary>
            /// Picks the field to compare from the column number and returns that field's CompareTo
            /// result: negative, zero or positive. A column outside 0 through 8 leaves r at 0, so
            /// any two nodes compare as equal on it.
            /// </summary>
            public static int CompareProfilerNodes(ProfilerNode a, ProfilerNode b, int column) {
                int r = 0;
                switch (column) {
                case 0:
                    r = a.index.CompareTo(b.index);
                    break;
                case 1:
                    r = a.durationMsCPU.CompareTo(b.durationMsCPU);
                    break;
                case 2:
                    r = a.durationMsGPU.CompareTo(b.durationMsGPU);
                    break;
                case 3:
                    r = a.gpuUtilization.CompareTo(b.gpuUtilization);
                    break;
                case 4:
                    r = a.numCalls.CompareTo(b.numCalls);
                    break;
                case 5:
                    r = a.avgTimePerCallCPU.CompareTo(b.avgTimePerCallCPU);
                    break;
                case 6:
                    r = a.avgTimePerCallGPU.CompareTo(b.avgTimePerCallGPU);
                    break;
                case 7:
                    r = a.lineNumber.CompareTo(b.lineNumber);
                    break;
                case 8:
                    r = a.statement.CompareTo(b.statement);
                    break;
                }
                return r;
            }

            /// <summary>
            /// Explicit IColumnText implementation, so it is reachable only through an IColumnText
            /// reference. Durations go through Misc.FormatTimeMSecs, while counts and line numbers
            /// use ToString. index and statement are returned as they are; for example, column 6
            /// yields lineNumber as text.
            /// </summary>
            string IColumnText.GetColumnText(int col) {
                string r = null;
                switch (col) {
                case 0:
                    r = index;
                    break;
                case 1:
                    r = Misc.FormatTimeMSecs(durationMsCPU);
                    break;
                case 2:
                    r = Misc.FormatTimeMSecs(durationMsGPU);
                    break;
                case 3:
                    r = numCalls.ToString();
                    break;
                case 4:
                    r = Misc.FormatTimeMSecs(avgTimePerCallCPU);
                    break;
                case 5:
                    r = Misc.FormatTimeMSecs(avgTimePerCallGPU);
                    break;
                case 6:
                    r = lineNumber.ToString();
                    break;
                case 7:
                    r = statement;
                    break;
                }
                // Both an unmatched column and a null index or statement end here as string.Empty,
                // so callers never receive null.
                return r ?? string.Empty;
            }
        }

        /// <summary>
        /// Base for every summary and detail page. Its virtual members default to doing nothing or
        /// returning false, so a subclass overrides only the toolbar, update and export behaviour
        /// it actually supports.
        /// </summary>
        public class ProfilerPage : Gtk.VBox {
            protected ExtendedProfiler profiler;
            public ProfilerPad profilerPad;

            public string FileName;
            public string moduleName;

            public virtual void FillToolbar(ProfilerPad host, MonoDevelop.Components.Docking.DockItemToolbar toolbar) {
            }

            public virtual bool SupportsPdfExport {
                get { return false; }
            }

            public virtual bool SupportsTableExport {
                get { return false; }
            }

            /// <summary>
            /// Hook run by the Profiler setter after the new profiler is stored. The base version
            /// does nothing.
            /// </summary>
            protected virtual void Profiler_Update(ExtendedProfiler profiler) {
            }

            public ExtendedProfiler Profiler {
                get { return profiler; }
                // The field is assigned before the hook runs, so an override that reads the
                // profiler field rather than its parameter already sees the new value; the
                // memory-transfer page's FillTreeView relies on this.
                set {
                    profiler = value;
                    Profiler_Update(value);
                }
            }

            public virtual void Invalidate() {
            }

            /// <summary>
            /// Drops the page's references to the profiler and the pad before Gtk destroys the
            /// widget.
            /// </summary>
            public override void Destroy() {
                profiler = null;
                profilerPad = null;
                base.Destroy();
            }

            public virtual void ExportPdf(string fileName) {
            }

            public virtual void ExportTable(string fileName) {
            }
        }

        /// <summary>
        /// Shows call statistics in two layers. A "Call summary" header holds the profiler's
        /// line-level summary, and below it each program with surviving entries gets a header
        /// holding its own lines.
        /// </summary>
        private class ProfileFunctionSummaryPage : ProfilerPad.ProfilerPage {
            Gtk.ScrolledWindow sw;
            Gtk.TreeView treeView;
            Gtk.TreeStore tree;

            /// <summary>
            /// Builds a scrolled, grid-lined, single-selection tree over a store whose only column
            /// holds ProfilerNode objects. The pad's SetupFunctionSummaryTreeView receives the view
            /// after the model is already bound.
            /// </summary>
            public ProfileFunctionSummaryPage(ProfilerPad pad) {
                profilerPad = pad;
                sw = new Gtk.ScrolledWindow();
                this.treeView = new Gtk.TreeView() { EnableGridLines = Gtk.TreeViewGridLines.Both, EnableTreeLines = true };
                this.treeView.Selection.Mode = Gtk.SelectionMode.Single;
                // Without ButtonPressMask the view would not raise the button-press events the
                // double-click handler depends on.
                this.treeView.Events |= Gdk.EventMask.ButtonPressMask;
                this.treeView.ButtonPressEvent += treeView_ButtonPressEvent;
                this.sw.Add(this.treeView);
                this.sw.HscrollbarPolicy = Gtk.PolicyType.Automatic;
                this.sw.VscrollbarPolicy = Gtk.PolicyType.Automatic;
                Add(this.sw);
                ShowAll();

                this.tree = new Gtk.TreeStore(typeof(ProfilerPad.ProfilerNode));
                this.treeView.Model = this.tree;
                pad.SetupFunctionSummaryTreeView(this.treeView);
            }

            public override void FillToolbar(ProfilerPad host, MonoDevelop.Components.Docking.DockItemToolbar toolbar) {
            }

            /// <summary>
            /// ConnectBefore makes this handler run before the TreeView's own press handling. On a
            /// double-click it takes the selected row (at most one, in single mode) and asks the
            /// workspace to open that node's file at its line. A node with an empty file name, such
            /// as the "Call summary" header, opens nothing.
            /// </summary>
            [GLib.ConnectBefore]
            void treeView_ButtonPressEvent(object o, Gtk.ButtonPressEventArgs args) {
                if (args.Event.Type == Gdk.EventType.TwoButtonPress) {
                    Gtk.TreePath[] rows = treeView.Selection.GetSelectedRows();
                    foreach (var path in rows) {
                        Gtk.TreeIter iter;
                        if (treeView.Model.GetIter(out iter, path)) {
                            var node = (ProfilerNode)treeView.Model.GetValue(iter, 0);
                            if (!string.IsNullOrEmpty(node.fileName) && RedshiftCore.Workspace.OpenDocument(node.fileName, node.lineNumber, true)) {
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps entries that were called at least once and whose CPU time is at least 10 in
            /// the profiler's units. The numCalls &gt; 0 part also keeps the per-call averages
            /// below from dividing by zero for every entry the filter admits.
            /// </summary>
            static Predicate<ExtendedProfiler.ProfilerEntry> EntryFilter = (entry) => { return entry.numCalls > 0 && entry.timeElapsedCPU >= 10; };

            /// <summary>
            /// Each update starts from an empty store, so calling it again replaces all rows
            /// instead of appending to them.
            /// </summary>
            protected override void Profiler_Update(ExtendedProfiler profiler) {
                this.tree.Clear();
                profiler.Close();


                // The summary header carries zero metrics and is marked IsHeader, and its caption
                // is localized through Catalog.GetString.
                var summaryIter = this.tree.AppendValues(
                    new ProfilerNode(
                        Gtk.Stock.Dnd,
                        string.Empty, 0, 0, 0, 0, 0, 0, 0, string.Empty, string.Empty) { IsHeader = true, headerName = Mono.Unix.Catalog.GetString("Call summary") }
                );

                var lineSummary = profiler.CollectLineLevelSummary(EntryFilter);
                // i is pre-incremented, so the first row is "#1". A line from module "kernels" is
                // labelled "#1 <i>[kernels.q]</i>", with the module name in italic markup.
                int i = 0;
                // Per-call averages are the total divided by the call count; for example, 120 CPU
                // time over 4 calls gives 30. The statement column shows the source line with
                // surrounding whitespace trimmed.
                foreach (ExtendedProfiler.ProfilerEntry line in lineSummary)
                    this.tree.AppendValues(
                        summaryIter,
                        new ProfilerNode(
                            "Icon.Function.png",
                            string.Format("#{0} <i>[{1}.q]</i>", ++i, line.program.module_name),
                            line.lineNumber,
                            line.timeElapsedCPU,
                            line.timeElapsedGPU,
                            line.gpuUtilization,
                            line.numCalls,
                            line.timeElapsedCPU / line.numCalls,
                            line.timeElapsedGPU / line.numCalls,
                            line.program.GetCodeLine(line.lineNumber).Trim(),
                            line.program.source_filename)
                            );

                // One header per program in profiler.Data. A program with no entry passing
                // EntryFilter is skipped, so no empty headers appear.
                foreach (CompiledProgram program in profiler.Data.Keys) {
                    var filteredList = profiler.Data[program].List(EntryFilter);
                    if (!filteredList.Any()) continue;

                    var iter = this.tree.AppendValues(
                        new ProfilerNode(
                            Gtk.Stock.Dnd,
                            string.Empty, 1, 0, 0, 0, 0, 0, 0, string.Empty, program.source_filename) { IsHeader = true, headerName = System.IO.Path.GetFileName(program.source_filename) }
                    );

                    // Numbering restarts at #1 under each program header.
                    i = 0;
                    foreach (var entry in filteredList)
                        this.tree.AppendValues(
                            iter,
                            new ProfilerNode(
                                "Icon.Function.png",
                                string.Format("#{0}", ++i),
                                entry.lineNumber,
                                entry.timeElapsedCPU,
                                entry.timeElapsedGPU,
                                entry.gpuUtilization,
                                entry.numCalls,
                                entry.timeElapsedCPU / entry.numCalls,
                                entry.timeElapsedGPU / entry.numCalls,
                                program.GetCodeLine(entry.lineNumber).Trim(),
                                program.source_filename)
                                );
                }

                // Expands every header so all rows are visible after each rebuild.
                this.treeView.ExpandAll();
            }

            public override bool SupportsPdfExport {
                get {
                    return true;
                }
            }

            public override bool SupportsTableExport {
                get {
                    return true;
                }
            }

            public override void ExportPdf(string fileName) {
                // The tree view's parent is the ScrolledWindow it was added to in the constructor,
                // so the PDF renders that scrolled container.
                CairoPdfExporter pdfExporter = new CairoPdfExporter((Gtk.Container)this.treeView.Parent, "Function summary", true);
                pdfExporter.GeneratePdf(fileName);
            }

            public override void ExportTable(string fileName) {
                this.treeView.ExportCSV(fileName);
            }
        }

        /// <summary>
        /// Lists kernel summary entries as flat top-level rows numbered from 1.
        /// </summary>
        private class ProfileKernelSummaryPage : ProfilerPad.ProfilerPage {
            Gtk.ScrolledWindow sw;
            Gtk.TreeView treeView;
            Gtk.TreeStore kernelTree;

            /// <summary>
            /// Same view setup as the function page. SetupKernelSummaryTreeView also receives this
            /// page.
            /// </summary>
            public ProfileKernelSummaryPage(ProfilerPad pad) {
                profilerPad = pad;
                sw = new Gtk.ScrolledWindow();
                this.treeView = new Gtk.TreeView() { EnableGridLines = Gtk.TreeViewGridLines.Both, EnableTreeLines = true };
                this.treeView.Selection.Mode = Gtk.SelectionMode.Single;
                this.treeView.Events |= Gdk.EventMask.ButtonPressMask;
                this.sw.Add(this.treeView);
                this.sw.HscrollbarPolicy = Gtk.PolicyType.Automatic;
                this.sw.VscrollbarPolicy = Gtk.PolicyType.Automatic;
                Add(this.sw);
                ShowAll();

                this.kernelTree = new Gtk.TreeStore(typeof(ProfilerNode));
                this.treeView.Model = this.kernelTree;
                pad.SetupKernelSummaryTreeView(this.treeView, this);
            }

            public override void FillToolbar(ProfilerPad host, MonoDevelop.Components.Docking.DockItemToolbar toolbar) {
            }

            protected override void Profiler_Update(ExtendedProfiler profiler) {
                kernelTree.Clear();
                profiler.Close();

                int i = 0;
                // The summary is turned into an array because it is walked twice: once to create
                // the rows and once by AutoShowMetricsColumns.
                var summaryArray = profiler.CollectKernelSummary(500).ToArray();

                foreach (var e in summaryArray)
                    this.kernelTree.AppendValues(KernelNode.ForKernelSummaryEntry(e, profiler, ++i));

                // Column visibility is decided from exactly the same entries that were just turned
                // into rows.
                profilerPad.AutoShowMetricsColumns(this.treeView, summaryArray);

                treeView.ExpandAll();
            }

            public override bool SupportsPdfExport {
                get {
                    return true;
                }
            }

            public override bool SupportsTableExport {
                get {
                    return true;
                }
            }

            public override void ExportPdf(string fileName) {
                CairoPdfExporter pdfExporter = new CairoPdfExporter(this.sw, "Kernel summary", true);
                pdfExporter.GeneratePdf(fileName);
            }

            public override void ExportTable(string fileName) {
                this.treeView.ExportCSV(fileName);
            }
        }


        /// <summary>
        /// Shows memory-transfer entries either as a flat numbered list or grouped by program,
        /// line, source device, target device and transfer type. The Group toggle switches between
        /// the two layouts without querying the profiler again.
        /// </summary>
        private class ProfileMemTransferSummaryPage : ProfilerPad.ProfilerPage {
            Gtk.ScrolledWindow sw;
            Gtk.TreeView treeView;
            Gtk.TreeStore memTransferTree;

            Gtk.ToggleAction btGroup;
            Gtk.Action expandAll, collapseAll;

            /// <summary>
            /// Cache filled by Profiler_Update; FillTreeView rebuilds rows from it for either
            /// layout.
            /// </summary>
            ExtendedProfiler.MemTransferEntry[] memTransferEntries;

            public ProfileMemTransferSummaryPage(ProfilerPad pad) {
                profilerPad = pad;
                sw = new Gtk.ScrolledWindow();
                this.treeView = new Gtk.TreeView() { EnableGridLines = Gtk.TreeViewGridLines.Both, EnableTreeLines = true };
                this.treeView.Selection.Mode = Gtk.SelectionMode.Single;
                this.treeView.Events |= Gdk.EventMask.ButtonPressMask;
                this.sw.Add(this.treeView);

                this.sw.HscrollbarPolicy = Gtk.PolicyType.Automatic;
                this.sw.VscrollbarPolicy = Gtk.PolicyType.Automatic;
                Add(this.sw);

                // A new ToggleAction starts inactive, so the first fill uses the flat layout.
                btGroup = new Gtk.ToggleAction("btGroup", Mono.Unix.Catalog.GetString("Group"), null, "Icon.Folder.png");
                btGroup.Toggled += BtGroup_Toggled;

                expandAll = new Gtk.Action("Expand all", Mono.Unix.Catalog.GetString("Expand all"), null, "Icon.Expand.png");
                collapseAll = new Gtk.Action("Collapse all", Mono.Unix.Catalog.GetString("Collapse all"), null, "Icon.Collapse.png");
                expandAll.Activated += ExpandAll_Activated;
                collapseAll.Activated += CollapseAll_Activated;

                ShowAll();

                this.memTransferTree = new Gtk.TreeStore(typeof(ProfilerNode));
                this.treeView.Model = this.memTransferTree;
                pad.SetupMemTransferSummaryTreeView(this.treeView, this);
            }

            /// <summary>
            /// Adds the Group toggle, Expand all and Collapse all to the pad's toolbar, in that
            /// order.
            /// </summary>
            public override void FillToolbar(ProfilerPad host, MonoDevelop.Components.Docking.DockItemToolbar toolbar) {
                toolbar.Add(btGroup.CreateDockToolBarItem());
                toolbar.Add(expandAll.CreateDockToolBarItem());
                toolbar.Add(collapseAll.CreateDockToolBarItem());
            }

            protected override void Profiler_Update(ExtendedProfiler profiler) {
                profiler.Close();
                // The summary is stored as an array so that regrouping later reuses these entries.
                memTransferEntries = profiler.CollectMemTransferSummary(500).ToArray();
                FillTreeView();
            }

            /// <summary>
            /// Clears the store and lays out memTransferEntries according to btGroup.Active. Rows
            /// are numbered from 1 in both layouts.
            /// </summary>
            private void FillTreeView() {
                int index = 0;
                this.memTransferTree.Clear();

                if (!btGroup.Active) {
                    foreach (var e in memTransferEntries)
                        this.memTransferTree.AppendValues(new MemTransferNode(profiler, ++index, e));
                } else {
                    // The anonymous-type key compares all five members by value, so only entries
                    // equal in every member share a group. Groups come out in order of each key's
                    // first appearance.
                    var groups =
                        from entry in memTransferEntries
                        group entry by new
                        {
                            entry.program,
                            entry.lineNumber,
                            entry.deviceIdFrom,
                            entry.deviceIdTo,
                            entry.memTransferType
                        } into g
                        let totalDurationOfGroup = g.Sum(entry => entry.totalDuration)
                        let totalNumMemTransfers = g.Sum(entry => entry.numMemTransfers)
                        select new
                        {
                            g,
                            totalDurationOfGroup,
                            totalNumMemTransfers
                        } into a
                        select new
                        {
                            // Synthesizes the parent row's entry. Durations, counts and byte
                            // fields are summed, the extremes take the group's max and min, and ip
                            // comes from the group's first entry. For example, totals 300 and 100
                            // over 3 and 1 transfers give totalDuration 400, numMemTransfers 4 and
                            // avgDuration 100. Because the query is deferred, ++index runs as the
                            // foreach below walks the groups, numbering them 1, 2, and so on.
                            node = new MemTransferNode(profiler, ++index, new ExtendedProfiler.MemTransferEntry()
                            {
                                program = a.g.Key.program,
                                lineNumber = a.g.Key.lineNumber,
                                deviceIdFrom = a.g.Key.deviceIdFrom,
                                deviceIdTo = a.g.Key.deviceIdTo,
                                avgDuration = (long)(a.totalDurationOfGroup / a.totalNumMemTransfers),
                                ip = a.g.First().ip,
                                maxDuration = a.g.Max(entry => entry.maxDuration),
                                minDuration = a.g.Min(entry => entry.minDuration),
                                memTransferType = a.g.Key.memTransferType,
                                numMemTransfers = a.totalNumMemTransfers,
                                totalDuration = a.totalDurationOfGroup,
                                totalTransferBytes = a.g.Sum(entry => entry.totalTransferBytes),
                                transferBytes = a.g.Sum(entry => entry.transferBytes)
                            }),
                            children = a.g.ToArray()
                        };

                    foreach (var e in groups) {
                        var gIter = this.memTransferTree.AppendValues(e.node);
                        // Every child row gets index -1 instead of a running number; only group
                        // rows are numbered.
                        int childIndex = -1;
                        foreach (var c in e.children)
                            this.memTransferTree.AppendValues(gIter, new MemTransferNode(profiler, childIndex, c));
                    }
                }

                treeView.ExpandAll();
            }

            /// <summary>
            /// Re-lays out the cached entries in the layout the toggle now selects.
            /// </summary>
            void BtGroup_Toggled(object sender, EventArgs e) {
                FillTreeView();
            }

            private void CollapseAll_Activated(object sender, System.EventArgs e) {
                this.treeView.CollapseAll();
            }

            private void ExpandAll_Activated(object sender, System.EventArgs e) {
                this.treeView.ExpandAll();
            }

            public override bool SupportsPdfExport {
                get {
                    return true;
                }
            }

            public override bool SupportsTableExport {
                get {
                    return true;
                }
            }

            public override void ExportPdf(string fileName) {
                CairoPdfExporter pdfExporter = new CairoPdfExporter(this.sw, "Memory transfer summary", true);
                pdfExporter.GeneratePdf(fileName);
            }

            public override void ExportTable(string fileName) {
                this.treeView.ExportCSV(fileName);
            }
        }

        /// <summary>
        /// Wraps a ProfilerKernelDetailsWidget showing one kernel's details.
        /// </summary>
        public class ProfileKernelDetailPage : ProfilerPad.ProfilerPage {
            ProfilerKernelDetailsWidget widget;

            /// <summary>
            /// Assigns the profiler field directly rather than through the Profiler property, so
            /// Profiler_Update does not run during construction. The widget receives this page, the
            /// kernel node and the profiler.
            /// </summary>
            public ProfileKernelDetailPage(ProfilerPad profilerPad, ProfilerPad.KernelNode node, ExtendedProfiler profiler) {
                this.profiler = profiler;
                this.profilerPad = profilerPad;
                this.widget = new ProfilerKernelDetailsWidget(this, node, profiler);
                this.Add(this.widget);
                this.Show();
            }

            public ProfilerKernelDetailsWidget Widget {
                get { return widget; }
            }

            /// <summary>
            /// Only PDF export is offered here. SupportsTableExport keeps the base false, and
            /// ExportTable stays the base no-op.
            /// </summary>
            public override bool SupportsPdfExport {
                get {
                    return true;
                }
            }

            public override void ExportPdf(string fileName) {
                this.widget.ExportPdf(fileName);
            }

            public override void FillToolbar(ProfilerPad host, MonoDevelop.Components.Docking.DockItemToolbar toolbar) {
            }

            /// <summary>
            /// Left empty, so assigning a new profiler later does not rebuild the details widget.
            /// </summary>
            protected override void Profiler_Update(ExtendedProfiler profiler) {
            }
        }

        /// <summary>
        /// A mutable value type of plain fields with no logic in this file. Being a struct, it is
        /// copied on assignment, so changing a copy leaves the original unchanged.
        /// </summary>
        public struct OccupancyParameters {
            public int sharedMemBytes;
            public int registerCount;
            public int numThreads;
            public int numWarpsRequested;
            public int numWarpsAssigned;
            public int mpWarpLimit;
            public int registerWarpLimit;
            public int sharedMemWarpLimit;
            public int blockLimitWarps;
            public int blockLimitRegisters;
            public int blockLimitShared;
            public double maxBlocksPerSM;
            public int maxBlocks;
            public int maxBlocksInfDataDims;
            public double occupancy;
            public double smEfficiency;
        }

        #endregion

        #region Delegates

        private delegate void SetProgressDelegate(long inSize, long outSize);

        #endregion
    }
}
