/*
 * Holds the timeline page's data model and its event tooltips. Each Block records one profiled
 * command: its timing, source location, kernel or memory-transfer details and dependencies. Tracks
 * hold block lists and form a tree through parent and children, and GetBlockIndexAt finds a block
 * by time, assuming the list is ordered by timeStamp. The goto action reads a GPU event index,
 * scrolls the view to centre that event and marks a visible range selection over it. The two
 * tooltip widgets show markup text over a row of buttons, and the window variant can also list an
 * event's dependencies in a grid.
 */
#define PROFILER_TIMELINE_HOVERACTION

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Quasar.Redshift.GUI
{
    using Compiler;
    using Computations;
    using Core;
    using Gtk;
    using Gdk;
    using Profiler;
    using QuickFont;
    using System.IO;
    using Mono.TextEditor.Highlighting;
    using Quasar.Redshift.GUI.CodeEditors;
    using OpenTK.Graphics.OpenGL;
    using Mono.Unix;
    using Cairo;
    using Misc = Quasar.Runtime.GUI.Misc;

    public sealed partial class ProfilerPad : IDockPad
    {
        private partial class ProfileTimelinePage : ProfilerPage
        {
            /// <summary>
            /// One recorded command on a track, with its start time and duration in the profiler's
            /// timestamp units plus the data that the text and tooltip helpers read.
            /// </summary>
            struct Block
            {
                public long timeStamp;
                public long duration;
                /// <summary>
                /// Derived end of the block, e.g. timeStamp 100 and duration 25 give 125.
                /// </summary>
                public long endTime { get { return timeStamp + duration; } }
                public CompiledProgram program;
                public int lineNumber;
                public int ip;
                public int colorIndex;
                public GPUCommandTypes commandType;
                public DeviceStreamId streamId;
                public long memTransferBytes;
                public float occupancy;
                public string moduleName;
                public string kernelName;
                public string unmangledKernelName;
                public int refTrackId;
                public int refBlockId;
                public int[] launchDims;
                public ExtendedProfiler.MemTransferTypes memTransferType;
                public DependencyInfo[] dependencies;
                public DependencyRefs[] dependencyRefs;
                public int eventIndex;
                /// <summary>
                /// How the timeline draws the block. The builders record commands with their
                /// duration, so the default is a solid range.
                /// </summary>
                public BlockType type;

                /// <summary>
                /// Kernel launches are described by their source line, which needs a program;
                /// without one the result is empty. Every other command is described by
                /// GetCmdDescription, and shortVersion only affects that path.
                /// </summary>
                public string GetText(bool shortVersion)
                {
                    if (commandType == GPUCommandTypes.KernelLaunch) {
                        if (program != null) {
                            return GetCodeLineText().Trim();
                        }
                        return string.Empty;
                    } else {
                        StringBuilder sb = new StringBuilder();
                        // Prefers the unmangled kernel name and falls back to the raw name when
                        // none was recorded.
                        GetCmdDescription(sb, commandType, unmangledKernelName ?? kernelName, moduleName, memTransferType, memTransferBytes, shortVersion, true);
                        return sb.ToString();
                    }
                }
                public string GetCodeLineText()
                {
                    // Delegates to the pad's static helper, which uses the program together with
                    // the line number and instruction pointer.
                    return ProfilerPad.GetCodeLineText(program, lineNumber, ip);
                }
            }

            /// <summary>
            /// List-only tree node; the attributes bind iconName, name and height to model columns
            /// 0, 1 and 2.
            /// </summary>
            [Gtk.TreeNode(ListOnly=true)]
            private class Track : Gtk.TreeNode
            {
                [Gtk.TreeNodeValue(Column=0)]
                readonly public string iconName;
                [Gtk.TreeNodeValue(Column=1)]
                readonly public string name;
                [Gtk.TreeNodeValue(Column=2)]
                readonly public int height;

                /// <summary>
                /// Kept in timeStamp order, because GetBlockIndexAt binary-searches it by start
                /// time.
                /// </summary>
                public List<Block> blocks = new List<Block>();
                public enum DisplayTypes
                {
                    Bar,
                    DiscontinuousLine,
                    Curve,
                }
                public DisplayTypes displayType;
                public bool IsHeader;
                /// <summary>
                /// Ordinary tracks always show their content, while a header track shows its own
                /// content only while it is collapsed.
                /// </summary>
                public bool IsContentVisible { get { return IsHeader == false || (IsHeader && IsExpanded == false); } }
                public double minVal;
                /// <summary>
                /// Value range and unit of the track, defaulting to 0 to 1 in bytes.
                /// </summary>
                public double maxVal = 1.0;
                public string unit = "bytes";
                public bool IsExpanded = true;
                public List<Track> children = new List<Track>();
                public Gtk.TreeIter treeIter;
                /// <summary>
                /// The track this one is listed under in the tree, or null for a top-level track.
                /// </summary>
                public Track parent;
                /// <summary>
                /// Whether the CPU or a GPU recorded the blocks; child tracks take it from their parent.
                /// </summary>
                public TrackType trackType;
                /// <summary>
                /// Whether the row is selected in the track list.
                /// </summary>
                public bool selected;
                /// <summary>
                /// Vertical extent in the timeline, set by the layout pass of each frame.
                /// </summary>
                public int top, bottom;
                /// <summary>
                /// True while an ancestor track is collapsed, which hides this track's row.
                /// </summary>
                public bool isCollapsed { get { return parent != null && (!parent.IsExpanded || parent.isCollapsed); } }

                public Track(string iconName, string name, int height = 20, bool isHeader = false)
                {
                    this.iconName = iconName;
                    this.name = name;
                    this.height = height;
                    this.IsHeader = isHeader;
                }
                /// <summary>
                /// Returns -1 for an empty list. A time after the last block's start returns the
                /// last index, and a time before the first start returns 0. Otherwise the search
                /// accepts any block whose start lies within delta of timeStamp. If none does, it
                /// steps back to the last block starting at or before timeStamp. Only start times
                /// are compared, so the returned block may already have ended.
                /// </summary>
                public int GetBlockIndexAt(long timeStamp, long delta = 0)
                {
                    // Binary search through blocks
                    int imin = 0, imax = blocks.Count - 1;
                    if (imax >= 0) {
                        if (timeStamp > blocks[imax].timeStamp) return imax; // timestamp is past the end of the block set
                        if (timeStamp < blocks[0].timeStamp) return 0; // timestamp is earlier then the beginning of the block set
                    } else return -1; // empty block set

                    // Trace with starts 0, 10, 20, timeStamp 15 and delta 0. Midpoint 1 gives d =
                    // -5, so imin becomes 2. Midpoint 2 gives d = 5, so imax becomes 1 and the
                    // loop ends with imid 2. The backward walk skips 20 and returns 1.
                    int imid = 0;
                    while (imax >= imin) {
                        // calculate the midpoint for roughly equal partition
                        imid = (imin + imax) / 2;
                        long d = blocks[imid].timeStamp - timeStamp;
                        if (d > delta)
                            // key is smaller then midpoint, ignore right half
                            imax = imid - 1;
                        else if (d < -delta)
                            // key is greater then midpoint, ignore left half
                            imin = imid + 1;
                        else {
                            // key is in range
                            return imid;
                        }
                    }
                    // last midpoint is a candidate for the position, further linear search is required
                    int ifirst = imid;
                    while (ifirst >= 0 && blocks[ifirst].timeStamp > timeStamp) ifirst--;
                    // Cannot be -1 here, because the early checks ensure blocks[0] starts at or
                    // before timeStamp.
                    return ifirst;
                }
            }

            #region Goto

            /// <summary>
            /// Asks for a GPU event index, offering the last entered one as the default. A null
            /// result means the dialog was cancelled and nothing changes.
            /// </summary>
            void GotoEventById_Activated(object sender, EventArgs e)
            {
                string value = RedshiftCore.System.ShowInputBoxDialog(GotoEventById.Label, Catalog.GetString("Enter start GPU event index:"), GPUEventIndexValidator, gotoEventIndexMem.ToString());
                if (value != null) {
                    // Parsing relies on GPUEventIndexValidator having accepted the text; the value
                    // is remembered for the next prompt.
                    gotoEventIndexMem = int.Parse(value);
                    ExtendedProfiler.ProfilerGPUEvent ev = profiler.GpuTimelineData[gotoEventIndexMem];
                    long timeStamp = ev.timeStamp;
                    // Converts the event start to a pixel offset and subtracts half the widget
                    // width so the event lands mid-view, clamped to 0 and the adjustment's upper
                    // bound. For example, timeStamp 50000, scale 10 and width 800 give 5000 - 400
                    // = 4600.
                    horScrollbar.Value = Math.Max(0, Math.Min(horScrollbar.Adjustment.Upper, (timeStamp / horizontalScale) - 0.5 * glWidget.Allocation.Width));
                    range_selection_start = ev.timeStamp;
                    range_selection_end = ev.timeStamp + ev.duration;
                    range_selection_mode = RangeSelectionModes.Visible;

                    // A fresh zeroed array with one slot per device is created before
                    // UpdateRangeSelection runs for the new range.
                    range_selection_gpu_utilization = new double[profiler.NumDevices];
                    UpdateRangeSelection();
                }
            }


            #endregion

            /// <summary>
            /// Kinds of timeline blocks: a command with its duration, or the start or stop event of one.
            /// </summary>
            enum BlockType
            {
                SolidRange,
                EventStart,
                EventStop
            }

            /// <summary>
            /// The processor whose events a track shows.
            /// </summary>
            enum TrackType
            {
                CPU,
                GPU
            }

            /// <summary>
            /// States of the range selection; the goto action jumps straight to Visible.
            /// </summary>
            enum RangeSelectionModes {
                Invisible,
                Selecting,
                Visible
            }

            /// <summary>
            /// Points at a block by its owning track and its index in that track's block list.
            /// </summary>
            struct DependencyRefs {
                public readonly Track track;
                public readonly int blockId;
                
                public DependencyRefs(Track track, int blockId) {
                    this.track = track;
                    this.blockId = blockId;
                }
            }

            enum BottleneckTypes
            {
                KernelBottleneck,
                LargeMemTransferCPUToCPU,
                LargeMemTransferCPUToGPU,
                LargeMemTransferGPUToCPU,
                LargeMemTransferGPUToGPU,
                LargeMemTransferPeerToPeer,
                LongSynchronization,
            }
        }

        private partial class ProfilerSourceContext : IContext
        {
            readonly CompiledProgram program;
        }
            
        /// <summary>
        /// Tooltip window laid out top to bottom: the text label, vbox2 for dependency grids, and
        /// hbox as the button row.
        /// </summary>
        public class ProfilerEventTooltipWindow : SourceTooltipWindow
        {
            public ProfilerEventTooltipWindow()
            {
                vbox = new VBox();
                label = new Label();
                label.Xalign = 0;
                vbox.PackStart(label, false, false, 0);
                vbox2 = new VBox();
                vbox.PackStart(vbox2, false, false, 0);
                hbox = new HBox();
                vbox.Add(hbox);
                Add(vbox);
            }

            readonly VBox vbox, vbox2;
            readonly HBox hbox;
            readonly Label label;

            /// <summary>
            /// The setter parses Pango markup, while the getter returns the label text as GTK
            /// stores it.
            /// </summary>
            public string Text { get { return label.Text; } set { label.Markup = value; } }
            /// <summary>
            /// Calls Clear on the button row and the dependency area so the window can be refilled;
            /// the label text is left as it is.
            /// </summary>
            public void Clear()
            {
                hbox.Clear();
                vbox2.Clear();
            }

            /// <summary>
            /// Buttons are packed without expanding, with 2 pixels of padding. Show is needed
            /// because a newly created GTK widget stays hidden until shown.
            /// </summary>
            public void AddButton(string label, bool sensitive, EventHandler action)
            {
                var button = Gtk.Button.NewWithLabel(label);
                hbox.PackStart(button, false, false, 2);
                button.Sensitive = sensitive;
                button.Clicked += action;
                button.Show();
            }


            /// <summary>
            /// Returns early when IsNullOrEmpty holds for the array. Otherwise it adds a grid of
            /// oid, access mode and memory size, one row per dependency. Activating a row passes
            /// that row's oid to the ViewObjectReferences callback.
            /// </summary>
            public void AddDependencyListing(DependencyInfo[] dependencies, Dictionary<int, int> oidLookup, List<ExtendedProfiler.ProfilerGPUEvent> gpuTimelineData, Action<IEnumerable<int>> ViewObjectReferences)
            {
                if (dependencies.IsNullOrEmpty())
                    return;
                NodeView nv = new NodeView();
                vbox2.Add(nv);
                nv.EnableGridLines = TreeViewGridLines.Both;
                nv.EnableTreeLines = true;
                var oidColumn = GtkExtensions.NewColumn("Oid", 80);
                var oidCell = new CellRendererText();
                oidColumn.PackStart(oidCell, true);
                oidColumn.AddAttribute(oidCell, "text", 0);

                var modeColumn = GtkExtensions.NewColumn("Mode", 120);
                var modeCell = new CellRendererText();
                modeColumn.PackStart(modeCell, true);
                modeColumn.AddAttribute(modeCell, "text", 1);

                var sizeColumn = GtkExtensions.NewColumn("Memory size", 120);
                var sizeCell = new CellRendererText();
                sizeColumn.PackStart(sizeCell, true);
                sizeColumn.AddAttribute(sizeCell, "text", 2);

                nv.AppendColumn(oidColumn);
                nv.AppendColumn(modeColumn);
                nv.AppendColumn(sizeColumn);
                // The store's node type must match the column indices bound above: oid in 0, mode
                // in 1, size in 2.
                nv.SetNodeViewStore(typeof(DependencyNode));

                nv.RowActivated += delegate(object sender, Gtk.RowActivatedArgs args) {
                    TreeIter iter;
                    if (nv.Model.GetIter(out iter, args.Path)) {
                        // Column 0 holds the int oid field of DependencyNode, so the cast matches
                        // the stored type.
                        int oid = (int)nv.Model.GetValue(iter, 0);
                        ViewObjectReferences(new int[]{oid});
                    }
                };

                foreach (var dependancy in dependencies) {
                    var memSize = (long?)null;
                    int gpuEventId;
                    // oidLookup maps an oid to an index into gpuTimelineData; that event's
                    // transfer byte count is shown as the size.
                    if (oidLookup.TryGetValue(dependancy.oid, out gpuEventId)) {
                        memSize = gpuTimelineData[gpuEventId].memTransferBytes;
                    }
                    // Dependencies with no lookup entry show "(unknown)" instead of a formatted
                    // byte count.
                    nv.NodeStore.AddNode(new DependencyNode(dependancy.oid, dependancy.readWriteMode.ToString(), memSize != null ? Misc.FormatBytes(memSize.Value) : "(unknown)"));
                }
                nv.Show();
            }

            /// <summary>
            /// Row type for the dependency grid.
            /// </summary>
            [TreeNode(ListOnly = true)]
            class DependencyNode : Gtk.TreeNode
            {
                [TreeNodeValue(Column=0)]
                public int oid;
                [TreeNodeValue(Column=1)]
                public string readWriteMode;
                [TreeNodeValue(Column=2)]
                public string memSize;

                public DependencyNode(int oid, string readWriteMode, string memSize) {
                    this.oid = oid;
                    this.readWriteMode = readWriteMode;
                    this.memSize = memSize;
                }
            }
            internal bool timeOut;

            
        }
        /// <summary>
        /// Embeddable tooltip body with just a markup label and a button row. Both children are
        /// shown in the constructor, so they appear once the box itself is shown.
        /// </summary>
        public class ProfilerEventTooltip : VBox
        {
            public ProfilerEventTooltip()
            {
                label = new Label();
                label.Xalign = 0f;
                base.PackStart(label, false, false, 0);
                hbox = new HBox();
                Add(hbox);
                hbox.Show();
                label.Show();
            }

            readonly HBox hbox;
            readonly Label label;

            public string Text { get { return label.Text; } set { label.Markup = value; } }
            /// <summary>
            /// Calls Clear on the button row only; the label text stays.
            /// </summary>
            public void ClearButtons()
            {
                this.hbox.Clear();
            }

            /// <summary>
            /// Same packing and visibility handling as the window variant's AddButton.
            /// </summary>
            public void AddButton(string label, bool sensitive, EventHandler action)
            {
                var button = Gtk.Button.NewWithLabel(label);
                hbox.PackStart(button, false, false, 2);
                button.Sensitive = sensitive;
                button.Clicked += action;
                button.Show();
            }
        }
    }
}
