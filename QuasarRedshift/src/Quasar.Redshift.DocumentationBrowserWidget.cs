/*
 * Creates the widget tree and toolbar actions that the constructor in
 * DocumentationBrowserWidget.cs wires up, so Build must run before any of these fields is used. A
 * UIManager holds one action group of seven actions, and the toolbar is built from a UI
 * description that names them. A horizontal pane holds two notebooks. The left one has Contents,
 * Index and Search tabs, each a frame holding a padded box with a search entry above a scrolled
 * list. The right one has a single Help tab with the toolbar above a read-only text view.
 */
namespace Quasar.Redshift
{
	public partial class DocumentationBrowserWidget
	{
		/// <summary>
		/// Owns the actions and produces the toolbar; it is handed to the Stetic container at the
		/// end of Build.
		/// </summary>
		private global::Gtk.UIManager UIManager;
		/// <summary>
		/// Toolbar actions; the constructor sets their Activated handlers and their initial
		/// sensitivity.
		/// </summary>
		private global::Gtk.Action goBackAction;
		private global::Gtk.Action goForwardAction;
		private global::Gtk.Action findAction;
		private global::Gtk.Action refreshAction;
		private global::Gtk.Action addFavorites;
		private global::Gtk.Action homeAction;
		private global::Gtk.Action goUpAction;
		private global::Gtk.VBox vbox2;
		private global::Gtk.HPaned hpaned;
		private global::Gtk.Notebook notebook;
		private global::Gtk.Frame frame1;
		private global::Gtk.Alignment GtkAlignment;
		private global::Gtk.VBox vbox1;
		private global::Gtk.Entry entryContentsSearch;
		private global::Gtk.ScrolledWindow swContents;
		private global::Gtk.TreeView tvContents;
		private global::Gtk.Label GtkLabel1;
		private global::Gtk.Label label1;
		private global::Gtk.Frame frame2;
		private global::Gtk.Alignment GtkAlignment1;
		private global::Gtk.VBox vbox3;
		private global::Gtk.Entry entryIndexSearch;
		private global::Gtk.ScrolledWindow swIndex;
		private global::Gtk.NodeView lvIndex;
		private global::Gtk.Label GtkLabel2;
		private global::Gtk.Label label3;
		private global::Gtk.Frame frame3;
		private global::Gtk.Alignment GtkAlignment2;
		private global::Gtk.VBox vbox5;
		private global::Gtk.HBox hbox1;
		private global::Gtk.Entry entryFullSearch;
		private global::Gtk.Button btSearch;
		private global::Gtk.ScrolledWindow lvSearch1;
		private global::Gtk.NodeView lvSearch;
		private global::Gtk.Label GtkLabel3;
		private global::Gtk.Label label4;
		private global::Gtk.Notebook notebook1;
		private global::Gtk.VBox vbox4;
		private global::Gtk.Toolbar toolbar;
		private global::Gtk.ScrolledWindow GtkScrolledWindow1;
		private global::Gtk.TextView textview;
		private global::Gtk.Label label2;

		/// <summary>
		/// Assigns every field above, parents before children, and leaves the widget hidden; it
		/// must run once before the widget is used.
		/// </summary>
		protected virtual void Build ()
		{
			// Sets up the Stetic runtime for this widget before any child is created.
			global::Stetic.Gui.Initialize (this);
			// Widget Quasar.Redshift.DocumentationBrowserWidget
			global::Stetic.BinContainer w1 = global::Stetic.BinContainer.Attach (this);
			this.UIManager = new global::Gtk.UIManager ();
			// Each Action gets a name that the toolbar description refers to, no label, a
			// translatable tooltip and a GTK stock icon id.
			global::Gtk.ActionGroup w2 = new global::Gtk.ActionGroup ("Default");
			this.goBackAction = new global::Gtk.Action ("goBackAction", null, global::Mono.Unix.Catalog.GetString ("Go to the previous topic"), "gtk-go-back");
			w2.Add (this.goBackAction, null);
			this.goForwardAction = new global::Gtk.Action ("goForwardAction", null, global::Mono.Unix.Catalog.GetString ("Go to the next topic"), "gtk-go-forward");
			w2.Add (this.goForwardAction, null);
			this.findAction = new global::Gtk.Action ("findAction", null, global::Mono.Unix.Catalog.GetString ("Search"), "gtk-find");
			w2.Add (this.findAction, null);
			this.refreshAction = new global::Gtk.Action ("refreshAction", null, global::Mono.Unix.Catalog.GetString ("Update the documentation"), "gtk-refresh");
			w2.Add (this.refreshAction, null);
			this.addFavorites = new global::Gtk.Action ("addFavorites", null, global::Mono.Unix.Catalog.GetString ("Add as favorite"), "gtk-about");
			w2.Add (this.addFavorites, null);
			this.homeAction = new global::Gtk.Action ("homeAction", null, global::Mono.Unix.Catalog.GetString ("Home"), "gtk-home");
			w2.Add (this.homeAction, null);
			this.goUpAction = new global::Gtk.Action ("goUpAction", null, global::Mono.Unix.Catalog.GetString ("One level up"), "gtk-go-up");
			w2.Add (this.goUpAction, null);
			// Position 0 puts this group first in the manager's list of groups.
			this.UIManager.InsertActionGroup (w2, 0);
			this.Name = "Quasar.Redshift.DocumentationBrowserWidget";
			// Container child
			this.vbox2 = new global::Gtk.VBox ();
			this.vbox2.Name = "vbox2";
			this.vbox2.Spacing = 6;
			// Container child vbox2
			this.hpaned = new global::Gtk.HPaned ();
			this.hpaned.CanFocus = true;
			this.hpaned.Name = "hpaned";
			// The divider starts 250 pixels from the left edge.
			this.hpaned.Position = 250;
			// Container child hpaned
			this.notebook = new global::Gtk.Notebook ();
			this.notebook.CanFocus = true;
			this.notebook.Name = "notebook";
			this.notebook.CurrentPage = 2;
			// Tabs sit below the pages, and Scrollable lets the tab row scroll when it does not
			// fit.
			this.notebook.TabPos = global::Gtk.PositionType.Bottom;
			this.notebook.ShowBorder = false;
			this.notebook.Scrollable = true;
			this.notebook.BorderWidth = 1;
			// Container child notebook
			this.frame1 = new global::Gtk.Frame ();
			this.frame1.Name = "frame1";
			this.frame1.ShadowType = global::Gtk.ShadowType.None;
			// Container child frame1
			this.GtkAlignment = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment.Name = "GtkAlignment";
			this.GtkAlignment.LeftPadding = 2;
			this.GtkAlignment.TopPadding = 2;
			this.GtkAlignment.RightPadding = 2;
			this.GtkAlignment.BottomPadding = 2;
			// Container child GtkAlignment
			this.vbox1 = new global::Gtk.VBox ();
			this.vbox1.Name = "vbox1";
			this.vbox1.Spacing = 6;
			// Container child vbox1
			this.entryContentsSearch = new global::Gtk.Entry ();
			this.entryContentsSearch.CanFocus = true;
			this.entryContentsSearch.Name = "entryContentsSearch";
			// The constructor replaces this text with an empty string, after which the expose
			// handler draws the hint instead.
			this.entryContentsSearch.Text = global::Mono.Unix.Catalog.GetString ("search");
			this.entryContentsSearch.IsEditable = true;
			// The invisible character is used only if the entry's visibility is turned off.
			this.entryContentsSearch.InvisibleChar = '●';
			this.vbox1.Add (this.entryContentsSearch);
			// With Expand and Fill off, the entry keeps its natural height and the extra space
			// goes to the scrolled list added next.
			global::Gtk.Box.BoxChild w3 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.entryContentsSearch]));
			w3.Position = 0;
			w3.Expand = false;
			w3.Fill = false;
			// Container child vbox1
			this.swContents = new global::Gtk.ScrolledWindow ();
			this.swContents.Name = "swContents";
			this.swContents.ShadowType = global::Gtk.ShadowType.In;
			// Container child swContents
			this.tvContents = new global::Gtk.TreeView ();
			this.tvContents.CanFocus = true;
			this.tvContents.Name = "tvContents";
			this.swContents.Add (this.tvContents);
			this.vbox1.Add (this.swContents);
			global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.vbox1 [this.swContents]));
			w4.Position = 1;
			this.GtkAlignment.Add (this.vbox1);
			this.frame1.Add (this.GtkAlignment);
			this.GtkLabel1 = new global::Gtk.Label ();
			this.GtkLabel1.Name = "GtkLabel1";
			// UseMarkup makes the bold tags in the frame title render.
			this.GtkLabel1.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Contents</b>");
			this.GtkLabel1.UseMarkup = true;
			this.frame1.LabelWidget = this.GtkLabel1;
			this.notebook.Add (this.frame1);
			// Notebook tab
			this.label1 = new global::Gtk.Label ();
			this.label1.Name = "label1";
			this.label1.LabelProp = global::Mono.Unix.Catalog.GetString ("Contents");
			// This plain label is the notebook tab, while the bold label above is the frame title
			// inside the page.
			this.notebook.SetTabLabel (this.frame1, this.label1);
			this.label1.ShowAll ();
			// Container child notebook
			this.frame2 = new global::Gtk.Frame ();
			this.frame2.Name = "frame2";
			this.frame2.ShadowType = global::Gtk.ShadowType.None;
			// Container child frame2
			this.GtkAlignment1 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment1.Name = "GtkAlignment1";
			this.GtkAlignment1.LeftPadding = 2;
			this.GtkAlignment1.TopPadding = 2;
			this.GtkAlignment1.RightPadding = 2;
			this.GtkAlignment1.BottomPadding = 2;
			// Container child GtkAlignment1
			this.vbox3 = new global::Gtk.VBox ();
			this.vbox3.Name = "vbox3";
			this.vbox3.Spacing = 6;
			// Container child vbox3
			this.entryIndexSearch = new global::Gtk.Entry ();
			this.entryIndexSearch.CanFocus = true;
			this.entryIndexSearch.Name = "entryIndexSearch";
			this.entryIndexSearch.Text = global::Mono.Unix.Catalog.GetString ("search");
			this.entryIndexSearch.IsEditable = true;
			this.entryIndexSearch.InvisibleChar = '●';
			this.vbox3.Add (this.entryIndexSearch);
			global::Gtk.Box.BoxChild w5 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.entryIndexSearch]));
			w5.Position = 0;
			w5.Expand = false;
			w5.Fill = false;
			// Container child vbox3
			this.swIndex = new global::Gtk.ScrolledWindow ();
			this.swIndex.Name = "swIndex";
			this.swIndex.ShadowType = global::Gtk.ShadowType.In;
			// Container child swIndex
			this.lvIndex = new global::Gtk.NodeView ();
			this.lvIndex.CanFocus = true;
			this.lvIndex.Name = "lvIndex";
			this.swIndex.Add (this.lvIndex);
			this.vbox3.Add (this.swIndex);
			global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.vbox3 [this.swIndex]));
			w6.Position = 1;
			this.GtkAlignment1.Add (this.vbox3);
			this.frame2.Add (this.GtkAlignment1);
			this.GtkLabel2 = new global::Gtk.Label ();
			this.GtkLabel2.Name = "GtkLabel2";
			this.GtkLabel2.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Index</b>");
			this.GtkLabel2.UseMarkup = true;
			this.frame2.LabelWidget = this.GtkLabel2;
			this.notebook.Add (this.frame2);
			// Position fixes the tab order: Contents 0, Index 1, Search 2.
			global::Gtk.Notebook.NotebookChild w7 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.frame2]));
			w7.Position = 1;
			// Notebook tab
			this.label3 = new global::Gtk.Label ();
			this.label3.Name = "label3";
			this.label3.LabelProp = global::Mono.Unix.Catalog.GetString ("Index");
			this.notebook.SetTabLabel (this.frame2, this.label3);
			this.label3.ShowAll ();
			// Container child notebook
			this.frame3 = new global::Gtk.Frame ();
			this.frame3.Name = "frame3";
			this.frame3.ShadowType = global::Gtk.ShadowType.None;
			// Container child frame3
			this.GtkAlignment2 = new global::Gtk.Alignment (0F, 0F, 1F, 1F);
			this.GtkAlignment2.Name = "GtkAlignment2";
			this.GtkAlignment2.LeftPadding = 2;
			this.GtkAlignment2.TopPadding = 2;
			this.GtkAlignment2.RightPadding = 2;
			this.GtkAlignment2.BottomPadding = 2;
			// Container child GtkAlignment2
			this.vbox5 = new global::Gtk.VBox ();
			this.vbox5.Name = "vbox5";
			this.vbox5.Spacing = 6;
			// Container child vbox5
			this.hbox1 = new global::Gtk.HBox ();
			this.hbox1.Name = "hbox1";
			this.hbox1.Spacing = 6;
			// Container child hbox1
			this.entryFullSearch = new global::Gtk.Entry ();
			this.entryFullSearch.CanFocus = true;
			this.entryFullSearch.Name = "entryFullSearch";
			this.entryFullSearch.Text = global::Mono.Unix.Catalog.GetString ("search");
			this.entryFullSearch.IsEditable = true;
			this.entryFullSearch.InvisibleChar = '●';
			this.hbox1.Add (this.entryFullSearch);
			global::Gtk.Box.BoxChild w8 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.entryFullSearch]));
			// The full-search entry takes the spare width of the row, while the button keeps its
			// natural size.
			w8.Position = 0;
			// Container child hbox1
			this.btSearch = new global::Gtk.Button ();
			this.btSearch.CanFocus = true;
			this.btSearch.Name = "btSearch";
			// UseUnderline lets an underscore in the label mark a mnemonic; the "Search" label has
			// none.
			this.btSearch.UseUnderline = true;
			this.btSearch.Label = global::Mono.Unix.Catalog.GetString ("Search");
			this.hbox1.Add (this.btSearch);
			global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.hbox1 [this.btSearch]));
			w9.Position = 1;
			w9.Expand = false;
			w9.Fill = false;
			this.vbox5.Add (this.hbox1);
			global::Gtk.Box.BoxChild w10 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.hbox1]));
			w10.Position = 0;
			w10.Expand = false;
			w10.Fill = false;
			// Container child vbox5
			this.lvSearch1 = new global::Gtk.ScrolledWindow ();
			this.lvSearch1.Name = "lvSearch1";
			this.lvSearch1.ShadowType = global::Gtk.ShadowType.In;
			// Container child lvSearch1
			this.lvSearch = new global::Gtk.NodeView ();
			this.lvSearch.CanFocus = true;
			this.lvSearch.Name = "lvSearch";
			this.lvSearch1.Add (this.lvSearch);
			this.vbox5.Add (this.lvSearch1);
			global::Gtk.Box.BoxChild w11 = ((global::Gtk.Box.BoxChild)(this.vbox5 [this.lvSearch1]));
			w11.Position = 1;
			this.GtkAlignment2.Add (this.vbox5);
			this.frame3.Add (this.GtkAlignment2);
			this.GtkLabel3 = new global::Gtk.Label ();
			this.GtkLabel3.Name = "GtkLabel3";
			this.GtkLabel3.LabelProp = global::Mono.Unix.Catalog.GetString ("<b>Search</b>");
			this.GtkLabel3.UseMarkup = true;
			this.frame3.LabelWidget = this.GtkLabel3;
			this.notebook.Add (this.frame3);
			global::Gtk.Notebook.NotebookChild w12 = ((global::Gtk.Notebook.NotebookChild)(this.notebook [this.frame3]));
			w12.Position = 2;
			// Notebook tab
			this.label4 = new global::Gtk.Label ();
			this.label4.Name = "label4";
			this.label4.LabelProp = global::Mono.Unix.Catalog.GetString ("Search");
			this.notebook.SetTabLabel (this.frame3, this.label4);
			this.label4.ShowAll ();
			this.hpaned.Add (this.notebook);
			global::Gtk.Paned.PanedChild w13 = ((global::Gtk.Paned.PanedChild)(this.hpaned [this.notebook]));
			// Resize off keeps the left pane's width when the window grows, and Shrink off stops
			// it going below its requested size.
			w13.Resize = false;
			w13.Shrink = false;
			// Container child hpaned
			this.notebook1 = new global::Gtk.Notebook ();
			this.notebook1.CanFocus = true;
			this.notebook1.Name = "notebook1";
			this.notebook1.CurrentPage = 0;
			this.notebook1.TabPos = global::Gtk.PositionType.Bottom;
			this.notebook1.BorderWidth = 1;
			// Container child notebook1
			this.vbox4 = new global::Gtk.VBox ();
			this.vbox4.Name = "vbox4";
			this.vbox4.Spacing = 6;
			this.vbox4.BorderWidth = 3;
			// Container child vbox4
			this.UIManager.AddUiFromString ("<ui><toolbar name='toolbar'><toolitem name='goBackAction' action='goBackAction'/><toolitem name='goForwardAction' action='goForwardAction'/><toolitem name='goUpAction' action='goUpAction'/><separator/><toolitem name='homeAction' action='homeAction'/><toolitem name='findAction' action='findAction'/><toolitem name='refreshAction' action='refreshAction'/><toolitem name='addFavorites' action='addFavorites'/></toolbar></ui>");
			// The toolbar widget is fetched by its path in the UI description.
			this.toolbar = ((global::Gtk.Toolbar)(this.UIManager.GetWidget ("/toolbar")));
			this.toolbar.Name = "toolbar";
			this.toolbar.ShowArrow = false;
			// Icons only, at button size, with no overflow arrow.
			this.toolbar.ToolbarStyle = global::Gtk.ToolbarStyle.Icons;
			this.toolbar.IconSize = global::Gtk.IconSize.Button;
			this.vbox4.Add (this.toolbar);
			global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.toolbar]));
			w14.Position = 0;
			w14.Expand = false;
			w14.Fill = false;
			// Container child vbox4
			this.GtkScrolledWindow1 = new global::Gtk.ScrolledWindow ();
			this.GtkScrolledWindow1.Name = "GtkScrolledWindow1";
			this.GtkScrolledWindow1.ShadowType = global::Gtk.ShadowType.In;
			// Container child GtkScrolledWindow1
			this.textview = new global::Gtk.TextView ();
			// Placeholder text; the constructor clears the buffer before any page is shown.
			this.textview.Buffer.Text = "This is the content";
			this.textview.CanFocus = true;
			this.textview.Name = "textview";
			// Read-only; links are followed by the button and key handlers wired in the
			// constructor.
			this.textview.Editable = false;
			this.GtkScrolledWindow1.Add (this.textview);
			this.vbox4.Add (this.GtkScrolledWindow1);
			global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.vbox4 [this.GtkScrolledWindow1]));
			w15.Position = 1;
			this.notebook1.Add (this.vbox4);
			// Notebook tab
			this.label2 = new global::Gtk.Label ();
			this.label2.Name = "label2";
			this.label2.LabelProp = global::Mono.Unix.Catalog.GetString ("Help");
			this.notebook1.SetTabLabel (this.vbox4, this.label2);
			this.label2.ShowAll ();
			this.hpaned.Add (this.notebook1);
			global::Gtk.Paned.PanedChild w16 = ((global::Gtk.Paned.PanedChild)(this.hpaned [this.notebook1]));
			// The right pane may not shrink below its requested size; its resize setting keeps the
			// default.
			w16.Shrink = false;
			this.vbox2.Add (this.hpaned);
			global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.vbox2 [this.hpaned]));
			w17.Position = 0;
			this.Add (this.vbox2);
			// Marks every child visible now, so showing the widget later displays the whole tree.
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			// Hands the UIManager to the Stetic container attached at the start of Build.
			w1.SetUiManager (this.UIManager);
			// The widget itself starts hidden until it is shown, while its children are already
			// marked visible.
			this.Hide ();
		}
	}
}
