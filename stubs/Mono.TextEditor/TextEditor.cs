// Stands in for Mono.TextEditor.TextEditor (MonoDevelop's editor widget): here a Gtk.TextView showing a
// TextDocument, with margins (icons, line numbers, folds, the caller's own) in the view's left border window,
// line markers, tooltips, search highlighting, caret pulse and bracket matching.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gtk;

namespace Mono.TextEditor
{
	/// <summary>
	/// A text editor widget. Typing, selecting, clipboard and undo work through Gtk.TextView and the document;
	/// the members here add the Mono.TextEditor view of it (1-based lines and columns, caret, selections, margins,
	/// markers).
	/// </summary>
	public class TextEditor : TextView
	{
		TextDocument document;
		TextEditorOptions options;
		readonly Caret caret;
		// read by reflection (CodeListingView.GetMargins): keep the name
		readonly List<Margin> margins;
		readonly IconMargin iconMargin;
		readonly TextViewMargin textViewMargin;
		readonly List<ITooltipProvider> tooltipProviders = new List<ITooltipProvider>();
		readonly Dictionary<string, object> data = new Dictionary<string, object>();
		TextEditorData editorData;
		TextTag searchTag;
		string searchPattern;
		bool highlightSearchPattern = true, isCaseSensitive, isWholeWordOnly;
		bool hadSelection;
		int selStart, selEnd;
		double pulse;
		double fontHeight = 14, charWidth = 8;
		uint tooltipTimer;
		double mouseX, mouseY;
		Gdk.ModifierType mouseState;
		Gtk.Window tipWindow;
		TooltipItem tipItem;
		int tipOffset;
		internal EditorColors Colors = EditorColors.Light;

		public TextEditor() : this(new TextDocument())
		{
		}

		TextEditor(TextDocument document) : base(document.Buffer)
		{
			caret = new Caret(this);
			iconMargin = new IconMargin(this);
			textViewMargin = new TextViewMargin(this);
			margins = new List<Margin> { iconMargin, new LineNumberMargin(this), new FoldMarkerMargin(this), textViewMargin };
			WrapMode = WrapMode.None;
			LeftMargin = 4;
			AddEvents((int)(Gdk.EventMask.PointerMotionMask | Gdk.EventMask.LeaveNotifyMask | Gdk.EventMask.ButtonPressMask));
			Attach(document);
			Options = new TextEditorOptions();
		}

		#region document, options, data
		/// <summary>The document shown; several editors may share one.</summary>
		public TextDocument Document
		{
			get { return document; }
			set
			{
				if (value == null || value == document)
					return;
				Detach();
				Buffer = value.Buffer;
				Attach(value);
				ApplyOptions();
			}
		}

		void Attach(TextDocument doc)
		{
			document = doc;
			doc.Buffer.MarkSet += OnMarkSet;
			doc.Buffer.Changed += OnBufferChanged;
			doc.Updated += OnDocumentUpdated;
			searchTag = doc.Buffer.TagTable.Lookup("search");
			if (searchTag == null)
			{
				searchTag = new TextTag("search");
				doc.Buffer.TagTable.Add(searchTag);
			}
		}

		void Detach()
		{
			if (document == null)
				return;
			document.Buffer.MarkSet -= OnMarkSet;
			document.Buffer.Changed -= OnBufferChanged;
			document.Updated -= OnDocumentUpdated;
		}

		public TextEditorOptions Options
		{
			get { return options; }
			set
			{
				if (options != null)
					options.Changed -= OnOptionsChanged;
				options = value ?? new TextEditorOptions();
				options.Changed += OnOptionsChanged;
				ApplyOptions();
			}
		}

		void OnOptionsChanged(object sender, EventArgs e)
		{
			ApplyOptions();
		}

		void ApplyOptions()
		{
			Pango.FontDescription font = Pango.FontDescription.FromString(options.FontName);
			if (font.Size <= 0)
				font.Size = (int)(10 * Pango.Scale.PangoScale);
			font.Size = (int)(font.Size * options.Zoom);
			ModifyFont(font);
			using (Pango.Layout layout = CreatePangoLayout("W"))
			{
				layout.FontDescription = font;
				int w, h;
				layout.GetPixelSize(out w, out h);
				charWidth = w;
				fontHeight = h;
				Pango.TabArray tabs = new Pango.TabArray(1, true);
				tabs.SetTab(0, Pango.TabAlign.Left, w * options.TabSize);
				Tabs = tabs;
			}
			int extra = (int)Math.Max(0, Math.Round((options.LineHeight - 1) * fontHeight));
			PixelsAboveLines = extra / 2;
			PixelsBelowLines = extra - extra / 2;
			Colors = options.IsDark ? EditorColors.Dark : EditorColors.Light;
			ModifyBase(StateType.Normal, EditorColors.ToGdk(Colors.Background));
			ModifyText(StateType.Normal, EditorColors.ToGdk(Colors.Text));
			searchTag.BackgroundGdk = EditorColors.ToGdk(Colors.Search);
			document.DarkColors = options.IsDark;
			margins[0].IsVisible = options.ShowIconMargin;
			margins.OfType<LineNumberMargin>().First().IsVisible = options.ShowLineNumberMargin;
			margins.OfType<FoldMarkerMargin>().First().IsVisible = options.ShowFoldMargin;
			UpdateMargins();
		}

		/// <summary>Values the caller keeps with the editor (e.g. its owner).</summary>
		public Dictionary<string, object> Data { get { return data; } }

		public TextEditorData GetTextEditorData()
		{
			return editorData ?? (editorData = new TextEditorData(this));
		}

		public string Text
		{
			get { return document.Text; }
			set { document.Text = value; }
		}

		public string FileName { get { return document.FileName; } }
		public int LineCount { get { return document.LineCount; } }
		public IEnumerable<DocumentLine> Lines { get { return document.Lines; } }
		public Caret Caret { get { return caret; } }

		/// <summary>When set, the Tab key inserts spaces up to the next tab stop.</summary>
		public bool TabsToSpaces { get; set; }
		#endregion

		#region text access
		public DocumentLine GetLine(int lineNumber) { return document.GetLine(lineNumber); }
		public DocumentLine GetLineByOffset(int offset) { return document.GetLineByOffset(offset); }
		public string GetLineText(int line) { return document.GetLineText(line); }
		public string GetTextAt(int offset, int count) { return document.GetTextAt(offset, count); }
		public string GetTextAt(TextSegment segment) { return document.GetTextAt(segment); }
		public string GetTextBetween(int startOffset, int endOffset) { return document.GetTextBetween(startOffset, endOffset); }
		public DocumentLocation OffsetToLocation(int offset) { return document.OffsetToLocation(offset); }
		public int LocationToOffset(int line, int column) { return document.LocationToOffset(line, column); }

		public void Replace(int offset, int count, string value) { document.Replace(offset, count, value); }

		/// <summary>Replaces the selection (if any) by the text and puts the caret behind it.</summary>
		public void InsertAtCaret(string text)
		{
			document.BeginAtomicUndo();
			DeleteSelectedText();
			int offset = caret.Offset;
			document.Insert(offset, text);
			caret.Offset = offset + text.Length;
			document.EndAtomicUndo();
			ScrollToCaret();
		}
		#endregion

		#region selection
		/// <summary>The selection, or null when nothing is selected. Setting null clears it.</summary>
		public Selection MainSelection
		{
			get
			{
				TextIter a = Buffer.GetIterAtMark(Buffer.SelectionBound), l = Buffer.GetIterAtMark(Buffer.InsertMark);
				if (a.Offset == l.Offset)
					return null;
				return new Selection(document.OffsetToLocation(a.Offset), document.OffsetToLocation(l.Offset));
			}
			set
			{
				if (value == null)
					ClearSelection();
				else
					SetSelection(value.Anchor, value.Lead);
			}
		}

		public bool IsSomethingSelected { get { return Buffer.HasSelection; } }

		/// <summary>The selected range, or an empty range at the caret.</summary>
		public TextSegment SelectionRange
		{
			get
			{
				TextIter a, b;
				if (!Buffer.GetSelectionBounds(out a, out b))
					return new TextSegment(caret.Offset, 0);
				return new TextSegment(a.Offset, b.Offset - a.Offset);
			}
		}

		/// <summary>The selected text, or null when nothing is selected.</summary>
		public string SelectedText
		{
			get { return IsSomethingSelected ? document.GetTextAt(SelectionRange) : null; }
		}

		/// <summary>The lines the selection touches (the caret line when nothing is selected).</summary>
		public IEnumerable<DocumentLine> SelectedLines
		{
			get
			{
				TextSegment r = SelectionRange;
				int first = document.OffsetToLocation(r.Offset).Line, last = document.OffsetToLocation(r.EndOffset).Line;
				if (r.Length > 0 && last > first && document.OffsetToLocation(r.EndOffset).Column == 1)
					last--;
				for (int i = first; i <= last; i++)
					yield return document.GetLine(i);
			}
		}

		/// <summary>The offset where the selection started; the caret is its other end.</summary>
		public int SelectionAnchor
		{
			get { return Buffer.GetIterAtMark(Buffer.SelectionBound).Offset; }
			set { Buffer.MoveMark(Buffer.SelectionBound, document.IterAt(value)); }
		}

		public event EventHandler SelectionChanged;

		public void SetSelection(int anchorOffset, int leadOffset)
		{
			Buffer.SelectRange(document.IterAt(leadOffset), document.IterAt(anchorOffset));
			caret.CheckMoved();
			CheckSelection();
		}

		public void SetSelection(DocumentLocation anchor, DocumentLocation lead)
		{
			SetSelection(document.LocationToOffset(anchor), document.LocationToOffset(lead));
		}

		public void SetSelection(int anchorLine, int anchorColumn, int leadLine, int leadColumn)
		{
			SetSelection(new DocumentLocation(anchorLine, anchorColumn), new DocumentLocation(leadLine, leadColumn));
		}

		internal void ClearSelection()
		{
			Buffer.PlaceCursor(Buffer.GetIterAtMark(Buffer.InsertMark));
			CheckSelection();
		}

		internal void DeleteSelectedText()
		{
			if (!IsSomethingSelected)
				return;
			TextSegment r = SelectionRange;
			document.Remove(r.Offset, r.Length);
		}

		void CheckSelection()
		{
			TextSegment r = SelectionRange;
			bool has = r.Length > 0;
			if (has == hadSelection && (!has || (r.Offset == selStart && r.EndOffset == selEnd)))
				return;
			hadSelection = has;
			selStart = r.Offset;
			selEnd = r.EndOffset;
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
		}

		void OnMarkSet(object o, MarkSetArgs args)
		{
			if (args.Mark == Buffer.InsertMark || args.Mark == Buffer.SelectionBound)
			{
				caret.CheckMoved();
				CheckSelection();
				QueueDraw();
			}
		}

		void OnBufferChanged(object sender, EventArgs e)
		{
			caret.CheckMoved();
			CheckSelection();
			UpdateMargins();
			if (highlightSearchPattern && !string.IsNullOrEmpty(searchPattern))
				UpdateSearchHighlight();
		}

		void OnDocumentUpdated(object sender, EventArgs e)
		{
			UpdateMargins();
			QueueDraw();
		}
		#endregion

		#region search
		/// <summary>The text searched for; its matches are highlighted while HighlightSearchPattern is set.</summary>
		public string SearchPattern
		{
			get { return searchPattern; }
			set
			{
				searchPattern = value;
				UpdateSearchHighlight();
			}
		}

		public bool HighlightSearchPattern
		{
			get { return highlightSearchPattern; }
			set
			{
				highlightSearchPattern = value;
				UpdateSearchHighlight();
			}
		}

		public bool IsCaseSensitive
		{
			get { return isCaseSensitive; }
			set { isCaseSensitive = value; UpdateSearchHighlight(); }
		}

		public bool IsWholeWordOnly
		{
			get { return isWholeWordOnly; }
			set { isWholeWordOnly = value; UpdateSearchHighlight(); }
		}

		Regex SearchRegex(RegexOptions options)
		{
			string pattern = Regex.Escape(searchPattern);
			if (isWholeWordOnly)
				pattern = @"\b" + pattern + @"\b";
			return new Regex(pattern, options | (isCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase));
		}

		void UpdateSearchHighlight()
		{
			if (document == null)
				return;
			Buffer.RemoveTag(searchTag, Buffer.StartIter, Buffer.EndIter);
			if (!highlightSearchPattern || string.IsNullOrEmpty(searchPattern))
				return;
			foreach (Match m in SearchRegex(RegexOptions.None).Matches(document.Text))
				Buffer.ApplyTag(searchTag, document.IterAt(m.Index), document.IterAt(m.Index + m.Length));
		}

		/// <summary>The next match of SearchPattern after the selection (or caret), going round at the end; null if none.</summary>
		public SearchResult FindNext(bool setSelection)
		{
			return Find(setSelection, false);
		}

		/// <summary>The previous match of SearchPattern before the selection (or caret), going round at the start; null if none.</summary>
		public SearchResult FindPrevious(bool setSelection)
		{
			return Find(setSelection, true);
		}

		SearchResult Find(bool setSelection, bool backward)
		{
			if (string.IsNullOrEmpty(searchPattern))
				return null;
			string text = document.Text;
			TextSegment sel = SelectionRange;
			Regex regex = SearchRegex(backward ? RegexOptions.RightToLeft : RegexOptions.None);
			Match m = regex.Match(text, backward ? sel.Offset : sel.EndOffset);
			bool wrapped = !m.Success;
			if (wrapped)
				m = regex.Match(text, backward ? text.Length : 0);
			if (!m.Success)
				return null;
			if (setSelection)
			{
				SetSelection(m.Index, m.Index + m.Length);
				ScrollToCaret();
			}
			return new SearchResult(m.Index, m.Length, wrapped);
		}
		#endregion

		#region caret and scrolling
		public void ScrollToCaret()
		{
			ScrollMarkOnscreen(Buffer.InsertMark);
		}

		public void CenterToCaret()
		{
			ScrollToMark(Buffer.InsertMark, 0, true, 0, 0.5);
		}

		public void SetCaretTo(int line, int column)
		{
			caret.Location = new DocumentLocation(line, column);
			CenterToCaret();
		}

		/// <summary>Flashes a shrinking frame around the caret so the user sees where it is.</summary>
		public void StartCaretPulseAnimation()
		{
			pulse = 1.0;
			GLib.Timeout.Add(30, delegate
			{
				pulse -= 0.08;
				QueueDraw();
				return pulse > 0;
			});
		}

		/// <summary>Handles a key as if it had been typed into the editor (edits only where the user may edit).</summary>
		public void SimulateKeyPress(Gdk.Key key, uint unicodeKey, Gdk.ModifierType modifier)
		{
			switch (key)
			{
				case Gdk.Key.Left: caret.Offset = Math.Max(0, caret.Offset - 1); return;
				case Gdk.Key.Right: caret.Offset = caret.Offset + 1; return;
				case Gdk.Key.Up: caret.Line = Math.Max(1, caret.Line - 1); return;
				case Gdk.Key.Down: caret.Line = Math.Min(LineCount, caret.Line + 1); return;
				case Gdk.Key.Home: caret.Column = 1; return;
				case Gdk.Key.End: caret.Column = GetLine(caret.Line).Length + 1; return;
			}
			if (!GetTextEditorData().CanEditSelection)
				return;
			switch (key)
			{
				case Gdk.Key.BackSpace:
					if (IsSomethingSelected)
						DeleteSelectedText();
					else if (caret.Offset > 0)
						document.Remove(caret.Offset - 1, 1);
					return;
				case Gdk.Key.Delete:
					DeleteActions.Delete(GetTextEditorData());
					return;
				case Gdk.Key.Return:
				case Gdk.Key.KP_Enter:
					InsertAtCaret(options.DefaultEolMarker);
					return;
				case Gdk.Key.Tab:
					InsertAtCaret(TabsToSpaces ? new string(' ', options.TabSize) : "\t");
					return;
			}
			// a key value (keysym) is turned into its character; below 0x100 both are the same
			uint ch = unicodeKey > 0xff && Gdk.Keyval.ToUnicode(unicodeKey) != 0 ? Gdk.Keyval.ToUnicode(unicodeKey) : unicodeKey;
			if (ch >= 0x20 && (modifier & Gdk.ModifierType.ControlMask) == 0)
				InsertAtCaret(char.ConvertFromUtf32((int)ch));
		}

		protected override bool OnKeyPressEvent(Gdk.EventKey evnt)
		{
			HideTooltip();
			if (TabsToSpaces && evnt.Key == Gdk.Key.Tab && (evnt.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask)) == 0)
			{
				if (document.CanEdit(caret.Line))
					InsertAtCaret(new string(' ', options.TabSize - (caret.Column - 1) % options.TabSize));
				return true;
			}
			return base.OnKeyPressEvent(evnt);
		}
		#endregion

		#region geometry
		/// <summary>The height of one line in pixels.</summary>
		public double LineHeight { get { return fontHeight + PixelsAboveLines + PixelsBelowLines; } }

		internal double CharWidth { get { return charWidth; } }

		public double GetLineHeight(int lineNumber)
		{
			DocumentLine line = GetLine(lineNumber);
			if (line == null)
				return LineHeight;
			int y, h;
			GetLineYrange(Buffer.GetIterAtOffset(line.Offset), out y, out h);
			return h > 0 ? h : LineHeight;
		}

		/// <summary>The top left of the location's character in the coordinates of the editor's window.</summary>
		public Cairo.Point LocationToPoint(DocumentLocation location)
		{
			Gdk.Rectangle r = GetIterLocation(document.IterAt(document.LocationToOffset(location)));
			int x, y;
			BufferToWindowCoords(TextWindowType.Widget, r.X, r.Y, out x, out y);
			return new Cairo.Point(x, y);
		}

		/// <summary>The 1-based line at a y position of the margin window.</summary>
		internal int YToLine(double y)
		{
			int bx, by, top;
			TextIter it;
			WindowToBufferCoords(TextWindowType.Left, 0, (int)y, out bx, out by);
			GetLineAtY(out it, by, out top);
			return it.Line + 1;
		}

		/// <summary>Calls back for every line shown: the line, its top in window coordinates and its height.</summary>
		void ForEachVisibleLine(TextWindowType window, Action<DocumentLine, int, int> action)
		{
			Gdk.Rectangle visible = VisibleRect;
			TextIter it;
			int top;
			GetLineAtY(out it, visible.Y, out top);
			while (true)
			{
				int y, h, wx, wy;
				GetLineYrange(it, out y, out h);
				if (y > visible.Bottom)
					break;
				if (h > 0)
				{
					BufferToWindowCoords(window, 0, y, out wx, out wy);
					action(document.GetLine(it.Line + 1), wy, h);
				}
				if (!it.ForwardLine())
					break;
			}
		}
		#endregion

		#region margins
		public IconMargin IconMargin { get { return iconMargin; } }
		public TextViewMargin TextViewMargin { get { return textViewMargin; } }

		/// <summary>The first margin of the given type (or implementing the given interface), or null.</summary>
		public Margin GetMargin(Type marginType)
		{
			return margins.FirstOrDefault(m => marginType.IsInstanceOfType(m));
		}

		public void InsertMargin(int index, Margin margin)
		{
			margins.Insert(index, margin);
			UpdateMargins();
		}

		void UpdateMargins()
		{
			double x = 0;
			foreach (Margin m in margins.Where(m => m != textViewMargin && m.IsVisible))
			{
				m.XOffset = x;
				x += m.Width;
			}
			textViewMargin.XOffset = x;
			if (GetBorderWindowSize(TextWindowType.Left) != (int)x)
				SetBorderWindowSize(TextWindowType.Left, (int)x);
			Gdk.Window left = GetWindow(TextWindowType.Left);
			if (left != null)
				left.InvalidateRect(new Gdk.Rectangle(0, 0, (int)x, Allocation.Height), false);
		}

		protected override bool OnButtonPressEvent(Gdk.EventButton evnt)
		{
			HideTooltip();
			if (evnt.Window == GetWindow(TextWindowType.Left))
			{
				Margin m = margins.FirstOrDefault(g => g != textViewMargin && g.IsVisible && evnt.X >= g.XOffset && evnt.X < g.XOffset + g.Width);
				if (m != null)
					m.MousePressed(new MarginMouseEventArgs(this, evnt.Button, evnt.Y));
				return true;
			}
			return base.OnButtonPressEvent(evnt);
		}

		#endregion

		#region drawing
		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			Gdk.Window left = GetWindow(TextWindowType.Left), text = GetWindow(TextWindowType.Text);
			if (left != null && evnt.Window == left)
			{
				using (Cairo.Context cr = Gdk.CairoHelper.Create(left))
				{
					Cairo.Rectangle area = new Cairo.Rectangle(evnt.Area.X, evnt.Area.Y, evnt.Area.Width, evnt.Area.Height);
					cr.Rectangle(area);
					cr.SetSourceRGB(Colors.MarginBg.R, Colors.MarginBg.G, Colors.MarginBg.B);
					cr.Fill();
					ForEachVisibleLine(TextWindowType.Left, (line, y, h) =>
					{
						foreach (Margin m in margins.Where(g => g != textViewMargin && g.IsVisible).ToList())
							m.Draw(cr, area, line, line.LineNumber, m.XOffset, y, h);
					});
				}
				return true;
			}
			if (text == null || evnt.Window != text)
				return base.OnExposeEvent(evnt);
			int width, height;
			text.GetSize(out width, out height);
			using (Cairo.Context cr = Gdk.CairoHelper.Create(text))
				DrawBackgrounds(cr, width);
			bool result = base.OnExposeEvent(evnt);
			using (Cairo.Context cr = Gdk.CairoHelper.Create(text))
				DrawOverlays(cr, width, height);
			return result;
		}

		void DrawBackgrounds(Cairo.Context cr, int width)
		{
			int caretLine = caret.Line;
			TextSegment sel = SelectionRange;
			ForEachVisibleLine(TextWindowType.Text, (line, y, h) =>
			{
				if (options.HighlightCaretLine && line.LineNumber == caretLine && sel.Length == 0)
				{
					cr.Rectangle(0, y, width, h);
					cr.SetSourceRGB(Colors.CaretLine.R, Colors.CaretLine.G, Colors.CaretLine.B);
					cr.Fill();
				}
				foreach (IBackgroundMarker marker in line.Markers.OfType<IBackgroundMarker>().ToList())
				{
					using (Pango.Layout layout = CreatePangoLayout(line.Length > 0 ? document.GetTextAt(line.Segment) : string.Empty))
					{
						bool drawBg = false;
						marker.DrawBackground(this, cr, new TextViewMargin.LayoutWrapper(layout), sel.Offset, sel.EndOffset,
							line.Offset, line.EndOffset, y, 0, width, ref drawBg);
					}
				}
			});
		}

		void DrawOverlays(Cairo.Context cr, int width, int height)
		{
			int lastBottom = 0;
			ForEachVisibleLine(TextWindowType.Text, (line, y, h) =>
			{
				lastBottom = y + h;
				foreach (IExtendingTextMarker marker in line.Markers.OfType<IExtendingTextMarker>().ToList())
					marker.Draw(this, cr, line.LineNumber, new Cairo.Rectangle(0, y, width, h));
				foreach (FoldSegment fold in document.GetStartFoldings(line).Where(f => f.IsFolded).Take(1))
					DrawFoldDescription(cr, line, fold, y, h);
				if (options.ShowSpaces || options.ShowTabs || options.ShowEolMarkers)
					DrawWhitespace(cr, line);
			});
			if (options.ShowInvalidLines && lastBottom < height)
			{
				cr.SetSourceRGB(Colors.LineNumber.R, Colors.LineNumber.G, Colors.LineNumber.B);
				for (double y = lastBottom; y < height; y += LineHeight)
				{
					using (Pango.Layout layout = CreatePangoLayout("~"))
					{
						cr.MoveTo(LeftMargin, y);
						Pango.CairoHelper.ShowLayout(cr, layout);
					}
				}
			}
			if (options.HighlightMatchingBracket)
				DrawMatchingBracket(cr);
			if (pulse > 0)
			{
				Gdk.Rectangle r = CharRectangle(caret.Offset);
				double grow = pulse * 12;
				cr.Rectangle(r.X - grow, r.Y - grow, 2 + 2 * grow, r.Height + 2 * grow);
				cr.SetSourceRGBA(Colors.Bracket.R, Colors.Bracket.G, Colors.Bracket.B, pulse);
				cr.LineWidth = 2;
				cr.Stroke();
			}
		}

		void DrawFoldDescription(Cairo.Context cr, DocumentLine line, FoldSegment fold, int y, int h)
		{
			Gdk.Rectangle r = CharRectangle(line.EndOffset);
			using (Pango.Layout layout = CreatePangoLayout(fold.Description ?? "..."))
			{
				int w, lh;
				layout.GetPixelSize(out w, out lh);
				cr.Rectangle(r.X + 4.5, y + 1.5, w + 6, h - 3);
				cr.SetSourceRGB(Colors.FoldText.R, Colors.FoldText.G, Colors.FoldText.B);
				cr.LineWidth = 1;
				cr.Stroke();
				cr.MoveTo(r.X + 8, y + (h - lh) / 2);
				Pango.CairoHelper.ShowLayout(cr, layout);
			}
		}

		/// <summary>Marks spaces with dots, tabs with arrows and line ends with a pilcrow, as the options ask.</summary>
		void DrawWhitespace(Cairo.Context cr, DocumentLine line)
		{
			Cairo.Color c = Colors.LineNumber;
			cr.SetSourceRGBA(c.R, c.G, c.B, 0.7);
			cr.LineWidth = 1;
			string text = line.Length > 0 ? document.GetTextAt(line.Segment) : string.Empty;
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] != ' ' && text[i] != '\t')
					continue;
				Gdk.Rectangle r = CharRectangle(line.Offset + i);
				double cy = r.Y + r.Height / 2.0;
				if (text[i] == ' ' && options.ShowSpaces)
				{
					cr.Rectangle(r.X + r.Width / 2.0 - 1, cy - 1, 2, 2);
					cr.Fill();
				}
				else if (text[i] == '\t' && options.ShowTabs)
				{
					cr.MoveTo(r.X + 2, cy);
					cr.LineTo(r.X + r.Width - 2, cy);
					cr.MoveTo(r.X + r.Width - 5, cy - 3);
					cr.LineTo(r.X + r.Width - 2, cy);
					cr.LineTo(r.X + r.Width - 5, cy + 3);
					cr.Stroke();
				}
			}
			if (options.ShowEolMarkers && line.LineNumber < document.LineCount)
			{
				Gdk.Rectangle r = CharRectangle(line.EndOffset);
				using (Pango.Layout layout = CreatePangoLayout("\u00b6"))
				{
					cr.MoveTo(r.X + 1, r.Y + PixelsAboveLines);
					Pango.CairoHelper.ShowLayout(cr, layout);
				}
			}
		}

		/// <summary>The rectangle of the character at an offset, in text window coordinates.</summary>
		Gdk.Rectangle CharRectangle(int offset)
		{
			Gdk.Rectangle r = GetIterLocation(document.IterAt(offset));
			int x, y;
			BufferToWindowCoords(TextWindowType.Text, r.X, r.Y, out x, out y);
			return new Gdk.Rectangle(x, y, Math.Max(r.Width, (int)charWidth), r.Height);
		}

		void DrawMatchingBracket(Cairo.Context cr)
		{
			const string open = "([{", close = ")]}";
			int offset = caret.Offset, match = -1, at = -1;
			foreach (int o in new[] { offset, offset - 1 })
			{
				if (o < 0 || o >= document.TextLength)
					continue;
				char c = document.GetCharAt(o);
				int i = open.IndexOf(c), j = close.IndexOf(c);
				if (i >= 0)
					match = FindBracket(o, open[i], close[i], 1);
				else if (j >= 0)
					match = FindBracket(o, close[j], open[j], -1);
				if (match >= 0)
				{
					at = o;
					break;
				}
			}
			if (match < 0)
				return;
			cr.SetSourceRGB(Colors.Bracket.R, Colors.Bracket.G, Colors.Bracket.B);
			cr.LineWidth = 1;
			foreach (int o in new[] { at, match })
			{
				Gdk.Rectangle r = CharRectangle(o);
				cr.Rectangle(r.X + 0.5, r.Y + 0.5, r.Width - 1, r.Height - 1);
			}
			cr.Stroke();
		}

		int FindBracket(int offset, char self, char other, int step)
		{
			// searches a window of 20000 characters at most
			int depth = 0, limit = 20000;
			for (int o = offset; o >= 0 && o < document.TextLength && limit-- > 0; o += step)
			{
				char c = document.GetCharAt(o);
				if (c == self)
					depth++;
				else if (c == other && --depth == 0)
					return o;
			}
			return -1;
		}
		#endregion

		#region tooltips
		/// <summary>Asks the provider for a tooltip whenever the mouse rests over the text.</summary>
		public void AddTooltipProvider(ITooltipProvider provider)
		{
			tooltipProviders.Add(provider);
		}

		/// <summary>
		/// The selection stays when another widget takes the X primary selection (a text view would
		/// drop it), as in the editor this replaces: the buffer does not follow the primary selection.
		/// </summary>
		protected override void OnRealized()
		{
			base.OnRealized();
			Buffer.RemoveSelectionClipboard(GetClipboard(Gdk.Selection.Primary));
		}

		protected override void OnUnrealized()
		{
			// Given back: the text view removes it again when it is unrealized.
			Buffer.AddSelectionClipboard(GetClipboard(Gdk.Selection.Primary));
			base.OnUnrealized();
		}

		protected override bool OnMotionNotifyEvent(Gdk.EventMotion evnt)
		{
			bool result = base.OnMotionNotifyEvent(evnt);
			if (tooltipProviders.Count == 0 || evnt.Window != GetWindow(TextWindowType.Text))
				return result;
			mouseX = evnt.X;
			mouseY = evnt.Y;
			mouseState = evnt.State;
			int offset = OffsetAtMouse();
			if (tipItem != null && offset != tipOffset && !tipItem.ItemSegment.Contains(offset))
				HideTooltip();
			if (tooltipTimer != 0)
				GLib.Source.Remove(tooltipTimer);
			tooltipTimer = GLib.Timeout.Add(500, delegate
			{
				tooltipTimer = 0;
				ShowTooltip();
				return false;
			});
			return result;
		}

		protected override bool OnLeaveNotifyEvent(Gdk.EventCrossing evnt)
		{
			if (tooltipTimer != 0)
			{
				GLib.Source.Remove(tooltipTimer);
				tooltipTimer = 0;
			}
			if (tipWindow != null && evnt.Mode == Gdk.CrossingMode.Normal && !IsTipInteractive())
				HideTooltip();
			return base.OnLeaveNotifyEvent(evnt);
		}

		int OffsetAtMouse()
		{
			int bx, by;
			WindowToBufferCoords(TextWindowType.Text, (int)mouseX, (int)mouseY, out bx, out by);
			return GetIterAtLocation(bx, by).Offset;
		}

		ITooltipProvider tipProvider;

		bool IsTipInteractive()
		{
			return tipProvider != null && tipProvider.IsInteractive(this, tipWindow);
		}

		void ShowTooltip()
		{
			if (tipWindow != null || !IsRealized)
				return;
			int offset = OffsetAtMouse();
			foreach (ITooltipProvider provider in tooltipProviders)
			{
				// As in the editor this replaces, a provider that fails shows no tooltip; the
				// failure is logged and does not reach the main loop.
				TooltipItem item;
				try
				{
					item = provider.GetItem(this, offset);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("Exception in tooltip provider " + provider + " GetItem: " + e.Message);
					continue;
				}
				if (item == null)
					continue;
				Gtk.Window window = provider.CreateTooltipWindow(this, offset, mouseState, item);
				if (window == null)
					continue;
				int requiredWidth, ox, oy;
				double xalign;
				provider.GetRequiredPosition(this, window, out requiredWidth, out xalign);
				GetWindow(TextWindowType.Text).GetOrigin(out ox, out oy);
				int x = ox + (int)mouseX - (int)(requiredWidth * xalign);
				x = Math.Max(0, Math.Min(x, Screen.Width - requiredWidth));
				window.Move(x, oy + (int)mouseY + (int)LineHeight);
				window.ShowAll();
				tipWindow = window;
				tipItem = item;
				tipOffset = offset;
				tipProvider = provider;
				if (provider.IsInteractive(this, window))
					window.LeaveNotifyEvent += delegate { HideTooltip(); };
				return;
			}
		}

		void HideTooltip()
		{
			if (tipWindow != null)
				tipWindow.Destroy();
			tipWindow = null;
			tipItem = null;
			tipProvider = null;
		}

		protected override void OnDestroyed()
		{
			HideTooltip();
			if (tooltipTimer != 0)
				GLib.Source.Remove(tooltipTimer);
			tooltipTimer = 0;
			Detach();
			base.OnDestroyed();
		}
		#endregion
	}
}
