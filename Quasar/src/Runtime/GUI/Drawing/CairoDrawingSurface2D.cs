using System;
using Cairo;
using Gtk;
using Gdk;
using Drawing = System.Drawing;
using Quasar.Computations;
using Matrix = Quasar.Computations.Math.Matrix;

namespace Quasar.Runtime.GUI.Drawing
{
    /// <summary>
    /// Provides a <a href = "http://www.mono-project.com/Cairo">Cairo</a> 
    /// drawing surface that implements the <see cref="DrawingSurface2D"/> interface. 
    /// </summary>
    public sealed class CairoDrawingSurface2D : DrawingSurface2D
    {
        /// <summary>
        /// Every state setter writes straight to this context, so pen width, dash and source
        /// changes are seen by anything else drawing on it.
        /// </summary>
        private Context g;

        /// <summary>
        /// A dash dashing strategy where it has a dash followed by a gap - useful 
        /// for dotted lines
        /// </summary>
        static readonly double[] Dot = new double[] { 1.0, 1.0 };

        /// <summary>
        /// The dash dash dashing strategy with a longer length followed by a gap - 
        /// useful for slashed lines
        /// </summary>
        static readonly double[] Dash = new double[] { 3.0, 1.0 };

        /// <summary>
        /// The dash dotted dashing strategy with a longer length gap followed by a short gap
        /// then a short gap repeated... - useful for slashed
        /// lines with a dot trailing them
        /// </summary>
        static readonly double[] DashDot = new double[] { 3.0, 1.0, 1.0, 1.0 };

        /// <summary>
        /// The dash dotted dashing strategy with a longer length gap followed by a short gap
        /// then a short gap, then another short yet gap repeated... - useful for slashed
        /// lines with two dots trailing them.
        /// </summary>
        static readonly double[] DashDotDot = new double[] { 3.0, 1.0, 1.0, 1.0, 1.0, 1.0 };

        /// <summary>
        /// The dash dash dith dashing strategy with a short length followed by a gap, then
        /// a longer length followed by a gap repeated... - useful for slashed
        /// arrows with a dot trailing them
        /// </summary>
        static readonly double[] DashDashDot = new double[] { 3.0, 1.0, 3.0, 1.0, 1.0, 1.0 };

        private const int BITMAP_STACK_SIZE = 8;
        private Surface[] bitmap = new Surface[BITMAP_STACK_SIZE];
        /// <summary>
        /// PushTransform throws once this many matrices are held. PopClippingRectangle also needs
        /// one free slot.
        /// </summary>
        private const int MATRIX_STACK_SIZE = 64;
        private Cairo.Matrix[] tf_stack = new Cairo.Matrix[MATRIX_STACK_SIZE];
        private const int CLIPPING_STACK_SIZE = 64;

        private Cairo.Color penColor;
        private Cairo.Color brushColor;
        private Pattern brushPattern;
        private DashStyles penDashStyle;
        private Path gp;
        private int tf_stack_pos;
        private int width, height;
        private Pango.FontDescription fontDescription;
        bool ownContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="CairoDrawingSurface2D"/> class.
        /// </summary>
        /// <param name='g'>
        /// The Cairo context to draw into.
        /// </param>
        public CairoDrawingSurface2D(Context g, int width, int height, bool ownContext = true)
        {
            // g must be assigned before the property setters below, which write to the context.
            this.g = g;
            this.width = width;
            this.height = height;
            this.ownContext = ownContext;

            // Setting PenColor also makes it the current source.
            PenColor = new Cairo.Color(0, 0, 0, 1);
            PenWidth = 1;
            BrushColor = new Cairo.Color(1.0, 1.0, 1.0, 1.0);

            // set up transformation matrix
            // set the transformation to identity if we own the context 
            // if somebody else owns it, its their responsibility
            if (ownContext)
            {
                g.IdentityMatrix();
            }
            // Creates the initial Pango description that DrawFormatString copies, so one always
            // exists after construction.
            SetDefaultFont();
        }

        #region State members management

        /// <summary>
        /// Gets or sets the color of the pen.
        /// </summary>
        /// <value>The color of the pen.</value>
        public override Cairo.Color PenColor
        {
            get { return penColor; }
            set
            {
                penColor = value;
                // The pen colour becomes the source at once. Drawing methods still reselect it,
                // because fills switch the source to the brush.
                g.SetSourceRGBA(penColor.R, penColor.G, penColor.B, penColor.A);
            }
        }

        /// <summary>
        /// Gets or sets the width of the pen.
        /// </summary>
        /// <value>The width of the pen.</value>
        public override double PenWidth
        {
            get
            {
                // Kept only on the context, so a width set by another user of the context is
                // returned here.
                return g.LineWidth;
            }
            set
            {
                g.LineWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the color of the brush.
        /// </summary>
        /// <value>The color of the brush.</value>
        public override Cairo.Color BrushColor
        {
            get { return brushColor; }
            set
            {
                // A solid colour drops any gradient from SetLinearGradientBrush, because
                // SelectBrush uses the pattern whenever one exists.
                DestroyPattern();
                brushColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the pen dash style.
        /// </summary>
        /// <value>The pen dash style.</value>
        /// <remarks>Not all dash styles are supported.  Differences also exist with GDI+</remarks>
        public override DashStyles PenDashStyle
        {
            get { return penDashStyle; }
            set
            {
                penDashStyle = value;
                // Dash lengths are fixed user-space units and are not scaled by pen width. The
                // offset of 2 starts each pattern two units in, so {3, 1} begins with one unit of
                // dash and then a gap.
                switch (value)
                {
                    case DashStyles.Solid:
                        // An empty dash array turns dashing off.
                        g.SetDash(new double[] { }, 0);
                        break;
                    case DashStyles.Dash:
                        g.SetDash(Dash, 2);
                        break;
                    case DashStyles.Dot:
                        g.SetDash(Dot, 2);
                        break;
                    case DashStyles.DashDot:
                        g.SetDash(DashDot, 2);
                        break;
                    case DashStyles.DashDotDot:
                        g.SetDash(DashDotDot, 2);
                        break;
                    case DashStyles.DashDashDot:
                        g.SetDash(DashDashDot, 2);
                        break;
                    // Unlisted styles keep the dash pattern the context already has, although the
                    // property reports the new value.
                    default:
                        break;
                }
            }
        }
        #endregion

        #region Figures
        /// <summary>
        /// Immediately draws a rectangle
        /// </summary>
        /// <param name="rect">The rectangle shape</param>
        public override void DrawRectangle(Cairo.Rectangle rect)
        {
            // Cairo has a single source, so the pen or the brush must be selected before every
            // stroke or fill.
            SelectPen();

            // Outline and fill use the same half-pixel offset so a filled rectangle and its
            // outline line up.
            g.Rectangle(rect.OffsetHalf());
            g.Stroke();
        }

        /// <summary>
        /// Immediately fills a rectangle
        /// </summary>
        /// <param name="rect">The rectangle shape</param>
        public override void FillRectangle(Cairo.Rectangle rect)
        {
            SelectBrush();

            g.Rectangle(rect.OffsetHalf());
            g.Fill();
        }

        /// <summary>
        /// Immediately draws a ellipse that is bounded by the specified rectangle.
        /// </summary>
        /// <param name="area">The rectangular bounds.</param>
        public override void DrawEllipse(Cairo.Rectangle area)
        {
            var x = area.X;
            var y = area.Y;
            var width = area.Width;
            var height = area.Height;

            SelectPen();
            g.Save();

            // Centre of the bounding box plus the half-pixel offset.
            g.Translate((x + 0.5 * width) + 0.5, (y + 0.5 * height) + 0.5);
            g.NewPath();   // Gtk# < 2.10 workaround (http://bugzilla.gnome.org/show_bug.cgi?id=587727)

            // A circle of radius (w + h) / 2 scaled by w / (w + h) and h / (w + h) has radii w / 2
            // and h / 2. Example: 40 x 20 scales by 2/3 and 1/3, and radius 30 becomes 20 and 10.
            // Width and height both zero give 0/0 scale factors.
            g.Scale(width / (width + height), height / (width + height));
            g.Arc(0, 0, 0.5 * (width + height), 0, 2 * Math.PI);

            // The stroke runs under the scaled matrix, so the pen width is scaled by the same
            // factors. Restore then brings back the caller's matrix.
            g.Stroke();
            g.Restore();
        }

        /// <summary>
        /// Immediately fills an ellipse for the specified rectangle.
        /// </summary>
        /// <param name="area">The rectangal bounds.</param>
        public override void FillEllipse(Cairo.Rectangle area)
        {
            var x = area.X;
            var y = area.Y;
            var width = area.Width;
            var height = area.Height;

            SelectBrush();
            g.Save();

            g.Translate((x + 0.5 * width) + 0.5, (y + 0.5 * height) + 0.5);

            // Same scaling as DrawEllipse, giving radii of half the width and half the height.
            g.Scale(width / (width + height), height / (width + height));
            g.Arc(0, 0, 0.5 * (width + height), 0, 2 * Math.PI);

            g.Fill();
            g.Restore();
        }

        /// <summary>
        /// Immediately draws a line from (x1, y1) to (x2, y2)
        /// </summary>
        /// <param name="start">The start point</param>
        /// <param name="end">The end point</param>
        public override void DrawLine(PointD start, PointD end)
        {
            var x1 = start.X;
            var y1 = start.Y;
            var x2 = end.X;
            var y2 = end.Y;

            // The half-unit offset centres a one-unit stroke on a pixel row or column when the
            // coordinates are integers.
            x1 += 0.5;
            y1 += 0.5;
            x2 += 0.5;
            y2 += 0.5;

            SelectPen();
            g.MoveTo(x1, y1);
            g.LineTo(x2, y2);
            g.Stroke();
        }

        public override void DrawLines(Matrix points) {
			// pairs of X1 Y1 X2 Y2
			points.BeginRead();
            // Four values per line, so numel is expected to be a multiple of 4.
            for (int i = 0; i < points.numel; i += 4)
				DrawLine (new PointD (points [i], points [i + 1]), new PointD (points [i + 2], points [i + 3]));
		}

        /// <summary>
        /// Immediately draws a closed polygon, using the specified collection of vertices.
        /// </summary>
        /// <param name="vertices">Collection of polygon vertices.</param>
        /// <param name="closed">If set to <c>true</c> the polygon is closed by adding 
        /// another line segment from the last vertex to the first.</param>
        public override void DrawPoly(PointD[] vertices, bool closed)
        {
            // An empty array draws nothing. A single vertex gives a path with only a move, which
            // strokes nothing.
            if (vertices.Length < 1)
                return;

            SelectPen();

            g.MoveTo(vertices[0].X + 0.5, vertices[0].Y + 0.5);

            for (var i = 1; i < vertices.Length; i++)
                g.LineTo(vertices[i].X + 0.5, vertices[i].Y + 0.5);

            // ClosePath adds the last segment and joins the ends with a line join instead of two
            // caps.
            if (closed)
                g.ClosePath();

            g.Stroke();
        }

        /// <summary>
        /// Immediately fills a closed polygon, using the specified collection of vertices.
        /// </summary>
        /// <param name="vertices">Collection of polygon vertices.</param>
        public override void FillPoly(PointD[] vertices)
        {
            if (vertices.Length < 1)
                return;

            SelectBrush();

            g.MoveTo(vertices[0].X + 0.5, vertices[0].Y + 0.5);

            for (var i = 1; i < vertices.Length; i++)
                g.LineTo(vertices[i].X + 0.5, vertices[i].Y + 0.5);

            g.ClosePath();
            g.Fill();
        }

        /// <summary>
        /// Helper method used by curves.
        /// </summary>
        /// <returns>The closed curve tangets.</returns>
        /// <param name="vertices">Collection of points for the curve.</param>
        public PointD[] ClosedCurveTangents(PointD[] vertices, double tension)
        {
            // Each tangent is tension / 3 times the vector between the neighbours on either side,
            // and at the ends the point itself stands in for the missing neighbour. Example with
            // tension 0.5 and points (0,0), (6,0), (12,6): tangents[1] = (12, 6) / 6 = (2, 1), and
            // tangents[0] = (6, 0) / 6 = (1, 0).
            var tangents = new PointD[vertices.Length];
            double nTension = tension / 3;
            int count = vertices.Length;
            int numSections = count;
            // Two or fewer vertices return all-zero tangents.
            if (vertices.Length <= 2)
                return tangents;
            for (int i = 0; i < vertices.Length; i++)
            {
                // j and k are clamped to the array bounds at both ends.
                int j = i + 1, k = i - 1;
                if (j >= numSections)
                    j = numSections - 1;
                if (k < 0)
                    k = 0;
                tangents[i].X += nTension * (vertices[j].X - vertices[k].X);
                tangents[i].Y += nTension * (vertices[j].Y - vertices[k].Y);
            }
            return tangents;
        }

        /// <summary>
        /// Immediately draws a non-closed curve, using the specified collection of vertices.
        /// </summary>
        /// <param name="vertices">Collection of polygon vertices.</param>
        public override void DrawCurve(PointD[] vertices)
        {
            // Fewer than three points draw nothing.
            if (vertices.Length < 3)
                return;

            SelectPen();

            var tangents = ClosedCurveTangents(vertices, 0.5);
            for (var i = 0; i < (vertices.Length - 1); ++i)
            {
                int p = i + 1;
                // The control points are this vertex plus its tangent and the next vertex minus
                // its tangent, giving a Catmull-Rom style Bezier through every vertex. Unlike the
                // polygon methods, these points get no half-pixel offset.
                g.CurveTo(vertices[i].X + tangents[i].X, vertices[i].Y + tangents[i].Y,
                          vertices[p].X - tangents[p].X, vertices[p].Y - tangents[p].Y,
                          vertices[p].X, vertices[p].Y);
            }

            g.Stroke();
        }

        /// <summary>
        /// Immediately draws a series of locations. They are represented as lines 
        /// with the same start and end point, using the current pen.
        /// </summary>
        /// <param name="vertices">The points representing the point locations</param>
        public override void DrawPoints(PointD[] vertices)
        {
            SelectPen();
            // Round caps make each zero-length segment render as a dot one pen width across.
            g.LineCap = LineCap.Round;
            foreach (var point in vertices)
            {
                g.MoveTo(point);
                g.LineTo(point);
            }
            g.Stroke();
            // The cap is left as Square afterwards, whatever it was before.
            g.LineCap = LineCap.Square;
        }

        /// <summary>
        /// Immediately draws the cached path that was constructed using
        /// the AddCurve, AddPoly, AddEllipse, or AddRectangle methods.
        /// </summary>
        public override void DrawPath()
        {
            SelectPen();
            // Clears pending segments so only the path copied by ClosePath is stroked. Before the
            // first ClosePath, gp is null.
            g.NewPath();
            g.AppendPath(gp);
            g.Stroke();
        }

        /// <summary>
        /// Immediately fills the cached path that was constructed using
        /// the AddCurve, AddPoly, AddEllipse, or AddRectangle methods.
        /// </summary>
        public override void FillPath()
        {
            SelectBrush();
            g.NewPath();
            g.AppendPath(gp);
            g.Fill();
        }

        /// <summary>
        /// Helper method used when drawing Arcs.
        /// </summary>
        /// <param name="rect">The bounding rectangle, used to determine
        /// how the arc will be drawn and positioned.</param>
        /// <param name="startAngle">The start angle of the Arc.</param>
        /// <param name="sweepAngle">The sweep angle of the Arc.</param>
        /// <remarks>Call the BeginPath() function before calling
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        private void PieHelper(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            var width = rect.Width;
            var height = rect.Height;

            // The translate and scale are undone only by the Save/Restore in FillPie and DrawPie,
            // so any caller must wrap it the same way.
            g.Translate(rect.X + (0.5 * width) + 0.5,
                (rect.Y + (0.5 * height) + 0.5));

            g.Scale((width * 1.0) / (width + height), (height * 1.0) / (width + height));
            // Starting at the centre makes Arc add a straight edge from the centre to the arc
            // start, and ClosePath adds the edge back.
            g.MoveTo(0, 0);
            // Angles are degrees converted to radians. Cairo always sweeps toward increasing
            // angles, so a sweep of -90 from 0 draws the other 270 degrees.
            g.Arc(0, 0, 0.5 * (width + height),
                         startAngle * Math.PI / 180.0,
                         (startAngle + sweepAngle) * Math.PI / 180.0);
            g.ClosePath();
        }

        /// <summary>
        /// Immediately fill a filled pie shape.
        /// </summary>
        /// <param name="rect">The rectangular bounds of the figure</param>
        /// <param name="startAngle">The start angle of the pie</param>
        /// <param name="sweepAngle">The angle of the slice of pie</param>
        public override void FillPie(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            SelectBrush();
            g.Save();
            PieHelper(rect, startAngle, sweepAngle);
            g.Fill();
            g.Restore();
        }

        /// <summary>
        /// Immediately draw an outline of a pie shape
        /// </summary>
        /// <param name="rect">The rectangular bounds of the figure</param>
        /// <param name="startAngle">The start angle of the pie</param>
        /// <param name="sweepAngle">The angle of the slice of pie</param>
        public override void DrawPie(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            SelectPen();
            g.Save();
            PieHelper(rect, startAngle, sweepAngle);
            g.Stroke();
            g.Restore();
        }

        /// <summary>
        /// Immediately draws an arc.
        /// </summary>
        /// <param name="rect">The bounding rectangle, used to determine
        /// how the arc will be drawn and positioned.</param>
        /// <param name="startAngle">The start angle of the Arc.</param>
        /// <param name="sweepAngle">The sweep angle of the Arc.</param>
        public override void DrawArc(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            var x = rect.X;
            var y = rect.Y;
            var width = rect.Width;
            var height = rect.Height;

            // Only the corner is offset here, so the centre lands at x + w/2 + 0.5, the same as
            // for the ellipse.
            x += 0.5;
            y += 0.5;

            SelectPen();
            g.Save();
            g.Translate(x + 0.5 * width, y + 0.5 * height);

            // Same scaling as DrawEllipse. The stroke below also runs under it, so the pen width
            // is scaled too.
            g.Scale(width / (width + height), height / (width + height));
            g.Arc(0, 0, 0.5 * (width + height),
                                 startAngle * Math.PI / 180.0,
                                 (startAngle + sweepAngle) * Math.PI / 180.0);

            g.Stroke();
            g.Restore();
        }
        #endregion

        #region Transformations

        /// <summary>
        /// Pushes a transformation to the stack.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">if stack grows too large.</exception>
        public override void PushTransform()
        {
            if (tf_stack_pos >= MATRIX_STACK_SIZE)
                throw new InvalidOperationException("PushTransform: running out of stack space!");

            // Cloned so later changes to the context matrix leave the saved entry untouched.
            tf_stack[tf_stack_pos++] = (Cairo.Matrix)g.Matrix.Clone();
        }

        /// <summary>
        /// Pops a transformation off the stack.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">if stack empty.</exception>
        public override void PopTransform()
        {
            if (tf_stack_pos <= 0)
                throw new InvalidOperationException("PopTransform: stack underflow!");

            g.Matrix = tf_stack[--tf_stack_pos];
            tf_stack[tf_stack_pos] = null;	//make sure we don't hold the last ref to the matrix
        }

        /// <summary>
        /// Sets the current transformation to identity.
        /// </summary>
        public override void SetIdentityTransform()
        {
            g.IdentityMatrix();
        }

        /// <summary>
        /// Sets the current transformation.
        /// </summary>
        /// <param name="m11">The eleement to set m11 to.</param>
        /// <param name="m12">The eleement to set m12 to.</param>
        /// <param name="m21">The eleement to set m21 to.</param>
        /// <param name="m22">The eleement to set m22 to.</param>
        /// <param name="dx">The elment to set dx to.</param>
        /// <param name="dy">the elment to set dy to.</param>
        public override void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            g.Matrix = new Cairo.Matrix(m11, m21, m12, m22, dx, dy);
        }

        /// <summary>
        /// Rotates the current transformation matrix by the specified angle in degrees.
        /// </summary>
        /// <param name="angle">How much to rotate the transform matrix by.</param>
        public override void RotateTransform(double angle)
        {
            g.Rotate(angle * Math.PI / 180.0);
        }

        /// <summary>
        /// Scales the current transformation matrix by the specified scaling factor.
        /// </summary>
        /// <param name="sx">Scaling factor in the X Direction.</param>
        /// <param name="sy">Scaling factor in the Y Direction.</param>
        public override void ScaleTransform(double sx, double sy)
        {
            g.Scale(sx, sy);
        }

        /// <summary>
        /// Moves the current transformation matrix by the specified offset.
        /// </summary>
        /// <param name="tx">Translation in X Direction.</param>
        /// <param name="ty">Translation in Y Direction.</param>
        public override void TranslateTransform(double tx, double ty)
        {
            g.Translate(tx, ty);
        }

        #endregion

        #region Paths
        /// <summary>
        /// This method is called to indicate that you are 
        /// about to construct a path.  It is intended to be 
        /// used with the other Path based methods (sush as AddCurve())
        /// </summary>
        /// <remarks>This method assumes you are trying to add a closed shape.</remarks>
        public override void BeginPath()
        {
            g.NewPath();
        }

        /// <summary>
        /// This method is called to indicate that
        /// you are done with a closed shape, and about to start another.
        /// 
        /// The shape is not actually closed. 
        /// This is just useful for caching attributes between shapes.
        /// You may hear this called a subpath in reference to this other API's.
        /// </summary>
        /// <remarks>This method assumes you are trying to add a closed shape.</remarks>
        public override void ClosePath()
        {
            // The whole current path, including earlier subpaths, is copied into gp and replaces
            // any previous copy. The context path itself stays in place.
            g.ClosePath();
            DestroyPath();
            gp = g.CopyPath();
        }

        /// <summary>
        /// Add an ellipse to the path.
        /// </summary>
        /// <param name="area">The rectangular bounds of the ellipse.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddEllipse(Cairo.Rectangle area)
        {
            var x = area.X;
            var y = area.Y;
            var width = area.Width;
            var height = area.Height;

            // Save/Restore only limits the matrix change. The arc stays in the path, because Cairo
            // stores path points in device space as they are added.
            g.Save();

            g.Translate((x + 0.5 * width) + 0.5, (y + 0.5 * height) + 0.5);

            g.Scale(width / (width + height), height / (width + height));

            // If a current point exists, Arc first draws a straight line from it, so successive
            // shapes in one path are joined.
            g.Arc(0, 0, 0.5 * (width + height), 0, 2 * Math.PI);
            g.Restore();
        }

        /// <summary>
        /// Add a rectangle to the path.
        /// </summary>
        /// <param name="rect">The bounding rectangle of the shape.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddRectangle(Cairo.Rectangle rect)
        {
            g.Rectangle(rect.OffsetHalf());
        }

        /// <summary>
        /// Add an arc to the path.
        /// </summary>
        /// <param name="rect">The bounding rectangle, used to determine
        /// how the arc will be drawn and positioned.</param>
        /// <param name="startAngle">The start angle of the Arc.</param>
        /// <param name="sweepAngle">The sweep angle of the Arc.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddArc(Cairo.Rectangle rect, double startAngle, double sweepAngle)
        {
            var x = rect.X;
            var y = rect.Y;
            var width = rect.Width;
            var height = rect.Height;

            x += 0.5;
            y += 0.5;

            //Save so we can restore when we're done!
            Cairo.Matrix old_mat = g.Matrix;

            g.Translate(x + 0.5 * width, y + 0.5 * height);

            g.Scale(width / (width + height), height / (width + height));
            g.Arc(0, 0, 0.5 * (width + height),
                  startAngle * Math.PI / 180.0,
                  (startAngle + sweepAngle) * Math.PI / 180.0);

            // Points already added keep their position. Restoring the matrix only keeps later
            // calls in the caller's coordinates.
            g.Matrix = old_mat;
        }

        /// <summary>
        /// Add a line to the path.
        /// </summary>
        /// <param name="start">The start of the line</param>
        /// <param name="end">The end of the line</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddLine(PointD start, PointD end)
        {
            var x1 = start.X;
            var y1 = start.Y;
            var x2 = end.X;
            var y2 = end.Y;

            x1 += 0.5;
            y1 += 0.5;
            x2 += 0.5;
            y2 += 0.5;

            g.MoveTo(x1, y1);
            g.LineTo(x2, y2);
        }

        /// <summary>
        /// Add a polygon to the path.
        /// </summary>
        /// <param name="vertices">The polygon vertices.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddPoly(PointD[] vertices)
        {
            if (vertices.Length < 1)
                return;

            g.MoveTo(vertices[0].X + 0.5, vertices[0].Y + 0.5);

            for (var i = 1; i < vertices.Length; i++)
                g.LineTo(vertices[i].X + 0.5, vertices[i].Y + 0.5);

            // Each polygon is closed on its own, and the current point returns to its first
            // vertex.
            g.ClosePath();
        }

        /// <summary>
        /// Add a series of lines to the path.  Each pair
        /// of points is interpreted as having a start and end point.
        /// </summary>
        /// <param name="vertices">The points</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddLines(PointD[] vertices)
        {
            // Vertices are taken in pairs, so an odd count throws IndexOutOfRangeException on the
            // last point.
            for (var i = 0; i < vertices.Length; i += 2)
                AddLine(vertices[i], vertices[i + 1]);
        }

        /// <summary>
        /// Add a non-closed curve to the path.
        /// </summary>
        /// <param name="vertices">The points representing the curve.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddCurve(PointD[] vertices)
        {
            if (vertices.Length < 3)
                return;

            var tangents = ClosedCurveTangents(vertices, 0.5);
            for (var i = 0; i < (vertices.Length - 1); ++i)
            {
                int p = i + 1;
                g.CurveTo(vertices[i].X + tangents[i].X, vertices[i].Y + tangents[i].Y,
                          vertices[p].X - tangents[p].X, vertices[p].Y - tangents[p].Y,
                          vertices[p].X, vertices[p].Y);
            }
        }
        /// <summary>
        /// Add a closed curve to the path.
        /// </summary>
        /// <param name="vertices">The points representing the curve.</param>
        /// <remarks>Call the BeginPath() function before calling 
        /// this function.  This function does not close the path
        /// so you can continue to add to the path after calling this method.</remarks>
        public override void AddClosedCurve(PointD[] vertices)
        {
            AddCurve(vertices);
            // Joins the curve's end back to where its subpath began with a straight segment.
            g.ClosePath();
        }
        #endregion

        #region Text

        #region Helper fns

        /// <summary>
        /// Only the listed values are mapped; any other value gets normal slant and weight.
        /// </summary>
        void GetSlantWeight(FontStyles fontStyle, out FontSlant slant, out FontWeight weight)
        {
            switch (fontStyle)
            {
                case FontStyles.Regular:
                    slant = FontSlant.Normal;
                    weight = FontWeight.Normal;
                    break;
                case FontStyles.Bold:
                    slant = FontSlant.Normal;
                    weight = FontWeight.Bold;
                    break;
                case FontStyles.Italic:
                    slant = FontSlant.Italic;
                    weight = FontWeight.Normal;
                    break;
                case (FontStyles.Bold | FontStyles.Italic):
                    slant = FontSlant.Italic;
                    weight = FontWeight.Bold;
                    break;
                default:
                    slant = FontSlant.Normal;
                    weight = FontWeight.Normal;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Sets the font for text that is subsequently drawn.
        /// </summary>
        /// <param name="font">The Font Description.</param>
        public override void SetFont(FontDescription font)
        {
            FontSlant slant;
            FontWeight weight;

            GetSlantWeight(font.style, out slant, out weight);
            g.SelectFontFace(font.name, slant, weight);
            // The Cairo font used by DrawString and MeasureString is 1.28 times the requested
            // size. The Pango description used by DrawFormatString takes the size unscaled, so 9
            // gives 11.52 and 9.
            g.SetFontSize(font.size * 1.28);

            // The old description is disposed before it is replaced; layouts already built hold
            // their own copies.
            DestroyFont();
            fontDescription = Pango.FontDescription.FromString(
                string.Format("{0} {1}", font.name, font.size));
        }

        /// <summary>
        /// Sets the default font for text that is subsequently drawn.
        /// </summary>
        public override void SetDefaultFont()
        {
            SetFont("sans-serif", 9.0, FontStyles.Regular);
        }

        /// <summary>
        /// Draws text vertically and horizontally aligned within the 
        /// specified rectangular coordinates
        /// </summary>
        /// <param name="text">The text to draw</param>
        /// <param name="rc">The rectangle coordiantes to align the text within.</param>
        /// <param name="fmt">The string format containing alignment information</param>
        /// <remarks>Use StringFormatHelper.CreateGenericTypographic as a good 
        /// starting point for creating string formats for this method</remarks>
        public override void DrawFormatString(string text, Cairo.Rectangle rc, StringFormat fmt)
        {
            using (var layout = Pango.CairoHelper.CreateLayout(g))
            {
                layout.FontDescription = fontDescription.Copy();
                layout.SetText(text);
                // Pango widths are in Pango units. The rectangle width is first truncated to whole
                // pixels, so 100.9 becomes 100, and alignment and wrapping work against this
                // width.
                layout.Width = Pango.Units.FromPixels((int)rc.Width);
                int cw, ch;
                // ch is measured here, before the wrap and ellipsize modes below are set, and it
                // drives the vertical placement.
                layout.GetPixelSize(out cw, out ch);

                switch (fmt.horAlignment)
                {
                    case StringAlignment.Left:
                        layout.Alignment = Pango.Alignment.Left;
                        break;
                    case StringAlignment.Center:
                        layout.Alignment = Pango.Alignment.Center;
                        break;
                    case StringAlignment.Right:
                        layout.Alignment = Pango.Alignment.Right;
                        break;
                }
                var y = rc.Y;
                // Vertical alignment reuses StringAlignment, with Left meaning top and Right
                // meaning bottom. Example: Y 10, Height 50 and ch 20 centre the text at y = 25.
                switch (fmt.verAlignment)
                {
                    case StringAlignment.Left:
                        y = rc.Y;
                        break;
                    case StringAlignment.Right:
                        y = (rc.Y + rc.Height) - ch;
                        break;
                    case StringAlignment.Center:
                        y = rc.Y + ((rc.Height - ch) * 0.5);
                        break;
                }

                switch (fmt.trimming)
                {
                    case StringTrimming.EllipsisWord:
                        layout.Ellipsize = Pango.EllipsizeMode.End;
                        layout.Wrap = Pango.WrapMode.Word;
                        break;
                    case StringTrimming.EllipsisCharacter:
                        layout.Ellipsize = Pango.EllipsizeMode.End;
                        layout.Wrap = Pango.WrapMode.Char;
                        break;
                    case StringTrimming.Word:
                        layout.Wrap = Pango.WrapMode.Word;
                        break;
                    case StringTrimming.Character:
                        layout.Wrap = Pango.WrapMode.Char;
                        break;
                }
                // ShowLayout puts the layout's top-left corner at the current point.
                g.MoveTo(rc.X, y);
                Pango.CairoHelper.ShowLayout(g, layout);
            }
        }

        /// <summary>
        /// Draws a textual string at the specified coordinates
        /// </summary>
        /// <param name="text">the text to draw</param>
        /// <param name="rc">the coordinates to draw at</param>
        public override void DrawString(string text, Cairo.Rectangle rc)
        {
            // Extents come from the Cairo font chosen in SetFont and are measured before the clip
            // is applied.
            var extents = g.TextExtents(text);

            SelectBrush();
            g.Save();

            g.Rectangle(rc);
            // Text outside rc is cut off, and Restore removes the clip again.
            g.Clip();

            // ShowText starts at the baseline, so adding the text height brings the glyph tops
            // near rc.Y. Example: Y 10 with height 12 gives a baseline at 22.
            g.MoveTo(rc.X, (rc.Y + extents.Height));
            g.ShowText(text);
            g.Restore();
        }

        /// <summary>
        /// Returns the dimensions of the given string
        /// </summary>
        /// <param name="text">the text to measure</param>
        /// <returns>the widht and height of the text string</returns>
        public override Cairo.Rectangle MeasureString(string text)
        {
            var extents = g.TextExtents(text);

            // Returns the size only, placed at the origin. It uses the Cairo font, so it can
            // differ from what DrawFormatString lays out with Pango.
            return new Cairo.Rectangle(0, 0, extents.Width, extents.Height);
        }
        #endregion

        #region Dynamic images
        public override void DrawImage(PointD position, IDynamicImage dynamicImage)
        {
            // The cast requires an image made by CreateDynamicImageFor on this class.
            DrawImage(position, ((DynamicImage)dynamicImage).Image);
        }

        public override void CreateDynamicImageFor(Matrix image, out IDynamicImage dynamicImage)
        {
            dynamicImage = new DynamicImage(image);
        }

        public class DynamicImage : IDynamicImage, IDisposable
        {
            Matrix image;

            public DynamicImage(Matrix image)
            {
                this.image = image;
                // Addref keeps the matrix alive while this wrapper holds it, and Dispose gives
                // that reference back.
                this.image.Addref();
            }

            public Matrix Image
            {
                get { return image; }
            }

            public void Dispose()
            {
                // Call once, because Image is null afterwards.
                image.Release();
                image = null;
            }
        }

        #endregion
        /// <summary>
        /// Draws a image, located at the position of the top left of the image with image
        /// treated as using its full size for drawing purposes.
        /// </summary>
        /// <param name="position">The position to draw the image</param>
        /// <param name="image">The image to draw.</param>
        public override void DrawImage(PointD position, Matrix image)
        {
            // BeginRead comes before raw is handed to the surface.
            image.BeginRead();
            using (var surface = Computations.CoreLibrary.CairoSurfaceFromData(image.elemTypeId, image.raw, image.dims))
            {
                g.Save();
                // The position is truncated to whole pixels, so 3.7 becomes 3 and -0.5 becomes 0.
                g.SetSourceSurface(surface, (int)position.X, (int)position.Y);
                g.MoveTo(position.X, position.Y);
                // Over composites using the image's alpha. Restore returns the source and operator
                // to their previous values.
                g.Operator = Operator.Over;
                g.Paint();
                g.Restore();
            }
        }

        #region Gradients/Patterns
        /// <summary>
        /// Sets up a linear gradient brush.
        /// </summary>
        /// <param name="rectangle">The rectangle bounds to draw the gradient brush in.</param>
        /// <param name="p">The values to space the colors along the rectangle in the 0 - 1.0 range,
        /// where 0 is the beginning of the bounds in question and 1.0 is the end of the bounds in question.
        /// A series of values must be provided and they each apply to a specific color.</param>
        /// <param name="color">The colors to use for the brush</param>
        /// <param name="angleDegrees">The angle (in degrees) to rotate the rectange bounds brush by.  
        /// Useful for creating transparency faders, or just for decorative purposes.</param>
        /// <remarks>This creates a brush that fades into multiple colors using the rectangle region as the bounding area
        /// for the brush.  The values in <c>p</c> and <c>color</c> should contain the same numer of elements (ie, N values
        /// of <c>p</c> for N <c>color</c>s).
        /// 
        /// The brush created with this method takes precendence over any colors set with <see cref="DrawingSurface2D.BrushColor"/>.
        /// Thus in order to go back to a solid color brush, use this method with a single stop point that represents the 
        /// color of the brush you want - ie, linear gradient brushes are a "superset" of a solid color brush.</remarks>
        public override void SetLinearGradientBrush(Cairo.Rectangle rectangle, double[] p, Cairo.Color[] color, double angleDegrees)
        {
            // The gradient runs along the rectangle's diagonal, from top-left to bottom-right.
            LinearGradient gb = new LinearGradient(rectangle.X, rectangle.Y, rectangle.X + rectangle.Width,
                                                   rectangle.Y + rectangle.Height);
            // Stops are indexed by p, so color needs at least p.Length entries.
            for (var v = 0; v < p.Length; v++)
            {
                gb.AddColorStop(p[v], color[v]);
            }
            double radians = Math.PI / 180 * angleDegrees;
            // The rotation is about the user-space origin, not the rectangle centre. 0 degrees
            // gives the identity.
            gb.Matrix = new Cairo.Matrix(Math.Cos(radians), Math.Sin(radians),
                                              -Math.Sin(radians), Math.Cos(radians),
                                              0, 0);
            // The new pattern is built first, then the old one is released.
            DestroyPattern();
            brushPattern = gb;
        }
        #endregion

        /// <summary>
        /// Fixed at construction, so later size changes of the target are not reflected.
        /// </summary>
        public override double Width
        {
            get { return width; }
        }

        public override double Height
        {
            get { return height; }
        }

        #region Clipping methods
        /// <summary>
        /// Push the current clipping rectangle on the stack 
        /// without replacing the current value.
        /// </summary>
        public override void PushClippingRectangle()
        {
            // Saves the whole graphics state, including transform, source and line width, so each
            // push needs a matching pop.
            g.Save();
        }

        /// <summary>
        /// Pop the current clipping rectangle value off 
        /// the stack and use as the current clipping rectangle.
        /// </summary>
        public override void PopClippingRectangle()
        {
            // Restore would also bring back the transform from the matching Save. Holding the
            // current matrix across it keeps transforms made since then, so only the clip and
            // other state roll back. This needs one free transform stack slot.
            PushTransform();
            g.Restore();
            PopTransform();
        }

        /// <summary>
        /// Sets the clipping rectangle.
        /// </summary>
        /// <param name="rect">The rectangular coordinates to clip to.</param>
        public override void SetClippingRectangle(Cairo.Rectangle rect)
        {
            // There might be unappended path segments, so we must to use NewPath to start a new one.
            g.ResetClip();
            g.NewPath();  
            // The rectangle is in current user space, so the transform in effect now shapes the
            // clip. ResetClip above drops any earlier clip, but states saved by
            // PushClippingRectangle keep theirs.
            g.Rectangle(rect);
            g.Clip();
        }

        /// <summary>
        /// Sets the clipping rectangle as the intersection of the specified
        /// rectangle and the current clipping rectangle.
        /// </summary>
        /// <param name="rect">The rectangle to intersect with the current clipping region.</param>
        public override void IntersectClippingRectangle(Cairo.Rectangle rect)
        {
            // Intersects with the existing clip. Pending path segments would join the clip shape,
            // so call this with no path under construction.
            g.Rectangle(rect);
            g.Clip();
        }
        #endregion

        #region IDisposable members management

        private void DestroyPattern()
        {
            if (brushPattern != null)
            {
                brushPattern.Destroy();
                brushPattern = null;
            }
        }

        private void DestroyPath()
        {
            if (gp != null)
            {
                gp.Dispose();
                gp = null;
            }
        }

        private void DestroyFont()
        {
            if (fontDescription != null)
            {
                fontDescription.Dispose();
                fontDescription = null;
            }
        }

        /// <summary>
        /// Selects the pen for future operations.
        /// </summary>
        private void SelectPen()
        {
            g.SetSourceRGBA(penColor.R, penColor.G, penColor.B, penColor.A);
        }

        /// <summary>
        /// Selects the brush.
        /// </summary>
        private void SelectBrush()
        {
            // A gradient pattern, if one is set, wins over the solid brush colour.
            if (brushPattern == null)
                g.SetSourceRGBA(brushColor.R, brushColor.G, brushColor.B, brushColor.A);
            else
                g.Source = brushPattern;
        }

        /// <summary>
        /// Releases all resources used by the <see cref="CairoDrawingSurface2D"/> object.
        /// </summary>
        public override void Dispose()
        {
            // Pattern, path and font are released first, while the context is still alive.
            DestroyPattern();
            DestroyPath();
            DestroyFont();
            // Width and dash are reset even on a borrowed context, so a caller sharing it gets
            // width 1 and solid lines back.
            if (g != null)
            {
                PenWidth = 1;
                PenDashStyle = DashStyles.Solid;
            }
            // Only an owned context is disposed; a borrowed one stays usable.
            if (g != null && ownContext)
            {
                g.Dispose();
                g = null;
            }
        }
        #endregion

        /// <summary>
        /// Create a widget to draw with GTK.
        /// </summary>
        /// <param name="drawingProc">The drawing routine to draw inside
        /// the widget with.</param>
        /// <returns>A Widget to hose in your Form</returns>
        public static Widget CreateWidget(DrawingProcDelegate drawingProc)
        {
            DrawingArea drawArea = new DrawingArea();
            // Parsed white becomes the background painted before each expose.
            Gdk.Color c = new Gdk.Color();
            Gdk.Color.Parse("white", ref c);
            drawArea.ModifyBg(StateType.Normal, c);
            // Adds button press, release and drag-motion events so handlers on the area receive
            // them.
            drawArea.Events |= EventMask.ButtonMotionMask | EventMask.ButtonPressMask | EventMask.ButtonReleaseMask;
            drawArea.ExposeEvent += (object o, ExposeEventArgs args) =>
            {
                
                // With no window yet there is nothing to draw into.
                if (args.Event.Window  == null)
                    return;
                // A fresh context and surface are made for each expose and disposed after
                // drawingProc returns, so no drawing state carries over between exposes.
                using (Context gcontext = Gdk.CairoHelper.Create(args.Event.Window))
                {
                    // The size is read from Allocation on every expose, so it follows resizes. The
                    // surface owns this context, so the matrix is reset to identity first.
                    using (CairoDrawingSurface2D draw = new CairoDrawingSurface2D(gcontext,
                                                                                  drawArea.Allocation.Width,
                                                                                  drawArea.Allocation.Height))
                    {
                        drawingProc(draw, new Cairo.Rectangle(0, 0, drawArea.Allocation.Width, drawArea.Allocation.Height));
                    }
                }
            };
            return drawArea;
        }
    }
}
