/*
 * Collects drawing requests from the scripting runtime as a list of small command objects and
 * replays them, in insertion order, onto whatever DrawingSurface2D is handed to Paint. Each public
 * drawing function turns its arguments (matrices, colors, strings) into plain values once, wraps
 * them in a command and appends it through Add, which also raises the update flag. Paint pushes a
 * transform, runs every command, pops the transform and lowers the flag. Widgets, the viewer
 * window, file export and rasterization all draw through Paint, the exports and rasterize by way
 * of Render on a Cairo surface. Commands that hold reference-counted matrices or plots take a
 * reference when built and give it back when clear disposes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Cairo;
using Gtk;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Rectangle = Cairo.Rectangle;
using Matrix = Quasar.Computations.Math.Matrix;

namespace Quasar.Runtime.GUI.Drawing
{
    /// <summary>
    /// Script-visible layer built around the command queue. State changes such as pen color, font,
    /// clipping or transform are themselves queued, so each one only affects commands appended
    /// after it, and only while the queue is being replayed.
    /// </summary>
    [QObject.ClassVisible("qvectorlayer")]
    [Category("User interfaces")]
    [Description("Represents a layer for vector drawings (using Cairo or OpenGL)")]
    public class VectorLayer : QObject
    {
        /// <summary>
        /// Base for queued drawing steps. Draw receives the surface and the rectangle passed to
        /// Paint; most subclasses ignore that rectangle and draw with coordinates captured in their
        /// constructor. Dispose gives back references taken in the constructor, while
        /// DisposeGLResources drops objects that a surface created lazily; clear calls both on
        /// every command.
        /// </summary>
        protected abstract class RenderingCmd : IDisposable
        {
            /// <summary>
            /// Called once per command on every Paint, in queue order, so a command sees the pen,
            /// brush, font and transform left by the commands before it.
            /// </summary>
            public abstract void Draw(DrawingSurface2D surf, Rectangle rect);

            protected RenderingCmd()
            {
            }

            /// <summary>
            /// Overridden only by commands that hold surface-created resources; clearing the queue
            /// also calls this.
            /// </summary>
            public virtual void DisposeGLResources()
            {
            }

            /// <summary>
            /// Called by clear right after DisposeGLResources. The overriding commands set their
            /// field to null afterwards, so a second call does nothing.
            /// </summary>
            public virtual void Dispose()
            {
            }
        }

        /// <summary>
        /// Stores one color and a flag. Replaying it sets the brush color when the flag is true and
        /// the pen color otherwise, so setpencolor and setbrushcolor share this single command
        /// type.
        /// </summary>
        private class SetColorCmd : RenderingCmd
        {
            private Color color;
            private bool brush;

            public SetColorCmd(Color color, bool brush)
            {
                this.color = color;
                this.brush = brush;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                if (brush)
                    surf.BrushColor = color;
                else
                    surf.PenColor = color;
            }
        }

        #region RenderingCommands

        /// <summary>
        /// Replays a pen width captured when setpenwidth was called; the value is handed to the
        /// surface without any range check here.
        /// </summary>
        private class SetPenWidthCmd : RenderingCmd
        {
            private double penWidth;

            public SetPenWidthCmd(double penWidth)
            {
                this.penWidth = penWidth;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PenWidth = penWidth;
            }
        }

        /// <summary>
        /// Holds a dash style that setpendashstyle has already parsed into DashStyles, so a bad
        /// style name fails at call time rather than during painting.
        /// </summary>
        private class SetPenDashStyle : RenderingCmd
        {
            private DashStyles penDashStyle;

            public SetPenDashStyle(DashStyles penDashStyle)
            {
                this.penDashStyle = penDashStyle;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PenDashStyle = penDashStyle;
            }
        }

        /// <summary>
        /// Holds a rectangle in layer coordinates produced by MatricesToRect. The fill flag picks
        /// FillRectangle, which uses the brush, over DrawRectangle, which uses the pen. The
        /// rectangle argument of Draw is ignored.
        /// </summary>
        private class DrawRectangleCmd : RenderingCmd
        {
            private Rectangle rect;
            private bool fill;

            public DrawRectangleCmd(Rectangle rect, bool fill)
            {
                this.rect = rect;
                this.fill = fill;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle clipRect)
            {
                if (fill)
                    surf.FillRectangle(rect);
                else
                    surf.DrawRectangle(rect);
            }
        }

        /// <summary>
        /// Same layout as DrawRectangleCmd, but draws or fills the ellipse inside the stored
        /// rectangle, with the brush when fill is true and the pen otherwise.
        /// </summary>
        private class DrawEllipseCmd : RenderingCmd
        {
            private Rectangle rect;
            private bool fill;

            public DrawEllipseCmd(Rectangle rect, bool fill)
            {
                this.rect = rect;
                this.fill = fill;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle clipRect)
            {
                if (fill)
                    surf.FillEllipse(rect);
                else
                    surf.DrawEllipse(rect);
            }
        }

        /// <summary>
        /// Endpoints are vec2 values built by MatrixToVec2, so the coordinates are held as float;
        /// component a is used as x and b as y.
        /// </summary>
        private class DrawLineCmd : RenderingCmd
        {
            private vec2 start;
            private vec2 end;

            public DrawLineCmd(vec2 start, vec2 end)
            {
                this.start = start;
                this.end = end;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.DrawLine(start.a, start.b, end.a, end.b);
            }
        }

        /// <summary>
        /// Keeps the points matrix itself instead of copying it, so the constructor takes a
        /// reference with Addref and Dispose gives it back with Release. The null check and the
        /// reset to null make a repeated Dispose do nothing.
        /// </summary>
        private class DrawLinesCmd : RenderingCmd
        {
            private Matrix pointsMtx;

            public DrawLinesCmd(Matrix pointsMtx)
            {
                this.pointsMtx = pointsMtx;
                pointsMtx.Addref();
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.DrawLines(pointsMtx);
            }

            public override void Dispose()
            {
                if (pointsMtx != null)
                    pointsMtx.Release();
                
                pointsMtx = null;
            }
        }

        /// <summary>
        /// Holds vertices copied into a PointD array at call time. drawpoly builds it with closed
        /// set and fill clear; fillpoly sets fill, and in that case closed is never read because
        /// FillPoly takes only the points.
        /// </summary>
        private class DrawPolyCmd : RenderingCmd
        {
            private PointD[] points;
            private bool closed;
            private bool fill;

            public DrawPolyCmd(PointD[] points, bool closed, bool fill)
            {
                this.points = points;
                this.closed = closed;
                this.fill = fill;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                if (fill)
                    surf.FillPoly(points);
                else
                    surf.DrawPoly(points, closed);
            }
        }

        /// <summary>
        /// Passes the control points unchanged to DrawCurve; how they are joined into a curve is up
        /// to the surface.
        /// </summary>
        private class DrawCurveCmd : RenderingCmd
        {
            private PointD[] points;

            public DrawCurveCmd(PointD[] points)
            {
                this.points = points;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.DrawCurve(points);
            }
        }

        /// <summary>
        /// Replays a PointD array through the surface's DrawPoints; the array is stored as given.
        /// </summary>
        private class DrawPointsCmd : RenderingCmd
        {
            private PointD[] points;

            public DrawPointsCmd(PointD[] points)
            {
                this.points = points;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.DrawPoints(points);
            }
        }

        /// <summary>
        /// Draws a matrix as an image at a fixed location. The matrix is kept by reference with
        /// Addref; the surface-specific IDynamicImage is created on the first Draw and cached in
        /// dynamicImage, so later paints reuse it until DisposeGLResources drops it.
        /// </summary>
        private class DrawImageCmd : RenderingCmd
        {
            private IDynamicImage dynamicImage;
            private Matrix matrix;
            private vec2 location;

            public DrawImageCmd(vec2 location, Matrix matrix)
            {
                this.location = location;
                this.matrix = matrix;
                matrix.Addref();
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                // create dynamic image if necessary
                if (dynamicImage == null)
                    surf.CreateDynamicImageFor(matrix, out dynamicImage);

                surf.DrawImage(new PointD(location.a, location.b), dynamicImage);
            }

            /// <summary>
            /// Drops only the cached surface image. The matrix is still referenced, so a later Draw
            /// would build the image again from it.
            /// </summary>
            public override void DisposeGLResources()
            {
                if (dynamicImage != null)
                    dynamicImage.Dispose();

                dynamicImage = null;
            }

            /// <summary>
            /// Gives back the reference taken in the constructor. The cached image is handled
            /// separately by DisposeGLResources, which clear calls first.
            /// </summary>
            public override void Dispose()
            {
                if (matrix != null)
                    matrix.Release();

                matrix = null;
            }
        }

        /// <summary>
        /// Embeds a plot. The stored rect is not used as layer coordinates; Draw multiplies it by
        /// the size of the paint rectangle. The plot is reference counted in the same way as the
        /// matrix commands.
        /// </summary>
        private class DrawPlotCmd : RenderingCmd
        {
            private Plot plot;
            private Rectangle rect;

            public DrawPlotCmd(Plot plot, Rectangle rect)
            {
                this.plot = plot;
                this.rect = rect;
                plot.Addref();
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                // Scales the stored values by the width and height passed to Paint. For example a
                // stored (0.1, 0.2, 0.5, 0.5) painted into a 400 x 300 rectangle yields (40, 60,
                // 200, 150). The paint rectangle's own X and Y are not added.
                plot.Paint(surf, new Rectangle(this.rect.X*rect.Width, this.rect.Y*rect.Height, this.rect.Width * rect.Width, this.rect.Height * rect.Height));
            }

            public override void Dispose()
            {
                if (plot != null)
                    plot.Release();

                plot = null;
            }
        }

        /// <summary>
        /// Pushes queued by pushtransform are balanced only by pops queued by poptransform; Paint
        /// adds its own outer push and pop around the whole replay.
        /// </summary>
        private class PushTransformCmd : RenderingCmd
        {
            public PushTransformCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PushTransform();
            }
        }

        private class PopTransformCmd : RenderingCmd
        {
            public PopTransformCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PopTransform();
            }
        }

        /// <summary>
        /// Replaces whatever transform was current when the command replays, including one the
        /// caller had set before Paint; the pop at the end of Paint restores that transform.
        /// </summary>
        private class SetIdentityTransformCmd : RenderingCmd
        {
            public SetIdentityTransformCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.SetIdentityTransform();
            }
        }

        /// <summary>
        /// Holds the six affine coefficients that settransform takes from a 3x3 matrix: the
        /// upper-left 2x2 block as m11, m12, m21, m22 and the first two entries of the third column
        /// as dx and dy.
        /// </summary>
        private class SetTransformCmd : RenderingCmd
        {
            private double m11;
            private double m12;
            private double m21;
            private double m22;
            private double dx;
            private double dy;

            public SetTransformCmd(double m11, double m12, double m21, double m22, double dx, double dy)
            {
                this.m11 = m11;
                this.m12 = m12;
                this.m21 = m21;
                this.m22 = m22;
                this.dx = dx;
                this.dy = dy;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.SetTransform(m11, m12, m21, m22, dx, dy);
            }
        }

        /// <summary>
        /// The angle is stored unchanged and handed to RotateTransform at replay; it accumulates
        /// with any transform already current.
        /// </summary>
        private class RotateTransformCmd : RenderingCmd
        {
            private double angle;

            public RotateTransformCmd(double angle)
            {
                this.angle = angle;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.RotateTransform(angle);
            }
        }

        /// <summary>
        /// Scale factors for x and y come from a vec2, so they are stored as float and applied on
        /// top of the current transform.
        /// </summary>
        private class ScaleTransformCmd : RenderingCmd
        {
            private vec2 scale;

            public ScaleTransformCmd(vec2 scale)
            {
                this.scale = scale;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.ScaleTransform(scale.a, scale.b);
            }
        }

        /// <summary>
        /// Translation offsets come from a vec2 as float and are applied on top of the current
        /// transform, so the order of queued transforms matters.
        /// </summary>
        private class TranslateTransformCmd : RenderingCmd
        {
            private vec2 translate;

            public TranslateTransformCmd(vec2 translate)
            {
                this.translate = translate;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.TranslateTransform(translate.a, translate.b);
            }
        }

        /// <summary>
        /// Selects the surface's default font at replay. Together with SetFontCmd, whichever font
        /// command comes later in the queue decides the font of the text drawn after it.
        /// </summary>
        private class SetDefaultFontCmd : RenderingCmd
        {
            public SetDefaultFontCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.SetDefaultFont();
            }
        }

        /// <summary>
        /// Holds a font description built at call time; it is only applied to the surface when the
        /// command replays.
        /// </summary>
        private class SetFontCmd : RenderingCmd
        {
            private FontDescription font;

            public SetFontCmd(FontDescription font)
            {
                this.font = font;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.SetFont(font);
            }
        }

        /// <summary>
        /// Text and its box are captured at call time. Draw uses the stored this.rect and ignores
        /// its own rect parameter, which is the paint rectangle.
        /// </summary>
        private class DrawStringCmd : RenderingCmd
        {
            private string text;
            private Rectangle rect;

            public DrawStringCmd(string text, Rectangle rect)
            {
                this.text = text;
                this.rect = rect;
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.DrawString(text, this.rect);
            }
        }

        /// <summary>
        /// Clipping stack commands; like the transform commands they only act during replay, and
        /// pushes are balanced only by queued pops.
        /// </summary>
        private class PushClippingRectangleCmd : RenderingCmd
        {
            public PushClippingRectangleCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PushClippingRectangle();
            }
        }

        private class PopClippingRectangleCmd : RenderingCmd
        {
            public PopClippingRectangleCmd()
            {
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.PopClippingRectangle();
            }
        }

        /// <summary>
        /// The rectangle is passed once through CairoExtensions.Inflate with 0.5 on each axis when
        /// the command is built, so every replay uses the adjusted rectangle and the script's
        /// original coordinates are not kept.
        /// </summary>
        private class SetClippingRectangleCmd : RenderingCmd
        {
            private Rectangle rect;

            public SetClippingRectangleCmd(Rectangle rect)
            {
                this.rect = CairoExtensions.Inflate(rect, 0.5, 0.5);
            }

            public override void Draw(DrawingSurface2D surf, Rectangle rect)
            {
                surf.SetClippingRectangle(this.rect);
            }
        }

        #endregion

        /// <summary>
        /// Commands in insertion order. Paint replays them front to back, and only clear removes
        /// them, so the list grows with every drawing call until then.
        /// </summary>
        protected readonly List<RenderingCmd> cmdQueue = new List<RenderingCmd>();
        /// <summary>
        /// Surface used by measurestring. It is set by the second constructor and replaced on every
        /// Paint, so it refers to the surface painted most recently.
        /// </summary>
        protected DrawingSurface2D surf;
        /// <summary>
        /// Raised by Add, clear and update and lowered at the end of every Paint; exposed read-only
        /// through HasUpdates.
        /// </summary>
        protected bool hasUpdates;

        /// <summary>
        /// Constructor
        /// </summary>
        public VectorLayer()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public VectorLayer(DrawingSurface2D surf)
        {
            this.surf = surf;
        }

        /// <summary>
        /// Disposes all OpenGL resources
        /// </summary>
        public void DisposeOpenGLResources()
        {
            // Image handles are dropped before clear() runs, which then releases the matrices and
            // plots and empties the queue.
            foreach (var cmd in cmdQueue)
                cmd.DisposeGLResources();

            clear();
        }

        /// <summary>
        /// Disposes the vector layer
        /// </summary>
        public override void Dispose()
        {
            // Clearing first gives back every matrix and plot held by queued commands before the
            // base class disposes the object.
            clear();
            base.Dispose();
        }

        /// <summary>
        /// Clears the vector layer
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.clear

Removes all rendering objects from this vector layer. Use this function
to update the content of a vector layer.

:function [] = qvectorlayer.clear()

")]
        public void clear()
        {
            // Each command gets both release calls in this order: DisposeGLResources for images a
            // surface created, then Dispose for references taken at construction.
            foreach (var cmd in cmdQueue)
            {
                cmd.DisposeGLResources();
                cmd.Dispose();
            }

            cmdQueue.Clear();
            // The flag is raised even though nothing is queued any more, so a viewer repaints and
            // shows the now empty layer.
            hasUpdates = true;
        }

        /// <summary>
        /// Sets the pen color
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setpencolor

Sets the current color of the pen for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer.drawline>,
<qvectorlayer.drawrect>, <qvectorlayer.drawcurve>).

The pen color can be specified in three different formats:
* An (R,G,B)-vector with values between 0 and 1 (red=[1,0,0],green=[0,1,0],blue=[0,0,1])
* An (R,G,B,A)-vector with values between 0 and 1, which includes an alpha component.
* A string with a color name. For the list of colors, see
[Solid colors](http://www.c-sharpcorner.com/uploadfile/mahesh/wpf-solidcolorbrush/)

:function [] = qvectorlayer.setpencolor(color)

Parameters:
color - the new pen color

")]
        public void setpencolor(QValue color)
        {
            // The color is parsed now, so an invalid value throws from setpencolor itself rather
            // than during a later paint; false selects the pen in SetColorCmd.
            Color clr = ParseColor(color);
            Add(new SetColorCmd(clr, false));
        }

        /// <summary>
        /// Sets the brush color
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setbrushcolor

Sets the current brush color for this vector layer. The brush affects
all drawing operations that fill a certain area (e.g. <qvectorlayer.fillrect>,
<qvectorlayer.fillellipse>).

The brush color can be specified in three different formats:
* An (R,G,B)-vector with values between 0 and 1 (red=[1,0,0],green=[0,1,0],blue=[0,0,1])
* An (R,G,B,A)-vector with values between 0 and 1, which includes an alpha component.
* A string with a color name. For the list of colors, see
[Solid colors](http://www.c-sharpcorner.com/uploadfile/mahesh/wpf-solidcolorbrush/)

:function [] = qvectorlayer.setbrushcolor(color)

Parameters:
color - the new brush color

")]
        public void setbrushcolor(QValue color)
        {
            // true makes SetColorCmd set the brush, which the fill functions use.
            Color clr = ParseColor(color);
            Add(new SetColorCmd(clr, true));
        }

        /// <summary>
        /// Sets the pen width
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setpenwidth

Sets the current pen width for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer.drawline>,
<qvectorlayer.drawrect>, <qvectorlayer.drawcurve>). Use this function to draw
thick lines.

:function [] = qvectorlayer.setpenwidth(penWidth : scalar)

Parameters:
penWidth - The new pen width, specified in pixels (default=1).

")]
        public void setpenwidth(double penWidth)
        {
            Add(new SetPenWidthCmd(penWidth));
        }

        /// <summary>
        /// Sets the pen dash style
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setpendashstyle

Sets the current dash style for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer.drawline>,
<qvectorlayer.drawrect>, <qvectorlayer.drawcurve>).

Different dashstyles are accepted: ""solid"" (default), ""dash"", ""dot"", ""dashdot"", ""dashdotdot""

:function [] = qvectorlayer.setpendashstyle(dashStyle : string)

Parameters:
dashStyle - the new dash style (adefault=""solid"")

")]
        public void setpendashstyle(string dashStyle)
        {
            // Enum.Parse with ignoreCase true accepts any casing of a DashStyles member name, so
            // "DashDot" and "dashdot" both work. A name that is not a member throws
            // ArgumentException before anything is queued.
            DashStyles style = (DashStyles)Enum.Parse(typeof (DashStyles), dashStyle, true);
            Add(new SetPenDashStyle(style));
        }

        /// <summary>
        /// Draws a rectangle (from point 'start' and 'end')
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawrect

Draws a rectangle from point `start` to point `end` using the
current pen color (see <qvectorlayer.setpencolor>).

:function [] = qvectorlayer.drawrect(start : vec2, end : vec2)

Parameters:
start - (x, y)-coordinate of the top-left corner of the rectangle
end - (x, y)-coordinate of the bottom-right corner of the rectangle

")]
        public void drawrect([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            // MatricesToRect turns the two corner points into x, y, width and height; see there
            // for how reversed corners come out.
            Add(new DrawRectangleCmd(MatricesToRect(start, end), false));
        }


        /// <summary>
        /// Fills a rectangle (from point 'start' and 'end')
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.fillrect

Fills a rectangle from point `start` to point `end` using the
current brush color (see <qvectorlayer.setbrushcolor>).

:function [] = qvectorlayer.fillrect(start : vec2, end : vec2)

Parameters:
start - (x, y)-coordinate of the top-left corner of the rectangle
end - (x, y)-coordinate of the bottom-right corner of the rectangle

")]
        public void fillrect([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            Add(new DrawRectangleCmd(MatricesToRect(start, end), true));
        }

        /// <summary>
        /// Draws an ellipse
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawellipse

Draws an ellipse using the current pen color (see <qvectorlayer.setpencolor>).

:function [] = qvectorlayer.drawellipse(start : vec2, end : vec2)

Parameters:
start - (x, y)-coordinate of the top-left corner of the rectangle that contains the ellipse
end - (x, y)-coordinate of the bottom-right corner of the rectangle that contains the ellipse

")]
        public void drawellipse([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            Add(new DrawEllipseCmd(MatricesToRect(start, end), false));
        }

        /// <summary>
        /// Fills an ellipse
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.fillellipse

Fills an ellipse using the current brush color (see <qvectorlayer.setbrushcolor>).

:function [] = qvectorlayer.fillellipse(start : vec2, end : vec2)

Parameters:
start - (x, y)-coordinate of the top-left corner of the rectangle that contains the ellipse
end - (x, y)-coordinate of the bottom-right corner of the rectangle that contains the ellipse

")]
        public void fillellipse([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            Add(new DrawEllipseCmd(MatricesToRect(start, end), true));
        }

        /// <summary>
        /// Draws a line
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawline

Draws a line using the current pen color (see <qvectorlayer.setpencolor>), the current pen
width (see <qvectorlayer.setpenwidth>) and the current pen dash style (see <qvectorlayer.setpendashstyle>).

:function [] = qvectorlayer.drawline(start : vec2, end : vec2)

Parameters:
start - (x,y)-coordinate of the start of the line
end - (x,y)-coordinate of the end of the line

")]
        public void drawline([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            // Only the first two elements of each matrix are read, and they are cast to float.
            Add(new DrawLineCmd(MatrixToVec2(start), MatrixToVec2(end)));
        }

        /// <summary>
        /// Draws lines
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawlines

Draws a vector of lines using the current pen color (see <qvectorlayer.setpencolor>), the current pen
width (see <qvectorlayer.setpenwidth>) and the current pen dash style (see <qvectorlayer.setpendashstyle>).

:function [] = qvectorlayer.drawlines(points : vec)

Parameters:
points - (x1,y1)-(x2,y2)-coordinates are specified consecutively
")]
        public void drawlines(Matrix points)
        {
        	// The matrix is queued as it is, not converted to points; DrawLines on the surface
        	// reads its layout at paint time.
        	Add(new DrawLinesCmd(points));
        }

        /// <summary>
        /// Draws a polygon
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawpoly

Draws a polygon using the current pen color (see <qvectorlayer.setpencolor>). The polygon
consists of `N` vertices.

:function [] = qvectorlayer.drawpoly(coords : mat)

Parameters:
coords - a matrix of dimensions (N x 2), where each row contains the (x,y)-coordinate of the n-th vertex (n=0..N-1).

")]
        public void drawpoly(Matrix coords)
        {
            // Closed outline drawn with the pen; the coordinates are copied into points now, so an
            // invalid shape throws here.
            Add(new DrawPolyCmd(MatrixToPoints(coords), true, false));
        }

        /// <summary>
        /// Fills a polygon
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.fillpoly

Fills a polygon using the current brush color (see <qvectorlayer.setbrushcolor>). The polygon
consists of `N` vertices.

:function [] = qvectorlayer.fillpoly(coords : cube)

Parameters:
coords - a matrix of dimensions (N x 2), where each row contains the (x,y)-coordinate of the n-th vertex (n=0..N-1).

")]
        public void fillpoly(Matrix coords)
        {
            // Filled with the brush; closed is passed as false, but FillPoly never receives that
            // flag.
            Add(new DrawPolyCmd(MatrixToPoints(coords), false, true));
        }

        /// <summary>
        /// Draws a curve
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawcurve

Draws a curve using the current pen color (see <qvectorlayer.setpencolor>). The curve is specified
by its control points. The method used internally to draw the curve may be implementation-dependent (e.g. a bezier curve).

:function [] = qvectorlayer.drawcurve(coords : cube)

Parameters:
coords - a matrix of dimensions (N x 2), where each row contains the (x,y)-coordinate of the n-th control point (n=0..N-1).

")]
        public void drawcurve(Matrix coords)
        {
            // Control points are copied from the N x 2 matrix now; the pen settings current at
            // replay apply.
            Add(new DrawCurveCmd(MatrixToPoints(coords)));
        }

        /// <summary>
        /// Pushes the current transform to the stack
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.pushtransform

Pushes a copy of the current transform matrix for this vector layer to the stack. This function is useful when applying
certain geometric transformations that need to be undone later (using the function <qvectorlayer.poptransform>.

:function [] = qvectorlayer.pushtransform()

")]
        public void pushtransform()
        {
            // Queued like any drawing command, so the push happens during replay, not when this
            // function is called.
            Add(new PushTransformCmd());
        }

        /// <summary>
        /// Pops a transform from the stack
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.poptransform

Pops one transform matrix from the stack (pushed using <qvectorlayer.pushtransform>) and selects this matrix as the
current transform matrix.

:function [] = qvectorlayer.poptransform()

")]
        public void poptransform()
        {
            Add(new PopTransformCmd());
        }

        /// <summary>
        /// Sets the current transform to identity
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.resettransform

Resets the current transform matrix (by replacing it with an identity matrix).

:function [] = qvectorlayer.resettransform()

")]
        public void resettransform()
        {
            Add(new SetIdentityTransformCmd());
        }

        /// <summary>
        /// Sets the transform
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.settransform

Sets the current transform matrix to the specified 3x3 transform.

:function [] = qvectorlayer.resettransform()

")]
        public void settransform(Matrix mtx)
        {
            // Only a two-dimensional 3x3 matrix is accepted; anything else throws before any
            // element is read.
            if (mtx.numdims != 2 || mtx.dim1 != 3 || mtx.dim2 != 3)
                throw new ArgumentException(
                    "qvectorlayer.settransform: a 3x3 matrix is expected!");

            mtx.BeginRead();
            // Row-major indexing: the first two rows give the linear part and the third column the
            // translation, so [[2,0,5],[0,3,7],[0,0,1]] becomes m11=2, m12=0, m21=0, m22=3, dx=5,
            // dy=7. The third row is never read.
            Add(new SetTransformCmd(mtx[0, 0], mtx[0, 1], mtx[1, 0], mtx[1, 1], mtx[0, 2], mtx[1, 2]));
        }

        /// <summary>
        /// Rotates the coordinate axes by 'angle'-degrees (clockwise)
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.rotatetransform

Rotates the current coordinate axes by `angle`-degrees (clockwise).

:function [] = qvectorlayer.rotatetransform(angle : scalar)

Parameters:
angle - the angle used for the rotation

Notes:
a rotation around a given point (x,y) can be obtained by combining translations and a rotation:
:layer.translatetransform([x,y])
:layer.rotatetransform(angle)
:layer.translatetransform(-[x,y])


")]
        public void rotatetransform(double angle)
        {
            Add(new RotateTransformCmd(angle));
        }

        /// <summary>
        /// Scales the coordinate axes
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.scaletransform

Scales the current coordinate axes by a constant.

:function [] = qvectorlayer.scaletransform(scale : vec2)

Parameters:
scale - magnification vector (components > 1 corresponds to magnification).

")]
        public void scaletransform([QObject.ArgType("vec2")] Matrix scale)
        {
            Add(new ScaleTransformCmd(MatrixToVec2(scale)));
        }

        /// <summary>
        /// Translates the coordinate axes
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.translatetransform

Shifts the current coordinate axes in the horizontal and vertical direction, by
performing a translation.

:function [] = qvectorlayer.translatetransform(translate : vec2)

Parameters:
translate - the (x,y)-coordinates of the translation vector

")]
        public void translatetransform([QObject.ArgType("vec2")] Matrix translate)
        {
            Add(new TranslateTransformCmd(MatrixToVec2(translate)));
        }

        /// <summary>
        /// Selects the default font
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setdefaultfont

Selects the default font for this vector layer

:function [] = qvectorlayer.setdefaultfont()

")]
        public void setdefaultfont()
        {
            Add(new SetDefaultFontCmd());
        }

        /// <summary>
        /// Sets the given font
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setfont

Changes the current font for this vector layer

:function [] = qvectorlayer.setfont(name : string, fontSize : scalar)

Parameters:
name - the name of the font (e.g. ""Arial"")
fontSize - the size of the font (e.g. 8)

Notes:
Some fonts may not be available on all systems (windows, mac, linux). In case
the font is not available, the default font will be selected with the specified
font size.

")]
        public void setfont(string name, double fontSize)
        {
            // The font description is built now and queued; whether the named font exists is not
            // checked here.
            Add(new SetFontCmd(new FontDescription(name, fontSize)));
        }

        /// <summary>
        /// Draws a string
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawstring

Draws the specified text using the current font (see <qvectorlayer.setfont>).

:function [] = qvectorlayer.drawstring(text : string, start, end)

Parameters:
text - the text string to draw
start - (x,y)-coordinates of the top-left corner of the text bounding box
end - (x,y)-coordinates of the bottom-right corner of the text bounding box

")]
        public void drawstring(string text, [QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
			// Passes true, so `end` is taken as the bottom-right corner point.
			Add(new DrawStringCmd(text, MatricesToRect(start, end, true)));
        }

        /// <summary>
        /// Overload for code that already has a rectangle; it carries no MemberVisible attribute,
        /// unlike the overload above, and queues the rectangle unchanged.
        /// </summary>
        public void drawstring(string text, Rectangle rect)
        {
            Add(new DrawStringCmd(text, rect));
        }

        /// <summary>
        /// Measures the given text
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.measurestring

Measures the size of the rectangle for the given text.

:function sz = qvectorlayer.measurestring(text : string)

Parameters:
text - the text string to be measured
sz - (width,height) of the text box

")]
        public Matrix measurestring(string text)
        {
            // Measures at once instead of queuing, using the surface held in surf. That field is
            // only set by the surface constructor or by a previous Paint, and the measurement uses
            // whatever font that surface currently has.
            Rectangle size = surf.MeasureString(text);

            // Returns a two-element vector (width, height); the measured rectangle's X and Y are
            // dropped.
            return (Matrix)Quasar.Computations.CoreLibrary.vec(size.Width, size.Height);
        }

        /// <summary>
        /// Pushes the current clipping rectangle
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.pushclippingrect

Pushes the current clipping rectangle to the stack.

:function [] = qvectorlayer.pushclippingrect()

")]
        public void pushclippingrect()
        {
            Add(new PushClippingRectangleCmd());
        }

        /// <summary>
        /// Pops the current clipping rectangle
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.popclippingrect

Restores the clipping rectangle from the stack.

:function [] = qvectorlayer.popclippingrect()

")]
        public void popclippingrect()
        {
            Add(new PopClippingRectangleCmd());
        }

        /// <summary>
        /// Sets the clipping rectangle
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.setclippingrect

Sets the current clipping rectangle. Clipping rectangles are useful for ensuring
that all drawing is done inside a given rectangle (ignoring all operations that
are outside the rectangle).

:function [] = qvectorlayer.setclippingrect(start : vec2, end : vec2)

Parameters:
start - (x, y)-coordinate of the top-left corner of the clipping rectangle
end - (x, y)-coordinate of the bottom-right corner of the clipping rectangle

")]
        public void setclippingrect([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end)
        {
            // The corner points become a rectangle here, and SetClippingRectangleCmd adjusts it
            // once more in its constructor.
            Add(new SetClippingRectangleCmd(MatricesToRect(start, end)));
        }

        /// <summary>
        /// Draws an image
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawimage

Draws the specified image at the given location.

:function [] = qvectorlayer.drawimage(location : vec2, image : cube)

Parameters:
location - (x,y)-coordinate of the top-left corner of the image
image - the image to be drawn (with range [0,255])

Notes:
to scale or rotate the image, use the functions <qvectorlayer.scaletransform> and
<qvectorlayer.rotatetransform>.

")]
        public void drawimage([QObject.ArgType("vec2")] Matrix location, Matrix image)
        {
            // The image matrix is passed by reference; DrawImageCmd adds a reference so it stays
            // held until clear disposes the command.
            Add(new DrawImageCmd(MatrixToVec2(location), image));
        }

        /// <summary>
        /// Draws a plot
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.drawplot

Draws the specified plot at the given location.

:function [] = qvectorlayer.drawplot(start : vec2, end : vec2, plot : qplot)

Parameters:
start - (x, y)-coordinate of the top-left corner of the clipping rectangle
end - (x, y)-coordinate of the bottom-right corner of the clipping rectangle
plot - the plot object to draw

")]
        public void drawplot([QObject.ArgType("vec2")] Matrix start, [QObject.ArgType("vec2")] Matrix end, Plot plot)
        {
            // MatricesToRect produces the rectangle that DrawPlotCmd later multiplies by the paint
            // size; the plot is referenced, not copied.
            Add(new DrawPlotCmd(plot, MatricesToRect(start, end)));
        }

        /// <summary>
        /// Parses a color from a string or vector
        /// </summary>
        public static Color ParseColor(QValue color)
        {
            // Accepts a string or a matrix. Every other value type, and matrices of other shapes,
            // reach the throw at the end.
            switch (color.type)
            {
                case QValue.Types.QVT_STRING:
                    {
                        string colorString = (string) color.value;
                        // Hex form: after the leading '#' is dropped, characters 0-1, 2-3 and 4-5
                        // are red, green and blue, each divided by 255. For example "#FF8000"
                        // gives 1.0, 128/255 (about 0.502) and 0.0, with alpha fixed at 1.
                        // Characters after the sixth are not read.
                        if (colorString.StartsWith("#"))
                        {
                            colorString = colorString.Substring(1);
                            var r = int.Parse(colorString.Substring(0, 2), NumberStyles.HexNumber) / 255.0;
                            var g = int.Parse(colorString.Substring(2, 2), NumberStyles.HexNumber) / 255.0;
                            var b = int.Parse(colorString.Substring(4, 2), NumberStyles.HexNumber) / 255.0;

                            return new Color(r, g, b, 1.0);
                        }

                        // Any other string is looked up as a System.Drawing color name, and its
                        // 0..255 channels, alpha included, are divided by 255. FromName does not
                        // throw for an unknown name; it returns a color whose components are all
                        // zero.
                        System.Drawing.Color clr = System.Drawing.Color.FromName(colorString);
                        return new Color(clr.R/255.0, clr.G/255.0, clr.B/255.0, clr.A/255.0);
                    }

                case QValue.Types.QVT_MATRIX:
                    {
                        Matrix mtx = (Matrix) color;
                        // Only one-dimensional matrices are recognized: three elements give an
                        // opaque RGB color and four give RGBA. The values are used as given,
                        // without clamping.
                        mtx.BeginRead();
                        if (mtx.numdims == 1 && mtx.numel == 3)
                            return new Color(mtx[0], mtx[1], mtx[2]);

                        if (mtx.numdims == 1 && mtx.numel == 4)
                            return new Color(mtx[0], mtx[1], mtx[2], mtx[3]);
                    }
                    // Matrices of any other shape break out of the switch and reach the shared
                    // error below.
                    break;
            }


            throw new ArgumentException(string.Format("Could not parse color: '{0}'!", color.ToString()));
        }

        /// <summary>
        /// Convert matrix to vec2
        /// </summary>
        private vec2 MatrixToVec2(Matrix a)
        {
            // Reads the first two elements by linear index, so any matrix with at least two
            // elements works, and casts them to float for vec2; BeginRead comes before the
            // indexing, as in every helper here that reads matrix elements.
            a.BeginRead();
            return new vec2()
            {
                a = (float)a[0],
                b = (float)a[1]
            };
        }

        /// <summary>
        /// Create a rectangle from two vec2 matrices
        /// </summary>
        private Rectangle MatricesToRect(Matrix lt, Matrix rb, bool ltrb = true)
        {
            lt.BeginRead();
            rb.BeginRead();

            var xStart = lt[0];
            var yStart = lt[1];
            var xEnd = rb[0];
            var yEnd = rb[1];

            // With ltrb the second point is a corner, so start (10, 20) and end (110, 70) give
            // x=10, y=20, width 100, height 50. Corners given in reverse order yield a negative
            // width or height, which is kept as it is.
            if (ltrb)
                return new Rectangle(xStart, yStart, xEnd - xStart, yEnd - yStart);

            // Otherwise the second vector already holds the width and height and is used as given.
            return new Rectangle(xStart, yStart, xEnd, yEnd);
        }
        

        /// <summary>
        /// Converts a Nx2 matrix to a PointD array
        /// </summary>
        private PointD[] MatrixToPoints(Matrix a)
        {
            // The column count is checked before any element is read. N is dim1, so a 0 x 2 matrix
            // gives an empty array.
            if (a.dim2 != 2)
                throw new ArgumentException("Matrix should have dimensions N x 2!");

            a.BeginRead();
            PointD[] pts = new PointD[a.dim1];
            for (int n = 0; n < a.dim1; ++n)
                pts[n] = new PointD(a[n, 0], a[n, 1]);

            return pts;
        }

        /// <summary>
        /// Renders the layer to a specified surface
        /// </summary>
        public void Paint(DrawingSurface2D surf, Rectangle rect)
        {
            // Remembers the surface so measurestring can use it later.
            this.surf = surf;
            // Wraps the replay in a transform push and pop so transform commands in the queue do
            // not leak to the caller. Pen, brush, font and clipping changes made by commands are
            // not restored here.
            surf.PushTransform();
            try
            {
                // render drawing objects
                foreach (var cmd in cmdQueue)
                    cmd.Draw(surf, rect);
            }
            finally
            {
                // In finally, so the transform is restored and the flag lowered even when a
                // command throws partway through; the commands after the failing one are skipped
                // for that paint.
                surf.PopTransform();

                hasUpdates = false;
            }
        }

        /// <summary>
        /// Creates a new viewer's widget
        /// </summary>
        public Widget CreateWidget(UILibrary.ImShowRenderer renderer)
        {
            Widget w;
            // OpenGL gets a widget backed by OpenGLDrawingSurface2D, and any other renderer value
            // falls back to Cairo; both receive Paint as the callback that draws the layer.
            if (renderer == UILibrary.ImShowRenderer.OpenGL)
            {
                w = OpenGLDrawingSurface2D.CreateWidget(Paint, false);
            }
            else
            {
                w = CairoDrawingSurface2D.CreateWidget(Paint);
            }
            return w;
        }

        #region Show vector layer utility window

        /// <summary>
        /// Displays the content of the vector layer
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.show

Displays the content of the vector layer in a new window.

:function [] = show()

")]
        public void show()
        {
            // In silent mode no window is created and no reference is taken.
            if (RuntimeSystem.SilentMode)
                return;

            var draw = CreateWidget(UILibrary.ImshowRenderer);
            // Takes a reference for the lifetime of the window; the Destroyed handler below
            // releases it, so destroying the window is what balances this call.
            Addref();

            // Initial requested size of the drawing widget in pixels.
            draw.WidthRequest = 320;
            draw.HeightRequest = 240;

            Window displayWnd = new Window(WindowType.Toplevel);
            displayWnd.Decorated = true;
            displayWnd.TypeHint = Gdk.WindowTypeHint.Normal;
            // Releasing on Destroyed ties the reference to the actual destruction of the window,
            // not just to a close request.
            displayWnd.Destroyed += (object sender, EventArgs e) =>
            {
                Release();
            };
            displayWnd.BorderWidth = 2;
            displayWnd.CanFocus = true;
            displayWnd.Title = "Vector layer";
            displayWnd.Add(draw);
            displayWnd.ShowAll();

            // The window is registered with the runtime only after it has been shown.
            RuntimeSystem.RegisterWindow(displayWnd);
        }

        #endregion

        /// <summary>
        /// The OnUpdate event
        /// </summary>
        public event EventHandler OnUpdate;

        /// <summary>
        /// Marks a vector layer for updating
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: qvectorlayer.update

Marks this vector layer for updating")]
        public void update()
        {
            // Raises the flag and notifies listeners synchronously; handlers run on the caller's
            // thread before update returns, and with no handlers only the flag changes.
            hasUpdates = true;

            if (OnUpdate != null)
                OnUpdate(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shared by all file exports and rasterize: wraps the Cairo surface in a context and a
        /// CairoDrawingSurface2D sized to the truncated dot counts, then calls Paint with a
        /// rectangle starting at the origin.
        /// </summary>
        private void Render(Surface surf, double width_dots, double height_dots)
        {
            // Draw the vector image
            using (Context cr = new Context(surf))
            {
                using (CairoDrawingSurface2D drawContext = new CairoDrawingSurface2D(cr, (int)width_dots, (int)height_dots, true))
                {
                    // Set after the drawing wrapper is created and before Paint, so it is in place
                    // when the commands replay.
                    cr.Antialias = Antialias.Subpixel;
                    Paint(drawContext, new Rectangle(0, 0, width_dots, height_dots));
                }
            }

            // Flushed after the context and wrapper are disposed, so pending drawing reaches the
            // target surface before the caller disposes it.
            surf.Flush();
        }

        /// <summary>
        /// Save vectorlayer to EPS file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
            @"Function: save_eps

Saves the vector layer as an encapsulated postscript (.EPS) file.

:function [] = qvectorlayer.save_eps(filename, width_cm, height_cm)

Parameters:
filename - the output file name
width_cm - the target width (in cm)
height_cm - the target height (in cm)")]
        public void save_eps(string fileName, double width_cm, double height_cm)
        {
            // 144 dots per inch over 2.54 cm per inch gives about 56.69 dots per cm, so 10 cm
            // becomes about 566.9 dots and 8 cm about 453.5.
            const double DPI = 72 * 2;
            const double INCH = 2.54;
            var dots_per_cm = DPI / INCH;
            var width_dots = width_cm * dots_per_cm;
            var height_dots = height_cm * dots_per_cm;
            using (PSSurface surface = new PSSurface(fileName, width_dots, height_dots))
            {
                // Resolution Cairo uses for any parts it has to rasterize inside the vector
                // output.
                surface.SetFallbackResolution(DPI, DPI);
                // DSC comments issued before BeginPageSetup go into the file header and the one
                // after it goes into the page setup section, so this order decides where each
                // comment lands.
                surface.DscComment("%%Title: Quasar vector layer to EPS conversion tool");
                surface.DscComment("%%Copyright: Copyright (C) 2013-" + DateTime.Now.Year + " Renreno");
                surface.BeginPageSetup();
                surface.DscComment("%%IncludeFeature: *PageSize A4");


                // Rendering happens inside the using block, so the file is complete once the
                // surface is disposed.
                Render(surface, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Save vectorlayer to EPS file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save_eps

Saves the vector layer as an encapsulated postscript (.EPS) file (with size 8cm x 10cm).

:function [] = qvectorlayer.save_eps(filename)

Parameters:
filename - the output file name
")]
        public void save_eps(string fileName)
        {
            // Arguments are width then height, so the default page is 10 cm wide and 8 cm high.
            save_eps(fileName, 10, 8);
        }


        /// <summary>
        /// Save vectorlayer to PDF file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save_pdf

Saves the vector layer as a PDF file.

:function [] = qvectorlayer.save_pdf(filename, width_cm, height_cm)

Parameters:
filename - the output file name
width_cm - the target width (in cm)
height_cm - the target height (in cm)")]
        public void save_pdf(string fileName, double width_cm, double height_cm)
        {
            const double DPI = 72 * 2;
            const double INCH = 2.54;
            var dots_per_cm = DPI / INCH;
            var width_dots = width_cm * dots_per_cm;
            var height_dots = height_cm * dots_per_cm;

            // Same dot computation as save_eps, without the DSC comments.
            using (PdfSurface surface = new PdfSurface(fileName, width_dots, height_dots))
            {
                surface.SetFallbackResolution(DPI, DPI);
                Render(surface, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Save vectorlayer to PDF file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
                  @"Function: save_pdf

Saves the vector layer as a PDF file (with size 8cm x 10cm).

:function [] = qvectorlayer.save_pdf(filename)

Parameters:
filename - the output file name
")]
        public void save_pdf(string fileName)
        {
            // Same defaults as the EPS overload: 10 cm wide, 8 cm high.
            save_pdf(fileName, 10, 8);
        }


        /// <summary>
        /// Save vectorlayer to PS file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save_ps

Saves the vector layer as a postscript file.

:function [] = qvectorlayer.save_ps(filename, width_cm, height_cm)

Parameters:
filename - the output file name
width_cm - the target width (in cm)
height_cm - the target height (in cm)")]
        public void save_ps(string fileName, double width_cm, double height_cm)
        {
            const double DPI = 72*2;
            const double INCH = 2.54;
            var dots_per_cm = (DPI/INCH);
            var width_dots = width_cm*dots_per_cm;
            var height_dots = height_cm*dots_per_cm;

            // Same dot computation and fallback resolution as the PDF path, written to a
            // PostScript surface.
            using (PSSurface surface = new PSSurface(fileName, width_dots, height_dots))
            {
                surface.SetFallbackResolution(DPI, DPI);
                Render(surface, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Save vectorlayer to postscript file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save_ps

Saves the vector layer as a postscript (with size 8cm x 10cm).

:function [] = qvectorlayer.save_ps(filename)

Parameters:
filename - the output file name
")]
        public void save_ps(string fileName)
        {
            // Same defaults as the other overloads: 10 cm wide, 8 cm high.
            save_ps(fileName, 10, 8);
        }


        /// <summary>
        /// Save vectorlayer to SVG file
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save_svg

Saves the vector layer as a scalable vector graphics (SVG) file.

:function [] = qvectorlayer.save_svg(filename, width_cm, height_cm)

Parameters:
filename - the output file name
width_cm - the target width (in cm)
height_cm - the target height (in cm)")]
        public void save_svg(string fileName, double width_cm, double height_cm)
        {
            const double DPI = 72 * 2;
            const double INCH = 2.54;
            var dots_per_cm = (DPI / INCH);
            var width_dots = width_cm * dots_per_cm;
            var height_dots = height_cm * dots_per_cm;

            // Same dot computation as the other vector exports, written to an SVG surface.
            using (SvgSurface surface = new SvgSurface(fileName, width_dots, height_dots))
            {
                surface.SetFallbackResolution(DPI, DPI);
                Render(surface, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Save vectorlayer as image. File type will be guessed from specified extension.
        /// </summary>
        [QObject.MemberVisible]
        [Description(
              @"Function: save

Saves the vector layer as an image file (by automatically recognizing the file extension).
Most image file formats are supported.
The default dimensions are 8cm x 10cm, at 144 DPI.

:function [] = qvectorlayer.save(filename)

Parameters:
filename - the output file name
")]
        public void save(string filename)
        {
            // save vector image
            const double width_cm = 10, height_cm = 8, DPI = 72*2, INCH = 2.54;

            // compute width and height in dots (points)
            var dots_per_cm = (DPI/INCH);
            // With the fixed 10 cm by 8 cm size these are about 566.9 and 453.5 dots; only the
            // raster branch uses them directly, truncated to 566 x 453 pixels.
            var width_dots = width_cm*dots_per_cm;
            var height_dots = height_cm*dots_per_cm;

            // Save according to extension
            switch (System.IO.Path.GetExtension(filename).ToLower())
            {
                // The extension is lowercased first, so ".PDF" and ".pdf" take the same path; any
                // extension not listed here, or none at all, lands in the raster default.
                case ".eps":
                    save_eps(filename, width_cm, height_cm);
                    break;
                case ".pdf":
                    save_pdf(filename, width_cm, height_cm);
                    break;
                case ".svg":
                    save_svg(filename, width_cm, height_cm);
                    break;
                case ".ps":
                    save_ps(filename, width_cm, height_cm);
                    break;
                default:
                    // Raster path: a 32-bit ARGB bitmap whose pixel buffer is locked and handed
                    // straight to a Cairo image surface, so Cairo draws into the bitmap's memory.
                    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap((int) width_dots, (int) height_dots,
                            PixelFormat.Format32bppArgb))
                    {
                        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, (int) width_dots, (int) height_dots),
                            ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                        // The stride is 4 bytes times the width, one 32-bit pixel per column,
                        // matching the locked Format32bppArgb buffer.
                        using (ImageSurface surface = new ImageSurface(data.Scan0, Format.ARGB32, (int) width_dots, (int) height_dots, 4*(int) width_dots))
                        {
                            surface.SetFallbackResolution(DPI, DPI);
                            Render(surface, width_dots, height_dots);
                        }

                        // Unlocked after the Cairo surface is disposed and before saving; the file
                        // format is left to Bitmap.Save, which receives only the file name.
                        bmp.UnlockBits(data);
                        bmp.Save(filename);
                    }
                    break;
            }
        }

        /// <summary>
        /// Rasterizes the drawing surface (to a matrix)
        /// </summary>
        [QObject.MemberVisible]
        [Description(
@"Function: rasterize

Rasterizes the specified surface (to obtain a matrix).
:function img = qvectorlayer.rasterize(height : int, width : int)

:function img = qvectorlayer.rasterize(height : int, width : int, colors : int)

:function img = qvectorlayer.rasterize(sz : ivec3)

Parameters:
width - the width of the resulting image
height - the height of the resulting image

Returns:
img - the output rasterized image")]
        public Matrix rasterize(params QValue[] args)
        {
            // Fallback sizes used when two or three arguments are given; the third entry is the
            // channel count.
            int[] dims = {1, 1, 4};

            // Parse the input arguments
            if (args.Length >= 2)
            {
                // Two or three arguments are height, width and optionally the channel count, so
                // rasterize(240, 320) gives dims {240, 320, 4}; a fourth argument throws. A single
                // argument is parsed by CoreLibrary.ParseDims with {128, 128, 4} as its fallback.
                dims[0] = args[0].ToInt32();
                dims[1] = args[1].ToInt32();

                if (args.Length >= 3)
                {
                    dims[2] = args[2].ToInt32();

                    if (args.Length >= 4)
                        throw new ArgumentException("(qvectorlayer.rasterize) Invalid number of arguments!");
                }
            }
            else
                dims = CoreLibrary.ParseDims(args[0], new[] { 128, 128, 4 });

            // Create RGBA output image
            Matrix img = CoreLibrary.Factory.Alloc(
                AllocationFlags.ForceCPUTarget,
                CoreLibrary.ComputationEngine.FltType,
                dims);

            // rasterize
            const double width_cm = 10, height_cm = 8, DPI = 72 * 2, INCH = 2.54;
            var dots_per_cm = (DPI / INCH);
            var width_dots = width_cm * dots_per_cm;
            var height_dots = height_cm * dots_per_cm;

            // The surface is dims[1] pixels wide and dims[0] high, matching the row and column
            // order of the output matrix.
            using (ImageSurface surface = new ImageSurface(Format.ARGB32, dims[1], dims[0]))
            {
                surface.SetFallbackResolution(DPI, DPI);
                Render(surface, width_dots, height_dots);

                // The adapter's element type is chosen to match the engine's floating-point type
                // used for img; both branches convert the surface's RGBA pixels, stepping rows by
                // its stride, into img.
                if (CoreLibrary.ComputationEngine.FltType == typeof (float))
                {
                    using (var imread = CoreLibrary.CreateImreadAdapter<float>())
                    {
                        imread.Process(OutputPixelFormat.RGBA,
                            surface.DataPtr, img, img.dims, surface.Stride, true);
                    }
                }
                else
                {
                    using (var imread = CoreLibrary.CreateImreadAdapter<double>())
                    {
                        imread.Process(OutputPixelFormat.RGBA,
                            surface.DataPtr, img, img.dims, surface.Stride, true);
                    }
                }
            }

            return img;
        }


        /// <summary>
        /// Returns true if the vectorlayer has updates
        /// </summary>
        public bool HasUpdates
        {
            // True after any Add, clear or update until the next Paint finishes.
            get
            {
                return hasUpdates;
            }
        }

        /// <summary>
        /// Adds the given command to the queue
        /// </summary>
        private void Add(RenderingCmd cmd)
        {
            // Every public drawing function funnels through here; appending raises the flag so
            // viewers know a repaint is due.
            cmdQueue.Add(cmd);
            hasUpdates = true;
        }
    }
}
