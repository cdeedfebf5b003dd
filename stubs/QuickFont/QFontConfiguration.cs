// Stand-in for QuickFont (builder and render options of QFont): plain settings; nothing is rendered.
using OpenTK.Graphics;

namespace QuickFont
{
	/// <summary>How glyphs are rasterised (the values of System.Drawing.Text.TextRenderingHint).</summary>
	public enum TextGenerationRenderHint
	{
		SystemDefault = 0,
		SingleBitPerPixelGridFit = 1,
		SingleBitPerPixel = 2,
		AntiAliasGridFit = 3,
		AntiAlias = 4,
		ClearTypeGridFit = 5,
	}

	/// <summary>Settings of the drop shadow glyphs.</summary>
	public class QFontShadowConfiguration
	{
		public int GlyphMargin { get; set; }
	}

	/// <summary>Settings used when a font is built.</summary>
	public class QFontBuilderConfiguration
	{
		public QFontBuilderConfiguration(bool addDropShadow, bool transformToOrthogProjection)
		{
			ShadowConfig = addDropShadow ? new QFontShadowConfiguration() : null;
			TransformToCurrentOrthogProjection = transformToOrthogProjection;
			TextGenerationRenderHint = TextGenerationRenderHint.SystemDefault;
		}

		public QFontShadowConfiguration ShadowConfig { get; private set; }
		public bool TransformToCurrentOrthogProjection { get; private set; }
		public bool ForcePowerOfTwo { get; set; }
		public int GlyphMargin { get; set; }
		public TextGenerationRenderHint TextGenerationRenderHint { get; set; }
	}

	/// <summary>A viewport that text positions are mapped to.</summary>
	public struct TransformViewport
	{
		public float X, Y, Width, Height;
	}

	/// <summary>Options of printed text.</summary>
	public class QFontRenderOptions
	{
		public QFontRenderOptions()
		{
			Colour = new Color4(1.0f, 1.0f, 1.0f, 1.0f);
		}

		public Color4 Colour { get; set; }
		public float CharacterSpacing { get; set; }
		public bool DropShadowActive { get; set; }
		public TransformViewport? TransformToViewport { get; set; }
	}
}
