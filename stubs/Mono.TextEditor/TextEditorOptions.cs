// Stands in for Mono.TextEditor.TextEditorOptions: the look and behaviour settings of an editor.
using System;

namespace Mono.TextEditor
{
	/// <summary>Editor settings; every change raises Changed, which the editor applies at once.</summary>
	public class TextEditorOptions
	{
		double zoom = 1.0, lineHeight = 1.0;
		string fontName = "Mono 10", colorScheme = "Default";
		bool showIconMargin = true, showLineNumberMargin = true, showFoldMargin = true, showInvalidLines, highlightCaretLine,
			highlightMatchingBracket = true, showEolMarkers, showSpaces, showTabs;
		readonly int tabSize = 4;

		public event EventHandler Changed;

		void Set<T>(ref T field, T value)
		{
			if (Equals(field, value))
				return;
			field = value;
			if (Changed != null)
				Changed(this, EventArgs.Empty);
		}

		const double MinZoom = 0.4, MaxZoom = 4.0;

		public double Zoom { get { return zoom; } set { Set(ref zoom, Math.Max(MinZoom, Math.Min(MaxZoom, value))); } }
		public void ZoomIn() { Zoom = zoom * 1.1; }
		public void ZoomOut() { Zoom = zoom / 1.1; }

		/// <summary>A Pango font description such as "Mono 10".</summary>
		public string FontName { get { return fontName; } set { Set(ref fontName, value); } }

		/// <summary>The colour scheme; names with "Dark", "Oblivion" or "Monokai" in them give light text on dark.</summary>
		public string ColorScheme { get { return colorScheme; } set { Set(ref colorScheme, value); } }

		/// <summary>The line height as a multiple of the font's height.</summary>
		public double LineHeight { get { return lineHeight; } set { Set(ref lineHeight, value); } }

		public bool ShowIconMargin { get { return showIconMargin; } set { Set(ref showIconMargin, value); } }
		public bool ShowLineNumberMargin { get { return showLineNumberMargin; } set { Set(ref showLineNumberMargin, value); } }
		public bool ShowFoldMargin { get { return showFoldMargin; } set { Set(ref showFoldMargin, value); } }

		/// <summary>Marks the room below the last line with tildes.</summary>
		public bool ShowInvalidLines { get { return showInvalidLines; } set { Set(ref showInvalidLines, value); } }
		public bool HighlightCaretLine { get { return highlightCaretLine; } set { Set(ref highlightCaretLine, value); } }
		public bool HighlightMatchingBracket { get { return highlightMatchingBracket; } set { Set(ref highlightMatchingBracket, value); } }
		public bool ShowEolMarkers { get { return showEolMarkers; } set { Set(ref showEolMarkers, value); } }
		public bool ShowSpaces { get { return showSpaces; } set { Set(ref showSpaces, value); } }
		public bool ShowTabs { get { return showTabs; } set { Set(ref showTabs, value); } }

		/// <summary>The width of a tab stop in characters.</summary>
		public int TabSize { get { return tabSize; } }

		/// <summary>The line break that new lines get.</summary>
		public string DefaultEolMarker { get { return "\n"; } }

		internal bool IsDark
		{
			get
			{
				string s = (colorScheme ?? string.Empty).ToLowerInvariant();
				return s.Contains("dark") || s.Contains("oblivion") || s.Contains("monokai");
			}
		}
	}
}
