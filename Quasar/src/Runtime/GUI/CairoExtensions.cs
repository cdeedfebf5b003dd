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
            /// <summary>
        /// Cairo.Color to an opaque Gdk.Color, with 16-bit channels.
        /// </summary>
        public static Gdk.Color ToGtkColor(Cairo.Color color)
        {
            return new Gdk.Color((byte)Math.Round(Clamp(color.R) * 255), (byte)Math.Round(Clamp(color.G) * 255), (byte)Math.Round(Clamp(color.B) * 255));
        }

        /// <summary>
        /// The opaque Cairo.Color of a Gdk.Color, as GdkColorToCairoColor.
        /// </summary>
        public static Cairo.Color ToCairoColor(this Gdk.Color color)
        {
            return GdkColorToCairoColor(color);
        }

        /// <summary>
        /// An opaque colour from hue (degrees, 0 - 360, wrapped), saturation and brightness (0 - 1),
        /// where brightness is the lightness of the HSL model: 0 is black, 0.5 the pure hue and 1
        /// white. Example: (120, 1, 0.5) gives pure green, (120, 1, 0.9) a pale green.
        /// </summary>
        public static Cairo.Color ColorFromHsb(double hue, double saturation, double brightness)
        {
            hue = ((hue % 360) + 360) % 360 / 360.0;
            saturation = Clamp(saturation);
            brightness = Clamp(brightness);
            if (saturation == 0)
                return new Cairo.Color(brightness, brightness, brightness);
            double q = brightness < 0.5 ? brightness * (1 + saturation) : brightness + saturation - brightness * saturation;
            double p = 2 * brightness - q;
            return new Cairo.Color(HueToChannel(p, q, hue + 1.0 / 3), HueToChannel(p, q, hue), HueToChannel(p, q, hue - 1.0 / 3));
        }

        static double HueToChannel(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }

        /// <summary>
        /// The colour with the same hue and saturation and the given brightness (HSL lightness,
        /// 0 - 1); the alpha is kept.
        /// </summary>
        public static Cairo.Color ColorAdjustBrightness(Cairo.Color color, double brightness)
        {
            double max = Math.Max(color.R, Math.Max(color.G, color.B));
            double min = Math.Min(color.R, Math.Min(color.G, color.B));
            double l = (max + min) / 2, d = max - min, hue = 0, saturation = 0;
            if (d > 0)
            {
                saturation = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                if (max == color.R)
                    hue = (color.G - color.B) / d + (color.G < color.B ? 6 : 0);
                else if (max == color.G)
                    hue = (color.B - color.R) / d + 2;
                else
                    hue = (color.R - color.G) / d + 4;
                hue *= 60;
            }
            Cairo.Color result = ColorFromHsb(hue, saturation, brightness);
            return new Cairo.Color(result.R, result.G, result.B, color.A);
        }

        /// <summary>
        /// The colour at position in a colour map: position 0 is colormap[0], position
        /// colormap.Length - 1 the last entry, values in between blend the two neighbours
        /// linearly; positions outside the range are clamped.
        /// </summary>
        public static Cairo.Color InterpolateColor(Cairo.Color[] colormap, double position)
        {
            if (double.IsNaN(position) || position <= 0)
                return colormap[0];
            if (position >= colormap.Length - 1)
                return colormap[colormap.Length - 1];
            int i = (int)Math.Floor(position);
            return AlphaBlend(colormap[i + 1], colormap[i], position - i);
        }

        /// <summary>
        /// alpha * a + (1 - alpha) * b, channel by channel (alpha channel included). Example: white
        /// over black with alpha 0.5 gives mid grey.
        /// </summary>
        public static Cairo.Color AlphaBlend(Cairo.Color a, Cairo.Color b, double alpha)
        {
            return new Cairo.Color(
                alpha * a.R + (1 - alpha) * b.R,
                alpha * a.G + (1 - alpha) * b.G,
                alpha * a.B + (1 - alpha) * b.B,
                alpha * a.A + (1 - alpha) * b.A);
        }

        /// <summary>
        /// A surface compatible with the target of ctx holding a copy of pixbuf, so that it can be
        /// painted repeatedly without converting the pixels again. The caller disposes it.
        /// </summary>
        public static Cairo.Surface CreateSurfaceForPixbuf(Cairo.Context ctx, Gdk.Pixbuf pixbuf)
        {
            Cairo.Surface surface = ctx.Target.CreateSimilar(pixbuf.HasAlpha ? Cairo.Content.ColorAlpha : Cairo.Content.Color, pixbuf.Width, pixbuf.Height);
            using (var cr = new Cairo.Context(surface))
            {
                Gdk.CairoHelper.SetSourcePixbuf(cr, pixbuf, 0, 0);
                cr.Paint();
            }
            return surface;
        }

        static double Clamp(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }
    }
}
