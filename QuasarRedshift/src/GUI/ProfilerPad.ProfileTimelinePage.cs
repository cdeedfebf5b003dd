/*
 * Draws a profiler timeline into an OpenGL widget: a time ruler in the header, then the tracks of
 * a GTK tree store with their frame markers, names, block labels, a range-selection overlay and
 * lines linking host and device blocks. Every pass walks the tree depth first through tree.Visit.
 * Times and pixels are converted with GetTimeFromPixelCoord and GetPixelCoordFromTime. The layout
 * pass writes each visible track's top and bottom and rebuilds the tracks list. Passes drawn
 * before it in the same frame use the positions left by the previous frame. The static helpers
 * only emit vertices, so callers must wrap them in GL.Begin and GL.End. The CreateTrack overloads
 * build the track tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Gtk;
using Gdk;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RTImage = System.Drawing.Image;
using System.Drawing;

using Misc = Quasar.Runtime.GUI.Misc;
using Quasar.Profiler;
using Color4 = Cairo.Color;
using ATI = Quasar.Profiler.ExtendedProfiler;
using QuickFont;
using Quasar.Runtime.GUI;


namespace Quasar.Redshift.GUI
{
    public sealed partial class ProfilerPad : IDockPad
    {
        private partial class ProfileTimelinePage : ProfilerPage
        {
            private void glWidget_RenderFrame(object sender, EventArgs e)
            {
                // Colours come from the tree view's current GTK style, so the timeline follows the
                // theme: the base colour fills the header, and the normal text colour is used for
                // ruler labels.
                var foregroundColor = CairoExtensions.GdkColorToCairoColor(treeView.Style.BaseColors[(int)StateType.Normal]);
                var prelightColor = CairoExtensions.GdkColorToCairoColor(treeView.Style.Backgrounds[(int)StateType.Prelight]);
                var separatorColor = CairoExtensions.GdkColorToCairoColor(treeView.Style.TextColors[(int)StateType.Normal]);

                int width = glWidget.Allocation.Width;
                int height = glWidget.Allocation.Height;

                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                // Top is height and bottom is 0, so y grows downward as in GTK and one unit equals
                // one pixel.
                GL.Ortho(0, width, height, 0, 0, 1);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.Viewport(0, 0, width, height);
                GL.LoadIdentity();
                GL.Clear(ClearBufferMask.ColorBufferBit);
                GL.Disable(EnableCap.Texture2D);

                int headerHeight = HeaderHeight;

                // From here on, y = 0 is the first pixel below the header, and the header occupies
                // negative y.
                GL.Translate(0, headerHeight, 0);

                // The visible time window runs from pixel 0 to the widget's right edge.
                long timestampStart = GetTimeFromPixelCoord(0);
                long timestampEnd = GetTimeFromPixelCoord(glWidget.Allocation.Width);

                GL.Begin(BeginMode.Quads);
                GL.Color3(foregroundColor.R, foregroundColor.G, foregroundColor.B);
                // Fills the header band, from y = -headerHeight up to the track area.
                FillRectangle(new Gdk.Rectangle(0, -headerHeight, glWidget.Allocation.Width, headerHeight));
                GL.End();

                GL.Begin(BeginMode.Lines);
                GL.Color3(0.4, 0.4, 0.4);
                // Ruler baseline, 2 pixels above the track area. The ticks below are drawn upward
                // from it.
                DrawLine(0, -2, glWidget.Allocation.Width, -2);

                // Minor tick spacing is one power of ten below the magnitude of the visible span,
                // which gives 10 to 100 ticks. Example: a span of 3,500,000 gives log10 ≈ 6.54,
                // floor 6, order 5, so timeStep = 100,000.
                long order = (long)Math.Floor(Math.Log10(timestampEnd - timestampStart)) - 1;
                long timeStep = (long)Math.Pow(10.0, order);

                // Integer division rounds the start down to a multiple of the step, so ticks fall
                // on round times. Example: 1,234,567 with step 100,000 gives 1,200,000.
                long truncStart = timestampStart / timeStep * timeStep;
                for (long t = truncStart; t < timestampEnd; t += timeStep)
                {
                    double coord = GetPixelCoordFromTime(t);
                    // Ticks on multiples of ten steps are 10 pixels long and the rest are 5, so
                    // every tenth tick stands out.
                    int sepLength = t % (timeStep * 10) == 0 ? 10 : 5;
                    DrawLine((int)coord, -2 - sepLength, (int)coord, -2);
                }

                GL.End();

                // Shifts by the negative scroll offset while the ruler labels are printed. The
                // later translation by twice the offset cancels this and adds the offset once
                // more.
                GL.Translate(0, -sw.Vadjustment.Value, 0);
                GL.Enable(EnableCap.Texture2D);

                printer.Options.Colour = new OpenTK.Graphics.Color4((float)separatorColor.R, (float)separatorColor.G, (float)separatorColor.B, 255);
                // Labels go only on the long ticks. The step grows tenfold and the start is
                // rounded down to it: 1,200,000 with step 1,000,000 gives 1,000,000.
                timeStep *= 10;
                long truncStart2 = truncStart - (truncStart % timeStep);
                for (long t = truncStart2; t < timestampEnd; t += timeStep)
                {
                    double coord = GetPixelCoordFromTime(t);
                    int y = -headerHeight;
                    string large = string.Empty;
                    // Timestamps count 100 ns units: 10,000,000 per second, 10,000 per millisecond
                    // and 10 per microsecond, and t * 100 gives nanoseconds. The unit follows the
                    // label step. Example: step 10,000 and t = 30,000 print "3 ms".
                    if (timeStep >= 10000000)
                    {
                        large = string.Format("{0} s", (t / 10000000).ToString("0.0"));
                    }
                    else if (timeStep >= 10000)
                    {
                        large = string.Format("{0} ms", t / 10000);
                    }
                    else if (timeStep >= 10)
                    {
                        large = string.Format("{0} us", t / 10);
                    }
                    else
                    {
                        large = string.Format("{0} ns", t * 100);
                    }
                    // The maximum width handed to the printer is the pixel distance from t to t +
                    // 10 × timestampEnd, which is far wider than the widget for positive times.
                    printer.Print(large, (float)(GetPixelCoordFromTime(t + 10 * timestampEnd) - coord), QFontAlignment.Left, new Vector2((float)coord, (float)y));
                }

                GL.Disable(EnableCap.Texture2D);
                GL.Translate(0, 2.0 * sw.Vadjustment.Value, 0);

                GL.Enable(EnableCap.LineStipple);
                // Pattern 0x5555 alternates single lit and unlit pixels, which gives dotted lines.
                GL.LineStipple(1, (short)0x5555);
                GL.Color3(0, 0, 0);
                GL.Begin(BeginMode.Lines);
                // Each selected track gets a dotted line across the full width at its top and at
                // its bottom.
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter)
                {
                    Track track = (Track)store.GetValue(iter, 0);
                    if (track.selected)
                    {
                        DrawLine(0, track.top, width, track.top);
                        DrawLine(0, track.bottom, width, track.bottom);
                    }
                });
                GL.End();
                GL.Disable(EnableCap.LineStipple);

                /// Draw frame delimiters
                GL.Enable(EnableCap.LineStipple);
                GL.LineStipple(1, (short)0x5555);
                GL.Begin(BeginMode.Lines);
                // A dotted vertical line at x = 1 that spans 20,000 pixels, far beyond any normal
                // widget height.
                DrawLine(1, -10000, 1, 10000);
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    Track track = (Track)store.GetValue(iter, 0);
                    foreach (Block bl in track.blocks)
                    {
                        // Frame boundaries are the EventStop blocks whose command is FrameStart or
                        // FrameStop. Each gets a dotted vertical line over its own track's height
                        // only.
                        if (bl.type == BlockType.EventStop &&
                            (bl.commandType == GPUCommandTypes.FrameStart || bl.commandType == GPUCommandTypes.FrameStop))
                        {
                            double startx = GetPixelCoordFromTime(bl.timeStamp);
                            DrawLine((int)startx, track.top, (int)startx, track.bottom);
                        }
                    }
                });
                GL.End();
                GL.Disable(EnableCap.LineStipple);

                /// Draw tracks, collapsed tracks being discarded
                GL.Begin(BeginMode.Quads);
                // trackBottoms holds the distinct bottoms of the tracks laid out so far in this
                // pass, in depth-first order.
                var trackBottoms = new List<int>();
                // The tracks list is rebuilt each frame and holds only non-collapsed tracks, in
                // tree order.
                tracks.Clear();
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    Track track = (Track)store.GetValue(iter, 0);

                    // Collapsed tracks get no new position, no shading and no entry in tracks or
                    // trackBottoms.
                    if (!track.isCollapsed)
                    {
                        // The new top is the largest of the track's stored top and every recorded
                        // bottom, which stacks the track below everything placed before it.
                        // Example: bottoms {20, 60}, stored top 0 and height 20 give top 60 and
                        // bottom 80.
                        int nextTop = track.top;
                        foreach (int b in trackBottoms)
                        {
                            if (b > nextTop)
                            {
                                nextTop = b;
                            }
                        }

                        track.top = nextTop;
                        track.bottom = nextTop + track.height;

                        // Header tracks are not shaded. Other tracks get a 2-pixel dark strip 2
                        // pixels below their top. Their body, inset 2 pixels from the left, is
                        // filled unless the parent is selected and the track itself is not.
                        if (!track.IsHeader) // avoid superposition of track shading
                        {
                            GL.Color3(0.1, 0.1, 0.1);
                            FillRectangle(new Gdk.Rectangle(0, track.top + 2, width - 4, 2));
                            if (track.parent == null || !track.parent.selected || track.selected)
                            {
                                FillRectangle(new Gdk.Rectangle(2, track.top + 2, width - 4, track.height - 5));
                            }
                        }

                        /// Clearing the foreground

                        GL.Color3(foregroundColor.R, foregroundColor.G, foregroundColor.B);

                        // Removing every copy of this bottom before adding it keeps each value in
                        // the list at most once.
                        while (trackBottoms.Contains(track.bottom))
                        {
                            trackBottoms.Remove(track.bottom);
                        }
                        trackBottoms.Add(track.bottom);

                        tracks.Add(track);
                    }
                });
                GL.End();

                GL.Enable(EnableCap.Texture2D);
                GL.Color3(1.0, 1.0, 1.0);
                printer.Options.Colour = new OpenTK.Graphics.Color4(1.0f, 1.0f, 1.0f, 1.0f);
                // Selected names start at x = 6 and unselected names are indented to x = 12. A
                // selected name is printed a second time, one pixel up and left, in the darker
                // colour.
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    Track track = (Track)store.GetValue(iter, 0);
                    double coord = GetPixelCoordFromTime(track.selected ? timestampStart : 0);
                    int y = track.top;
                    printer.Print(track.name, QFontAlignment.Left, new Vector2((float)(6 + (track.selected ? 0 : 6)), (float)(y + 5)));

                    // highlight selected track
                    if (track.selected)
                    {
                        printer.Options.Colour = new OpenTK.Graphics.Color4(15, 15, 15, 255);
                        printer.Print(track.name, QFontAlignment.Left, new Vector2((float)(6 + (track.selected ? 0 : 6)) - 1, (float)(y + 5) - 1));
                        printer.Options.Colour = new OpenTK.Graphics.Color4(15, 15, 15, 255);
                    }
                });

                /// Drawing the timestamps
                printer.Options.Colour = new OpenTK.Graphics.Color4(96, 96, 96, 255);
                GL.Disable(EnableCap.Texture2D);
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    Track track = (Track)store.GetValue(iter, 0);

                    foreach (Block b in track.blocks)
                    {
                        if (IsFiltered(b))
                        {
                            continue;
                        }
                        // Only SolidRange blocks on selected tracks that pass the filters and last
                        // at least 50,000 units (5 ms) get a label. The label shows the event
                        // index and the formatted duration, is centred in the block and is limited
                        // to the block's pixel width.
                        if (b.type == BlockType.SolidRange && b.duration >= 50000 && track.selected)
                        {
                            int blockStart = (int)(GetPixelCoordFromTime(b.timeStamp));
                            int blockEnd = (int)(GetPixelCoordFromTime(b.timeStamp + b.duration));
                            printer.Print(string.Format("{0}, {1}", b.eventIndex, Misc.FormatTime(b.duration)), (blockEnd - blockStart), QFontAlignment.Centre, new Vector2((blockStart + blockEnd) / 2, (float)(track.top + track.height / 2)));
                        }
                    }
                });

                printer.Options.Colour = new OpenTK.Graphics.Color4(96, 96, 96, 255);
                GL.Enable(EnableCap.Texture2D);
                tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                    Track track = (Track)store.GetValue(iter, 0);
                    foreach (Block b in track.blocks)
                    {
                        if (IsFiltered(b))
                        {
                            continue;
                        }
                        if (b.type == BlockType.SolidRange && b.duration >= 50000 && track.selected)
                        {
                            long duration = b.duration;
                        }
                    }
                });

                GL.Disable(EnableCap.Texture2D);
                // The overlay is drawn while a range is being dragged or is being kept visible.
                // Min and Max make the drag direction irrelevant.
                if (range_selection_mode == RangeSelectionModes.Selecting || range_selection_mode == RangeSelectionModes.Visible)
                {
                    double cpt_start = GetPixelCoordFromTime(Math.Min(range_selection_start, range_selection_end));
                    double cpt_end = GetPixelCoordFromTime(Math.Max(range_selection_start, range_selection_end));
                    double cpt_y1 = 0.0;
                    double cpt_y2 = glWidget.Allocation.Height - 1.0;
                    // Moves back up by the header height, so the overlay spans from the widget's
                    // top (y = 0) to its last row, including the header. It is undone after the
                    // tooltip.
                    GL.Translate(0, -headerHeight, 0);

                    /// Draw vertical shaded lines
                    GL.Enable(EnableCap.Blend);
                    // Standard alpha blending. The fill uses alpha 0.5 and the outline 0.8, so
                    // tracks stay visible beneath the selection.
                    GL.BlendFunc(OpenTK.Graphics.OpenGL.BlendingFactorSrc.SrcAlpha, OpenTK.Graphics.OpenGL.BlendingFactorDest.OneMinusSrcAlpha);
                    GL.Begin(BeginMode.Quads);
                    GL.Color4(0.75f, 0.75f, 1.0f, 0.5f);
                    GL.Vertex2(cpt_start, cpt_y1);
                    GL.Vertex2(cpt_end, cpt_y1);
                    GL.Vertex2(cpt_end, cpt_y2);
                    GL.Vertex2(cpt_start, cpt_y2);
                    GL.End();
                    GL.Begin(BeginMode.LineStrip);
                    GL.Color4(0.75f, 0.75f, 1.0f, 0.8f);
                    GL.Vertex2(cpt_start, cpt_y1);
                    GL.Vertex2(cpt_end, cpt_y1);
                    GL.Vertex2(cpt_end, cpt_y2);
                    GL.Vertex2(cpt_start, cpt_y2);
                    GL.Vertex2(cpt_start, cpt_y1);
                    GL.End();
                    GL.Disable(EnableCap.Blend);

                    // The tooltip is anchored to the bottom: one 18-pixel line for the delta plus
                    // one per device. Example: 2 devices and a height of 400 give y = 346, with
                    // lines at 346, 364 and 382, all at the selection's right edge.
                    cpt_y1 = glWidget.Allocation.Height - (range_selection_gpu_utilization.Length + 1) * 18;
                    string tooltip = string.Format("Delta={0}", Misc.FormatTime(Math.Abs(range_selection_end - range_selection_start)));
                    printer.Options.Colour = new OpenTK.Graphics.Color4(96, 96, 96, 255);
                    printer.Print(tooltip, 240, QFontAlignment.Left, new Vector2((float)cpt_end, (float)cpt_y1));
                    for (int i = 0; i < range_selection_gpu_utilization.Length; ++i)
                    {
                        // Uses "GPU" when ComputationDeviceData is null or the device name is
                        // null.
                        tooltip = string.Format("{0}: {1:0.0}%", profiler.ComputationDeviceData?[i].name ?? "GPU", range_selection_gpu_utilization[i]);
                        printer.Print(tooltip, 400, QFontAlignment.Left, new Vector2((float)cpt_end, (float)cpt_y1 + (i + 1) * 18));
                    }
                    GL.Translate(0, headerHeight, 0);
                }

                /// Draw dependencies between layers
                GL.Enable(EnableCap.LineStipple);
                // Pattern 0xF0F0 gives dashes of 4 lit and 4 unlit pixels for the host–device
                // links.
                GL.LineStipple(1, 0xF0F0);
                // Links are drawn only while both the CPU and the GPU tracks are expanded.
                // gpuTrack may be null, so it is checked first.
                if (cpuTrack.IsExpanded && gpuTrack != null && gpuTrack.IsExpanded)
                {
                    tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                        Track track = (Track)store.GetValue(iter, 0);

                        // The list of all stops, sorted by command unique identifier.
                        Dictionary<uint, Block> uid_to_stop = new Dictionary<uint, Block>();
                        foreach (Block bl in track.blocks)
                        {
                            if (bl.type == BlockType.EventStop)
                            {
                                if (IsFiltered(bl)) continue;
                                if (track.isCollapsed)
                                {
                                    continue;
                                }
                                uid_to_stop[(uint)bl.eventIndex] = bl;
                            }
                        }

                        // For all GPU tracks, draw arrows from all kernel and memory op starts corres. to CPU
                        if (track.trackType == TrackType.GPU)
                        {
                            for (int blockIndex = 0; blockIndex < track.blocks.Count; blockIndex++)
                            {
                                Block bl = track.blocks[blockIndex];
                                if (bl.type == BlockType.EventStart)
                                {
                                    // A start block qualifies when its command type is enabled and
                                    // is a kernel launch whose kernel is enabled, a
                                    // device-to-device transfer or a zero-memory operation.
                                    bool isInTrue = (bl.commandType == GPUCommandTypes.KernelLaunch && eventFilterEnabled[(int)GPUCommandTypes.KernelLaunch] && kernelFilterEnabled[new ATI.KernelFunctionName(bl.moduleName, bl.kernelName)]) ||
                                        (bl.commandType == GPUCommandTypes.MemoryTransferDeviceToDevice && eventFilterEnabled[(int)GPUCommandTypes.MemoryTransferDeviceToDevice]) ||
                                        (bl.commandType == GPUCommandTypes.ZeroMemory && eventFilterEnabled[(int)GPUCommandTypes.ZeroMemory]);

                                    // Blocks lasting five sync periods or less are skipped.
                                    // Example: SyncPeriod 1,000 requires a duration above 5,000
                                    // units.
                                    isInTrue = isInTrue && bl.duration > 5 * profiler.SyncPeriod;
                                    if (isInTrue && GetParentBlock(bl) != null)
                                    {
                                        var gpu_track = (Track)store.GetValue(iter, 0);
                                        var cpu_block = GetParentBlock(bl).Value;

                                        // The host API start and the CPU start both come from the
                                        // host block. cpu_end_time is taken from the device block,
                                        // so x_cpu_end equals x_gpu_end.
                                        var gpu_start_time = bl.timeStamp;
                                        var capi_start_time = cpu_block.timeStamp;
                                        var cpu_start_time = cpu_block.timeStamp;
                                        var gpu_end_time = gpu_start_time + bl.duration;
                                        var capi_end_time = capi_start_time + cpu_block.duration;
                                        var cpu_end_time = gpu_start_time + bl.duration;

                                        var x_gpu_start = GetPixelCoordFromTime(gpu_start_time);
                                        var x_capi_start = GetPixelCoordFromTime(capi_start_time);
                                        var x_cpu_start = GetPixelCoordFromTime(cpu_start_time);

                                        var x_gpu_end = GetPixelCoordFromTime(gpu_end_time);
                                        var x_capi_end = GetPixelCoordFromTime(capi_end_time);
                                        var x_cpu_end = GetPixelCoordFromTime(cpu_end_time);

                                        // Device points sit on the edges of this device track. The
                                        // CPU points sit on the CPU track's bottom edge.
                                        var y_gpu_start = gpu_track.top;
                                        // The host API end of the arrow sits at the vertical
                                        // middle of the GPU header track.
                                        var y_capi_start = gpuTrack.top + gpuTrack.height / 2;
                                        var y_cpu_start = cpuTrack.bottom;

                                        var y_gpu_end = gpu_track.bottom;
                                        var y_capi_end = gpuTrack.bottom;
                                        var y_cpu_end = cpuTrack.bottom;

                                        var color = new Cairo.Color(0.05, 0.05 * 2, 0.05 * 3);
                                        // A block whose next block has no dependency links gets a
                                        // greener tint than the default bluish colour.
                                        if (blockIndex + 1 < track.blocks.Count && track.blocks[blockIndex + 1].dependencyRefs == null)
                                        {
                                            color = new Cairo.Color(0.05, 0.05 * 3, 0.05 * 2);
                                        }

                                        double cp1_x, cp1_y, cp2_x, cp2_y;

                                        /// GPU-CAPI arrows
                                        if (x_gpu_start > 0)
                                        {
                                            GL.Color3(color.R, color.G, color.B);
                                            GL.Begin(BeginMode.Lines);
                                            DrawLine((int)x_gpu_start, y_gpu_start, (int)x_capi_start, y_capi_start);
                                            DrawLine((int)x_gpu_start, y_gpu_start, (int)x_gpu_start - 4, y_gpu_start - 2);
                                            DrawLine((int)x_gpu_start, y_gpu_start, (int)x_gpu_start - 4, y_gpu_start + 2);
                                            DrawLine((int)x_capi_start, y_capi_start, (int)x_capi_start - 4, y_capi_start - 2);
                                            DrawLine((int)x_capi_start, y_capi_start, (int)x_capi_start - 4, y_capi_start + 2);
                                            GL.End();
                                        }
                                        /// GPU-CPU arrows
                                        if (x_cpu_end > 0)
                                        {
                                            // Both control points are shifted right by half the
                                            // horizontal gap between the ends. With x_cpu_end
                                            // equal to x_gpu_end that gap is zero, so the curve
                                            // runs straight from the CPU track's bottom down to
                                            // the device track's bottom.
                                            cp1_x = x_cpu_end + Math.Abs(x_cpu_end - x_gpu_end) / 2;
                                            cp1_y = y_cpu_end;
                                            cp2_x = x_cpu_end + Math.Abs(x_cpu_end - x_gpu_end) / 2;
                                            cp2_y = y_gpu_end;

                                            GL.Color3(color.R, color.G, color.B);
                                            GL.Begin(BeginMode.Lines);
                                            // The four-Vector2 DrawLine overload emits the Bezier
                                            // curve as line segments inside this Lines batch.
                                            DrawLine(new Vector2((float)x_cpu_end, (float)y_cpu_end), new Vector2((float)cp1_x, (float)cp1_y), new Vector2((float)cp2_x, (float)cp2_y), new Vector2((float)x_gpu_end, (float)y_gpu_end));
                                            DrawLine((int)x_gpu_end, y_gpu_end, (int)x_gpu_end + 4, y_gpu_end - 2);
                                            DrawLine((int)x_gpu_end, y_gpu_end, (int)x_gpu_end + 4, y_gpu_end + 2);
                                            GL.End();
                                        }
                                    }
                                }
                            }
                        }
                    });
                }

                // Drawing task dependencies
                if (ShowDependencies.Active)
                {
                    long pageSize = timestampEnd - timestampStart;
                    GL.Begin(BeginMode.Lines);
                    // Unlike the host–device links, this pass covers every track type. Each track
                    // first gets its own map of stop blocks.
                    tree.Visit<Track>(GtkExtensions.VisitorStrategy.DepthFirst, delegate (TreeStore store, TreeIter iter) {
                        Track track = (Track)store.GetValue(iter, 0);

                        {
                            // The list of all stops, sorted by command unique identifier.
                            Dictionary<uint, Block> uid_to_stop = new Dictionary<uint, Block>();
                            foreach (Block bl in track.blocks)
                            {
                                // Stops are keyed by event index, and a later stop with the same
                                // index replaces an earlier one. Filtered stops are left out, and
                                // so are all stops of a collapsed track.
                                if (bl.type == BlockType.EventStop)
                                {
                                    if (IsFiltered(bl)) continue;
                                    if (track.isCollapsed)
                                    {
                                        continue;
                                    }
                                    uid_to_stop[(uint)bl.eventIndex] = bl;
                                }
                            }

                            if (true)
                            {
                                for (int blockIndex = 0; blockIndex < track.blocks.Count; blockIndex++)
                                {
                                    Block bl = track.blocks[blockIndex];
                                    if (bl.type == BlockType.EventStart)
                                    {
                                        // Zero-memory operations are not included here, unlike in
                                        // the host–device links.
                                        bool isInTrue = (bl.commandType == GPUCommandTypes.KernelLaunch && eventFilterEnabled[(int)GPUCommandTypes.KernelLaunch] && kernelFilterEnabled[new ATI.KernelFunctionName(bl.moduleName, bl.kernelName)])
                                            || (bl.commandType == GPUCommandTypes.MemoryTransferDeviceToDevice && eventFilterEnabled[(int)GPUCommandTypes.MemoryTransferDeviceToDevice]);
                                        isInTrue = isInTrue && bl.duration > 5 * profiler.SyncPeriod;
                                        if (isInTrue)
                                        {
                                            Block stop;
                                            // A start with a matching stop draws a horizontal line
                                            // through the track's vertical middle, from the start
                                            // time to the stop time.
                                            if (uid_to_stop.TryGetValue((uint)bl.eventIndex, out stop))
                                            {
                                                int xstart = (int)GetPixelCoordFromTime(bl.timeStamp);
                                                int xstop = (int)GetPixelCoordFromTime(stop.timeStamp);
                                                // Ranges entirely left of 0 or right of the widget
                                                // are skipped. A range that crosses one edge is
                                                // clamped to 0 or to width - 1.
                                                if (xstart < glWidget.Allocation.Width && xstop > 0)
                                                {
                                                    GL.Color3(0.1, 0.2, 0.3);
                                                    if (xstart < 0)
                                                    {
                                                        GL.Vertex2(0, track.top + track.height / 2);
                                                        GL.Vertex2(xstop, track.top + track.height / 2);
                                                    }
                                                    else if (xstop > glWidget.Allocation.Width)
                                                    {
                                                        GL.Vertex2(xstart, track.top + track.height / 2);
                                                        GL.Vertex2(glWidget.Allocation.Width - 1, track.top + track.height / 2);
                                                    }
                                                    else
                                                    {
                                                        GL.Vertex2(xstart, track.top + track.height / 2);
                                                        GL.Vertex2(xstop, track.top + track.height / 2);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (bl.type == BlockType.EventStop)
                                    {
                                        bool isInTrue = (bl.commandType == GPUCommandTypes.KernelLaunch && eventFilterEnabled[(int)GPUCommandTypes.KernelLaunch] && kernelFilterEnabled[new ATI.KernelFunctionName(bl.moduleName, bl.kernelName)])
                                            || (bl.commandType == GPUCommandTypes.MemoryTransferDeviceToDevice && eventFilterEnabled[(int)GPUCommandTypes.MemoryTransferDeviceToDevice]);
                                        isInTrue = isInTrue && bl.duration > 5 * profiler.SyncPeriod;
                                        if (isInTrue)
                                        {
                                            // Stops missing from the map, such as those of
                                            // collapsed tracks or those replaced by a later stop
                                            // with the same index, are drawn from timeStamp -
                                            // duration to timeStamp. Block is a value type, so
                                            // ContainsValue matches any stored block with equal
                                            // fields.
                                            if (!uid_to_stop.ContainsValue(bl))
                                            {
                                                int xstop = (int)GetPixelCoordFromTime(bl.timeStamp);
                                                int xstart = (int)GetPixelCoordFromTime(bl.timeStamp - bl.duration);
                                                if (xstart < glWidget.Allocation.Width && xstop > 0)
                                                {
                                                    GL.Color3(0.1, 0.2, 0.3);
                                                    if (xstart < 0)
                                                    {
                                                        GL.Vertex2(0, track.top + track.height / 2);
                                                        GL.Vertex2(xstop, track.top + track.height / 2);
                                                    }
                                                    else if (xstop > glWidget.Allocation.Width)
                                                    {
                                                        GL.Vertex2(xstart, track.top + track.height / 2);
                                                        GL.Vertex2(glWidget.Allocation.Width - 1, track.top + track.height / 2);
                                                    }
                                                    else
                                                    {
                                                        GL.Vertex2(xstart, track.top + track.height / 2);
                                                        GL.Vertex2(xstop, track.top + track.height / 2);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                    GL.End();
                }
                // Also ends the dashed stipple enabled for the host–device links.
                GL.Disable(EnableCap.LineStipple);
            }

            /// <summary>
            /// The host block that issued a device block, or null. refTrackId and refBlockId index
            /// the CPU recursion-level tracks, which are the first children of the CPU track.
            /// </summary>
            private Block? GetParentBlock(Block block)
            {
                // Out-of-range track or block indices, or a missing CPU track, give null instead
                // of an exception.
                if (cpuTrack == null || block.refTrackId < 0 || block.refTrackId >= cpuTrack.children.Count)
                {
                    return null;
                }
                var blocks = cpuTrack.children[block.refTrackId].blocks;
                if (block.refBlockId < 0 || block.refBlockId >= blocks.Count)
                {
                    return null;
                }
                return blocks[block.refBlockId];
            }

            /// <summary>
            /// Returns true when a block must be hidden. This is decided by the event-type
            /// switches, the per-kernel switches and the bottleneck switches, in that order.
            /// </summary>
            private bool IsFiltered(Block block)
            {
                // Only the low 8 bits of the command type select the event type, so higher bits
                // are ignored. Example: 0x0103 is treated as 0x03.
                var bct = (GPUCommandTypes)((int)block.commandType & 0xFF);
                if (!eventFilterEnabled[(int)bct])
                {
                    return true;
                }
                bool kernelFilter;
                // A kernel is hidden only when its entry exists and is false. Kernels without an
                // entry stay visible.
                if (bct == GPUCommandTypes.KernelLaunch && kernelFilterEnabled.TryGetValue(new ExtendedProfiler.KernelFunctionName(block.moduleName, block.kernelName), out kernelFilter) && !kernelFilter)
                {
                    return true;
                }
                switch (bct)
                {
                    case GPUCommandTypes.KernelLaunch:
                        // Bottleneck switch 0 hides kernels shorter than 10,000 units (1 ms).
                        if (bottleneckFilterEnabled[0] && block.duration < 10000)
                        {
                            return true;
                        }
                        break;
                    case GPUCommandTypes.MemoryTransferDeviceToDevice:
                    case GPUCommandTypes.ZeroMemory:
                    case GPUCommandTypes.MemoryTransferHostToDevice:
                        // && binds tighter than ||, so each transfer direction pairs with its own
                        // switch, 1 to 5. When the switch for the block's direction is on,
                        // transfers under 65,536 bytes are hidden.
                        if (block.memTransferType == ExtendedProfiler.MemTransferTypes.HostToHost
                            && bottleneckFilterEnabled[1]
                            || block.memTransferType == ExtendedProfiler.MemTransferTypes.HostToDevice
                            && bottleneckFilterEnabled[2]
                            || block.memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToHost
                            && bottleneckFilterEnabled[3]
                            || block.memTransferType == ExtendedProfiler.MemTransferTypes.DeviceToDevice
                            && bottleneckFilterEnabled[4]
                            || block.memTransferType == ExtendedProfiler.MemTransferTypes.PeerToPeer
                            && bottleneckFilterEnabled[5]
                            )
                        {
                            if (block.memTransferBytes < 65536)
                            {
                                return true;
                            }
                        }
                        break;
                    case GPUCommandTypes.Sync:
                        // Bottleneck switch 6 hides sync blocks shorter than 10,000 units (1 ms).
                        if (bottleneckFilterEnabled[6] && block.duration < 10000)
                        {
                            return true;
                        }
                        break;
                }
                return false;
            }

            /// <summary>
            /// Emits the two end vertices of one segment, so it must be called inside a
            /// GL.Begin(BeginMode.Lines) batch.
            /// </summary>
            private static void DrawLine(int x1, int y1, int x2, int y2)
            {
                GL.Vertex2(x1, y1);
                GL.Vertex2(x2, y2);
            }

            /// <summary>
            /// Draws the cubic Bezier curve from p0 to p3 with control points p1 and p2 as 16 line
            /// segments, so it must be called between GL.Begin and GL.End with BeginMode.Lines.
            /// </summary>
            private static void DrawLine(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
            {
                const int segments = 16;
                Vector2 prev = p0;
                // prev starts at p0, so the loop runs over t = 1/16 … 1 and emits 32 vertices. At
                // t = 1 only the p3 term remains, so the curve ends exactly on p3.
                for (int i = 1; i <= segments; i++)
                {
                    float t = (float)i / segments, u = 1 - t;
                    // Bernstein form of the cubic: the weights u³, 3u²t, 3ut² and t³ always sum to
                    // 1.
                    Vector2 next = u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
                    GL.Vertex2(prev.X, prev.Y);
                    GL.Vertex2(next.X, next.Y);
                    prev = next;
                }
            }

            /// <summary>
            /// Emits the four corners in order around the rectangle (Right = X + Width, Bottom = Y
            /// + Height). It must be called inside a GL.Begin(BeginMode.Quads) batch.
            /// </summary>
            private static void FillRectangle(Gdk.Rectangle rect)
            {
                GL.Vertex2(rect.X, rect.Y);
                GL.Vertex2(rect.Right, rect.Y);
                GL.Vertex2(rect.Right, rect.Bottom);
                GL.Vertex2(rect.X, rect.Bottom);
            }

            /// <summary>
            /// Adds a top-level track. Its tree iterator is stored so that child tracks can later
            /// be appended under it.
            /// </summary>
            private Track CreateTrack(string iconName, string trackName, int trackHeight = 20, bool isHeader = false)
            {
                Track track = new Track(iconName, trackName, trackHeight, isHeader);
                track.treeIter = tree.AppendValues(track);
                return track;
            }

            /// <summary>
            /// A child inherits the parent's track type and is recorded both in the tree and in
            /// parent.children. GetParentBlock indexes cpuTrack.children, so the order of these
            /// calls under the CPU track fixes which refTrackId maps to which child.
            /// </summary>
            private Track CreateTrack(Track parent, string iconName, string trackName, int trackHeight = 20, bool isHeader = false)
            {
                Track track = new Track(iconName, trackName, trackHeight, isHeader);
                track.parent = parent;
                track.trackType = parent.trackType;
                track.treeIter = tree.AppendValues(parent.treeIter, track);
                parent.children.Add(track);
                return track;
            }
        }
    }
}
