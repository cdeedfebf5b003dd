/*
 * Shows program documentation in a GTK panel. A left notebook holds a filtered contents tree, a
 * filtered keyword index and a full-text search list, and a read-only text view on the right shows
 * the page a DocFormatter renders. Selecting a list row, clicking a link, pressing Enter on a
 * link, and the back, forward and home actions all reach BrowseTo(Hyperlink, bool). That method
 * records history, renders the page, then calls Synchronize to reselect the matching rows. The
 * loaded DocIndex in index feeds the contents and index lists, and the Focused handler retries
 * loading or rebuilding it while it is null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections;
using Gtk;
using System.Collections.Generic;
using Quasar.Redshift.GUI;
using Pango;
using System.ComponentModel;
using Quasar.Redshift.Core;
using Quasar.Redshift.DocSystem;
using Mono.TextEditor;

namespace Quasar.Redshift
{
	[System.ComponentModel.ToolboxItem(true)]
	public partial class DocumentationBrowserWidget : Gtk.Bin
	{
		/// <summary>
		/// Null until a load or rebuild succeeds; most handlers check it before use.
		/// </summary>
		protected DocIndex index;
		protected TreeStore contentTree;
		protected IconFactory fact;
		
		/// <summary>
		/// Allows one rebuild per pass of the Focused handler. It is set true just before the load
		/// loop and cleared after the rebuild, so the loop runs at most twice.
		/// </summary>
		protected bool tryRebuildDoc = true;
		/// <summary>
		/// Last known hover state, so the text window cursor is changed only when that state flips.
		/// </summary>
		protected bool hoveringOverLink = false;
		protected Gdk.Cursor handCursor, regularCursor;
		/// <summary>
		/// Set by Synchronize while it selects rows itself; the three selection handlers return
		/// early while it is true, so reselecting does not navigate again.
		/// </summary>
		protected bool noUpdates = false;
		/// <summary>
		/// Keeps the missing-folder error dialog to at most one showing per widget.
		/// </summary>
		protected bool docErrorShown = false;
		
		/// <summary>
		/// Page last passed to BrowseTo(Hyperlink, bool), assigned even when rendering fails; the
		/// back and forward actions push it onto the opposite stack.
		/// </summary>
		protected Hyperlink currentPage = null;
		/// <summary>
		/// Stack that raises Changed after Push, Pop and Clear, which the constructor uses to
		/// enable or disable back and forward. These members hide rather than override the base
		/// ones, so calls made through a Stack&lt;Hyperlink&gt; reference raise no event.
		/// </summary>
		protected class History : Stack<Hyperlink>
		{
			public event EventHandler Changed;
			
			public new void Push(Hyperlink obj)
			{
				base.Push(obj);
				if(Changed != null)
					Changed(this, EventArgs.Empty);
			}
			
			public new Hyperlink Pop()
			{
				Hyperlink obj = base.Pop();
				if(Changed != null)
					Changed(this, EventArgs.Empty);
				return obj;
			}
			
			public new void Clear()
			{
				base.Clear();
				if(Changed != null)
					Changed(this, EventArgs.Empty);
			}
		}
		
		[TreeNode]
		protected class ContentTreeNode : TreeNode
		{
			[TreeNodeValue(Column = 0)]
			public string iconName;
			[TreeNodeValue(Column = 1)]
			public string title;
			[TreeNodeValue(Column = 2)]
			public WeakRef<ContentNode> contentNode;
			
			public ContentTreeNode(string iconName, string title, ContentNode contentNode)
			{
				this.iconName = iconName;
				this.title = title;
				this.contentNode = (WeakRef<ContentNode>)contentNode;
			}
		}
		
		/// <summary>
		/// Row type for both the index and the search list. name is plain text in the index list
		/// and Pango markup in the search list, and pointer is the page opened when the row is
		/// selected.
		/// </summary>
		[TreeNode(ListOnly = true)]
		protected class IndexNode : TreeNode
		{
			[TreeNodeValue(Column = 0)]
			public string name;
			[TreeNodeValue(Column = 1)]
			public Hyperlink pointer;
			
			public IndexNode(string name, Hyperlink pointer)
			{
				this.name = name;
				this.pointer = pointer;
			}
		}
		
		/// <summary>
		/// Data attached to the "Send feedback" link under each page; FollowIfLink tells it apart
		/// from page links by its type and opens the feedback dialog for the page it holds.
		/// </summary>
		protected class FeedbackLinkInfo
		{
			public Hyperlink pointer;
			
			public FeedbackLinkInfo(Hyperlink pointer)
			{
				this.pointer = pointer;
			}
		}
		
		protected DocFormatter formatter;
		/// <summary>
		/// One-entry cache used by RequestDocument, matched by file name.
		/// </summary>
		protected DocFileItem lastRequested;

		protected History backwardHistory = new History();
		protected History forwardHistory = new History();

		public DocumentationBrowserWidget()
		{
			// Build must run first because it creates every widget and action wired up below.
			this.Build();
			Focused += DocumentationBrowserWidget_Focused;
			
			contentTree = new TreeStore (typeof(ContentTreeNode));
			tvContents.Model = contentTree;
			formatter = new DocFormatter(new TextViewDocFormatterProvider(textview));
			// Links the formatter produces, and the documents it needs, are routed back into this
			// widget.
			formatter.BrowseTo = BrowseTo;
			formatter.RequestDocument = RequestDocument;
			
			{
				// Back and forward start disabled, and the History events enable each one only
				// while its stack is non-empty, so their handlers never Pop an empty stack.
				goBackAction.Sensitive = false;
				goForwardAction.Sensitive = false;
				goUpAction.Sensitive = false;
				addFavorites.Sensitive = false;
				findAction.Sensitive = false;
				homeAction.Activated += homeAction_Activated;
				entryContentsSearch.Changed += entryContentsSearch_Changed;
				
				backwardHistory.Changed += delegate {
					goBackAction.Sensitive = backwardHistory.Count > 0;
				};
				forwardHistory.Changed += delegate {
					goForwardAction.Sensitive = forwardHistory.Count > 0;
				};
				
				goBackAction.Activated += delegate {
					// The current page goes onto the opposite stack, and recordHistory is false so
					// BrowseTo neither clears the forward stack nor pushes a second time.
					forwardHistory.Push(currentPage);
					BrowseTo(backwardHistory.Pop(), false);
				};
				goForwardAction.Activated += delegate {
					backwardHistory.Push(currentPage);
					BrowseTo(forwardHistory.Pop(), false);
				};
				
				fact = new IconFactory();
				// These keys are stock ids; UpdateContent stores such names in
				// ContentTreeNode.iconName, and the pixbuf cell function assigns them to StockId.
				fact.Add("Icon.Help.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Help.png")));
				fact.Add("Icon.Struct.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Struct.png")));
				fact.Add("Icon.Field.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Field.png")));
			}
			
			// Contents
			{
				// Cleared so the expose handler draws the grey hint instead of the "search" text
				// set in Build.
				entryContentsSearch.Text = string.Empty;
				
				entryContentsSearch.ExposeEvent += entryContentsSearch_ExposeEvent;
				entryContentsSearch.Changed += entryContentsSearch_Changed;
				
				{
					// One column holding an icon renderer and a text renderer; both cell functions
					// read the whole ContentTreeNode from model column 0.
					TreeViewColumn column = GtkExtensions.NewColumn("Name", 160);
					
					CellRendererPixbuf renIcon = new CellRendererPixbuf();
					column.PackStart(renIcon, false);
					column.SetCellDataFunc(renIcon, delegate (TreeViewColumn column1, CellRenderer cell, TreeModel model, TreeIter iter) {
						ContentTreeNode node = ((ContentTreeNode)model.GetValue(iter, 0));
						CellRendererPixbuf cellImg = cell as CellRendererPixbuf;
						if (cellImg != null) {
							cellImg.StockId = node.iconName;
						}
						UpdateLayout(cellImg, node);
					});
					
					CellRendererText ren = new CellRendererText();
					column.PackStart(ren, true);
					column.SetCellDataFunc(ren, delegate (TreeViewColumn column1, CellRenderer cell, TreeModel model, TreeIter iter) {
						ContentTreeNode node = ((ContentTreeNode)model.GetValue(iter, 0));
						CellRendererText cellText = cell as CellRendererText;
						if (cellText != null) {
							// Titles are set as Pango markup, so markup characters in a node name
							// affect how the row is drawn.
							cellText.Markup = node.title;
						}
						UpdateLayout(cellText, node);
					});
					// Long titles end in an ellipsis instead of widening the pane.
					ren.Ellipsize = EllipsizeMode.End;

					tvContents.AppendColumn(column);
				} 
				// Built-in type-ahead is off; filtering goes through the search entry above the
				// tree.
				tvContents.EnableSearch = false;
				tvContents.Selection.Changed += tvContents_SelectionChanged;
			}
			// Index
			{
				entryIndexSearch.Text = string.Empty;
				entryIndexSearch.ExposeEvent += entryIndexSearch_ExposeEvent;
				entryIndexSearch.Changed += entryIndexSearch_Changed;
				
				GtkWorkarounds.SetNodeViewStore(lvIndex, typeof(IndexNode));
				{
					CellRendererText cellKw = new CellRendererText ();
					TreeViewColumn colKw = new TreeViewColumn ();
					colKw.Title = "Name";
					colKw.PackStart (cellKw, true);
					colKw.SetCellDataFunc (cellKw, delegate (Gtk.TreeViewColumn cellColumn, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
						TreePath path = model.GetPath (iter);
						// The row object is fetched from the NodeStore by its path, not read from
						// a model column.
						IndexNode node = (IndexNode)lvIndex.NodeStore.GetNode (path);
						CellRendererText crt = cell as CellRendererText;
						crt.Text = node.name;
					});
					lvIndex.AppendColumn (colKw);
				}
				lvIndex.EnableSearch = false;
				lvIndex.Selection.Changed += lvIndex_SelectionChanged;
			}
			
			// Full Search
			{
				entryFullSearch.Text = string.Empty;
				// Adds key-press events so that Enter in this entry reaches
				// entryFullSearch_KeyPressEvent.
				entryFullSearch.Events |= Gdk.EventMask.KeyPressMask;
				entryFullSearch.ExposeEvent += entryFullSearch_ExposeEvent;
				entryFullSearch.KeyPressEvent += entryFullSearch_KeyPressEvent;
				btSearch.Clicked += btSearch_Clicked;
				
				GtkWorkarounds.SetNodeViewStore(lvSearch, typeof(IndexNode));
				{
					// Term
					CellRendererText cellKw = new CellRendererText ();
					TreeViewColumn colKw = new TreeViewColumn ();
					colKw.Title = "Name";
					colKw.PackStart (cellKw, true);
					colKw.SetCellDataFunc (cellKw, delegate (Gtk.TreeViewColumn cellColumn, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
						TreePath path = model.GetPath (iter);
						IndexNode node = (IndexNode)lvSearch.NodeStore.GetNode (path);
						CellRendererText crt = cell as CellRendererText;
						// Result names carry markup built in PerformFullSearch (red node name,
						// bold hit), so Markup is used here, while the index list sets Text.
						crt.Markup = node.name;
					});
					lvSearch.AppendColumn (colKw);
				}
				lvSearch.HeadersVisible = false;
				lvSearch.EnableSearch = false;
				lvSearch.Selection.Changed += lvSearch_SelectionChanged;
			}
			
			// Text view
			{
				// Removes the placeholder text set in Build.
				textview.Buffer.Clear();
				textview.LeftMargin = 8;
				textview.RightMargin = 8;
				textview.WrapMode = Gtk.WrapMode.Word;
				
				textview.KeyPressEvent += OnKeyPress;
				textview.MotionNotifyEvent += OnMotionNotify;
				textview.VisibilityNotifyEvent += OnVisibilityNotify;
				textview.ButtonReleaseEvent += OnButtonRelease;
				
				textview.CursorVisible = false;
				// The text window exists only after realization, so the initial arrow cursor is
				// set then.
				textview.Realized += textview_Realized;
			}

			refreshAction.Activated += refreshAction_Activated;
			// Tags must exist before any page is rendered, so this comes before the index load and
			// BrowseHome.
			formatter.Provider.CreateTags();
			
			CreateCursors();
			
			// A null result leaves the views empty here; the Focused handler and the refresh
			// action try again later.
			index = DocIndex.Load();
			if (index != null) 
			{
				UpdateContent(); 
				UpdateIndex();
				BrowseHome();
			}
		}

		/// <summary>
		/// ConnectBefore runs this ahead of the entry's own key handling; RetVal is left unset, so
		/// the key still reaches the entry.
		/// </summary>
		[GLib.ConnectBefore]
		void entryFullSearch_KeyPressEvent (object o, KeyPressEventArgs args)
		{
			// ENTER, NUMPAD ENTER
			if((args.Event.Key == Gdk.Key.Return || args.Event.Key == Gdk.Key.KP_Enter || args.Event.Key == Gdk.Key.ISO_Enter))
			{
				btSearch_Clicked(o, args);
			}
		}
		
		void btSearch_Clicked (object sender, EventArgs e)
		{
			// Empty input does nothing. The term is lower-cased to match the lower-cased text that
			// PerformFullSearch searches.
			if(entryFullSearch.Text.Length > 0)
				PerformFullSearch(entryFullSearch.Text.ToLower());
		}
		
		void entryIndexSearch_Changed (object sender, EventArgs e)
		{
			if(index != null)
				UpdateIndex();
		}

		void entryContentsSearch_Changed(object sender, EventArgs e)
		{
			if(index != null)
				UpdateContent();
		}

		void homeAction_Activated (object sender, EventArgs e)
		{
			BrowseHome();
		}

		void BrowseHome()
		{
			// Home is the category topic page at content path "Quasar", the same prefix
			// BrowseTo(string) adds for its content lookup.
			BrowseTo(new Hyperlink("Quasar", "Quasar", 0, HyperlinkTypes.CategoryTopicPageLink));
		}

		void refreshAction_Activated (object sender, EventArgs e)
		{
			// index is replaced by whatever the update returns; on null, the lists keep their old
			// rows.
			index = RedshiftCore.Documentation.UpdateDocumentation(false);
			if(index != null) 
			{
				UpdateIndex();
				UpdateContent();
			}
		}

		void textview_Realized (object sender, EventArgs e)
		{
			textview.GetWindow(TextWindowType.Text).Cursor = regularCursor;
		}
		
		void CreateCursors()
		{
			handCursor = new Gdk.Cursor(Gdk.CursorType.Hand2);
			regularCursor = new Gdk.Cursor(Gdk.CursorType.Arrow);
		}
		
		void entryContentsSearch_ExposeEvent (object o, ExposeEventArgs args)
		{
			HandleEntryExposeEvent (args, entryContentsSearch);
		}
		
		/// <summary>
		/// Draws the grey hint "Enter search string here" only while the entry is empty. It is
		/// drawn at x = 4, with the baseline at half of (entry height + height of a space). RetVal
		/// is then set to mark the expose as handled.
		/// </summary>
		private static void HandleEntryExposeEvent (ExposeEventArgs args, Gtk.Entry entry)
		{
			if(string.IsNullOrEmpty(entry.Text))
			{
				using (Cairo.Context g = Gdk.CairoHelper.Create (args.Event.Window)) {
					Cairo.TextExtents tt = g.TextExtents (" ");
					g.MoveTo (4, (entry.Allocation.Height + tt.Height) * 0.5f);
					g.SetSourceRGB (0.5, 0.5, 0.5);
					g.ShowText (Mono.Unix.Catalog.GetString ("Enter search string here"));
				}
				args.RetVal = true;
			}
		}
		
		void entryIndexSearch_ExposeEvent (object o, ExposeEventArgs args)
		{
			HandleEntryExposeEvent (args, entryIndexSearch);
		}
		
		void entryFullSearch_ExposeEvent (object o, ExposeEventArgs args)
		{
			HandleEntryExposeEvent (args, entryFullSearch);
		}

		void lvIndex_SelectionChanged(object sender, EventArgs e)
		{
			if(noUpdates)
				return;
			
			// Column 1 of the row is its Hyperlink; a null value, as when the selection is
			// cleared, is ignored.
			Hyperlink pointer = lvIndex.GetSelectedValue<Hyperlink>(1);
			if(pointer != null)
				BrowseTo(pointer);
		}
		
		void lvSearch_SelectionChanged(object sender, EventArgs e)
		{
			if(noUpdates)
				return;

			Hyperlink pointer = lvSearch.GetSelectedValue<Hyperlink>(1);
			if(pointer != null)
				BrowseTo(pointer);
		}

		void tvContents_SelectionChanged(object sender, EventArgs e)
		{
			if(noUpdates)
				return;
			
			try
			{
				var node = tvContents.GetSelectedValue<ContentTreeNode>(0);
				if(node != null && node.contentNode != null)
				{
					var contentNode = (ContentNode)node.contentNode;
					if(contentNode.pointer != null)
						BrowseTo(contentNode.pointer);
				}
			}
			catch (Exception)
			{
				// Happens if the index has changed since last time
			}
		}
		
		/// <summary>
		/// Looks up only the first segment of a slash-separated path in IndexTable; for example,
		/// "Foo/Bar" uses the key "Foo". It then asks each file listed under that key for the full
		/// path and returns the first node found, or null if the key is missing or no file has the
		/// node. Files load through RequestDocument, so alternating between files reloads them.
		/// </summary>
		DocNode FindNode(string path)
		{
			var tokens = path.Split('/');
			List<Hyperlink> pointers;
			if(index.IndexTable.TryGetValue(tokens[0], out pointers))
			{
				foreach (var pointer in pointers) 
				{
					var fileItem = RequestDocument(pointer);
					if(fileItem != null)
					{
						var docNode = fileItem.FindNode(path);
						if(docNode != null)
							return docNode;
					}
				}
			}
			return null;
		}
		
		public bool IsDefined(string path)
		{
			if(index == null)
				return false;
			// An exact index key answers true without loading a file; otherwise FindNode may load
			// documents.
			if (index.IndexTable.ContainsKey(path))
				return true;
			return FindNode(path) != null;
		}
		
		/// <summary>
		/// Unlike FindNode, uses the whole path as the key and collects the matching node from
		/// every listed file. It returns an empty list when the key is missing.
		/// </summary>
		public List<DocNode> Lookup(string path)
		{
			var res = new List<DocNode>();

			List<Hyperlink> pointers;
			if (index.IndexTable.TryGetValue(path, out pointers))
			{
				foreach (var pointer in pointers)
				{
					var fileItem = RequestDocument(pointer);
					if (fileItem != null)
					{
						var docNode = fileItem.FindNode(path);
						if (docNode != null)
							res.Add(docNode);
					}
				}
			}
			return res;
		}
		
		public bool BrowseTo(string path, bool recordHistory = true)
		{
			// With no index loaded, the Focused handler is run first to load or rebuild it.
			if(index == null)
				DocumentationBrowserWidget_Focused(this, new FocusedArgs());
			if(index == null)
				return false;

			List<Hyperlink> pointers;
			// Tried in order: the first pointer of an exact key, then a node found by FindNode,
			// then the content page "Quasar/" + path. False is returned when all three fail.
			if (index.IndexTable.TryGetValue(path, out pointers) &&
				pointers.Count > 0)
			{
				return BrowseTo(pointers[0], recordHistory);
			}
			else
			{
				var node = FindNode(path);
				if (node != null)
				{
					return BrowseTo(new Hyperlink(node.ContainingDocument.FileName, path));
				}
			}

			var contentNode = index.GetContentNodeByPath("Quasar/" + path);
			if(contentNode != null)
				return BrowseTo(contentNode.pointer);

			return false;
		}

		public bool BrowseTo(Hyperlink pointer)
		{
			return BrowseTo(pointer, true);
		}
		
		public bool BrowseTo(Hyperlink pointer, bool recordHistory)
		{
			// History and currentPage change before the page is rendered, so they change even if
			// rendering fails. A navigation that records history also empties the forward stack.
			if(recordHistory && currentPage != null)
			{
				forwardHistory.Clear();
				backwardHistory.Push(currentPage);
			}
			currentPage = pointer;
			
			switch(pointer.HyperlinkType)
			{
				case HyperlinkTypes.DocLink:
				{
					// The page is cleared first, so a missing file or node leaves an empty view
					// and the method returns false.
					formatter.Provider.ClearPage();
					
					var file = RequestDocument(pointer);
					if(file != null)
					{
						var node = file.FindNode(pointer.NodeName);
						if(node != null)
						{
							formatter.FormatDocumentationNode(node);
							
							// The feedback link always starts on a new line after the page body,
							// and its FeedbackLinkInfo holds the page just shown.
							formatter.Provider.MustStartOnNewLine();
							formatter.Provider.NewLine();
							formatter.Provider.InsertLink("Send feedback", new FeedbackLinkInfo(currentPage));
							
							Synchronize(pointer);
							return true;
						}
					}
				}
				break;
				case HyperlinkTypes.CategoryTopicPageLink:
				{
					if (index == null)
						break;
					
					// Category pages are found by the content path stored in the pointer's
					// FileName, such as "Quasar" for the home page.
					ContentNode node = index.GetContentNodeByPath(pointer.FileName);
					if (node == null)
						break;
					
					formatter.Provider.ClearPage();
					formatter.FormatCategoryTopicPage(node);
					
					formatter.Provider.MustStartOnNewLine();
					formatter.Provider.NewLine();
					formatter.Provider.InsertLink("Send feedback", new FeedbackLinkInfo(currentPage));
					Synchronize(pointer);
				}
				break;
				case HyperlinkTypes.Sourcelink:
				{
					// A source link opens the resolved module in the workspace at the pointer's
					// line, then brings the main canvas forward.
					var res = RuntimeSystem.ResolveModule(null, pointer.FileName);
					if (res != null && RedshiftCore.Workspace.OpenDocument(res, pointer.LineNumber))
					{
						RedshiftCore.Canvas.Present();
						return true;
					}
				}
				break;
			}
			
			return false;
		}
		
		/// <summary>
		/// Selects the index row and the contents row that match the shown page, and expands the
		/// parent of the contents row. noUpdates stays true throughout and is reset in finally, so
		/// these selections trigger no navigation even if a visitor throws.
		/// </summary>
		void Synchronize(Hyperlink pointer)
		{
			try
			{
				noUpdates = true;

				GtkExtensions.Visit<string>(lvIndex.Model, GtkExtensions.VisitorStrategy.BreadthFirst, delegate(TreeIter iter, string n) {
					if (pointer.NodeName == n) 
					{
						lvIndex.Selection.SelectIter (iter);
						return true;
					}
					return false;
				});

				GtkExtensions.Visit<DocumentationBrowserWidget.ContentTreeNode>(tvContents.Model, GtkExtensions.VisitorStrategy.BreadthFirst, delegate(TreeIter iter, DocumentationBrowserWidget.ContentTreeNode n) {
					var cn = (ContentNode)n.contentNode;
					// Contents rows match on Hyperlink.Equals against the pointer, not on the
					// title.
					if (cn != null && cn.pointer != null && cn.pointer.Equals(pointer)) {
						TreeIter parentIter;
						if(tvContents.Model.IterParent(out parentIter, iter))
						{
							tvContents.ExpandRow(parentIter, false);
						}
						tvContents.Selection.SelectIter (iter);
						tvContents.EnsureVisible(iter);
						return true;
					}
					return false;
				});
			}
			finally
			{
				noUpdates = false;
			}
		}
		
		/// <summary>
		/// Checks every tag at the position and acts on each one that carries "page" data. A string
		/// goes through BrowseTo(string), a Hyperlink is opened directly, and a FeedbackLinkInfo
		/// opens the feedback dialog; any other data type is ignored.
		/// </summary>
		void FollowIfLink(TextView view, TextIter iter)
		{
			foreach (TextTag tag in iter.Tags) 
			{
				if(tag.Data.ContainsKey("page"))
				{
					var dataPage = tag.Data["page"];
					if(dataPage is string)
					{
						BrowseTo((string)dataPage);
					}
					else if(dataPage is Hyperlink)
					{
						BrowseTo((Hyperlink)dataPage);
					}
					else if(dataPage is FeedbackLinkInfo)
					{
						SendFeedback((FeedbackLinkInfo)dataPage);
					}
				}
			}
		}
		
		/// <summary>
		/// The dialog runs again while the user presses OK and Submit returns false, so a failed
		/// submit keeps the dialog open. Any other response ends the loop, and the dialog is
		/// destroyed in every case.
		/// </summary>
		void SendFeedback(FeedbackLinkInfo feedbackLinkInfo)
		{
			HelpFeedbackDialog dlg = new HelpFeedbackDialog(feedbackLinkInfo.pointer);
			try
			{
				while(dlg.Run() == (int)Gtk.ResponseType.Ok)
				{
					if(dlg.Submit())
						break;
				}
			}
			finally
			{
				dlg.Destroy();
			}
		}

		void SetCursorIfAppropriate (TextView view, int x, int y)
		{
			bool hovering = false;
			TextIter iter = view.GetIterAtLocation (x, y);
			foreach (TextTag tag in iter.Tags) {
				if(tag.Data.ContainsKey("page"))
				{
					hovering = true;
					break;
				}
			}

			// The cursor is set only when the hover state changes, not on every motion event.
			if (hovering != hoveringOverLink) {
				hoveringOverLink = hovering;

				if (hoveringOverLink)
				{
					textview.GetWindow(TextWindowType.Text).Cursor = handCursor;
				}
				else
				{
					textview.GetWindow(TextWindowType.Text).Cursor = regularCursor;
				}
			}
		}

		[GLib.ConnectBefore]
		void OnButtonRelease (object sender, ButtonReleaseEventArgs args)
		{
			// Only the primary button follows links.
			if (args.Event.Button != 1)
				return;
			TextView view = sender as TextView;
			TextIter s,e;
			view.Buffer.GetSelectionBounds(out s, out e);
			// A non-empty selection means the user dragged to select text, so no link is followed.
			if(s.Offset != e.Offset)
				return;
			
			int bx, by;
			// Event coordinates are relative to the widget; GetIterAtLocation needs buffer
			// coordinates, which differ once the view is scrolled.
			view.WindowToBufferCoords (TextWindowType.Widget,
										(int) args.Event.X, (int) args.Event.Y,
										out bx, out by);
			TextIter iter = view.GetIterAtLocation (bx, by);
			FollowIfLink (view, iter);
		}

		[GLib.ConnectBefore]
		void OnKeyPress (object sender, KeyPressEventArgs args)
		{
			TextView view = sender as TextView;
			switch (args.Event.Key) {
				case Gdk.Key.Return:
				case Gdk.Key.KP_Enter:
					// Enter follows a link at the insert mark, even though the caret is hidden.
					TextIter te = view.Buffer.GetIterAtMark(view.Buffer.InsertMark);
					FollowIfLink(view, te);
					break;
			}
		}

		void OnMotionNotify (object sender, MotionNotifyEventArgs args)
		{
			TextView view = sender as TextView;
			int bx, by;
			view.WindowToBufferCoords (TextWindowType.Widget,
										(int) args.Event.X, (int) args.Event.Y,
										out bx, out by);
			SetCursorIfAppropriate (view, bx, by);
		}

		void OnVisibilityNotify (object sender, VisibilityNotifyEventArgs args)
		{
			TextView view = sender as TextView;
			int wx, wy, bx, by;
			// Visibility events carry no coordinates, so the pointer position is queried.
			view.GetPointer (out wx, out wy);
			view.WindowToBufferCoords (TextWindowType.Widget, wx, wy, out bx, out by);
			SetCursorIfAppropriate (view, bx, by);
		}

		/// <summary>
		/// Returns the cached item when the file name matches the last request; otherwise it loads
		/// the file and replaces the cache. A null load result is cached as null, so the next call
		/// for that file loads it again.
		/// </summary>
		DocFileItem RequestDocument(Hyperlink pointer)
		{
			if (lastRequested != null &&
			    lastRequested.FileName == pointer.FileName)
				return lastRequested;

			lastRequested = DocFileItem.Load(pointer.FileName);
			return lastRequested;
		}
		
		void UpdateLayout(CellRenderer renderer, ContentTreeNode node)
		{
			if (renderer != null) {
			}
		}
		
		/// <summary>
		/// Runs when the widget gets focus and from BrowseTo(string) when no index is loaded. If
		/// the index file is older than the running assembly and the user agrees, the documentation
		/// is rebuilt. If index is still null, it makes sure the documentation folder exists, then
		/// loads, rebuilding at most once if loading fails. Finally it leaves a hint in the text
		/// view when nothing could be loaded.
		/// </summary>
		void DocumentationBrowserWidget_Focused (object o, FocusedArgs args)
		{
			// The index counts as outdated when its UTC write time is earlier than that of the
			// assembly file; the question is asked only when the file exists and is older.
			if (System.IO.File.Exists(DocIndex.IndexFileName) &&
			    System.IO.File.GetLastWriteTimeUtc(DocIndex.IndexFileName) < System.IO.File.GetLastWriteTimeUtc(GetType().Assembly.Location) &&
			    RedshiftCore.System.ConfirmWithDialog(Mono.Unix.Catalog.GetString("Redshift has detected that a newer version was installed and that the documentation is possibly outdated. Would you like to update the documentation now?"), null, null))
			{
				index = RedshiftCore.Documentation.UpdateDocumentation(false);
				tryRebuildDoc = false;
				if (index != null)
				{
					UpdateContent();
					UpdateIndex();
					BrowseHome();
				}
			}
			
			if (index == null)
			{
				string docDirectory = System.IO.Path.GetDirectoryName(DocIndex.IndexFileName);
				tryRebuildDoc = true;
				if (!System.IO.Directory.Exists(docDirectory))
				{
					try
					{
						System.IO.Directory.CreateDirectory(docDirectory);
					}
					catch (Exception)
					{
						// A folder that cannot be created shows the error dialog at most once per
						// widget, through docErrorShown.
						if (!docErrorShown)
						{
							RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Error accessing documentation"),
								string.Format(Mono.Unix.Catalog.GetString("The folder '{0}' could not be found.\nPlease alter the value for HELP_PATH in Quasar.Redshift.config.xml and make sure that it points to an existing documentation directory."), docDirectory),
								null);
							docErrorShown = true;
						}
					}
					return;
				}
				
				while (true)
				{
					try
					{
						// The rebuild on the previous pass may already have set index, in which
						// case loading is skipped.
						if (index == null)
							index = DocIndex.Load();
						if (index != null)
						{
							UpdateContent();
							UpdateIndex();
							BrowseHome();
							break;
						}
					}
					catch (Exception ex)
					{
						// Load errors are printed and logged, then fall through to the rebuild
						// attempt.
						Console.WriteLine(ex.Message);
						RedshiftCore.System.LogException(ex);
					}
					
					if (tryRebuildDoc)
					{
						index = RedshiftCore.Documentation.UpdateDocumentation(true);
						tryRebuildDoc = false;
					}
					else
					{
						break;
					}
				}
			}
			
			if (index == null)
				textview.Buffer.Text = Mono.Unix.Catalog.GetString("No documentation is available right now. Please press the refresh button on the toolbar to update the documentation.");
		}
		
		private delegate bool BuildTreeDelegate(ContentNode node, TreeIter parent, bool searchResult);
		
		/// <summary>
		/// Rebuilds the contents tree from index.ContentTable, filtered by the lower-cased contents
		/// search text. buildTree walks depth first, and searchResult becomes true once a node's
		/// name or an ancestor's name contains the key, so a matching branch keeps its whole
		/// subtree. Section nodes are never shown. With an empty key, Contains("") is true, so
		/// every non-section node appears.
		/// </summary>
		protected void UpdateContent()
		{
			contentTree.Clear();
			
			string searchKey = entryContentsSearch.Text.ToLower();
			
			BuildTreeDelegate buildTree = null;
			buildTree = delegate(ContentNode node, TreeIter parent, bool searchResult) {
				if(node.nodeType == DocNodeTypes.Section)
					return false;

				// Perform a depth first branch descend
				searchResult |= node.name.ToLower().Contains(searchKey);
				// Leaves that do not match are skipped only while a key is entered.
				if(searchKey.Length > 0 && node.IsLeaf && !searchResult)
					return false;

				ContentTreeNode item = new ContentTreeNode(
						node.nodeType == DocNodeTypes.Function ? "Icon.Function.png" :
						node.nodeType == DocNodeTypes.Class ? "Icon.Struct.png" :
						node.nodeType == DocNodeTypes.Property ? "Icon.Field.png" :
						node.IsLeaf ? Stock.File : Stock.Directory,
						node.name,
						node
				);

				// Stamp 0 marks TreeIter.Zero, which the top-level call passes, so those nodes
				// become root rows.
				if(parent.Stamp == 0)
					parent = contentTree.AppendValues(item);
				else
					parent = contentTree.AppendValues(parent, item);
				
				if(node.children != null)
				{
					bool childResult = false;
					foreach(ContentNode child in node.children)
						childResult |= buildTree(child, parent, searchResult);

					// A branch row is added before its children and removed here when neither it
					// nor any descendant matched. Example, key "vec" over Math > Vector > Length:
					// Vector matches, so Length is kept through the inherited searchResult. Vector
					// then returns true, so Math is kept, while a sibling branch Matrix with no
					// matching child is removed.
					if(!childResult && searchKey.Length > 0 && !searchResult)
					{
						contentTree.Remove(ref parent);
						return false;
					}
					
					// Matching branches are expanded so their hits are visible.
					if(searchKey.Length > 0)
						tvContents.ExpandRow(parent, true);

					// A branch that matched by its own name but has no matching child still
					// reports a match, so its ancestors keep it.
					return childResult || searchResult;
				}
				// A node with no children list that reaches this point was added, so it counts as
				// a match for its parent.
				return true;
			};
			
			foreach(ContentNode child in index.ContentTable.children)
				buildTree(child, TreeIter.Zero, false);
		}

		/// <summary>
		/// Refills the index list. A key with several pointers gets one numbered row per pointer;
		/// for example, two pointers under "Init" give "Init (1)" and "Init (2)".
		/// </summary>
		protected void UpdateIndex()
		{
			string searchKey = entryIndexSearch.Text.ToLower();
			
			lvIndex.NodeStore.Clear();
			
			foreach(var entry in index.IndexTable)
			{
				// The filter tests the NodeName of the first pointer, not the entry key, and keeps
				// or drops the whole entry.
				if (searchKey.Length > 0 && !entry.Value[0].NodeName.ToLower().Contains(searchKey))
					continue;
				
				if(entry.Value.Count == 1)
				{
					var item = new IndexNode(entry.Key, entry.Value[0]); 
					lvIndex.NodeStore.AddNode(item);
				}
				else for (int i = 0; i < entry.Value.Count; i++)
				{
					var item = new IndexNode(string.Format("{0} ({1})", entry.Key, i + 1), entry.Value[i]); 
					lvIndex.NodeStore.AddNode(item);
				}
			}
		}
		
		private void PerformFullSearch(string fullSearchKey)
		{
			if(index == null)
				return;
			// Every documentation file referenced anywhere in the index, each listed once.
			string[] files = index.IndexTable.Values.SelectMany(p => p.Select(h => h.FileName)).Distinct().ToArray();
			try
			{
				// The wait cursor is reset in finally, even if a load throws.
				RedshiftCore.System.WaitCursor();
				lvSearch.NodeStore.Clear();
				foreach(string s in files)
				{
					// Files are loaded directly, not through RequestDocument, so its one-entry
					// cache is left as it is; files that fail to load are skipped.
					DocFileItem fileItem = DocFileItem.Load(s);
					if(fileItem == null)
						continue;
					foreach(DocNode node in fileItem.GetDescendants())
					{
						PerformFullSearch(node, fullSearchKey);
					}
				}
			}
			finally
			{
				RedshiftCore.System.DefaultCursor();
			}
		}
		
		/// <summary>
		/// Adds one result row per node whose lower-cased description contains the key, using only
		/// the first hit. The snippet is the line holding the hit, clipped to 32 characters on each
		/// side. Example, text "abc\nhello world foo" with key "world": idx 10, seg0 3, seg1 -1
		/// becomes 19, i0 = 4, i1 = 19, hitEnd 15. That gives "...hello &lt;b&gt;world&lt;/b&gt;
		/// foo": a leading "..." because i0 &gt; 0, and none at the end because i1 reaches the end
		/// of the text.
		/// </summary>
		private void PerformFullSearch(DocNode node, string fullSearchKey)
		{
			string text = node.ExtractDescription(true).ToLower();
			
			int idx = text.IndexOf(fullSearchKey);
			if (idx < 0)
				return;

			int seg0 = text.LastIndexOfAny(new[]{'\n','\r'}, idx);
			int seg1 = text.IndexOfAny(new[]{'\n','\r'}, idx);
			
			if(seg1 < 0)
				seg1 = text.Length; // Last line
			
			int len = 32;
			// The start never goes back past the previous line break, and the end stops at the
			// next one.
			int i0 = Math.Max(0, Math.Max(seg0 + 1, idx - len));
			int i1 = Math.Min(text.Length, Math.Min(idx + fullSearchKey.Length + len, seg1));
			
			int hitEnd = idx + fullSearchKey.Length;
			
			StringBuilder sb = new StringBuilder();
			// The node name is shown in red italics; every piece of text is escaped because the
			// row is drawn as markup.
			sb.AppendFormat("[<i><span color=\"red\">{0}</span></i>] ", GLib.Markup.EscapeText(node.Name));
			if(i0 > 0 && i0 > seg0)
				sb.Append("...");

			sb.Append(GLib.Markup.EscapeText(text.Substring(i0, idx - i0)));
			sb.Append("<b>");
			sb.Append(GLib.Markup.EscapeText(text.Substring(idx, hitEnd - idx))); // idx exists
			sb.Append("</b>");
			sb.Append(GLib.Markup.EscapeText(text.Substring(hitEnd, i1 - hitEnd))); // hitEnd is within document
			
			if(i1 < text.Length && i1 < seg1)
				sb.Append("...");
			
			// Selecting the row opens the node as a DocLink.
			lvSearch.NodeStore.AddNode(new IndexNode(sb.ToString(), node.MakePointer(HyperlinkTypes.DocLink)));
		}
	}
}
