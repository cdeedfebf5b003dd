// Part of the Mono.TextEditor stand-in: the colours of a light or a dark colour scheme.
namespace Mono.TextEditor
{
	/// <summary>The colours the editor paints with, for a light or a dark scheme.</summary>
	class EditorColors
	{
		public Cairo.Color Background, Text, MarginBg, MarginLine, LineNumber, CaretLine, Bracket, FoldText, Search;

		public static readonly EditorColors Light = new EditorColors
		{
			Background = new Cairo.Color(1, 1, 1), Text = new Cairo.Color(0.1, 0.1, 0.1), MarginBg = new Cairo.Color(0.95, 0.95, 0.95),
			MarginLine = new Cairo.Color(0.8, 0.8, 0.8), LineNumber = new Cairo.Color(0.55, 0.55, 0.55), CaretLine = new Cairo.Color(0.93, 0.95, 1),
			Bracket = new Cairo.Color(0.4, 0.4, 0.4), FoldText = new Cairo.Color(0.45, 0.45, 0.6), Search = new Cairo.Color(1, 0.9, 0.4)
		};

		public static readonly EditorColors Dark = new EditorColors
		{
			Background = new Cairo.Color(0.16, 0.16, 0.18), Text = new Cairo.Color(0.88, 0.88, 0.86), MarginBg = new Cairo.Color(0.2, 0.2, 0.22),
			MarginLine = new Cairo.Color(0.3, 0.3, 0.32), LineNumber = new Cairo.Color(0.55, 0.55, 0.58), CaretLine = new Cairo.Color(0.22, 0.22, 0.26),
			Bracket = new Cairo.Color(0.7, 0.7, 0.7), FoldText = new Cairo.Color(0.6, 0.6, 0.75), Search = new Cairo.Color(0.45, 0.4, 0.1)
		};

		public static Gdk.Color ToGdk(Cairo.Color c)
		{
			return new Gdk.Color((byte)(c.R * 255), (byte)(c.G * 255), (byte)(c.B * 255));
		}
	}
}
