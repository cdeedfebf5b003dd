using System;
using System.Drawing;
using Gdk;

namespace Quasar.Runtime.GUI {
    /// <summary>
    /// Rectangle helpers over Cairo.Rectangle, taken as left/top plus width/height with no
    /// normalisation, so negative sizes pass through unchanged.
    /// </summary>
    public static class CairoExtensions
    {
        /// <summary>
        /// Grows each side by x and y, and negative values shrink it. Example: (10, 10, 20, 20)
        /// inflated by (2, 3) gives (8, 7, 24, 26).
        /// </summary>
        public static Cairo.Rectangle Inflate(this Cairo.Rectangle rect, double x, double y)
        {
            return new Cairo.Rectangle(rect.X - x, rect.Y - y, rect.Width + 2 * x, rect.Height + 2 * y);
        }

        public static Cairo.Rectangle Offset(this Cairo.Rectangle rect, double x, double y)
        {
            return new Cairo.Rectangle(rect.X + x, rect.Y + y, rect.Width, rect.Height);
        }

        public static Cairo.Rectangle Union(this Cairo.Rectangle a, Cairo.Rectangle b)
        {
            return FromLTRB(
                Math.Min(a.X, b.X),
                Math.Min(a.Y, b.Y),
                Math.Max(a.Right(), b.Right()),
                Math.Max(a.Bottom(), b.Bottom()));
        }

        /// <summary>
        /// Disjoint rectangles give a negative width or height rather than an empty rectangle.
        /// </summary>
        public static Cairo.Rectangle Intersect(this Cairo.Rectangle a, Cairo.Rectangle b)
        {
            return FromLTRB(
                Math.Max(a.X, b.X),
                Math.Max(a.Y, b.Y),
                Math.Min(a.Right(), b.Right()),
                Math.Min(a.Bottom(), b.Bottom()));
        }

        /// <summary>
        /// Shifts by half a unit so integer coordinates land on pixel centres.
        /// </summary>
        public static Cairo.Rectangle OffsetHalf(this Cairo.Rectangle rect)
        {
            return rect.Offset(0.5, 0.5);
        }

        public static double Bottom(this Cairo.Rectangle rect)
        {
            return rect.Y + rect.Height;
        }

        public static double Right(this Cairo.Rectangle rect)
        {
            return rect.X + rect.Width;
        }

        public static Cairo.Rectangle FromLTRB(double l, double t, double r, double b)
        {
            return new Cairo.Rectangle(l, t, r - l, b - t);
        }

        public static Cairo.Color SDColorToCairo(this System.Drawing.Color color)
        {
            return new Cairo.Color(color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0);
        }

        /// <summary>
        /// Convert RGB 48 bit Gdk.Color (0 - 65535) to an opaque Cairo.Color (0 - 1)
        /// </summary>
        /// <param name="color">The Gdk.Color to convert</param>
        /// <returns>The equivalent Cairo.Color</returns>
        public static Cairo.Color GdkColorToCairoColor(Gdk.Color color)
        {
            return GdkColorToCairoColor(color, 1.0);
        }

        /// <summary>
        /// Convert RGB 48 bit Gdk.Color (0 - 65535) to an RGBA Cairo.Color 
        /// (with normalized alpha in the 0 - 1 range) 
        /// </summary>
        /// <param name="color">The Gdk.Color to convert</param>
        /// <param name="alpha">The alpha channel value between 0.0 and 1.0</param>
        /// <returns>The equivalent Cairo.Color</returns>
        public static Cairo.Color GdkColorToCairoColor(Gdk.Color color, double alpha)
        {
            // Keeps only the high byte of each 16-bit channel. 65535 >> 8 = 255 gives 1.0, and
            // 0x8080 >> 8 = 128 gives about 0.502.
            return new Cairo.Color((color.Red >> 8) / 255.0, (color.Green >> 8) / 255.0, (color.Blue >> 8) / 255.0, alpha);
        }
    }
}
