// Stands in for Mono.TextEditor.DocumentLine: one line of a TextDocument, kept on a Gtk.TextMark so that it
// follows edits made above it.
using System.Collections.Generic;
using Gtk;

namespace Mono.TextEditor
{
	/// <summary>
	/// A line of a document. The line is held by a mark at its start, so the object stays valid (and keeps its
	/// markers) while text is inserted or removed elsewhere.
	/// </summary>
	public class DocumentLine
	{
		readonly TextDocument document;
		internal readonly TextMark Mark;
		internal readonly List<TextMarker> markers = new List<TextMarker>();

		internal DocumentLine(TextDocument document, TextMark mark)
		{
			this.document = document;
			Mark = mark;
		}

		TextIter Start
		{
			get
			{
				TextIter it = document.Buffer.GetIterAtMark(Mark);
				it.LineOffset = 0;
				return it;
			}
		}

		/// <summary>The 1-based number of the line.</summary>
		public int LineNumber { get { return Start.Line + 1; } }

		/// <summary>The offset of the first character of the line.</summary>
		public int Offset { get { return Start.Offset; } }

		/// <summary>The number of characters of the line, without its line break.</summary>
		public int Length
		{
			get
			{
				TextIter end = Start;
				if (!end.EndsLine())
					end.ForwardToLineEnd();
				return end.Offset - Offset;
			}
		}

		/// <summary>The number of characters of the line, with its line break.</summary>
		internal int LengthIncludingDelimiter { get { return EndOffsetIncludingDelimiter - Offset; } }

		public int EndOffset { get { return Offset + Length; } }

		public int EndOffsetIncludingDelimiter
		{
			get
			{
				TextIter end = Start;
				end.ForwardLine();
				return end.Offset;
			}
		}

		/// <summary>The line below, or null on the last line.</summary>
		public DocumentLine NextLine { get { return document.GetLine(LineNumber + 1); } }

		public TextSegment Segment { get { return new TextSegment(Offset, Length); } }

		/// <summary>The markers attached to the line.</summary>
		public IEnumerable<TextMarker> Markers { get { return markers; } }

		public override string ToString()
		{
			return string.Format("[DocumentLine: LineNumber={0}, Offset={1}, Length={2}]", LineNumber, Offset, Length);
		}
	}
}
