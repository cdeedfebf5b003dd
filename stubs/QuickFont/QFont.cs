// Stand-in for QuickFont (QFont: a bitmap font printer over OpenGL): it measures text with System.Drawing
// (GDI+) and draws nothing; Print only reports the size the text would take.
using System;
using System.Drawing;
using OpenTK;

namespace QuickFont
{
	/// <summary>Horizontal alignment of printed text.</summary>
	public enum QFontAlignment { Left = 0, Right, Centre, Justify }

	/// <summary>A font printer: measures text in pixels.</summary>
	public class QFont : IDisposable
	{
		private static int beginDepth;
		private static bool viewportValid;

		private readonly Font font;
		private readonly Bitmap bitmap = new Bitmap(1, 1);
		private readonly Graphics graphics;

		public QFont(Font font, QFontBuilderConfiguration config)
		{
			this.font = (Font)font.Clone();
			graphics = Graphics.FromImage(bitmap);
			graphics.TextRenderingHint = (System.Drawing.Text.TextRenderingHint)config.TextGenerationRenderHint;
			Options = new QFontRenderOptions();
		}

		/// <summary>Options of the printed text (colour, spacing, shadow, viewport).</summary>
		public QFontRenderOptions Options { get; private set; }

		/// <summary>Forgets the cached viewport, so the next Begin reads the current one.</summary>
		public static void InvalidateViewport() { viewportValid = false; }

		/// <summary>Opens a block of Print calls.</summary>
		public static void Begin()
		{
			beginDepth++;
			viewportValid = true;
		}

		/// <summary>Closes a block of Print calls.</summary>
		public static void End()
		{
			if (beginDepth > 0) beginDepth--;
		}

		/// <summary>Size of the text wrapped at maxWidth pixels.</summary>
		public SizeF Measure(string text, float maxWidth, QFontAlignment alignment)
		{
			var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = ToStringAlignment(alignment) };
			SizeF size = graphics.MeasureString(text ?? "", font, new SizeF(maxWidth, float.MaxValue), format);
			return new SizeF(size.Width + Options.CharacterSpacing * font.Size * (text ?? "").Length, size.Height);
		}

		/// <summary>Size of the text on one line (left aligned unless given).</summary>
		public SizeF Measure(string text, QFontAlignment alignment = QFontAlignment.Left)
		{
			return Measure(text, float.MaxValue, alignment);
		}

		/// <summary>Draws nothing; returns the size the text takes at the position.</summary>
		public SizeF Print(string text, QFontAlignment alignment, Vector2 position)
		{
			return Measure(text, alignment);
		}

		/// <summary>Draws nothing; returns the size the text takes wrapped at maxWidth.</summary>
		public SizeF Print(string text, float maxWidth, QFontAlignment alignment, Vector2 position)
		{
			return Measure(text, maxWidth, alignment);
		}

		public void Dispose()
		{
			graphics.Dispose();
			bitmap.Dispose();
			font.Dispose();
		}

		private static StringAlignment ToStringAlignment(QFontAlignment alignment)
		{
			switch (alignment)
			{
				case QFontAlignment.Right: return StringAlignment.Far;
				case QFontAlignment.Centre: return StringAlignment.Center;
				default: return StringAlignment.Near;
			}
		}
	}
}
