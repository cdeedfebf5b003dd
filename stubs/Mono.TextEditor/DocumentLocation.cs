// Stands in for Mono.TextEditor.DocumentLocation: a 1-based (line, column) position in a document.
using System;

namespace Mono.TextEditor
{
	/// <summary>A position given by a 1-based line and a 1-based column.</summary>
	public struct DocumentLocation : IEquatable<DocumentLocation>
	{
		readonly int line, column;

		public DocumentLocation(int line, int column)
		{
			this.line = line;
			this.column = column;
		}

		public int Line { get { return line; } }
		public int Column { get { return column; } }

		public bool Equals(DocumentLocation other) { return line == other.line && column == other.column; }
		public override bool Equals(object obj) { return obj is DocumentLocation && Equals((DocumentLocation)obj); }
		public override int GetHashCode() { return unchecked(line * 7919 + column); }
		public override string ToString() { return string.Format("[DocumentLocation: Line={0}, Column={1}]", line, column); }

		public static bool operator ==(DocumentLocation a, DocumentLocation b) { return a.Equals(b); }
		public static bool operator !=(DocumentLocation a, DocumentLocation b) { return !a.Equals(b); }
		public static bool operator <(DocumentLocation a, DocumentLocation b) { return a.line < b.line || (a.line == b.line && a.column < b.column); }
		public static bool operator >(DocumentLocation a, DocumentLocation b) { return b < a; }
	}
}
