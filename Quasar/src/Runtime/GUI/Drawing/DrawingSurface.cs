/*
 * Defines an abstract 2D drawing surface: subclasses supply the pen and brush state, shape
 * primitives, path building, transforms, clipping, text and image output. The base class adds only
 * thin wrappers (DrawLine from raw coordinates, SetFont from loose arguments) and
 * AddRoundedRectangle, which builds a path outline from the abstract AddArc and AddLine.
 * StringFormat and FontDescription are plain field holders passed into the text methods.
 */
using System;
using Cairo;
using Quasar.Computations.Math;
using Matrix = Quasar.Computations.Math.Matrix;

namespace Quasar.Runtime.GUI.Drawing {

	/// <summary>
	/// Plain data holder with no constructor, so each field starts at its enum's default until the
	/// caller sets it.
	/// </summary>
	public class StringFormat {
		public StringAlignment horAlignment;
		public StringAlignment verAlignment;
		public StringFormatFlags flags;
		public StringTrimming trimming;
	}

	public class FontDescription {
		public string name;
		public double size;
		public FontStyles style;

		/// <summary>
		/// Leaves style at the default value of FontStyles.
		/// </summary>
		public FontDescription(string fontName, double fontSize) {
			name = fontName;
			size = fontSize;
		}

		public FontDescription(string fontName, double fontSize, FontStyles fontStyle) {
			name = fontName;
			size = fontSize;
			style = fontStyle;
		}
	}

	public abstract class DrawingSurface2D : IDisposable {
		public delegate void DrawingProcDelegate(DrawingSurface2D surf, Rectangle rect);

		/// <summary>
		/// Flag values are distinct powers of two so corners can be combined with bitwise OR; All
		/// equals 15.
		/// </summary>
		public enum RectangleCorners {
			None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4,
			BottomRight = 8, All = TopLeft | TopRight | BottomLeft | BottomRight
		}

		public abstract Color PenColor { get; set; }
		public abstract Color BrushColor { get; set; }
		public abstract double PenWidth { get; set; }
		public abstract DashStyles PenDashStyle { get; set; }

		public abstract void DrawRectangle(Rectangle area);
		public abstract void FillRectangle(Rectangle area);
		/// <summary>
		/// Packs the four coordinates into two PointD values and defers to the abstract overload.
		/// </summary>
		public void DrawLine(double x1, double y1, double x2, double y2) { DrawLine(new PointD(x1, y1), new PointD(x2, y2)); }
		public abstract void DrawLine(PointD start, PointD end);
		public abstract void DrawLines(Matrix points);
		public abstract void DrawEllipse(Rectangle area);
		public abstract void FillEllipse(Rectangle area);

		/// <summary>
		/// Draw multiple points connected with lines. </summary>
		public abstract void DrawPoly(PointD[] vertices, bool closed);

		/// <summary>
		/// Fills a polygon. </summary>
		public abstract void FillPoly(PointD[] vertices);

		public abstract void DrawCurve(PointD[] vertices);

		/// <summary>
		/// Draws a path. </summary>
		public abstract void DrawPath();

		/// <summary>
		/// Fills a path. </summary>
		public abstract void FillPath();

		public abstract void DrawPie(Rectangle rect, double startAngle, double sweepAngle);
		public abstract void FillPie(Rectangle rect, double startAngle, double sweepAngle);
		public abstract void DrawArc(Rectangle rect, double startAngle, double sweepAngle);


		public abstract void DrawPoints(PointD[] vertices);


		public abstract void PushTransform();
		public abstract void PopTransform();

		/// <summary>
		/// Sets the transform to the identity transform. </summary>
		public abstract void SetIdentityTransform();

		public abstract void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy);
		public abstract void RotateTransform(double angle);
		public abstract void ScaleTransform(double sx, double sy);
		public abstract void TranslateTransform(double tx, double ty);


		/// <summary>
		/// Starts a path. </summary>
		public abstract void BeginPath();

		/// <summary>
		/// Closes the current path. </summary>
		public abstract void ClosePath();

		public abstract void AddEllipse(Rectangle rect);

		public abstract void AddRectangle(Rectangle rect);

		/// <summary>
		/// Appends a clockwise outline starting at the top-left corner. Each corner is either a
		/// quarter-circle arc inside a diameter-sized square at that corner or, if its flag is
		/// absent, two lines meeting at the sharp corner. For rect (0,0,100,50) and radius 10:
		/// diameter is 20, xLeftWidth 80, yTopHeight 30, so the top-right arc sits in the box
		/// (80,0,20,20) from 270 through 90 degrees. No separate segments are added for the
		/// straight sides between corners.
		/// </summary>
		public void AddRoundedRectangle(Rectangle rect, int radius, RectangleCorners corners) {
			double x = rect.X;
			double y = rect.Y;
			double width = rect.Width;
			double height = rect.Height;

			double rightCoord = x + width;
			double bottomCoord = y + height;
			double xRight = rightCoord - radius;
			double yBottom = bottomCoord - radius;
			double xLeft = x + radius;
			double yTop = y + radius;
			double diameter = radius * 2;
			double xLeftWidth = rightCoord - diameter;
			double yTopHeight = bottomCoord - diameter;


			// Masking with the flag tests one corner regardless of which others are set.
			if ((RectangleCorners.TopLeft & corners) == RectangleCorners.TopLeft) {
				AddArc(new Rectangle(x, y, diameter, diameter), 180, 90);
			} else {
				// The square corner runs from a radius below the top down to the corner point and
				// on to a radius along the top, matching the ends a rounded corner would have.
				AddLine(new PointD(x, yTop), new PointD(x, y));
				AddLine(new PointD(x, y), new PointD(xLeft, y));
			}

			if ((RectangleCorners.TopRight & corners) == RectangleCorners.TopRight) {
				// Angles are in degrees: this arc starts at 270 and sweeps 90 to finish at 0, the
				// start angle of the bottom-right arc.
				AddArc(new Rectangle(xLeftWidth, y, diameter, diameter), 270, 90);
			} else {
				AddLine(new PointD(xRight, y), new PointD(rightCoord, y));
				AddLine(new PointD(rightCoord, y), new PointD(rightCoord, yTop));
			}

			if ((RectangleCorners.BottomRight & corners) == RectangleCorners.BottomRight) {
				AddArc(new Rectangle(xLeftWidth, yTopHeight, diameter, diameter), 0, 90);
			} else {
				AddLine(new PointD(rightCoord, yBottom), new PointD(rightCoord, bottomCoord));
				AddLine(new PointD(rightCoord, bottomCoord), new PointD(xRight, bottomCoord));
			}

			if ((RectangleCorners.BottomLeft & corners) == RectangleCorners.BottomLeft) {
				// Sweeping 90 from 90 ends at 180, where the top-left arc begins, closing the loop
				// of corners.
				AddArc(new Rectangle(x, yTopHeight, diameter, diameter), 90, 90);
			} else {
				AddLine(new PointD(xLeft, bottomCoord), new PointD(x, bottomCoord));
				AddLine(new PointD(x, bottomCoord), new PointD(x, yBottom));
			}
		}

		public abstract void AddArc(Rectangle rect, double startAngle, double sweepAngle);

		public abstract void AddLine(PointD start, PointD end);

		public abstract void AddPoly(PointD[] vertices);

		public abstract void AddLines(PointD[] vertices);


		public abstract void AddCurve(PointD[] vertices);

		public abstract void AddClosedCurve(PointD[] vertices);


		#region Text

		public abstract void SetDefaultFont();
		public abstract void SetFont(FontDescription font);
		/// <summary>
		/// Builds a FontDescription from the three arguments and hands it to the abstract overload.
		/// </summary>
		public void SetFont(string fontName, double fontSize, FontStyles fontStyle) { SetFont(new FontDescription(fontName, fontSize, fontStyle)); }
		public abstract void DrawFormatString(string text, Rectangle rc, StringFormat fmt);
		public abstract void DrawString(string text, Rectangle rc);
		public abstract Rectangle MeasureString(string text);

		#endregion


		public abstract void PushClippingRectangle();
		public abstract void PopClippingRectangle();
		public abstract void SetClippingRectangle(Rectangle rect);
		public abstract void IntersectClippingRectangle(Rectangle rect);

		public abstract void DrawImage(PointD position, Matrix image);
		public abstract void DrawImage(PointD position, IDynamicImage dynamicImage);
		/// <summary>
		/// Returns its result through an out parameter as an IDynamicImage, the type the second
		/// DrawImage overload takes.
		/// </summary>
		public abstract void CreateDynamicImageFor(Matrix image, out IDynamicImage dynamicImage);

		public abstract void SetLinearGradientBrush(Rectangle rectangle, double[] p, Color[] color, double angleDegrees);

		public abstract double Width { get; }
		public abstract double Height { get; }

		public abstract void Dispose();
	}
}
