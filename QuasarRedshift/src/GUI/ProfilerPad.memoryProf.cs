/*
 * Draws a memory profiler page on two OpenGL widgets: a block view that fills normalized 0..1
 * rectangles scaled to the widget and labels them, and a timeline that plots GPU and CPU memory
 * use as step curves with a marker at the selected time. A primary click on the timeline sets a
 * target time, and a 50 ms GLib timer eases the selected time toward it, calling JumpToTimestamp
 * and redrawing both widgets on each tick. The font printer is created in the block view's
 * initialize handler but is also used by the timeline renderer. It is disposed on shutdown
 * together with the vertex buffer and vertex array that DrawCurve creates lazily and that both
 * curves share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Cairo;

using Gtk;

using MonoDevelop.Components.Docking;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using OpenTK.Platform;
using QuickFont;
using Color = OpenTK.Graphics.Color4;

using Quasar.Profiler;
using Quasar.Redshift.Properties;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI
{
    public sealed partial class ProfilerPad : IDockPad
    {
        partial class MemoryProfilerPage : ProfilerPage
        {
            void glWidget_RenderFrame(object sender, EventArgs e)
            {
                int iwidth = glWidget.Allocation.Width;
                int height = glWidget.Allocation.Height;

                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                // Top is 0 and bottom is height, so the origin is top-left and y grows downward;
                // for example, Ymin 0.25 on a 400 px widget maps to y = 100.
                GL.Ortho(0, iwidth, height, 0, 0.0, 1.0);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.Viewport(0, 0, iwidth, height);
                GL.LoadIdentity();

                Cairo.Color bgColor = new Cairo.Color(1.0, 1.0, 1.0);
                GL.ClearColor((float)bgColor.R, (float)bgColor.G, (float)bgColor.B, 1.0f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                // Quads are drawn untextured so that only vertex colours show, and the smooth
                // shading set at initialization blends the four corner colours across each quad.
                GL.Disable(EnableCap.Texture2D);

                GL.Begin(BeginMode.Quads);
                int rectangleIndex = 0;
                foreach (Rectangle rect in rectangles)
                {
                    // Selection is matched by position in the rectangles list, and the selected
                    // rectangle takes its sel1..sel4 corner colours in place of normal1..normal4.
                    if(rectangleIndex == selectedIndex)
                    {
                        GL.Color3(rect.sel1.R, rect.sel1.G, rect.sel1.B);
                        GL.Vertex2(rect.Xmin * iwidth, rect.Ymin * height);
                        GL.Color3(rect.sel2.R, rect.sel2.G, rect.sel2.B);
                        GL.Vertex2(rect.Xmax * iwidth, rect.Ymin * height);
                        GL.Color3(rect.sel3.R, rect.sel3.G, rect.sel3.B);
                        GL.Vertex2(rect.Xmax * iwidth, rect.Ymax * height);
                        GL.Color3(rect.sel4.R, rect.sel4.G, rect.sel4.B);
                        GL.Vertex2(rect.Xmin * iwidth, rect.Ymax * height);
                    }
                    else
                    {
                        GL.Color3(rect.normal1.R, rect.normal1.G, rect.normal1.B);
                        GL.Vertex2(rect.Xmin * iwidth, rect.Ymin * height);
                        GL.Color3(rect.normal2.R, rect.normal2.G, rect.normal2.B);
                        GL.Vertex2(rect.Xmax * iwidth, rect.Ymin * height);
                        GL.Color3(rect.normal3.R, rect.normal3.G, rect.normal3.B);
                        GL.Vertex2(rect.Xmax * iwidth, rect.Ymax * height);
                        GL.Color3(rect.normal4.R, rect.normal4.G, rect.normal4.B);
                        GL.Vertex2(rect.Xmin * iwidth, rect.Ymax * height);
                    }
                    ++rectangleIndex;
                }
                GL.End();

                // Texturing is switched back on for the text pass that follows.
                GL.Enable(EnableCap.Texture2D);

                foreach(Rectangle rect in rectangles)
                {
                    // This is the rectangle's vertical extent in pixels, and rectangles shorter
                    // than 12 px get no label; for example, 0.02 of a 500 px widget is 10 px, so
                    // it is skipped.
                    double widthInPixels = (rect.Ymax - rect.Ymin) * height;
                    if(widthInPixels < 12.0)
                    {
                        continue;
                    }
                    // The allocation's eventId indexes GpuTimelineData, whose hostEventId in turn
                    // indexes TimelineData, and entries that point past the end of TimelineData
                    // get no label.
                    int hostEventId = profiler.GpuTimelineData[(int)rect.memAllocInfo.eventId].hostEventId;
                    if(hostEventId >= profiler.TimelineData.Count)
                    {
                            continue;
                        }
                    ExtendedProfiler.ProfilerHostEvent evt = profiler.TimelineData[hostEventId];
                    string text = "oid {0}\n{1}\n{2}";
                    // The label has three lines: the first dependency, or "(unknown)" when the
                    // dependency list is null, then the formatted byte count, then the code line
                    // text for the host event's program, line and ip.
                    string formattedText = string.Format(text,
                        profiler.GpuTimelineData[(int)rect.memAllocInfo.eventId].dependencies?.FirstOrDefault().ToString() ?? "(unknown)",
                        Misc.FormatBytes(rect.memAllocInfo.bytes),
                        GetCodeLineText(evt.program, evt.lineNumber, evt.ip));

                    float widthInPixelsX = (float)(rect.Xmax - rect.Xmin) * iwidth;
                    SizeF size = printer.Measure(formattedText, widthInPixelsX, QFontAlignment.Centre);
                    // When the full label measures taller than the rectangle, only its first line
                    // is kept.
                    if (size.Height > widthInPixels)
                    {
                        formattedText = formattedText.Split('\n')[0];
                    }
                    // Labels go only on rectangles wider than 16 px and are centred on the
                    // rectangle's midpoint.
                    if (widthInPixelsX > 16)
                    {
                        printer.Print(formattedText, widthInPixelsX, QFontAlignment.Centre, new Vector2((float)(0.5 * (rect.Xmin + rect.Xmax) * iwidth), (float)(0.5 * (rect.Ymin + rect.Ymax) * height)));
                    }
                }

                GL.Disable(EnableCap.Texture2D);
            }

            /// <summary>
            /// Zeroing each handle after deleting it guards against deleting twice and lets
            /// DrawCurve create fresh objects if drawing happens again.
            /// </summary>
            void glWidget_ShuttingDown(object sender, EventArgs e)
            {
                if (printer != null)
                {
                    printer.Dispose();
                    printer = null;
                }

                if (array_buffer != 0)
                {
                    GL.DeleteBuffers(1, ref array_buffer);
                    array_buffer = 0;
                }
                if(gl_vao != 0)
                {
                    GL.DeleteVertexArrays(1, ref gl_vao);
                    gl_vao = 0;
                }
            }

            void glWidget_Initialized(object sender, EventArgs e)
            {
                // TransformToViewport is set to null so that positions passed to Print are taken
                // as given, in the pixel space of the ortho projections the render handlers set
                // up.
                var config = new QFontBuilderConfiguration(true, true);
                config.ShadowConfig.GlyphMargin = 8;
                config.ForcePowerOfTwo = true;
                config.TextGenerationRenderHint = TextGenerationRenderHint.ClearTypeGridFit;
                config.GlyphMargin = 4;
                printer = new QFont(defaultFont, config);
                printer.Options.TransformToViewport = null;
                printer.Options.CharacterSpacing = 0.01f;
                printer.Options.DropShadowActive = true;

                // Depth testing is off, so draw order alone decides overlap, and smooth shading
                // lets the per-corner rectangle colours interpolate.
                GL.ShadeModel(ShadingModel.Smooth);
                GL.Disable(EnableCap.DepthTest);
                GL.Disable(EnableCap.Lighting);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (float)All.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (float)All.Linear);
            }

            void glTimelineWidget_ButtonPressEvent(object o, ButtonPressEventArgs args)
            {
                if (args.Event.Button == 1 /* primary button */)
                {
                    // Maps the click's x pixel linearly onto 0..maxTime; for example, x = 200 on
                    // an 800 px widget with maxTime 1000 gives 250.
                    double clickedTime = args.Event.X * maxTime / glTimelineWidget.Allocation.Width;

                    newSelectedTime = clickedTime;

                    // Only one timer runs at a time, so a click during an animation just retargets
                    // newSelectedTime.
                    if(!animationTimerEnabled)
                    {
                        GLib.Timeout.Add(50u, AnimationTimer);
                        animationTimerEnabled = true;
                    }
                }
            }

            /// <summary>
            /// Each tick moves selectedTime 70% of the remaining distance and snaps it once within
            /// 1e-9; going from 0 to 1000 gives 700, 910, 973 and so on. Returning false removes
            /// the GLib timeout.
            /// </summary>
            bool AnimationTimer()
            {
                if (Math.Abs(selectedTime - newSelectedTime) < 1e-9)
                {
                    selectedTime = newSelectedTime;
                    animationTimerEnabled = false;
                }
                else
                {
                    selectedTime += (newSelectedTime - selectedTime) * 0.7;
                }

                // If the page is no longer mapped, the animation stops where it is, leaving
                // selectedTime short of its target.
                if (IsMapped == true)
                {
                    // The cast truncates any fractional part of the eased time.
                    JumpToTimestamp(profiler, (long)selectedTime);
                    glTimelineWidget.QueueDraw();
                    glWidget.QueueDraw();
                }
                else
                {
                    animationTimerEnabled = false;
                }

                return animationTimerEnabled;
            }

            void glTimelineWidget_RenderFrame(object sender, EventArgs e)
            {
                int iwidth = glTimelineWidget.Allocation.Width;
                int height = glTimelineWidget.Allocation.Height;

                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                GL.Ortho(0, iwidth, height, 0, 0.0, 1.0);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.Viewport(0, 0, iwidth, height);
                GL.LoadIdentity();

                // The background and marker colours come from glWidget's style in the normal
                // state, so the timeline follows the GTK theme.
                Cairo.Color bgColor = CairoExtensions.GdkColorToCairoColor(glWidget.Style.BaseColors[(int)StateType.Normal]);
                Cairo.Color textColor = CairoExtensions.GdkColorToCairoColor(glWidget.Style.TextColors[(int)StateType.Normal]);

                GL.ClearColor((float)bgColor.R, (float)bgColor.G, (float)bgColor.B, 1.0f);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                GL.Disable(EnableCap.Texture2D);

                GL.Color3(1.0, 0.0, 0.0);
                DrawCurve(gpuMemUsage);
                printer.Options.Colour = new Color(255, 0, 0, 255);
                // The GPU label sits at (10,10) within a 340 px width, and the CPU label goes 22
                // px below it. Texturing is switched off again afterward so that the next curve
                // draws untextured.
                printer.Print(string.Format("GPU Mem usage (max: {0})", Misc.FormatBytes(gpuMemUsage.DefaultIfEmpty().Max(u => u.memUsage))), 340.0f, QFontAlignment.Left, new Vector2(10.0f, 10.0f));
                GL.Disable(EnableCap.Texture2D);

                GL.Color3(0.0, 0.0, 1.0);
                DrawCurve(cpuMemUsage);
                printer.Options.Colour = new Color(0, 0, 255, 255);
                printer.Print(string.Format("CPU Mem usage (max: {0})", Misc.FormatBytes(cpuMemUsage.DefaultIfEmpty().Max(u => u.memUsage))), 340.0f, QFontAlignment.Left, new Vector2(10.0f, 32.0f));
                GL.Disable(EnableCap.Texture2D);

                // Uses the inverse of the click mapping, so once the animation settles the marker
                // lands at the clicked x.
                Func<double, double> timestampToPixels = (double x) => x * iwidth / maxTime;

                GL.Color3(textColor.R, textColor.G, textColor.B);
                GL.LineWidth(2.0f);
                GL.Begin(BeginMode.Lines);
                GL.Vertex2(timestampToPixels(selectedTime), 0);
                GL.Vertex2(timestampToPixels(selectedTime), height);
                GL.End();
                GL.LineWidth(1.0f);

                // Resets the printer colour to white, since the block view's labels set no colour
                // of their own.
                printer.Options.Colour = new Color(255, 255, 255, 255);
            }

            /// <summary>
            /// Builds a step line: it starts at the bottom-left (0, height-1), and for each loop
            /// point draws a horizontal run at the previous y to that point's x, then a vertical
            /// jump to its y. It ends with a horizontal run to the right edge. Three points give
            /// six vertices.
            /// </summary>
            void DrawCurve(List<TimelinePoint> points)
            {
                Gdk.Rectangle alloc = glTimelineWidget.Allocation;

                float prevX = 0;
                float prevY = alloc.Height - 1;

                Func<float, float> timestampToPixelsX = (float x) => (float)(x * alloc.Width / maxTime);
                // Usage 0 maps to the bottom edge and maxMemUsage to the top; for example, with
                // height 200 and max 1000, usage 250 maps to y = 150.
                Func<float, float> memUsageToPixelsY = (float y) => (float)(alloc.Height * (1.0 - (y) * 1.0 / maxMemUsage));

                // An empty list returns before any buffer is created or bound.
                if (points.Count == 0)
                {
                    return;
                }
                Vector2[] data = new Vector2[2 * points.Count];

                data[0] = new Vector2(prevX, prevY);
                for (int i = 0; i < points.Count - 1; ++i)
                {
                    float x = timestampToPixelsX((float)points[i].time);
                    float y = memUsageToPixelsY((float)points[i].memUsage);

                    data[1 + i * 2] = new Vector2(x, prevY);
                    data[2 + i * 2] = new Vector2(x, y);

                    prevX = x;
                    prevY = y;
                }
                data[2 * points.Count - 1] = new Vector2(alloc.Width, prevY);
                // The buffer and vertex array are created on first use and kept across frames
                // until glWidget_ShuttingDown deletes them.
                if (array_buffer == 0)
                {
                    GL.GenBuffers(1, out array_buffer);
                }
                if (gl_vao == 0)
                {
                    GL.GenVertexArrays(1, out gl_vao);
                }
                GL.BindVertexArray(gl_vao);
                GL.EnableVertexAttribArray(0);
                GL.BindBuffer(BufferTarget.ArrayBuffer, array_buffer);
                // The buffer is reallocated only when the byte size changes (8 bytes per Vector2);
                // otherwise it is updated in place. The GPU and CPU curves share one buffer, so
                // each call uploads its own data.
                if (array_buffer_size != data.Length * 8)
                {
                    array_buffer_size = data.Length * 8;
                    GL.BufferData<Vector2>(BufferTarget.ArrayBuffer,
                                               (IntPtr)(array_buffer_size), // array_buffer_size in bytes
                                               data,
                                               BufferUsageHint.DynamicDraw);
                }
                else
                {
                    GL.BufferSubData<Vector2>(BufferTarget.ArrayBuffer, IntPtr.Zero, (IntPtr)(array_buffer_size), data);
                }
                // Attribute 0 reads two tightly packed floats per vertex from offset 0 of the
                // bound buffer, matching the Vector2 layout.
                GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 0, 0);

                GL.DrawArrays(PrimitiveType.LineStrip, 0, data.Length);

                // Unbinding here keeps the vertex array and buffer from affecting the
                // immediate-mode drawing and text printing that follow.
                GL.BindVertexArray(0);
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.DisableVertexAttribArray(0);
            }

            /// <summary>
            /// Sets the same fixed GL state as glWidget_Initialized but creates no font, because
            /// the timeline prints with glWidget's printer.
            /// </summary>
            void glTimelineWidget_Initialized(object sender, EventArgs e)
            {
                GL.ShadeModel(ShadingModel.Smooth);
                GL.Disable(EnableCap.DepthTest);
                GL.Disable(EnableCap.Lighting);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (float)All.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (float)All.Linear);
            }

            /// <summary>
            /// The memory page adds no toolbar items.
            /// </summary>
            public override void FillToolbar(ProfilerPad host, DockItemToolbar toolbar)
            {
            }
        }
    }
}
