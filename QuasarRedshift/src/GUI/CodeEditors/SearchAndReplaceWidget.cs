using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Gtk;
using Mono.TextEditor;
using Mono.Unix;
using Quasar.Redshift.GUI.Widgets;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// The find (and replace) bar under an editor. The search pattern lives in the editor
	/// (TextEditor.SearchPattern), so the static FindNext and FindPrevious also serve editors
	/// without a bar. Closing the bar (Escape or its close button) destroys it.
	/// </summary>
	public class SearchAndReplaceWidget : HBox
	{
		const int MaxHistory = 20;
		static readonly List<string> searchHistory = new List<string>();

		readonly TextEditor textEditor;
		readonly ComboBoxEntry searchEntry;
		readonly Entry replaceEntry;
		readonly CheckButton caseSensitive, wholeWord;
		readonly HBox replaceBox;
		readonly Label statusLabel;

		/// <summary>
		/// The search engine: "regex" when patterns are regular expressions. The editor searches
		/// plain text, so a selection taken as pattern is used as it is.
		/// </summary>
		public static string SearchEngine { get; set; } = "default";

		public SearchAndReplaceWidget(TextEditor textEditor, RoundedFrame frame) : base(false, 4)
		{
			this.textEditor = textEditor;

			searchEntry = new ComboBoxEntry(searchHistory.ToArray());
			searchEntry.Entry.Activated += (sender, e) => FindNext(textEditor);
			searchEntry.Entry.Changed += (sender, e) =>
			{
				textEditor.SearchPattern = searchEntry.Entry.Text;
				textEditor.HighlightSearchPattern = true;
			};
			searchEntry.Entry.KeyPressEvent += Entry_KeyPressEvent;
			caseSensitive = new CheckButton(Catalog.GetString("Match case")) { Active = textEditor.IsCaseSensitive };
			caseSensitive.Toggled += (sender, e) => textEditor.IsCaseSensitive = caseSensitive.Active;
			wholeWord = new CheckButton(Catalog.GetString("Whole word")) { Active = textEditor.IsWholeWordOnly };
			wholeWord.Toggled += (sender, e) => textEditor.IsWholeWordOnly = wholeWord.Active;

			PackStart(new Label(Catalog.GetString("Find:")), false, false, 0);
			PackStart(searchEntry, true, true, 0);
			PackStart(MakeButton(Stock.GoDown, Catalog.GetString("Find next"), () => FindNext(textEditor)), false, false, 0);
			PackStart(MakeButton(Stock.GoUp, Catalog.GetString("Find previous"), () => FindPrevious(textEditor)), false, false, 0);
			PackStart(caseSensitive, false, false, 0);
			PackStart(wholeWord, false, false, 0);

			replaceEntry = new Entry();
			replaceEntry.Activated += (sender, e) => Replace();
			replaceEntry.KeyPressEvent += Entry_KeyPressEvent;
			replaceBox = new HBox(false, 4);
			replaceBox.PackStart(new Label(Catalog.GetString("Replace:")), false, false, 0);
			replaceBox.PackStart(replaceEntry, true, true, 0);
			var replaceButton = new Button(Catalog.GetString("Replace"));
			replaceButton.Clicked += (sender, e) => Replace();
			var replaceAllButton = new Button(Catalog.GetString("Replace all"));
			replaceAllButton.Clicked += (sender, e) => ReplaceAll();
			replaceBox.PackStart(replaceButton, false, false, 0);
			replaceBox.PackStart(replaceAllButton, false, false, 0);
			replaceBox.NoShowAll = true;
			PackStart(replaceBox, true, true, 0);

			statusLabel = new Label();
			PackStart(statusLabel, false, false, 4);
			PackEnd(MakeButton(Stock.Close, Catalog.GetString("Close"), Destroy), false, false, 0);
		}

		static Button MakeButton(string stockId, string tooltip, System.Action action)
		{
			var button = new Button(new Image(stockId, IconSize.Menu)) { Relief = ReliefStyle.None, TooltipText = tooltip, FocusOnClick = false };
			button.Clicked += (sender, e) => action();
			return button;
		}

		[GLib.ConnectBefore]
		void Entry_KeyPressEvent(object o, KeyPressEventArgs args)
		{
			if (args.Event.Key == Gdk.Key.Escape)
			{
				args.RetVal = true;
				Destroy();
			}
		}

		/// <summary>Whether the bar shows the replace part.</summary>
		public bool IsReplaceMode
		{
			get { return replaceBox.Visible; }
			set
			{
				replaceBox.Visible = value;
				// ShowAll stops at a widget marked NoShowAll: the box's children are shown one by one.
				if (value)
					foreach (Widget child in replaceBox.Children)
						child.ShowAll();
			}
		}

		/// <summary>Whether the search field has the keyboard focus.</summary>
		public bool SearchFocused { get { return searchEntry.Entry.HasFocus; } }

		/// <summary>Gives the search field (or the replace field in replace mode) the focus.</summary>
		public void Focus()
		{
			if (IsReplaceMode && searchEntry.Entry.Text.Length > 0)
				replaceEntry.GrabFocus();
			else
				searchEntry.Entry.GrabFocus();
		}

		/// <summary>Takes the editor's selection as search pattern.</summary>
		public void SetSearchPattern()
		{
			if (textEditor.IsSomethingSelected)
			{
				textEditor.SearchPattern = FormatPatternToSelectionOption(textEditor.SelectedText, SearchEngine == "regex");
				UpdateSearchHistory(textEditor.SearchPattern);
			}
		}

		/// <summary>Shows the editor's search pattern in the search field.</summary>
		public void UpdateSearchPattern()
		{
			searchEntry.Entry.Text = textEditor.SearchPattern ?? string.Empty;
			searchEntry.Entry.SelectRegion(0, -1);
		}

		/// <summary>Replaces the selected match and selects the next one.</summary>
		public void Replace()
		{
			if (textEditor.Document.ReadOnly)
				return;
			UpdateSearchHistory(searchEntry.Entry.Text);
			if (textEditor.IsSomethingSelected && IsMatch(textEditor.SelectedText))
			{
				TextSegment sel = textEditor.SelectionRange;
				textEditor.Replace(sel.Offset, sel.Length, replaceEntry.Text);
				textEditor.SetSelection(sel.Offset + replaceEntry.Text.Length, sel.Offset + replaceEntry.Text.Length);
			}
			ShowResult(FindNext(textEditor));
		}

		/// <summary>Replaces every match, as one undo step.</summary>
		public void ReplaceAll()
		{
			if (textEditor.Document.ReadOnly || string.IsNullOrEmpty(textEditor.SearchPattern))
				return;
			UpdateSearchHistory(searchEntry.Entry.Text);
			string pattern = Regex.Escape(textEditor.SearchPattern);
			if (textEditor.IsWholeWordOnly)
				pattern = @"\b" + pattern + @"\b";
			var regex = new Regex(pattern, textEditor.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
			var matches = regex.Matches(textEditor.Text);
			using (textEditor.Document.OpenUndoGroup())
			{
				for (int i = matches.Count - 1; i >= 0; i--)
					textEditor.Replace(matches[i].Index, matches[i].Length, replaceEntry.Text);
			}
			statusLabel.Text = string.Format(Catalog.GetString("{0} replaced"), matches.Count);
		}

		bool IsMatch(string text)
		{
			return string.Compare(text, textEditor.SearchPattern, !textEditor.IsCaseSensitive) == 0;
		}

		void ShowResult(SearchResult result)
		{
			statusLabel.Text = result == null ? Catalog.GetString("Not found") : result.SearchWrapped ? Catalog.GetString("Wrapped") : string.Empty;
		}

		/// <summary>Selects the next match of the editor's search pattern; null when there is none.</summary>
		public static SearchResult FindNext(TextEditor textEditor)
		{
			UpdateSearchHistory(textEditor.SearchPattern);
			return textEditor.FindNext(true);
		}

		/// <summary>Selects the previous match of the editor's search pattern; null when there is none.</summary>
		public static SearchResult FindPrevious(TextEditor textEditor)
		{
			UpdateSearchHistory(textEditor.SearchPattern);
			return textEditor.FindPrevious(true);
		}

		/// <summary>A selection made into a search pattern (escaped for the regex engine).</summary>
		public static string FormatPatternToSelectionOption(string pattern, bool regexSearch)
		{
			return regexSearch ? Regex.Escape(pattern) : pattern;
		}

		/// <summary>Puts a pattern on top of the search history.</summary>
		public static void UpdateSearchHistory(string pattern)
		{
			if (string.IsNullOrEmpty(pattern))
				return;
			searchHistory.Remove(pattern);
			searchHistory.Insert(0, pattern);
			if (searchHistory.Count > MaxHistory)
				searchHistory.RemoveAt(MaxHistory);
		}
	}
}
