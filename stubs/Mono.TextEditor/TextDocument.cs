// Stands in for Mono.TextEditor.TextDocument: the text model of the editor, here a Gtk.TextBuffer with an undo
// history, per-line markers, fold segments, read-only rules and syntax highlighting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using ICSharpCode.NRefactory.Editor;
using Mono.TextEditor.Highlighting;

namespace Mono.TextEditor
{
	/// <summary>Tells whether a 1-based line may be edited by the user.</summary>
	public delegate bool ReadOnlyCheckDelegate(int line);

	/// <summary>
	/// A text document. Offsets count characters from 0, lines and columns count from 1. Changes made through
	/// the editor (typing, pasting) and through the methods below are recorded for Undo and Redo.
	/// </summary>
	public class TextDocument
	{
		[DllImport("libgobject-2.0.so.0")]
		static extern void g_signal_stop_emission_by_name(IntPtr instance, string signal);

		class Change
		{
			public int Offset;
			public string Text;
			public bool Inserted;
		}

		internal readonly TextBuffer Buffer;
		internal readonly TextTag FoldTag;
		readonly List<DocumentLine> lines = new List<DocumentLine>();
		readonly Dictionary<int, DocumentLine> lineCache = new Dictionary<int, DocumentLine>();
		bool lineCacheDirty;
		readonly List<FoldSegment> foldSegments = new List<FoldSegment>();
		readonly List<DocumentUpdateRequest> updateRequests = new List<DocumentUpdateRequest>();
		readonly Stack<List<Change>> undoStack = new Stack<List<Change>>();
		readonly Stack<List<Change>> redoStack = new Stack<List<Change>>();
		List<Change> openGroup;
		int groupDepth;
		bool replaying;
		int userActions;
		string mimeType;
		uint highlightIdle;
		int highlightFrom = int.MaxValue;
		bool darkColors;

		/// <summary>Raised when views of the document must redraw (markers, folds, committed updates).</summary>
		internal event EventHandler Updated;

		public TextDocument()
		{
			Buffer = new TextBuffer(new TextTagTable());
			FoldTag = new TextTag("folded") { Invisible = true };
			Buffer.TagTable.Add(FoldTag);
			Buffer.InsertText += CheckInsert;
			Buffer.InsertText += RecordInsert;
			Buffer.DeleteRange += CheckAndRecordDelete;
			Buffer.UserActionBegun += delegate { if (userActions++ == 0) BeginAtomicUndo(); };
			Buffer.UserActionEnded += delegate { if (--userActions == 0) EndAtomicUndo(); };
			Buffer.InsertText += (o, args) => HighlightFrom(args.Pos.Offset - args.Text.Length);
			Buffer.DeleteRange += (o, args) => HighlightFrom(args.Start.Offset);
			Buffer.Changed += delegate { lineCacheDirty = true; };
		}

		/// <summary>The whole text. Setting it drops the undo history, the markers and the folds.</summary>
		public string Text
		{
			get { return Buffer.GetText(Buffer.StartIter, Buffer.EndIter, true); }
			set
			{
				foreach (DocumentLine line in lines)
				{
					foreach (TextMarker marker in line.markers)
						marker.LineSegment = null;
					if (!line.Mark.Deleted)
						Buffer.DeleteMark(line.Mark);
				}
				lines.Clear();
				lineCache.Clear();
				foldSegments.Clear();
				replaying = true;
				try { Buffer.Text = value ?? string.Empty; }
				finally { replaying = false; }
				ClearUndoBuffer();
				RaiseUpdated();
			}
		}

		public int TextLength { get { return Buffer.CharCount; } }
		public int LineCount { get { return Buffer.LineCount; } }
		public string FileName { get; set; }

		/// <summary>When set (and no ReadOnlyCheckDelegate is given) the user cannot edit the text; code still can.</summary>
		public bool ReadOnly { get; set; }

		/// <summary>Decides per line whether the user may edit it; overrides ReadOnly when set.</summary>
		public ReadOnlyCheckDelegate ReadOnlyCheckDelegate { get; set; }

		/// <summary>The mime type; selects the syntax mode installed for it.</summary>
		public string MimeType
		{
			get { return mimeType; }
			set
			{
				mimeType = value;
				SyntaxMode = SyntaxModeService.GetSyntaxMode(this, value);
				HighlightFrom(0);
			}
		}

		internal SyntaxMode SyntaxMode { get; private set; }

		/// <summary>Whether the user may edit the given line.</summary>
		internal bool CanEdit(int line)
		{
			return ReadOnlyCheckDelegate != null ? ReadOnlyCheckDelegate(line) : !ReadOnly;
		}

		#region lines and offsets
		/// <summary>The line with the given 1-based number, or null when there is none.</summary>
		public DocumentLine GetLine(int lineNumber)
		{
			if (lineNumber < 1 || lineNumber > Buffer.LineCount)
				return null;
			if (lineCacheDirty)
			{
				lineCache.Clear();
				lines.RemoveAll(l => l.Mark.Deleted);
				foreach (DocumentLine l in lines)
				{
					int n = l.LineNumber;
					if (!lineCache.ContainsKey(n) || l.markers.Count > lineCache[n].markers.Count)
						lineCache[n] = l;
				}
				lineCacheDirty = false;
			}
			DocumentLine line;
			if (!lineCache.TryGetValue(lineNumber, out line))
			{
				line = new DocumentLine(this, Buffer.CreateMark(null, Buffer.GetIterAtLine(lineNumber - 1), true));
				lines.Add(line);
				lineCache[lineNumber] = line;
			}
			return line;
		}

		internal DocumentLine GetLineByOffset(int offset)
		{
			return GetLine(IterAt(offset).Line + 1);
		}

		/// <summary>All lines, first to last.</summary>
		internal IEnumerable<DocumentLine> Lines
		{
			get
			{
				for (int i = 1; i <= LineCount; i++)
					yield return GetLine(i);
			}
		}

		internal TextIter IterAt(int offset)
		{
			return Buffer.GetIterAtOffset(Math.Max(0, Math.Min(offset, Buffer.CharCount)));
		}

		public DocumentLocation OffsetToLocation(int offset)
		{
			TextIter it = IterAt(offset);
			return new DocumentLocation(it.Line + 1, it.LineOffset + 1);
		}

		internal int LocationToOffset(int line, int column)
		{
			if (line < 1)
				return 0;
			if (line > LineCount)
				return TextLength;
			DocumentLine l = GetLine(line);
			return l.Offset + Math.Max(0, Math.Min(column - 1, l.Length));
		}

		internal int LocationToOffset(DocumentLocation location)
		{
			return LocationToOffset(location.Line, location.Column);
		}

		internal string GetTextAt(int offset, int count)
		{
			return Buffer.GetText(IterAt(offset), IterAt(offset + count), true);
		}

		internal string GetTextAt(TextSegment segment)
		{
			return GetTextAt(segment.Offset, segment.Length);
		}

		public string GetTextBetween(int startOffset, int endOffset)
		{
			return GetTextAt(startOffset, endOffset - startOffset);
		}

		internal char GetCharAt(int offset)
		{
			return Buffer.GetIterAtOffset(offset).Char[0];
		}

		/// <summary>The text of a line without its line break ("" when there is no such line).</summary>
		public string GetLineText(int line)
		{
			DocumentLine l = GetLine(line);
			return l == null ? string.Empty : GetTextAt(l.Offset, l.Length);
		}

		/// <summary>The leading spaces and tabs of a line.</summary>
		public string GetLineIndent(int lineNumber)
		{
			string text = GetLineText(lineNumber);
			int i = 0;
			while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
				i++;
			return text.Substring(0, i);
		}

		public TextReader CreateReader()
		{
			return new StringReader(Text);
		}
		#endregion

		#region editing
		public void Insert(int offset, string text, AnchorMovementType anchorMovementType = AnchorMovementType.Default)
		{
			if (string.IsNullOrEmpty(text))
				return;
			int caret = Buffer.GetIterAtMark(Buffer.InsertMark).Offset;
			offset = Math.Max(0, Math.Min(offset, TextLength));
			BeginAtomicUndo();
			TextIter it = IterAt(offset);
			Buffer.Insert(ref it, text);
			EndAtomicUndo();
			if (caret == offset && anchorMovementType == AnchorMovementType.BeforeInsertion)
				Buffer.PlaceCursor(IterAt(offset));
		}

		public void Remove(int offset, int count)
		{
			if (count <= 0)
				return;
			BeginAtomicUndo();
			TextIter start = IterAt(offset), end = IterAt(offset + count);
			Buffer.Delete(ref start, ref end);
			EndAtomicUndo();
		}

		public void Replace(int offset, int count, string value)
		{
			BeginAtomicUndo();
			Remove(offset, count);
			Insert(offset, value);
			EndAtomicUndo();
		}

		[GLib.ConnectBefore]
		void CheckInsert(object o, InsertTextArgs args)
		{
			if (!replaying && userActions > 0 && !CanEdit(args.Pos.Line + 1))
				g_signal_stop_emission_by_name(Buffer.Handle, "insert-text");
		}

		void RecordInsert(object o, InsertTextArgs args)
		{
			if (!replaying)
				Record(new Change { Offset = args.Pos.Offset - args.Text.Length, Text = args.Text, Inserted = true });
		}

		[GLib.ConnectBefore]
		void CheckAndRecordDelete(object o, DeleteRangeArgs args)
		{
			if (replaying)
				return;
			if (userActions > 0)
			{
				for (int line = args.Start.Line; line <= args.End.Line; line++)
				{
					if (!CanEdit(line + 1))
					{
						g_signal_stop_emission_by_name(Buffer.Handle, "delete-range");
						return;
					}
				}
			}
			int a = Math.Min(args.Start.Offset, args.End.Offset);
			Record(new Change { Offset = a, Text = Buffer.GetText(args.Start, args.End, true), Inserted = false });
		}

		void Record(Change change)
		{
			redoStack.Clear();
			if (openGroup != null)
			{
				openGroup.Add(change);
				return;
			}
			undoStack.Push(new List<Change> { change });
		}
		#endregion

		#region undo
		/// <summary>Starts a group of changes that Undo takes back in one step.</summary>
		internal void BeginAtomicUndo()
		{
			if (groupDepth++ == 0)
				openGroup = new List<Change>();
		}

		internal void EndAtomicUndo()
		{
			if (groupDepth == 0 || --groupDepth > 0)
				return;
			List<Change> group = openGroup;
			openGroup = null;
			if (group.Count == 0)
				return;
			// consecutive typed characters go back together
			if (group.Count == 1 && group[0].Inserted && group[0].Text.Length == 1 && !char.IsWhiteSpace(group[0].Text[0]) && undoStack.Count > 0)
			{
				List<Change> last = undoStack.Peek();
				Change prev = last[last.Count - 1];
				if (last.All(c => c.Inserted) && prev.Offset + prev.Text.Length == group[0].Offset && !char.IsWhiteSpace(prev.Text[prev.Text.Length - 1]))
				{
					last.Add(group[0]);
					return;
				}
			}
			undoStack.Push(group);
		}

		public void Undo()
		{
			if (undoStack.Count > 0)
				redoStack.Push(Replay(undoStack.Pop(), true));
		}

		public void Redo()
		{
			if (redoStack.Count > 0)
				undoStack.Push(Replay(redoStack.Pop(), false));
		}

		List<Change> Replay(List<Change> group, bool undo)
		{
			replaying = true;
			try
			{
				int caret = 0;
				IEnumerable<Change> order = undo ? Enumerable.Reverse(group) : group;
				foreach (Change c in order)
				{
					TextIter start = IterAt(c.Offset);
					if (c.Inserted == undo)
					{
						TextIter end = IterAt(c.Offset + c.Text.Length);
						Buffer.Delete(ref start, ref end);
						caret = c.Offset;
					}
					else
					{
						Buffer.Insert(ref start, c.Text);
						caret = c.Offset + c.Text.Length;
					}
				}
				Buffer.PlaceCursor(IterAt(caret));
			}
			finally
			{
				replaying = false;
			}
			return group;
		}

		/// <summary>Groups the changes made until the result is disposed into one undo step.</summary>
		public IDisposable OpenUndoGroup()
		{
			BeginAtomicUndo();
			return new UndoGroup(this);
		}

		sealed class UndoGroup : IDisposable
		{
			TextDocument document;

			public UndoGroup(TextDocument document)
			{
				this.document = document;
			}

			public void Dispose()
			{
				if (document != null)
					document.EndAtomicUndo();
				document = null;
			}
		}

		public void ClearUndoBuffer()
		{
			undoStack.Clear();
			redoStack.Clear();
		}
		#endregion

		#region markers
		public void AddMarker(int lineNumber, TextMarker marker)
		{
			AddMarker(GetLine(lineNumber), marker);
		}

		public void AddMarker(DocumentLine line, TextMarker marker)
		{
			if (line == null || marker == null)
				return;
			RemoveMarker(marker);
			marker.LineSegment = line;
			line.markers.Add(marker);
			RaiseUpdated();
		}

		public void RemoveMarker(TextMarker marker)
		{
			if (marker == null || marker.LineSegment == null)
				return;
			marker.LineSegment.markers.Remove(marker);
			marker.LineSegment = null;
			RaiseUpdated();
		}
		#endregion

		#region folding
		public IEnumerable<FoldSegment> FoldSegments { get { return foldSegments; } }

		/// <summary>
		/// Replaces the fold segments and shows their folded state; a segment that was folded stays
		/// folded when the new set has it again (same first line text and kind).
		/// </summary>
		public void UpdateFoldSegments(List<FoldSegment> newSegments, bool startTask = false, bool makeDefaultFolds = false)
		{
			foreach (FoldSegment f in newSegments)
				f.IsFolded |= foldSegments.Any(old => old.IsFolded && old.Description == f.Description && old.FoldingType == f.FoldingType);
			foldSegments.Clear();
			foldSegments.AddRange(newSegments.OrderBy(f => f.Offset));
			ApplyFolding();
		}

		/// <summary>The fold segments that start on the given line.</summary>
		public IEnumerable<FoldSegment> GetStartFoldings(DocumentLine line)
		{
			return line == null ? Enumerable.Empty<FoldSegment>() : foldSegments.Where(f => f.StartLine.LineNumber == line.LineNumber);
		}

		internal void ApplyFolding()
		{
			Buffer.RemoveTag(FoldTag, Buffer.StartIter, Buffer.EndIter);
			// whole lines are hidden: GTK 2 does not join lines across a hidden line break
			foreach (FoldSegment f in foldSegments.Where(f => f.IsFolded))
			{
				DocumentLine start = f.StartLine, end = f.EndLine;
				if (end.LineNumber > start.LineNumber)
					Buffer.ApplyTag(FoldTag, IterAt(start.EndOffsetIncludingDelimiter), IterAt(end.EndOffsetIncludingDelimiter));
			}
			RaiseUpdated();
		}
		#endregion

		#region updates
		public void RequestUpdate(DocumentUpdateRequest request)
		{
			updateRequests.Add(request);
		}

		/// <summary>Carries out the requested updates.</summary>
		public void CommitDocumentUpdate()
		{
			List<DocumentUpdateRequest> requests = new List<DocumentUpdateRequest>(updateRequests);
			updateRequests.Clear();
			foreach (DocumentUpdateRequest request in requests)
				request.Update(this);
		}

		public void CommitMultipleLineUpdate(int start, int end)
		{
			RaiseUpdated();
		}

		internal void RaiseUpdated()
		{
			if (Updated != null)
				Updated(this, EventArgs.Empty);
		}
		#endregion

		#region highlighting
		internal bool DarkColors
		{
			get { return darkColors; }
			set
			{
				if (darkColors == value)
					return;
				darkColors = value;
				HighlightFrom(0);
			}
		}

		/// <summary>Re-colours the text from the given offset on, once the main loop is idle.</summary>
		void HighlightFrom(int offset)
		{
			highlightFrom = Math.Min(highlightFrom, Math.Max(0, offset));
			if (SyntaxMode == null || highlightIdle != 0)
				return;
			highlightIdle = GLib.Idle.Add(delegate
			{
				highlightIdle = 0;
				int from = highlightFrom;
				highlightFrom = int.MaxValue;
				if (SyntaxMode != null)
					SyntaxMode.Highlight(this, darkColors, from);
				return false;
			});
		}
		#endregion
	}
}
