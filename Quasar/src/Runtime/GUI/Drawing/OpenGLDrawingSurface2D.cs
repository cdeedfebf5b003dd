/*
 * Implements the 2D drawing surface with immediate-mode OpenGL inside a GTK GLWidget. Pen and
 * brush colours are only stored by their setters and pushed to GL by SetupPenColor or
 * SetupBrushColor at the start of each draw call, while pen width and dash style change GL line
 * state at once. Text goes through QuickFont fonts kept in a cache keyed by name and size, and
 * images are uploaded through pixel-unpack buffers into rectangle textures. Clipping rectangles
 * are kept in user coordinates, mapped through the current transforms to a scissor box, and saved
 * on a stack. CreateWidget builds the widget, creates the surface once its GL context is
 * initialized, resets the projection every frame and disposes the surface when the widget is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Gtk;
using Quasar.Computations.Math;
using Quasar.Computations.Interfaces;
using static Quasar.Computations.CoreLibrary;
using QuickFont;

namespace Quasar.Runtime.GUI.Drawing
{
    public partial class OpenGLDrawingSurface2D : DrawingSurface2D
    {
        /// <summary>
        /// Read only by Width and Height, which report its GTK allocation in pixels.
        /// </summary>
        GLWidget widget;

        /// <summary>
        /// Also the repeat factor of the line stipple, read when PenDashStyle is set, so PenWidth
        /// must be set before PenDashStyle for dashes to scale with it.
        /// </summary>
        double penWidth = 1.0;
        /// <summary>
        /// Not sent to GL until a draw call runs SetupPenColor, so changing it between calls costs
        /// no GL work.
        /// </summary>
        Cairo.Color penColor;
        /// <summary>
        /// Also the text colour for DrawString and DrawFormatString.
        /// </summary>
        Cairo.Color brushColor;
        DashStyles penDashStyle;

        /// <summary>
        /// The font used by all text calls; it is one of the fontCache entries, so disposing the
        /// cache also disposes it.
        /// </summary>
        QFont printer = null;
        /// <summary>
        /// One shared builder configuration for every font GetFont creates.
        /// </summary>
        QFontBuilderConfiguration config;
        /// <summary>
        /// Kept in user coordinates before any transform; a rectangle with zero width and height
        /// means no clipping to IntersectClippingRectangle, and that is also its default value.
        /// </summary>
        Cairo.Rectangle clippingRect;
        Stack<Cairo.Rectangle> clippingRectStack = new Stack<Cairo.Rectangle>();
        /// <summary>
        /// Keys pair the font name with its exact float size, so 10f and 10.5f are separate
        /// entries; Dispose releases every cached font.
        /// </summary>
        readonly Dictionary<KeyValuePair<string, float>, QFont> fontCache = new Dictionary<KeyValuePair<string, float>, QFont>();

        /// <summary>
        /// Issues GL calls, so it needs a current GL context; CreateWidget therefore constructs it
        /// from the widget's Initialized event.
        /// </summary>
        public OpenGLDrawingSurface2D(GLWidget widget)
        {
            this.widget = widget;

            // convert from GDI+ style pixel offset to OpenGL
            GL.Translate(0.5, 0.5, 0.0);

            // set precision
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PolygonSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.PointSmoothHint, HintMode.Nicest);

            config = new QFontBuilderConfiguration(false, true)
            {
                ForcePowerOfTwo = true,
                TextGenerationRenderHint = TextGenerationRenderHint.ClearTypeGridFit,
                GlyphMargin = 0
            };
            // Default font until SetFont is called.
            printer = GetFont(FontFamily.GenericSansSerif.Name, 7f);

            // These setters only store the colours: black pen and opaque white brush.
            PenColor = new Cairo.Color(0, 0, 0, 1);
            BrushColor = new Cairo.Color(1, 1, 1, 1);

            GL.ShadeModel(ShadingModel.Smooth);
            GL.Color3(new Vector3(0, 0, 0));
            // With depth test and lighting off, primitives appear in call order and take exactly
            // the colour given by GL.Color.
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.Lighting);
            // Makes QuickFont pick up the current viewport before its first print.
            QFont.InvalidateViewport();
        }

        /// <summary>
        /// Returns the cached QFont for this name and size or builds and caches one; a second call
        /// with the same pair returns the same object without creating a new font.
        /// </summary>
        QFont GetFont(string fontName, float fontSize)
        {
            QFont qfont;
            var key = new KeyValuePair<string, float>(fontName, fontSize);
            if (fontCache.TryGetValue(key, out qfont))
                return qfont;

            var font = new Font(fontName, fontSize);
            // TransformToViewport is null so QuickFont places text in the current GL coordinates,
            // the same space the shape calls draw in.
            qfont = new QFont(font, config)
            {
                Options =
                {
                    TransformToViewport = null,
                    CharacterSpacing = 0.01f, DropShadowActive = false
                }
            };
            fontCache.Add(key, qfont);
            return qfont;
        }

        public override Cairo.Color PenColor
        {
            get { return penColor; }
            set { penColor = value; }
        }


        /// <summary>
        /// Loads the pen colour as the current vertex colour; blending is enabled only for
        /// translucent colours, for example alpha 0.5 mixes half of the pen with the framebuffer,
        /// while alpha 1 switches blending off.
        /// </summary>
        void SetupPenColor()
        {
            GL.Color4(new Vector4((float)penColor.R, (float)penColor.G, (float)penColor.B, (float)penColor.A));
            if (penColor.A < 1.0)
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            }
            else
                GL.Disable(EnableCap.Blend);
        }

        public override Cairo.Color BrushColor
        {
            get { return brushColor; }
            set { brushColor = value; }
        }

        /// <summary>
        /// Same as SetupPenColor but with the brush colour, used before every fill.
        /// </summary>
        void SetupBrushColor()
        {
            GL.Color4(new Vector4((float)brushColor.R, (float)brushColor.G, (float)brushColor.B, (float)brushColor.A));
            if (brushColor.A < 1.0)
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            }
            else
                GL.Disable(EnableCap.Blend);
        }

        /// <summary>
        /// Takes effect on the GL line width at once, but does not recompute the stipple factor
        /// already set by PenDashStyle.
        /// </summary>
        public override double PenWidth
        {
            get { return penWidth; }
            set
            {
                penWidth = value;
                GL.LineWidth((float)value);
            }
        }

        /// <summary>
        /// Each style sets a 16-bit stipple pattern whose repeat factor is the integer part of the
        /// pen width, so a width of 2.7 repeats each bit twice; OpenGL clamps the factor to between
        /// 1 and 256, so widths below 1 act as 1.
        /// </summary>
        public override DashStyles PenDashStyle
        {
            get { return penDashStyle; }
            set
            {
                penDashStyle = value;
                switch (penDashStyle)
                {
                    // Solid restores the all-bits pattern and turns stippling off; any value not
                    // listed below leaves the GL stipple state as it was.
                    case DashStyles.Solid:
                        GL.LineStipple(1, 0xFFFF);
                        GL.Disable(EnableCap.LineStipple);
                        break;
                    case DashStyles.Dash:
                        GL.LineStipple((int)penWidth, 0xCCCC);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.Dot:
                        GL.LineStipple((int)penWidth, 0x5555);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.DashDot:
                        GL.LineStipple((int)penWidth, 0x5F5F);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.DashDotDot:
                        GL.LineStipple((int)penWidth, 0x5757);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.DashDashDot:
                        GL.LineStipple((int)penWidth, 0xF3C4);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                }
            }
        }


        /// <summary>
        /// Outlines the four corners as a closed line loop, so the last corner joins back to the
        /// first without repeating it.
        /// </summary>
        public override void DrawRectangle(Cairo.Rectangle area)
        {
            SetupPenColor();
            GL.Begin(BeginMode.LineLoop);
            GL.Vertex2((float)area.X, (float)area.Y);
            GL.Vertex2((float)CairoExtensions.Right(area), (float)area.Y);
            GL.Vertex2((float)CairoExtensions.Right(area), (float)CairoExtensions.Bottom(area));
            GL.Vertex2((float)area.X, (float)CairoExtensions.Bottom(area));
            GL.End();
        }

        /// <summary>
        /// Filled as one quad with the brush colour; the fill covers the same corners the outline
        /// passes through.
        /// </summary>
        public override void FillRectangle(Cairo.Rectangle area)
        {
            SetupBrushColor();
            GL.Begin(BeginMode.Quads);
            GL.Vertex2((float)area.X, (float)area.Y);
            GL.Vertex2((float)CairoExtensions.Right(area), (float)area.Y);
            GL.Vertex2((float)CairoExtensions.Right(area), (float)CairoExtensions.Bottom(area));
            GL.Vertex2((float)area.X, (float)CairoExtensions.Bottom(area));
            GL.End();
        }

        /// <summary>
        /// Outline of the ellipse inscribed in the rectangle, closed by the line loop.
        /// </summary>
        public override void DrawEllipse(Cairo.Rectangle area)
        {
            SetupPenColor();
            GL.Begin(BeginMode.LineLoop);
            AddEllipseVertices(area);
            GL.End();
        }

        static void AddEllipseVertices(Cairo.Rectangle area)
        {
            AddEllipseVertices(area, 0f, (float)(2 * Math.PI));
        }
        /// <summary>
        /// Emits points on the ellipse inscribed in area from startAngle to endAngle in radians,
        /// stepping 10 / ((width + height) * pi) radians. For a 100 by 100 circle the step is about
        /// 0.0159, giving about 395 points about 0.8 px apart. The point at endAngle itself is
        /// emitted only when the steps land on it; otherwise the last point lies up to one step
        /// short.
        /// </summary>
        static void AddEllipseVertices(Cairo.Rectangle area, float startAngle, float endAngle)
        {
            float C = (float)((area.Width + area.Height) * Math.PI); // circumference
            float angleStep = 10 / C;

            Vector2 center = new Vector2((float)(area.X + 0.5 * area.Width), (float)(area.Y + 0.5 * area.Height));
            // Negative size emits no vertices, leaving the caller's primitive empty; zero width
            // and height make the step infinite, so only the start point is emitted.
            if (area.Width < 0.0 || area.Height < 0.0)
                return;
            // If endAngle is below startAngle, as with a negative sweep, the loop body never runs.
            for (float theta = startAngle; theta <= endAngle; )
            {
                theta = Math.Min(theta, endAngle);
                GL.Vertex2(
                    center.X + (float)(area.Width * 0.5 * Math.Cos(theta)),
                    center.Y + (float)(area.Height * 0.5 * Math.Sin(theta)));
                theta += angleStep;
            }
        }

        /// <summary>
        /// A triangle fan around the centre; the final vertex at angle zero, the right edge at
        /// centre height, closes the gap left when the generated points stop short of a full turn.
        /// </summary>
        public override void FillEllipse(Cairo.Rectangle area)
        {
            SetupBrushColor();
            Vector2 center = new Vector2((float)(area.X + 0.5 * area.Width), (float)(area.Y + 0.5 * area.Height));
            GL.Begin(BeginMode.TriangleFan);
            GL.Vertex2(center);
            AddEllipseVertices(area);
            GL.Vertex2(CairoExtensions.Right(area), center.Y);
            GL.End();
        }

        public override void DrawLine(Cairo.PointD start, Cairo.PointD end)
        {
            SetupPenColor();
            GL.Begin(BeginMode.Lines);
            GL.Vertex2((float)start.X, (float)start.Y);
            GL.Vertex2((float)end.X, (float)end.Y);
            GL.End();
        }

        /// <summary>
        /// Reads the matrix's raw Single or Double data as consecutive x, y pairs and draws every
        /// two points as a separate segment: 8 elements give 4 points and 2 segments.
        /// </summary>
        public override void DrawLines(Matrix points)
        {
            points.BeginRead();
            SetupPenColor();
            switch (points.elemTypeId)
            {
                case MatrixElemTypeId.Single:
                case MatrixElemTypeId.Double:
                    var isSingle = points.elemTypeId == MatrixElemTypeId.Single;
                    // Pinned so the garbage collector cannot move the array while GL reads it
                    // through the raw pointer; freed right after the draw.
                    GCHandle hData = GCHandle.Alloc(points.raw, GCHandleType.Pinned);

                    GL.EnableClientState(ArrayCap.VertexArray);
                    GL.VertexPointer(2, isSingle ? VertexPointerType.Float : VertexPointerType.Double, 0, hData.AddrOfPinnedObject());
                    GL.DrawArrays(BeginMode.Lines, 0, Computations.Math.Math2.LongToInt(points.numel) / 2);
                    GL.DisableClientState(ArrayCap.VertexArray);

                    hData.Free();
                    break;
                default:
                    // Any other element type is rejected before anything is drawn.
                    throw new InvalidOperationException(String.Format("qvectorlayer.drawlines: matrix type '{0}' not supported!", points.GetTypeInfo()));
            }
        }

        /// <summary>
        /// closed joins the last vertex back to the first; an empty array draws nothing.
        /// </summary>
        public override void DrawPoly(Cairo.PointD[] vertices, bool closed)
        {
            SetupPenColor();
            GL.Begin(closed ? BeginMode.LineLoop : BeginMode.LineStrip);
            foreach (var vertex in vertices)
                GL.Vertex2((float)vertex.X, (float)vertex.Y);
            GL.End();
        }

        /// <summary>
        /// GL_POLYGON fills correctly only convex outlines, so callers must pass convex vertices.
        /// </summary>
        public override void FillPoly(Cairo.PointD[] vertices)
        {
            SetupBrushColor();
            GL.Begin(BeginMode.Polygon);
            foreach (var vertex in vertices)
                GL.Vertex2((float)vertex.X, (float)vertex.Y);
            GL.End();
        }

        /// <summary>
        /// Joins the vertices with straight segments; no smoothing is applied between them.
        /// </summary>
        public override void DrawCurve(Cairo.PointD[] vertices)
        {
            SetupPenColor();
            GL.Begin(BeginMode.LineStrip);
            foreach (var vertex in vertices)
                GL.Vertex2((float)vertex.X, (float)vertex.Y);
            GL.End();
        }

        public override void DrawPath()
        {
            throw new NotImplementedException();
        }

        public override void FillPath()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The line loop starts at the centre, follows the arc from startAngle over sweepAngle
        /// degrees and closes back to the centre, which draws both radii.
        /// </summary>
        public override void DrawPie(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            SetupPenColor();
            var center = new Vector2((float)(rect.X + 0.5 * rect.Width), (float)(rect.Y + 0.5 * rect.Height));

            GL.Begin(BeginMode.LineLoop);
            GL.Vertex2(center);
            AddEllipseVertices(rect,
                (float)Computations.Math.Math2.DegreesToRadians(startAngle),
                (float)Computations.Math.Math2.DegreesToRadians(startAngle + sweepAngle));
            GL.End();
        }

        /// <summary>
        /// Fan around the centre over the same arc points as DrawPie; a negative sweep leaves only
        /// the centre vertex.
        /// </summary>
        public override void FillPie(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            SetupBrushColor();
            var center = new Vector2((float)(rect.X + 0.5 * rect.Width), (float)(rect.Y + 0.5 * rect.Height));

            GL.Begin(BeginMode.TriangleFan);
            GL.Vertex2(center);
            AddEllipseVertices(rect,
                (float)Computations.Math.Math2.DegreesToRadians(startAngle),
                (float)Computations.Math.Math2.DegreesToRadians(startAngle + sweepAngle));
            GL.End();
        }

        /// <summary>
        /// Only the arc itself, as an open strip with no radii.
        /// </summary>
        public override void DrawArc(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            SetupPenColor();
            GL.Begin(BeginMode.LineStrip);
            AddEllipseVertices(rect,
                (float)Computations.Math.Math2.DegreesToRadians(startAngle),
                (float)Computations.Math.Math2.DegreesToRadians(startAngle + sweepAngle));
            GL.End();
        }

        /// <summary>
        /// Up to 256 points go through immediate mode; larger arrays are drawn from the pinned
        /// array directly, each PointD read as two consecutive doubles, which stride 0 declares
        /// tightly packed.
        /// </summary>
        public override void DrawPoints(Cairo.PointD[] vertices)
        {
            SetupPenColor();
            if (vertices.Length <= 256)
            {
                GL.Begin(BeginMode.Points);
                foreach (var vertex in vertices)
                    GL.Vertex2((float)vertex.X, (float)vertex.Y);
                GL.End();
            }
            else
            {
                GCHandle hData = GCHandle.Alloc(vertices, GCHandleType.Pinned);
                GL.EnableClientState(ArrayCap.VertexArray);
                GL.VertexPointer(2, VertexPointerType.Double, 0, hData.AddrOfPinnedObject());
                GL.DrawArrays(BeginMode.Points, 0, vertices.Length);
                GL.DisableClientState(ArrayCap.VertexArray);
                hData.Free();
            }
        }

        public override void PushTransform()
        {
            // Saves the current GL matrix, which is the modelview matrix during drawing because
            // CreateWidget leaves that mode selected; each push needs a matching PopTransform.
            GL.PushMatrix();
        }

        public override void PopTransform()
        {
            GL.PopMatrix();
        }

        public override void SetIdentityTransform()
        {
            // Replaces the whole modelview matrix, dropping every translation, rotation and scale
            // applied earlier in the frame.
            GL.LoadIdentity();
        }

        /// <summary>
        /// Replaces the current matrix rather than multiplying onto it; traced through the layout,
        /// a point maps to x' = m11*x + m12*y + dx and y' = m21*x + m22*y + dy, so 1, 0, 0, 1, 10,
        /// 20 shifts every point by (10, 20).
        /// </summary>
        public override void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            // OpenTK Matrix4 takes its arguments row by row while LoadMatrix reads column-major
            // data, so each row of this layout is a column of the matrix that OpenGL applies,
            // and the translation in the fourth row ends up in its last column.
            Matrix4 matrix = new Matrix4(
                (float)m11, (float)m21, 0, 0,
                (float)m12, (float)m22, 0, 0,
                0, 0, 1, 0,
                (float)dx, (float)dy, 0, 1);
            GL.LoadMatrix(ref matrix);
        }
        
        /// <summary>
        /// The angle is in degrees and turns about the z axis, composed onto the current matrix.
        /// </summary>
        public override void RotateTransform(double angle)
        {
            GL.Rotate(angle, new Vector3d(0, 0, 1));
        }

        /// <summary>
        /// Composed onto the current matrix; z is left unscaled.
        /// </summary>
        public override void ScaleTransform(double sx, double sy)
        {
            GL.Scale(sx, sy, 1.0);
        }

        /// <summary>
        /// Composed onto the current matrix, so it moves later drawing in the current, possibly
        /// rotated or scaled, coordinates.
        /// </summary>
        public override void TranslateTransform(double tx, double ty)
        {
            GL.Translate(tx, ty, 0);
        }

        public override void BeginPath()
        {
            throw new NotImplementedException();
        }

        public override void ClosePath()
        {
            throw new NotImplementedException();
        }

        public override void AddEllipse(Cairo.Rectangle rect)
        {
            throw new NotImplementedException();
        }

        public override void AddRectangle(Cairo.Rectangle rect)
        {
            throw new NotImplementedException();
        }                                                      

        public override void AddArc(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            throw new NotImplementedException();
        }

        public override void AddLine(Cairo.PointD start, Cairo.PointD end)
        {
            throw new NotImplementedException();
        }

        public override void AddPoly(Cairo.PointD[] vertices)
        {
            throw new NotImplementedException();
        }

        public override void AddLines(Cairo.PointD[] vertices)
        {
            throw new NotImplementedException();
        }

        public override void AddCurve(Cairo.PointD[] vertices)
        {
            throw new NotImplementedException();
        }

        public override void AddClosedCurve(Cairo.PointD[] vertices)
        {
            throw new NotImplementedException();
        }

        public override void SetDefaultFont()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// All later text calls use this font; the size is cut to float, which is also how the
        /// cache key compares it.
        /// </summary>
        public override void SetFont(FontDescription font)
        {
            printer = GetFont(font.name, (float)font.size);
        }

        /// <summary>
        /// Text is textured by QuickFont, so 2D texturing is switched on for the print and off
        /// afterwards; ColorMaterial is left enabled when the method returns.
        /// </summary>
        public override void DrawFormatString(string text, Cairo.Rectangle rc, StringFormat fmt)
        {
            GL.Enable(EnableCap.Texture2D);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Lighting);
            GL.Enable(EnableCap.ColorMaterial);

            printer.Options.Colour = new OpenTK.Graphics.Color4((float)brushColor.R, (float)brushColor.G, (float)brushColor.B, (float)brushColor.A);
            // Measured with rc.Width as wrap width, then printed left-aligned at a position
            // computed here.
            SizeF size = printer.Measure(text, (float)rc.Width, QFontAlignment.Left);
            Vector2 pos = new Vector2();
            // horizontal alignment
            switch (fmt.horAlignment)
            {
                case StringAlignment.Left:
                    pos.X = (float)rc.X;
                    break;
                // Example: rc.X 10, width 100 and text width 40 give pos.X = 10 + 0.5 * 60 = 40;
                // an alignment not listed leaves pos.X at 0.
                case StringAlignment.Center:
                    pos.X = (float)rc.X + 0.5f * ((float)rc.Width - size.Width);
                    break;
                case StringAlignment.Right:
                    pos.X = (float)(rc.X + rc.Width) - size.Width;
                    break;
            }
            // Vertical placement reuses the StringAlignment values as top, middle and bottom: with
            // rc.Y 0, rc.Height 20 and text height 10, Left, Center and Right give y 5, 10 and 15.
            switch (fmt.verAlignment)
            {
                case StringAlignment.Left:
                    pos.Y = (float)(rc.Y + 0.5f * size.Height);
                    break;
                case StringAlignment.Center:
                    pos.Y = (float)rc.Y + 0.5f * (float)rc.Height;
                    break;
                case StringAlignment.Right:
                    pos.Y = (float)(rc.Y + rc.Height - 0.5f * size.Height);
                    break;
            }

            printer.Print(text, (float)rc.Width, QFontAlignment.Left, pos);

            GL.Enable(EnableCap.ColorMaterial);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
        }

        /// <summary>
        /// Prints at the top-left of rc, wrapping at rc.Width, with no alignment calculation.
        /// </summary>
        public override void DrawString(string text, Cairo.Rectangle rc)
        {
            GL.Enable(EnableCap.Texture2D);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Lighting);
            GL.Enable(EnableCap.ColorMaterial);

            printer.Options.Colour = new OpenTK.Graphics.Color4((float)brushColor.R, (float)brushColor.G, (float)brushColor.B, (float)brushColor.A);

            printer.Print(text, (float)rc.Width, QFontAlignment.Left, new Vector2((float)rc.X, (float)rc.Y));

            GL.Enable(EnableCap.ColorMaterial);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
        }

        /// <summary>
        /// Measures without a wrap width and returns the size as a rectangle at the origin.
        /// </summary>
        public override Cairo.Rectangle MeasureString(string text)
        {
            var size = printer.Measure(text);
            return new Cairo.Rectangle(0, 0, size.Width, size.Height);
        }

        /// <summary>
        /// Uploads the image into a new rectangle texture, draws it as a quad with its top-left
        /// corner at position, and deletes the texture and buffer before returning, so every call
        /// pays a full upload.
        /// </summary>
        public override void DrawImage(Cairo.PointD position, Matrix image)
        {
            uint bufferID, textureID;

            // Size in bytes of the pixel-unpack buffer, elements times element size; four planes
            // in the third dimension mean an alpha channel.
            var bufferSize = image.numel * image.ElemSize;
            var hasAlpha = image.dim3 == 4;

            GL.GenTextures(1, out textureID);
            GL.GenBuffers(1, out bufferID);

            GL.ActiveTexture(TextureUnit.Texture0);
            GL.BindBuffer(BufferTarget.PixelUnpackBuffer, bufferID);
            // Passing IntPtr.Zero only reserves storage; the matrix fills the buffer in the next
            // call.
            GL.BufferData(BufferTarget.PixelUnpackBuffer, new IntPtr(bufferSize), IntPtr.Zero, BufferUsageHint.StreamCopy);
            ICopyToOpenGLTextureData data = null;
            image.CopyToOpenGLTexture(TextureTarget.TextureRectangle, bufferID, textureID, ref data);
            // Unbinding matters because while a pixel-unpack buffer is bound, GL reads later
            // texture uploads, such as QuickFont glyphs, from that buffer instead of from client
            // memory.
            GL.BindBuffer(BufferTarget.PixelUnpackBuffer, 0);

            GL.BindTexture(TextureTarget.TextureRectangle, textureID);
            // Modulate multiplies each texel by the current colour, so with 1/255 a texel stored
            // as 255 is drawn at full intensity 1.0.
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int) TextureEnvMode.Modulate);
            GL.Enable(EnableCap.TextureRectangle);

            if (hasAlpha)
                GL.Color4(new Single[] { (1 / 255f), (1 / 255f), (1 / 255f), (1 / 255f) });
            else
                GL.Color3(new Single[] { (1 / 255f), (1 / 255f), (1 / 255f) });

            if (hasAlpha)
            {
                GL.Enable(EnableCap.Blend);
                // The texel is mixed with the framebuffer by its alpha.
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            }

            // Rectangle textures take texel coordinates, not 0 to 1, so both texture and vertex
            // coordinates use dim2 as width and dim1 as height in pixels; the translation is
            // undone right after the quad.
            GL.Translate(position.X, position.Y, 0);

            GL.Begin(BeginMode.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(0, 0);
            GL.TexCoord2(image.dim2, 0);
            GL.Vertex2((float)image.dim2, 0);
            GL.TexCoord2(image.dim2, image.dim1);
            GL.Vertex2((float)image.dim2, (float)image.dim1);
            GL.TexCoord2(0, image.dim1);
            GL.Vertex2(0, (float)image.dim1);
            GL.End();

            GL.Translate(-position.X, -position.Y, 0);

            GL.Disable(EnableCap.TextureRectangle);

            GL.DeleteBuffers(1, ref bufferID);
            GL.DeleteTexture(textureID);

            if (hasAlpha)
                GL.Disable(EnableCap.Blend);

            if (data != null)
                data.Dispose();
        }

        /// <summary>
        /// Keeps a texture and buffer alive across frames so a changing image is re-uploaded into
        /// them instead of being recreated on every draw.
        /// </summary>
        class DynamicImage : IDynamicImage
        {
            Matrix image;
            uint bufferId, textureId;
            ICopyToOpenGLTextureData transferData;

            public DynamicImage(Matrix image)
			{
                this.image = image;
                // Holds a reference to the matrix for the object's lifetime; Dispose releases it.
                image.Addref();

                GL.GenTextures(1, out textureId);
                GL.GenBuffers(1, out bufferId);

                GL.ActiveTexture(TextureUnit.Texture0);
                GL.BindBuffer(BufferTarget.PixelUnpackBuffer, bufferId);
                // The buffer size is fixed from the image's size at construction, and DynamicCopy
                // marks it for repeated refills.
                GL.BufferData(BufferTarget.PixelUnpackBuffer, new IntPtr(BufferSize), IntPtr.Zero, BufferUsageHint.DynamicCopy);
            }

            public bool UseAlpha
            {
                get { return image.dim3 == 4; }
            }
            public long BufferSize
            {
                get { return image.numel * image.ElemSize; }
            }
            public Matrix Image
            {
                get { return image; }
            }
            public uint TextureId
            {
                get { return textureId; }
            }

            /// <summary>
            /// Disposes the transfer data and releases the image once each, setting both to null,
            /// and deletes the GL buffer and texture.
            /// </summary>
            public void Dispose()
			{
                if (transferData != null)
				{
                    transferData.Dispose();
                    transferData = null;
				}
                GL.DeleteBuffers(1, ref bufferId);
                GL.DeleteTextures(1, ref textureId);

                if (image != null)
				{
                    image.Release();
                    image = null;
				}
            }

            /// <summary>
            /// Copies the image's current contents into the texture through the persistent buffer;
            /// transferData is passed by ref so the matrix can keep its transfer state between
            /// calls.
            /// </summary>
            public void Update()
			{
                GL.BindBuffer(BufferTarget.PixelUnpackBuffer, bufferId);
                image.CopyToOpenGLTexture(TextureTarget.TextureRectangle, bufferId, textureId, ref transferData);
                GL.BindBuffer(BufferTarget.PixelUnpackBuffer, 0);
			}
        }

        /// <summary>
        /// Creates GL objects, so it needs the surface's GL context to be current.
        /// </summary>
        public override void CreateDynamicImageFor(Matrix image, out IDynamicImage dynamicImage)
        {
            dynamicImage = new DynamicImage(image);
        }

        /// <summary>
        /// Only accepts objects made by CreateDynamicImageFor of this class, since the cast throws
        /// for any other implementation; the texture is refreshed on every draw and stays alive
        /// until the caller disposes it.
        /// </summary>
        public override void DrawImage(Cairo.PointD position, IDynamicImage _dynamicImage)
        {
            var dynamicImage = (DynamicImage)_dynamicImage;

            var image = dynamicImage.Image;
            dynamicImage.Update();

            GL.BindTexture(TextureTarget.TextureRectangle, dynamicImage.TextureId);
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)TextureEnvMode.Modulate);
            GL.Enable(EnableCap.TextureRectangle);

            if (dynamicImage.UseAlpha)
                GL.Color4(new Single[] { (1 / 255f), (1 / 255f), (1 / 255f), (1 / 255f) });
            else
                GL.Color3(new Single[] { (1 / 255f), (1 / 255f), (1 / 255f) });

            if (dynamicImage.UseAlpha)
            {
                GL.Enable(EnableCap.Blend);
                GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            }

            GL.Translate(position.X, position.Y, 0);

            GL.Begin(BeginMode.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(0, 0);
            GL.TexCoord2(image.dim2, 0);
            GL.Vertex2((float)image.dim2, 0);
            GL.TexCoord2(image.dim2, image.dim1);
            GL.Vertex2((float)image.dim2, (float)image.dim1);
            GL.TexCoord2(0, image.dim1);
            GL.Vertex2(0, (float)image.dim1);
            GL.End();

            GL.Translate(-position.X, -position.Y, 0);

            GL.Disable(EnableCap.TextureRectangle);

            if (dynamicImage.UseAlpha)
                GL.Disable(EnableCap.Blend);
        }

        public override void SetLinearGradientBrush(Cairo.Rectangle rectangle, double[] p, Cairo.Color[] color, double angleDegrees)
        {
            brushColor = color[0];
        }

        /// <summary>
        /// Pixel size of the widget's current GTK allocation.
        /// </summary>
        public override double Width
        {
            get { return widget.Allocation.Width; }
        }
        public override double Height
        {
            get { return widget.Allocation.Height; }
        }

        /// <summary>
        /// Saves the user-space rectangle, not the scissor box, so PopClippingRectangle recomputes
        /// the box with the transform current at pop time.
        /// </summary>
        public override void PushClippingRectangle()
        {
            clippingRectStack.Push(clippingRect);
        }
        public override void PopClippingRectangle()
        {
            // Pop on an empty stack throws InvalidOperationException, so every pop needs an
            // earlier push.
            var rect = clippingRectStack.Pop();
            SetClippingRectangle(rect);
        }
        /// <summary>
        /// Maps a point through the current modelview and projection transforms to window
        /// coordinates (y measured from the top edge). origin receives the bottom-left corner of
        /// the viewport in the same coordinates, for flipping y into OpenGL window coordinates.
        /// </summary>
        private static Vector3 GetScreenCoordinates(Vector3 objectCoordinate, out Cairo.PointD origin)
        {
            Matrix4 modelview, projection;
            Vector4 viewport;
            GL.GetFloat(GetPName.ModelviewMatrix, out modelview);
            GL.GetFloat(GetPName.ProjectionMatrix, out projection);
            GL.GetFloat(GetPName.Viewport, out viewport);
            // Row vector times matrix, the order OpenTK uses for matrices read back from GL, then
            // division by w gives normalized device coordinates.
            var clip = Vector4.Transform(Vector4.Transform(new Vector4(objectCoordinate, 1), modelview), projection);
            var ndc = new Vector3(clip.X / clip.W, clip.Y / clip.W, clip.Z / clip.W);
            origin = new Cairo.PointD(viewport.X, viewport.Y + viewport.W);
            // Example: viewport (0, 0, 200, 100) maps ndc (0, 0) to (100, 50) and ndc (-1, 1) to
            // (0, 0), the top-left corner; origin is then (0, 100).
            return new Vector3(viewport.Z / 2 * (1 + ndc.X) + viewport.X, viewport.W / 2 * (1 - ndc.Y) + viewport.Y, ndc.Z);
        }

        /// <summary>
        /// Stores the rectangle untransformed, maps only its top-left and bottom-right corners to
        /// the window, and sets the scissor box between them, so under rotation the box spans just
        /// those two corners.
        /// </summary>
        public override void SetClippingRectangle(Cairo.Rectangle rect)
        {
            clippingRect = rect;
            Cairo.PointD origin;
            var a = GetScreenCoordinates(new Vector3((float)rect.X, (float)rect.Y, 0), out origin);
            var b = GetScreenCoordinates(new Vector3((float)CairoExtensions.Right(rect), (float)CairoExtensions.Bottom(rect), 0), out origin);
            rect = new Cairo.Rectangle(a.X, a.Y, b.X - a.X, b.Y - a.Y);
            // Workaround Gtk2/OpenGL bugs: 
            // (1) Widget.Allocation.Height is one bigger than the actually visible height of the GLWidget.
            GL.Scissor((int)rect.X, (int)(origin.Y - CairoExtensions.Bottom(rect) - 1), clippingRect.Width < 0 ? 0 : (int)rect.Width + 1, clippingRect.Height < 0 ? 0 : (int)rect.Height + 1);
            // A transformed rectangle of zero width and height turns scissoring off, meaning no
            // clipping at all.
            if (rect.Width == 0 && rect.Height == 0)
                GL.Disable(EnableCap.ScissorTest);
            else
                GL.Enable(EnableCap.ScissorTest);
        }
        /// <summary>
        /// With no clip set, the new rectangle replaces it; otherwise the clip becomes the overlap,
        /// e.g. (0, 0, 100, 100) and (50, 50, 100, 100) give (50, 50, 50, 50). Disjoint rectangles
        /// give negative width and height, for example (20, 20, -10, -10), which clips everything.
        /// </summary>
        public override void IntersectClippingRectangle(Cairo.Rectangle rect)
        {
            if (clippingRect.Width == 0 && clippingRect.Height == 0)
                SetClippingRectangle(rect);
            else
                SetClippingRectangle(FromLTRB(
                    Math.Max(clippingRect.X, rect.X),
                    Math.Max(clippingRect.Y, rect.Y),
                    Math.Min(CairoExtensions.Right(clippingRect), CairoExtensions.Right(rect)),
                    Math.Min(CairoExtensions.Bottom(clippingRect), CairoExtensions.Bottom(rect))));
        }

        Cairo.Rectangle FromLTRB(double left, double top, double right, double bottom)
        {
            return new Cairo.Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Puts back default line, scissor and blend state, then disposes every cached font,
        /// including the one in printer, so no text can be drawn afterwards.
        /// </summary>
        public override void Dispose()
        {
            // restore default GL state
            GL.Disable(EnableCap.LineStipple);
            GL.Disable(EnableCap.ScissorTest);
            GL.Disable(EnableCap.Blend);
            GL.LineWidth(1f);
            GL.LineStipple(1, 0xFFFF);

            // dispose resources
            foreach (QFont qf in fontCache.Values)
                qf.Dispose();
            fontCache.Clear();
        }


        /// <summary>
        /// Builds the GLWidget with the configured multisample count and wires the surface to its
        /// events; drawingProc is called once per rendered frame with the surface and the widget's
        /// full area.
        /// </summary>
        public static Gtk.Widget CreateWidget(DrawingSurface2D.DrawingProcDelegate drawingProc, bool autoRefresh = false)
        {
            RuntimeSystem.GetOpenGlInfo();

            int numAntiAliasingSamples = (int)ComputationEngine.RuntimeSettings.GLAntialiasingMode;
            var mode = GLWidget.GetDefaultMode();
            var newMode = new OpenTK.Graphics.GraphicsMode(mode.ColorFormat, mode.Depth, mode.Stencil, numAntiAliasingSamples);
            var glControl = new GLWidget(newMode);
            // Adds mouse press, release and drag events to the widget's mask so handlers attached
            // to it receive them.
            glControl.Events |= Gdk.EventMask.ButtonMotionMask | Gdk.EventMask.ButtonPressMask | Gdk.EventMask.ButtonReleaseMask;

            OpenGLDrawingSurface2D surf = null;
            uint refreshTimerId = 0;
            // Every frame resets the projection to one pixel per unit with y pointing down and the
            // modelview to identity, so transforms set in one frame never carry into the next.
            glControl.RenderFrame += (sender, e) => {

                int w = glControl.Allocation.Width;
                int h = glControl.Allocation.Height;
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                GL.Ortho(0, w, h, 0, 0, 1); // Top-left corner pixel has coordinate (0, 0)
                GL.MatrixMode(MatrixMode.Modelview);
                GL.Viewport(0, 0, w, h); // Use all of the glControl painting area
                GL.LoadIdentity();

                GL.ClearColor(System.Drawing.Color.White);
                GL.Clear(ClearBufferMask.ColorBufferBit);

                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.Lighting);

                drawingProc(surf, new Cairo.Rectangle(0, 0, glControl.Allocation.Width, glControl.Allocation.Height));
            };
            // The surface is created only here, once the GL context exists; RenderFrame passes
            // whatever surf holds at that moment.
            glControl.Initialized += (sender, e) =>
            {
                surf = new OpenGLDrawingSurface2D(glControl);
            };
            // Disposes the surface and stops the refresh timer; refreshTimerId is read through the
            // closure, so it sees the id assigned below.
            glControl.Destroyed += (sender, ev) =>
            {
                if (surf != null)
                    surf.Dispose();
                if (refreshTimerId != 0)
                {
                    GLib.Source.Remove(refreshTimerId);
                    refreshTimerId = 0;
                }
            };

            if (autoRefresh)
            {
                // Requests a redraw every 10 ms; returning true keeps the timer running until the
                // Destroyed handler removes it.
                refreshTimerId = GLib.Timeout.Add(10, delegate {
                    glControl.QueueDraw();
                    return true;
                });
            }

            return glControl;
        }
    }
}
