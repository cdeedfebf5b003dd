/*
 * Holds parts of two ProfilerPad pages: the memory profiler page's data types, hotspot table and
 * click handling, and the dashboard page with its summary tables. Hotspot rows are HotspotNode
 * objects kept in model column 0. Cell functions format their fields, CompareHotspotNode sorts by
 * the chosen column, and a double click on the object id column opens or reuses a GPU event view
 * filtered by those ids. The dashboard wires its widget's buttons to handlers that create detail
 * pages sharing its profiler, pad and module name. On each update, Profiler_Update clears the
 * three stores, closes the profiler, collects global, line-level, kernel and memory transfer
 * summaries, and refills the tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gtk;
using Cairo;
using MonoDevelop.Components.Docking;
using Mono.TextEditor;
using Mono.Unix;
using GLib;
using Quasar.Runtime;
using Quasar.Compiler;
using Quasar.Profiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Actions;
using static Quasar.Profiler.ExtendedProfiler;
using Quasar.HyperionEngine;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI
{
    /// <summary>
    /// Profiler output viewer.
    /// </summary>
    public sealed partial class ProfilerPad : IDockPad
    {
#region Profiles

        /// <summary>
        /// Extended memory profiler.
        /// </summary>
        private partial class MemoryProfilerPage : ProfilerPage
        {
            /// <summary>
            /// A point of the memory usage timeline.
            /// </summary>
            private struct TimelinePoint
            {
                /// <summary>
                /// Pairs a moment on the timeline with the memory in use at that moment; both
                /// fields are readonly, so only the constructor sets them.
                /// </summary>
                public readonly double time;
                public readonly long memUsage;

                public TimelinePoint(double time, long memUsage)
                {
                    this.time = time;
                    this.memUsage = memUsage;
                }
            }

            /// <summary>
            /// Rectangle.
            /// </summary>
            [System.Diagnostics.DebuggerDisplay("({Xmin}, {Ymin})-({Xmax}, {Ymax})")]
            private struct Rectangle
            {
                /// <summary>
                /// Corner coordinates of the block; the debugger display shows them as (Xmin,
                /// Ymin)-(Xmax, Ymax).
                /// </summary>
                public double Xmin;

                public double Ymin;

                public double Xmax;

                public double Ymax;

                /// <summary>
                /// Allocation this block stands for; the constructor starts it as an empty default
                /// value.
                /// </summary>
                public MemoryAllocInfo memAllocInfo;

                /// <summary>
                /// Four shades used when the block is not selected; all share the hue derived from
                /// the event id and differ only in brightness.
                /// </summary>
                public Color normal1;

                public Color normal2;

                public Color normal3;

                public Color normal4;

                /// <summary>
                /// Selected shades: same hue, each 0.4 brighter than its normal counterpart, so a
                /// selected block stands out without changing colour.
                /// </summary>
                public Color sel1;

                public Color sel2;

                public Color sel3;

                public Color sel4;

                /// <summary>
                /// Builds a block from its bounds and an event id; the id only picks the colours
                /// and is not stored in the struct.
                /// </summary>
                public Rectangle(double Xmin, double Ymin, double Xmax, double Ymax, int eventId)
                {
                    this.Xmin = Xmin;
                    this.Ymin = Ymin;
                    this.Xmax = Xmax;
                    this.Ymax = Ymax;
                    this.memAllocInfo = new MemoryAllocInfo();
                    // Hue is the event id wrapped into degrees, so equal ids share a colour; for
                    // example eventId 725 gives 725 % 360 = 5.
                    int h = eventId % 360;
                    // Saturation stays at 1.0; brightness 0.5, 0.4, 0.3 and 0.4 give the normal
                    // shades, so the second and fourth are equal.
                    normal1 = CairoExtensions.ColorFromHsb(h, 1.0, 0.5);
                    normal2 = CairoExtensions.ColorFromHsb(h, 1.0, 0.4);
                    normal3 = CairoExtensions.ColorFromHsb(h, 1.0, 0.3);
                    normal4 = CairoExtensions.ColorFromHsb(h, 1.0, 0.4);
                    sel1 = CairoExtensions.ColorFromHsb(h, 1.0, 0.9);
                    sel2 = CairoExtensions.ColorFromHsb(h, 1.0, 0.8);
                    sel3 = CairoExtensions.ColorFromHsb(h, 1.0, 0.7);
                    sel4 = CairoExtensions.ColorFromHsb(h, 1.0, 0.8);
                }
            }

            /// <summary>
            /// The memory allocation info.
            /// </summary>
            [System.Diagnostics.DebuggerDisplay("{bytes} @ allocated at {eventId}")]
            private struct MemoryAllocInfo : IComparable<MemoryAllocInfo>
            {
                /// <summary>
                /// Address, event id and size of one allocation; the debugger display shows the
                /// size and the event id.
                /// </summary>
                public long address;
                public int eventId;
                public long bytes;

                /// <summary>
                /// Compares in reverse order of bytes, so sorting puts the largest allocation
                /// first: with this.bytes = 100 and other.bytes = 50, 50.CompareTo(100) returns -1
                /// and this one sorts ahead.
                /// </summary>
                public int CompareTo(MemoryAllocInfo other)
                {
                    return other.bytes.CompareTo(bytes);
                }
            }
            
            /// <summary>
            /// Setups the hotspot summary treeview.
            /// </summary>
            private void SetupHotspotSummaryTreeView(TreeView treeView)
            {
                // The first view column packs two renderers, the priority icon and then the
                // hotspot index; both read the HotspotNode held in model column 0.
                var iconColumn = GtkExtensions.NewColumn("Priority", 80);
                var cellPriority = new CellRendererPixbuf();

                iconColumn.PackStart(cellPriority, false);
                iconColumn.SetCellDataFunc(cellPriority, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellPixBuf = cell as CellRendererPixbuf;

                    if (cellPixBuf != null)
                    {
                        // StockId takes the node's icon name, so the icon shown depends on that
                        // name matching a stock item.
                        cellPixBuf.StockId = node.iconName;
                    }
                });

                var indexColumn = new CellRendererText();
                iconColumn.PackStart(indexColumn, true);
                iconColumn.SetCellDataFunc(indexColumn, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellPixBuf = cell as CellRendererText;

                    if (cellPixBuf != null)
                    {
                        // The index is assigned as Markup, so it is parsed as Pango markup; an
                        // integer's text contains no markup characters.
                        cellPixBuf.Markup = node.index.ToString();
                    }
                });

                treeView.AppendColumn(iconColumn);

                var memAllocColumn = GtkExtensions.NewColumn("Memory allocated", 140);
                var cellMemAlloc = new CellRendererText();
                memAllocColumn.PackStart(cellMemAlloc, true);
                memAllocColumn.SetCellDataFunc(cellMemAlloc, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // Misc.FormatBytes turns the raw byte count into display text; sorting
                        // still uses the raw number in CompareHotspotNode.
                        cellText.Text = Misc.FormatBytes(node.memAllocated);
                    }
                });

                treeView.AppendColumn(memAllocColumn);

                var nTimesColumn = GtkExtensions.NewColumn("# of times", 80);
                var cellNTimes = new CellRendererText();
                nTimesColumn.PackStart(cellNTimes, true);
                nTimesColumn.SetCellDataFunc(cellNTimes, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;
                    cellText.Text = node.nTimes.ToString();
                });

                treeView.AppendColumn(nTimesColumn);

                var totalAllocColumn = GtkExtensions.NewColumn("Total allocated", 120);
                var cellTotalAlloc = new CellRendererText();
                totalAllocColumn.PackStart(cellTotalAlloc, true);
                totalAllocColumn.SetCellDataFunc(cellTotalAlloc, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // The total is the per-allocation size times the count, computed once in
                        // the HotspotNode constructor.
                        cellText.Text = Misc.FormatBytes(node.totalAllocated);
                    }
                });

                treeView.AppendColumn(totalAllocColumn);

                var deviceColumn = GtkExtensions.NewColumn("Device", 80);
                var cellDevice = new CellRendererText();
                deviceColumn.PackStart(cellDevice, true);
                deviceColumn.SetCellDataFunc(cellDevice, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // The device text is shown as stored and sorts as an ordinary string
                        // comparison.
                        cellText.Text = node.cpuOrGpu;
                    }
                });

                treeView.AppendColumn(deviceColumn);

                var lifeColumn = GtkExtensions.NewColumn("Avg life duration", 120);
                var cellLife = new CellRendererText();
                lifeColumn.PackStart(cellLife, true);
                lifeColumn.SetCellDataFunc(cellLife, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // lifeDuration is formatted by Misc.FormatTimeMSecs, while the column
                        // sorts on the raw double.
                        cellText.Text = Misc.FormatTimeMSecs(node.lifeDuration);
                    }
                });

                treeView.AppendColumn(lifeColumn);

                var fileNameColumn = GtkExtensions.NewColumn("Line number", 120);
                var cellFile = new CellRendererText();
                fileNameColumn.PackStart(cellFile, true);
                fileNameColumn.SetCellDataFunc(cellFile, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // Module name and line number are combined for display; the sort for this
                        // column orders by module name first and line number second.
                        cellText.Text = FormatProgramLineNumber(node.moduleName, node.lineNumber);
                    }
                    else
                    {
                        cellText.Text = string.Empty;
                    }
                });

                treeView.AppendColumn(fileNameColumn);

                var oidsColumn = GtkExtensions.NewColumn("Oid", 120);
                var cellOids = new CellRendererText();
                oidsColumn.PackStart(cellOids, true);
                oidsColumn.SetCellDataFunc(cellOids, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // Only the first ten object ids are shown, each as blue underlined markup;
                        // a double click on this column (view index 7) opens the GPU event view
                        // filtered by up to 32 of them.
                        var q = node.oids.Take(10);
                        cellText.Markup = string.Join(", ", q.Select(oid => string.Format("<span color=\"blue\"><u>{0}</u></span>", oid)));
                    }
                    else
                    {
                        cellText.Text = string.Empty;
                    }
                });

                treeView.AppendColumn(oidsColumn);

                var lineColumn = GtkExtensions.NewColumn("Statement", 500);
                var cellLine = new CellRendererText();
                lineColumn.PackStart(cellLine, true);
                lineColumn.SetCellDataFunc(cellLine, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var node = (HotspotNode)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // The statement is escaped before being wrapped in italic monospace tags,
                        // so characters such as '<' or '&' in source code show literally instead
                        // of being parsed as Pango markup.
                        cellText.Markup = string.Format("<i><tt>{0}</tt></i>", GLib.Markup.EscapeText(node.statement));
                    }
                    else
                    {
                        cellText.Text = string.Empty;
                    }
                });

                treeView.AppendColumn(lineColumn);

                // The comparer passed here receives the view column index that CompareHotspotNode
                // shifts by one, so its cases follow the column order appended above.
                treeView.MakeAutoSortable<HotspotNode>(CompareHotspotNode);
            }

            /// <summary>
            /// Returns a comparison for one column only; the only tie-breaker is line number after
            /// module name, and c stays 0 for any value outside 1..9, leaving such rows equal.
            /// </summary>
            private int CompareHotspotNode(HotspotNode a, HotspotNode b, int column)
            {
                int c = 0;

                // The incoming column index is zero-based; incrementing it first makes the cases
                // line up with the view columns appended above, so case 1 is index, case 7 is the
                // line number column and case 9 is statement.
                switch (++column)
                {
                    case 1:
                        c = a.index.CompareTo(b.index);
                        break;
                    case 2:
                        c = a.memAllocated.CompareTo(b.memAllocated);
                        break;
                    case 3:
                        c = a.nTimes.CompareTo(b.nTimes);
                        break;
                    case 4:
                        c = a.totalAllocated.CompareTo(b.totalAllocated);
                        break;
                    case 5:
                        c = a.cpuOrGpu.CompareTo(b.cpuOrGpu);
                        break;
                    case 6:
                        c = a.lifeDuration.CompareTo(b.lifeDuration);
                        break;
                    case 7:
                        c = a.moduleName.CompareTo(b.moduleName);
                        if (c == 0)
                            c = a.lineNumber.CompareTo(b.lineNumber);
                        break;
                    case 8:
                        // Orders by the first object id only; FirstOrDefault yields 0 for an empty
                        // array, so hotspots without ids sort together with those whose first id
                        // is 0.
                        c = a.oids.FirstOrDefault().CompareTo(b.oids.FirstOrDefault());
                        break;
                    case 9:
                        c = a.statement.CompareTo(b.statement);
                        break;
                }

                return c;
            }

            /// <summary>
            /// Profiler GPU event time stamp comparer.
            /// </summary>
            private class ProfilerGPUEventTimeStampComparer : IComparer<ProfilerGPUEvent>
            {
                /// <summary>
                /// Orders GPU events by ascending time stamp.
                /// </summary>
                public int Compare(ProfilerGPUEvent x, ProfilerGPUEvent y)
                {
                    return x.timeStamp.CompareTo(y.timeStamp);
                }
            }

            /// <summary>
            /// ListOnly marks the node store as a flat list. Each TreeNodeValue maps a field to a
            /// model column, while ip has no column and is stored only on the node.
            /// </summary>
            [TreeNode(ListOnly = true)]
            private class HotspotNode : TreeNode
            {
                [TreeNodeValue(Column = 0)]
                public string iconName;

                [TreeNodeValue(Column = 1)]
                public int index;

                [TreeNodeValue(Column = 2)]
                public long memAllocated;

                [TreeNodeValue(Column = 3)]
                public int nTimes;

                [TreeNodeValue(Column = 4)]
                public long totalAllocated;

                [TreeNodeValue(Column = 5)]
                public string cpuOrGpu;

                [TreeNodeValue(Column = 6)]
                public double lifeDuration;

                [TreeNodeValue(Column = 7)]
                public string moduleName;

                [TreeNodeValue(Column = 8)]
                public int lineNumber;

                [TreeNodeValue(Column = 9)]
                public int[] oids;

                [TreeNodeValue(Column = 10)]
                public string statement;

                public readonly int ip;

                public HotspotNode(string iconName, int index, long memAllocated, int nTimes, string cpuOrGpu,
                    double lifeDuration, string fileName, int lineNumber, int ip, int[] oids, string statement)
                {
                    this.iconName = iconName;
                    this.index = index;
                    this.memAllocated = memAllocated;
                    this.nTimes = nTimes;
                    // Total bytes for the hotspot, for example 256 bytes allocated 4 times gives
                    // 1024; it is fixed here and not recomputed if memAllocated or nTimes change
                    // later.
                    this.totalAllocated = memAllocated * nTimes;
                    this.cpuOrGpu = cpuOrGpu;
                    this.lifeDuration = lifeDuration;
                    // The fileName argument is stored as moduleName, which the line number column
                    // and its sort use.
                    this.moduleName = fileName;
                    this.lineNumber = lineNumber;
                    this.statement = statement;
                    this.oids = oids;
                    this.ip = ip;
                }
            }

            /// <summary>
            /// ConnectBefore runs this handler before the tree view's own button handling, so the
            /// press is seen before the view acts on it.
            /// </summary>
            [ConnectBefore]
            private void treeView_ButtonPressEvent(object o, ButtonPressEventArgs args)
            {
                if (args.Event.Type == Gdk.EventType.TwoButtonPress ||
                    args.Event.Type == Gdk.EventType.ButtonPress)
                {
                    TreePath path;
                    TreeIter iter;
                    TreeViewColumn col;

                    // A double click on the Oid column (view index 7) over a valid row opens
                    // reference tracking for that row; here the row comes from the pointer
                    // position, not from the selection.
                    if (args.Event.Type == Gdk.EventType.TwoButtonPress &&
                        ((TreeView)o).GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path, out col) &&
                            mainWidget.Hotspots.Model.GetIter(out iter, path) &&
                            Array.IndexOf(((TreeView)o).Columns, col) == 7)
                    {
                        var node = ((HotspotNode)mainWidget.Hotspots.Model.GetValue(iter, 0));
                        TrackObjectReferences(node);
                    }
                    else
                    {
                        // Any other press acts on the current selection; only the first selected
                        // row with a valid iterator is passed to OnHotspotNodeClick, together with
                        // the event.
                        var selectedRows = mainWidget.Hotspots.Selection.GetSelectedRows();

                        // dumb hack
                        foreach (var row in selectedRows)
                        {
                            if (mainWidget.Hotspots.Model.GetIter(out iter, row))
                            {
                                var node = ((HotspotNode)mainWidget.Hotspots.Model.GetValue(iter, 0));
                                OnHotspotNodeClick(node, args);
                                break;
                            }
                        }
                    }
                }
            }

            private void TrackObjectReferences(HotspotNode node)
            {
                // Reuses an existing GPU event view for this module when the pad has one,
                // otherwise creates and adds it, and in both cases brings it to the front.
                var page = profilerPad.FindPage<ProfileGPUEventView>(moduleName, FileName);

                if (page == null)
                {
                    page = new ProfileGPUEventView(this);
                    profilerPad.AddPage(page, string.Format("GPU events for {0}", moduleName));
                }

                profilerPad.CurrentPage = page;
                // The filter is a comma-separated list of at most the first 32 object ids, for
                // example oids {3, 5, 9} give "3,5,9"; the outer Join over a single element
                // returns it unchanged.
                page.FilterString = string.Join(",", new[] { string.Join<int>(",", node.oids.Take(32)) });
            }
        }
#endregion
        /// <summary>
        /// Summary page with a dashboard widget and three tables (line-level functions, kernels,
        /// memory transfers); the dashboard's buttons open detail pages for the same profiler and
        /// module.
        /// </summary>
        public class ProfileDashboardPage : ProfilerPage
        {
            private ProfilerDashboardWidget dashboard;

            /// <summary>
            /// Each TreeStore backs the matching summary view; the constructor attaches them and
            /// Profiler_Update refills them.
            /// </summary>
            private TreeStore functionTree;

            private TreeStore kernelTree;

            private TreeStore memTransferTree;

            private TreeView functionSummaryTreeView;

            private TreeView kernelSummaryTreeView;

            private TreeView memTransferSummaryTreeView;

            public ProfileDashboardPage(ProfilerPad pad)
            {
                // Stored for the event handlers below, which add their new pages to this pad.
                profilerPad = pad;

                dashboard = new ProfilerDashboardWidget();
                dashboard.Show();
                // Each dashboard button event opens a separate detail page through the handlers
                // defined below.
                dashboard.OnShowFunctionDetails += this.dashboard_OnShowFunctionDetails;
                dashboard.OnShowTimelineView += this.dashboard_OnShowTimelineView;
                dashboard.OnShowMemoryProfiler += this.dashboard_OnShowMemoryProfiler;
                dashboard.OnShowKernelDetails += this.dashboard_OnShowKernelDetails;
                dashboard.OnShowMemTransferDetails += this.dashboard_OnShowMemTransferDetails;
                dashboard.OnShowGPUEventView += this.dashboard_OnShowGPUEventView;


                Add(dashboard);

                functionSummaryTreeView = dashboard.FunctionSummaryTreeView;
                functionSummaryTreeView.EnableGridLines = TreeViewGridLines.Both;
                functionSummaryTreeView.Selection.Mode = SelectionMode.Single;
                // Pointer motion events are enabled on all three views; only the function view
                // also gets a button press handler, which opens source on double click.
                functionSummaryTreeView.Events |= Gdk.EventMask.PointerMotionMask;
                functionSummaryTreeView.ButtonPressEvent += this.treeView_ButtonPressEvent;

                kernelSummaryTreeView = dashboard.KernelSummaryTreeView;
                kernelSummaryTreeView.EnableGridLines = TreeViewGridLines.Both;
                kernelSummaryTreeView.Selection.Mode = SelectionMode.Single;
                kernelSummaryTreeView.Events |= Gdk.EventMask.PointerMotionMask;

                memTransferSummaryTreeView = dashboard.MemTransferSummaryTreeView;
                memTransferSummaryTreeView.EnableGridLines = TreeViewGridLines.Both;
                memTransferSummaryTreeView.Selection.Mode = SelectionMode.Single;
                memTransferSummaryTreeView.Events |= Gdk.EventMask.PointerMotionMask;

                // Each store holds one node object per row; the pad's setup methods then add the
                // visible columns that render those node types.
                functionTree = new TreeStore(typeof(ProfilerNode));
                functionSummaryTreeView.Model = functionTree;

                kernelTree = new TreeStore(typeof(KernelNode));
                kernelSummaryTreeView.Model = kernelTree;

                memTransferTree = new TreeStore(typeof(MemTransferNode));
                memTransferSummaryTreeView.Model = memTransferTree;

                pad.SetupFunctionSummaryTreeView(functionSummaryTreeView);
                pad.SetupKernelSummaryTreeView(kernelSummaryTreeView, this);
                pad.SetupMemTransferSummaryTreeView(memTransferSummaryTreeView, this);

                // ShowAll makes the dashboard and its child views visible once everything is
                // wired.
                ShowAll();
            }

            private void dashboard_OnShowMemoryProfiler(object sender, EventArgs e)
            {
                // The page opens only outside a terminal server session and when the
                // RUNTIME_ENABLE_OPENGL setting is true; otherwise an error message is shown and
                // no page is added.
                if (!RuntimeSystem.IsTerminalServerSession() && (bool)ConfigurationSystem.Redshift["RUNTIME_ENABLE_OPENGL"])
                {
                    // The new page shares this page's profiler, pad and module name, and a new
                    // page is added on every request.
                    var page = new MemoryProfilerPage();
                    page.Profiler = this.profiler;
                    page.profilerPad = this.profilerPad;
                    page.moduleName = moduleName;

                    profilerPad.AddPage(page, string.Format(Catalog.GetString("Memory profiler for {0}"), moduleName));
                }
                else
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Timeline view"), Catalog.GetString("OpenGL is currently disabled, unable to open this tab!"));
                }
            }

            private void dashboard_OnShowTimelineView(object sender, EventArgs e)
            {
                if (!RuntimeSystem.IsTerminalServerSession() && (bool)ConfigurationSystem.Redshift["RUNTIME_ENABLE_OPENGL"])
                {
                    try
                    {
                        // The wait cursor is restored in finally, so it is reset even if creating
                        // or adding the page throws.
                        RedshiftCore.System.WaitCursor();
                        var page = new ProfileTimelinePage();
                        page.Profiler = this.Profiler;
                        page.profilerPad = this.profilerPad;
                        page.moduleName = moduleName;

                        profilerPad.AddPage(page, string.Format(Catalog.GetString("Timeline for {0}"), moduleName));
                    }
                    finally
                    {
                        RedshiftCore.System.DefaultCursor();
                    }
                }
                else
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Timeline view"), Catalog.GetString("OpenGL is currently disabled, unable to open this tab!"));
                }
            }

            private void dashboard_OnShowFunctionDetails(object sender, EventArgs e)
            {
                // Call summary page for the same profiler and module, added to the pad as a new
                // page.
                var page = new ProfileFunctionSummaryPage(profilerPad);
                page.Profiler = this.Profiler;
                page.moduleName = this.moduleName;

                profilerPad.AddPage(page, string.Format(Catalog.GetString("Calls for {0}"), moduleName));
            }

            private void dashboard_OnShowKernelDetails(object sender, EventArgs e)
            {
                var page = new ProfileKernelSummaryPage(profilerPad);
                page.Profiler = this.Profiler;
                page.moduleName = this.moduleName;

                profilerPad.AddPage(page, string.Format(Catalog.GetString("Kernels for {0}"), moduleName));
            }

            private void dashboard_OnShowMemTransferDetails(object sender, EventArgs e)
            {
                var page = new ProfileMemTransferSummaryPage(profilerPad);
                page.Profiler = this.Profiler;
                page.moduleName = this.moduleName;

                profilerPad.AddPage(page, string.Format(Catalog.GetString("Mem transfers for {0}"), moduleName));
            }

            private void dashboard_OnShowGPUEventView(object sender, EventArgs e)
            {
                // The GPU event view is built from this page; unlike TrackObjectReferences, it
                // always adds a new page and sets no filter.
                var page = new ProfileGPUEventView(this);

                profilerPad.AddPage(page, string.Format(Catalog.GetString("GPU events for {0}"), moduleName));
            }

            /// <summary>
            /// The dashboard adds no toolbar items.
            /// </summary>
            public override void FillToolbar(ProfilerPad host, DockItemToolbar toolbar)
            {
            }

            [ConnectBefore]
            private void treeView_ButtonPressEvent(object o, ButtonPressEventArgs args)
            {
                // Only double clicks act. Selection mode is Single, so at most one row is handled,
                // and its source file opens at its line unless the node has no file name.
                if (args.Event.Type == Gdk.EventType.TwoButtonPress)
                {
                    var selectedRows = functionSummaryTreeView.Selection.GetSelectedRows();

                    // dumb hack
                    foreach (var row in selectedRows)
                    {
                        TreeIter iter;

                        if (functionTree.GetIter(out iter, row))
                        {
                            var node = ((ProfilerNode)functionTree.GetValue(iter, 0));

                            if (!string.IsNullOrEmpty(node.fileName) && RedshiftCore.Workspace.OpenDocument(node.fileName, node.lineNumber, true))
                            {
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Keeps lines called at least once that took at least 10 CPU time units; numCalls &gt;
            /// 0 also keeps the per-call averages in Profiler_Update from dividing by zero.
            /// </summary>
            private static bool EntryFilter(ProfilerEntry entry)
            {
                return entry.numCalls > 0 && entry.timeElapsedCPU >= 10;
            }

            protected override void Profiler_Update(ExtendedProfiler profiler)
            {
                // The function, kernel and memory transfer trees are emptied before refilling.
                functionTree.Clear();
                kernelTree.Clear();
                memTransferTree.Clear();

                // The profiler is closed before any summary is collected from it.
                profiler.Close();

                // Global figures go to the dashboard first; the line-level summary is filtered
                // through EntryFilter.
                dashboard.Initialize(profiler.CollectGlobalSummary());

                var entries = profiler.CollectLineLevelSummary(EntryFilter);

                dashboard.DeviceName.Markup = string.Format("<b>{0}</b>", GLib.Markup.EscapeText(profiler.DeviceInfo.deviceName));

                if (!profiler.IsHyperionProfile)
                {
                    // For a non-Hyperion profile, the total comes from the CUDA device info; when
                    // DeviceInfo is not a CUDADeviceInformation, the ?? falls back to 0 bytes.
                    dashboard.TotalMemory.Markup = string.Format("<b>{0}</b>", Misc.FormatBytes((profiler.DeviceInfo as ExtendedProfiler.CUDADeviceInformation)?.totalMemory ?? 0));
                }
                else
                {
                    // For a Hyperion profile, global memory is summed over all units of all
                    // devices; for example, two devices with units of 4 GiB and 8 GiB show 12 GiB
                    // (2 devices).
                    dashboard.TotalMemory.Markup = string.Format("<b>{0}</b> ({1} devices)",
                        Misc.FormatBytes(profiler.ComputationDeviceData.SelectMany(dev => dev.units).Sum(unit => unit.caps.globalMemoryBytes)),
                        profiler.ComputationDeviceData.Length);
                }

                // n numbers the rows #1, #2 and so on; it is reset before each table so every
                // table starts at 1.
                int n = 0;

                // Only the first five filtered entries are shown, in the order
                // CollectLineLevelSummary returns them; the averages are totals divided by
                // numCalls, so 30 CPU over 3 calls gives 10.
                foreach (var entry in entries.Take(5))
                {
                    functionTree.AppendValues(
                        new ProfilerNode("Icon.Function.png",
                                        string.Format("#{0} <i>[{1}.q]</i>", ++n, entry.program.module_name),
                                        entry.lineNumber, entry.timeElapsedCPU, entry.timeElapsedGPU, entry.gpuUtilization,
                                        entry.numCalls, entry.timeElapsedCPU / entry.numCalls, entry.timeElapsedGPU / entry.numCalls,
                                        entry.program.GetCodeLine(entry.lineNumber).Trim(),
                                        entry.program.source_filename)
                    );
                }

                functionSummaryTreeView.ExpandAll();

                n = 0;

                // Kernel and transfer summaries are requested with 5, and every returned entry is
                // appended.
                var kernelEntries = profiler.CollectKernelSummary(5);

                foreach (var entry in kernelEntries)
                {
                    kernelTree.AppendValues(KernelNode.ForKernelSummaryEntry(entry, profiler, ++n)); 
                }

                // The pad decides which metric columns to show from the kernel entries just
                // listed.
                profilerPad.AutoShowMetricsColumns(kernelSummaryTreeView, kernelEntries);
                kernelSummaryTreeView.ExpandAll();

                n = 0;

                var transferEntries = profiler.CollectMemTransferSummary(5);

                foreach (var entry in transferEntries)
                {
                    // Each transfer row is built from the profiler, its rank and the summary
                    // entry.
                    memTransferTree.AppendValues(new MemTransferNode(profiler, ++n, entry));
                }

                memTransferSummaryTreeView.ExpandAll();
            }

            public override bool SupportsPdfExport
            {
                get
                {
                    // Support PDF export for the dashboard page.
                    return true;
                }
            }

            public override void ExportPdf(string fileName)
            {                
                // The PDF is rendered from the dashboard widget under the title "Profiling
                // report".
                var exporter = new CairoPdfExporter(dashboard, "Profiling report", false);
                exporter.GeneratePdf(fileName);
            }

            public override void Destroy()
            {
                // The pad reference is dropped before the base teardown, so the page no longer
                // holds the pad afterwards.
                profilerPad = null;
                base.Destroy();
            }

            public void ShowSpeedOfLightData()
            {
                // Rebuilds the kernel table from a fresh summary and then shows every column,
                // instead of the automatic column choice that Profiler_Update makes.
                kernelTree.Clear();

                int n = 0;

                foreach (var entry in profiler.CollectKernelSummary(5))
                {
                    kernelTree.AppendValues(KernelNode.ForKernelSummaryEntry(entry, profiler, ++n)); 
                }

                foreach (var col in kernelSummaryTreeView.Columns)
                {
                    col.Visible = true;
                }

                // QueueDraw asks the view to repaint with the newly visible columns.
                kernelSummaryTreeView.QueueDraw();
            }
        }
    }
}
