/*
 * Handles the mouse, keyboard, wheel and zoom-box input for a GPU timeline drawn in an OpenGL
 * widget beside a tree view of tracks. Mouse motion works in one of three modes: drag-panning,
 * range selection, or hover hit-testing that builds a tooltip window for the block under the
 * cursor. Range selection recomputes per-entry utilization percentages and raises
 * ProfileSelectionChanged. Pixel and time conversions share horizontalScale and internal_scroll,
 * which a timer eases toward the scrollbar value and the zoom target. While zooming, the timer
 * keeps the time under zoom_center fixed and resizes the scrollbar. The GL initialization handler
 * creates the font printer and the shutdown handler disposes it.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Drawing;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using Gdk;
using Gtk;
using GLib;

using Mono.Unix;

using Quasar.Profiler;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;
using Quasar.Redshift.Core;

using MonoDevelop.Components.Docking;
using MonoDevelop.Components;

namespace Quasar.Redshift.GUI
{
    partial class ProfilerPad
    {
        /// <summary>
        /// Profiler page that displays a timeline of autonomously scheduled tasks
        /// </summary>
        partial class ProfileTimelinePage : ProfilerPage
        {
            /// <summary>
            /// Raised when the selected time range changes, with its ordered start and end ticks.
            /// </summary>
            public event System.Action<long, long> ProfileSelectionChanged;

            [GLib.ConnectBefore]
            void glWidget_MotionNotifyEvent(object o, MotionNotifyEventArgs args)
            {
                // Recorded on every motion so that the timer's zoom animation keeps this pixel
                // anchored to the same time.
                zoom_center = args.Event.X;
                if (mouseScrollMode)
                {
                    // Panning moves the scrollbar by twice the mouse delta, in the opposite
                    // direction, clamped to the adjustment range; a 10 px drag to the right lowers
                    // the value by 20.
                    horScrollbar.Value = Math.Max(horScrollbar.Adjustment.Lower, Math.Min(horScrollbar.Adjustment.Upper, horScrollbar.Value - 2*(args.Event.X - cursorPos)));                    
                    cursorPos = args.Event.X;
                    glWidget.QueueDraw();
                } 
                else if (range_selection_mode == RangeSelectionModes.Selecting)
                {
                    // Only the end follows the cursor, converted to time; the start stays where
                    // the drag began.
                    range_selection_end = GetTimeFromPixelCoord(args.Event.X);
                    UpdateRangeSelection();
                    glWidget.QueueDraw();
                }
                else
                {
                    Track track;
                    int index;
                    if (HitTest(args.Event.X, args.Event.Y, out index, out track))
                    {
                        var p = new Gdk.Point((int)args.Event.X, (int)args.Event.Y);
                        // The tooltip is rebuilt only when the hovered block changes, so motion
                        // within one block leaves the open window alone.
                        if (selected_index != index || selected_track != track)
                        {
                            selected_index = index;
                            selected_track = track;
                            glWidget.QueueDraw();

                            var block = track.blocks[index];
                            // Exact comparison without Mask: these blocks carry their own program
                            // and source line.
                            if (block.commandType == Quasar.Profiler.GPUCommandTypes.KernelLaunch)
                            {
                                if (block.program != null)
                                {
                                    var text = new StringBuilder();
                                    text.AppendFormat(
                                        "<b>{0}</b>\n" + 
                                        "<tt>{1}</tt>\n" +
                                        "Start time: <b>{2}</b>\nDuration: <b>{3}</b>",
                                    FormatProgramLineNumber(block.program.module_name, block.lineNumber),
                                        GLib.Markup.EscapeText(block.GetCodeLineText()),
                                        Misc.FormatTime(block.timeStamp),
                                        Misc.FormatTime(block.duration));

                                    var wnd = SetupTooltipWindow(glWidget, p);
                                    wnd.Text = text.ToString();
                                    wnd.Clear();
                                    wnd.AddButton(Catalog.GetString("Goto source"),
                                    !string.IsNullOrEmpty(block.program.module_name) && block.lineNumber > 0,
                                        (a, b) =>
                                        {
                                            // The tooltip closes only if the document actually
                                            // opened.
                                            if (RedshiftCore.Workspace.OpenDocument(block.program.module_name, block.lineNumber, true))
                                                wnd.Destroy();
                                        });
                                    wnd.AddButton(Catalog.GetString("View in code workbench"), !string.IsNullOrEmpty(block.program.module_name),
                                            (a, b) => { ViewCodeWorkbench(block); wnd.Destroy(); });                  
                                }
                            }
                            else if (!IsFiltered(block))
                            {
                                // Other blocks point through refTrackId and refBlockId at a block
                                // in another track, and the source location shown comes from that
                                // referenced block.
                                var refBlock = tracks[block.refTrackId].blocks[block.refBlockId];
                                
                                var text = new StringBuilder();
                                text.AppendFormat("<b>{3}</b>\n" +
                                    "<tt>{4}</tt>\n" + 
                                    "<tt>{0}</tt>\nStart time: <b>{1}</b>\nDuration: <b>{2}</b>" +
                                    "\nOccupancy: <b><span foreground='{6}'>{5:0.0}%</span></b>",
                                    GLib.Markup.EscapeText(block.GetText(false)),
                                    Misc.FormatTime(block.timeStamp),
                                    Misc.FormatTime(block.duration),
                                    FormatProgramLineNumber(refBlock.program.module_name, refBlock.lineNumber),
                                    GLib.Markup.EscapeText(refBlock.GetCodeLineText()),
                                    block.occupancy,
                                    block.occupancy < 100 ? "red" : "black");

                                // launchDims holds six entries, grid x, y, z followed by block x,
                                // y, z.
                                if (block.launchDims != null)
                                {
                                    text.AppendFormat(Catalog.GetString("\nGrid dimensions: <b>{0}x{1}x{2}</b>") +
                                        Catalog.GetString("\nBlock dimensions: <b>{3}x{4}x{5}</b>"), 
                                        block.launchDims[0], block.launchDims[1], block.launchDims[2],
                                        block.launchDims[3], block.launchDims[4], block.launchDims[5]);
                                }

                                // Masking drops any bits outside Mask, so flagged variants still
                                // match these cases.
                                switch (block.commandType & Quasar.Profiler.GPUCommandTypes.Mask)
                                {
                                    case Quasar.Profiler.GPUCommandTypes.MemcpyHtoA:
                                    case Quasar.Profiler.GPUCommandTypes.MemoryTransferHostToDevice:
                                    case Quasar.Profiler.GPUCommandTypes.MemoryTransferDeviceToHost:
                                        text.AppendFormat("\nSize: {0}", Misc.FormatBytes(block.memTransferBytes));
                                        // Bytes are divided by duration scaled by 1e-8, with a
                                        // one-tick floor against division by zero; for example,
                                        // 1,000,000 bytes over 100,000 ticks gives 1e6 / 1e-3 =
                                        // 1e9 bytes per second.
                                        text.AppendFormat("\nThroughput: {0}", Misc.FormatBytesPerSec((long)(block.memTransferBytes / (1e-8 * Math.Max(1L, block.duration)))));
                                        break;
                                    case Quasar.Profiler.GPUCommandTypes.MemoryTransferDeviceToDevice:
                                        text.AppendFormat("\nSize: {0}", Misc.FormatBytes(block.memTransferBytes));
                                        break;
                                }

                                var wnd = SetupTooltipWindow(glWidget, p);
                                wnd.Text = text.ToString();
                                wnd.Clear();

                                wnd.AddDependencyListing(block.dependencies, oidLookup, profiler.GpuTimelineData, ViewObjectReferences);
                                wnd.AddButton(Catalog.GetString("Goto source"), !string.IsNullOrEmpty(refBlock.program.module_name) && refBlock.lineNumber > 0,
                                (a, b) => { if (RedshiftCore.Workspace.OpenDocument(refBlock.program.source_filename, refBlock.lineNumber, true)) wnd.Destroy(); });
                                wnd.AddButton(Catalog.GetString("View kernel details"),
                                (block.commandType & Quasar.Profiler.GPUCommandTypes.Mask) == Quasar.Profiler.GPUCommandTypes.KernelLaunch,
                                    (a, b) => { ViewKernelDetails(block); wnd.Destroy(); });
                                // Enabled only when there are dependencies; their oids are passed
                                // to the references view.
                                wnd.AddButton(Catalog.GetString("View object references"), !Compiler.Utils.IsNullOrEmpty(block.dependencies), (a, b) => { ViewObjectReferences(from dep in block.dependencies select dep.oid); wnd.Destroy(); });
                                wnd.AddButton(Catalog.GetString("View in GPU events view"), true, (a, b) => { BrowseToGPUEvent(block.eventIndex); wnd.Destroy(); });                  
                                wnd.AddButton(Catalog.GetString("View in code workbench"), !string.IsNullOrEmpty(block.program.module_name),
                                        (a, b) => { ViewCodeWorkbench(block); wnd.Destroy(); });                  
                            }
                        }
                    }
                    else
                    {
                        // The guard makes leaving a block clear the tooltip and selection once,
                        // rather than on every later motion over empty space.
                        if (selected_index >= 0)
                        {
                            if (glWidget.TooltipWindow != null)
                            {
                                glWidget.TooltipWindow.Destroy();
                                glWidget.TooltipWindow = null;
                            }
                            glWidget.TooltipText = string.Empty;
                            selected_index = -1;
                            selected_track = null;
                            glWidget.QueueDraw();
                        }
                    }
                }
            }

            /// <summary>
            /// Forwards to the pad with this page's module and file names.
            /// </summary>
            void ViewObjectReferences(IEnumerable<int> oids)
            {
                profilerPad.ViewObjectReferences(
                    moduleName, FileName, oids, this);
            }

            void BrowseToGPUEvent(int gpuEventIndex)
            {
                profilerPad.BrowseToGPUEvent(moduleName, FileName, gpuEventIndex, this);
            }

            /// <summary>
            /// Endpoints are ordered first, so dragging leftwards yields the same range as dragging
            /// rightwards. Both times are mapped to timeline indices for CalculateGPUUtilization.
            /// Its raw per-entry totals are then divided by the span as percentages; 500 over a
            /// span of 1000 gives 50%. Math.Max(1, ...) keeps a zero-width selection from dividing
            /// by zero.
            /// </summary>
            void UpdateRangeSelection()
            {
                long start = Math.Min(range_selection_start, range_selection_end);
                long end = Math.Max(range_selection_start, range_selection_end);

                int start_index = profiler.GetGPUTimeLineIndex(start, 0);
                int end_index = profiler.GetGPUTimeLineIndex(end, 0);

                long gpu_cuda = 0;
                long gpu_kernel = 0;
                long gpu_memcpy = 0;
                long gpu_memset = 0;

                long[] utilization = new long[range_selection_gpu_utilization.Length];
                
                // start and end are passed by ref, so the percentages and the event below use
                // whatever values this call leaves in them.
                profiler.CalculateGPUUtilization(start_index, end_index, ref start, ref end, utilization, ref gpu_cuda, ref gpu_kernel, ref gpu_memcpy, ref gpu_memset);
                
                for (int i = 0; i < utilization.Length; i++)
                    range_selection_gpu_utilization[i] = (utilization[i] * 100.0) / Math.Max(1, end - start);

                if (ProfileSelectionChanged != null) ProfileSelectionChanged(start, end);
                glWidget.QueueDraw();
            }

            /// <summary>
            /// Expansion state is stored on the Track so the GL drawing can follow the tree rows.
            /// </summary>
            void treeView_RowExpanded(object o, RowExpandedArgs args)
            {
                var track = (Track)tree.GetValue(args.Iter, 0);
                track.IsExpanded = true;
                glWidget.QueueDraw();
            }
            
            void treeView_RowCollapsed(object o, RowCollapsedArgs args)
            {
                var track = (Track)tree.GetValue(args.Iter, 0);
                track.IsExpanded = false;
                glWidget.QueueDraw();
            }

            /// <summary>
            /// Marks the tracks whose rows are selected, so the timeline highlights them.
            /// </summary>
            void treeView_SelectionChanged(object sender, EventArgs e)
            {
                // Every row is visited, so rows that are no longer selected get selected cleared
                // as well.
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    ((Track)store.GetValue(iter, 0)).selected = treeView.Selection.IterIsSelected(iter);
                });
                glWidget.QueueDraw();
            }

            /// <summary>
            /// Finds the tree row at y, using y shifted up by 20 pixels, then the block near x on
            /// that row's track. The tolerance delta is the time spanned by 4 pixels; with
            /// horizontalScale 1000 it is 4000. A hit needs the time inside the block widened by
            /// delta on both sides. On failure, track is null and index is 0.
            /// </summary>
            bool HitTest(double x, double y, out int index, out Track track)
            {
                TreePath path;
                TreeIter iter;
                if (treeView.GetPathAtPos(0, (int)(y - 20), out path))
                {
                    if (tree.GetIter(out iter, path))
                    {
                        long time = GetTimeFromPixelCoord(x);
                        long delta = GetTimeFromPixelCoord(x + 4) - time;

                        track = (Track)tree.GetValue(iter, 0);
                        index = track.GetBlockIndexAt(time, delta);
                        if (index >= 0)
                        {
                            var block = track.blocks[index];
                            return time > block.timeStamp - delta && time < block.timeStamp + block.duration + delta;
                        }
                    }
                }
                track = null;
                index = 0;
                return false;
            }

            bool timer_Tick()
            {
                if (!IsRealized) return false;

                // internal_scroll moves a quarter of the remaining gap each tick and snaps once
                // within one unit, which gives a smooth scroll.
                if (this.internal_scroll != horScrollbar.Value)
                {
                    if (Math.Abs(internal_scroll - horScrollbar.Value) < 1)
                        internal_scroll = horScrollbar.Value;
                    else
                        internal_scroll += 0.25 * (horScrollbar.Value - internal_scroll);
                    glWidget.QueueDraw();
                }

                if (this.internal_zoom != zoom)
                {
                    // prev_factor is the scroll position under zoom_center in unzoomed units. For
                    // example, scroll 100, center 50 and zoom 1 give 150; at zoom 2 the scroll
                    // becomes 300 - 50 = 250, so the same time stays under the cursor.
                    var prev_factor = (horScrollbar.Value + zoom_center) / internal_zoom;
                    // Zoom eases the same way, a quarter of the gap per tick, and snaps within
                    // 0.01.
                    if (Math.Abs(zoom - internal_zoom) < 0.01)
                        internal_zoom = zoom;
                    else
                        internal_zoom += 0.25 * (zoom - internal_zoom);
                    horizontalScale = DEFAULT_SCALE / internal_zoom;

                    SetScrollPos((int)(prev_factor * internal_zoom - zoom_center));
                    // The scale changed, so the scrollbar range must be recomputed.
                    SetAutoScrollSize();
                    // Scroll is applied at once here, because easing it would shift the anchored
                    // point during the zoom.
                    internal_scroll = horScrollbar.Value;
                    glWidget.QueueDraw();
                }
                return true;
            }
            /// <summary>
            /// The setter only sets the target; timer_Tick animates the view toward it. The combo
            /// text is updated under suspendUpdate, so ZoomComboBox_Changed ignores the change it
            /// triggers. A zoom of 1.5 shows "150.0%".
            /// </summary>
            public double Zoom
            {
                get { return zoom; }
                set
                {
                    if (zoom != value)
                    {
                        zoom = value;
                        suspendUpdate = true;
                        ZoomComboBox.Entry.Text = string.Format("{0}%", (100 * zoom).ToString("0.0"));
                        suspendUpdate = false;
                    }
                }
            }

            void SetAutoScrollSize()
            {
                // Timeline width in pixels, including a margin of 10000000 time units, minus the
                // visible width. The scrollbar is disabled when everything fits, and Upper gets 1%
                // headroom.
                double relSize = (10000000 + maxTime) / horizontalScale - glWidget.Allocation.Width;
                horScrollbar.Sensitive = relSize > 0;
                horScrollbar.Adjustment.Upper = Math.Max(0, relSize * 1.01);
            }

            void glWidget_SizeAllocated(object o, SizeAllocatedArgs args)
            {
                SetAutoScrollSize();
            }

            /// <summary>
            /// Inverse of GetPixelCoordFromTime, with a half-pixel offset; at scale 1000 and scroll
            /// 0, x = 10 maps to 9500.
            /// </summary>
            long GetTimeFromPixelCoord(double x)
            {
                return (long)(horizontalScale * (x + internal_scroll - 0.5));
            }

            double GetPixelCoordFromTime(long time)
            {
                return (double)0.5 + (double)time / horizontalScale - internal_scroll;
            }

            /// <summary>
            /// Converts the tree's origin to widget coordinates, so y is the height of the column
            /// header area, plus 2 pixels.
            /// </summary>
            int HeaderHeight
            {
                get
                {
                    int x = 0, y = 0;
                    treeView.ConvertTreeToBinWindowCoords(x, y, out x, out y);
                    treeView.ConvertBinWindowToWidgetCoords(x, y, out x, out y);
                    return y + 2;
                }
            }

            void glWidget_Initialized(object sender, EventArgs e)
            {
                // The GL clear color is taken from the tree's normal base color, so both panes
                // share one background.
                var background = CairoExtensions.GdkColorToCairoColor(treeView.Style.BaseColors[ (int)StateType.Normal ]);
                var fontConfiguration = new QuickFont.QFontBuilderConfiguration(true, true);
                fontConfiguration.ShadowConfig.GlyphMargin = 8;
                fontConfiguration.ForcePowerOfTwo = true;
                fontConfiguration.TextGenerationRenderHint = QuickFont.TextGenerationRenderHint.ClearTypeGridFit;
                fontConfiguration.GlyphMargin = 4;
                
                printer = new QuickFont.QFont(defaultFont, fontConfiguration);
                
                // The printer is created after the GL context exists and replaced on every
                // initialization.
                printer.Options.TransformToViewport = null;
                printer.Options.CharacterSpacing = 0.01f;
                printer.Options.DropShadowActive = true;
                GL.ShadeModel(ShadingModel.Smooth);
                GL.ClearColor((float)background.R, (float)background.G, (float)background.B, 1.0f);
                GL.Disable(EnableCap.DepthTest);
                GL.Disable(EnableCap.Lighting);
                // Linear filtering applies to the 2D texture bound at this point.
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (float)All.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (float)All.Linear);
            }

            void glWidget_ShuttingDown(object sender, EventArgs e)
            {
                // Setting the field to null makes a second shutdown harmless.
                if (printer != null)
                {
                    printer.Dispose();
                    printer = null;
                }
            }

            /// <summary>
            /// ConnectBefore lets these keys be handled before the widget's default handlers, and
            /// RetVal true stops further handling.
            /// </summary>
            [GLib.ConnectBefore]
            void glWidget_KeyPressEvent(object o, Gtk.KeyPressEventArgs args)
            {
                if(args.Event.Key == Gdk.Key.KP_Add || args.Event.Key == Gdk.Key.plus)
                {
                    this.ZoomIn.Activate();
                    args.RetVal = true;
                }
                else if(args.Event.Key == Gdk.Key.KP_Subtract || args.Event.Key == Gdk.Key.minus)
                {
                    this.ZoomOut.Activate();
                    args.RetVal = true;
                }
                else if (args.Event.Key == Gdk.Key.KP_Left || args.Event.Key == Gdk.Key.Left)
                {
                    // Arrow keys scroll by one page increment, clamped by SetScrollPos.
                    SetScrollPos(horScrollbar.Value - horScrollbar.Adjustment.PageIncrement);
                    args.RetVal = true;
                }
                else if (args.Event.Key == Gdk.Key.KP_Right || args.Event.Key == Gdk.Key.Right)
                {
                    SetScrollPos(horScrollbar.Value + horScrollbar.Adjustment.PageIncrement);
                    args.RetVal = true;
                }
            }

            [GLib.ConnectBefore]
            void glWidget_ScrollEvent(object o, ScrollEventArgs args) 
            {
                // The wheel anchors the zoom at the cursor position.
                zoom_center = args.Event.X;

                if (args.Event.Direction == Gdk.ScrollDirection.Up)
                {
                    // Each notch scales zoom by 1.5 (1 → 1.5 → 2.25), up to 10000; scrolling down
                    // divides by 1.5, down to about 0.05.
                    this.Zoom = Math.Min(10000, this.zoom * 1.5);
                    args.RetVal = true;
                }
                else if (args.Event.Direction == Gdk.ScrollDirection.Down)
                {
                    this.Zoom = Math.Max(0.050000000745058060, this.zoom / 1.5);
                    args.RetVal = true;
                }
            }

            void ZoomComboBox_Changed(object sender, EventArgs e)
            {
                // Ignores changes made by the Zoom setter itself.
                if (!suspendUpdate)
                {
                    double newValue;
                    // Accepts text with or without a trailing percent sign; "150%" parses as 150.
                    if (double.TryParse(ZoomComboBox.ComboBox.ActiveText.TrimEnd('%'), out newValue))
                    {
                        // Percentages are clamped to 5–3600, so Zoom ends up between 0.05 and 36.
                        if (newValue < 5) newValue = 5;
                        if (newValue > 3600) newValue = 3600;
                        Zoom = ((double)newValue) * 0.01;
                    }
                    else if (ZoomComboBox.ComboBox.ActiveText == Catalog.GetString("Fit"))
                    {
                        ZoomFit.Activate();
                    }
                }
            }

            /// <summary>
            /// Clamps to [0, Upper]; the eased internal_scroll follows on the next timer tick.
            /// </summary>
            void SetScrollPos(double x)
            {
                horScrollbar.Value = Math.Min(horScrollbar.Adjustment.Upper, Math.Max(0, x));
            }
        }
    }
}
