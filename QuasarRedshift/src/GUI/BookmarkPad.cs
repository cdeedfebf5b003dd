/*
 * Shows all bookmarks as a flat, docked Gtk list and lets the user open the file at a bookmark's
 * line by double-clicking a row or using the next/previous bookmark actions. Initialize builds the
 * view, store, dock item and menu entries and sets every field, so it must run before the other
 * members are used. Whenever the bookmark collection raises OnUpdateBookmarks, the store is
 * emptied and refilled from RedshiftCore.Bookmarks.All. The next/previous handlers treat the
 * view's current selection as a cursor: they move it one row and then jump to whatever row ends up
 * selected.
 */
using System;
using System.Linq;
using System.Text;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
    public class BookmarkPad : IDockPad
    {
        protected ScrolledWindow sw;
        protected NodeView nodeView;
        protected NodeStore items;
        /// <summary>
        /// Dock item that hosts the scrolled list; its Visible flag is kept in step with the
        /// Bookmarks toggle in the pad menu.
        /// </summary>
        protected MonoDevelop.Components.Docking.DockItem bookmarkspad_item;

        public BookmarkPad()
        {

        }

        /// <summary>
        /// Sets up the handlers 
        /// </summary>
        public void Initialize(MonoDevelop.Components.Docking.DockFrame workspace, Menu padMenu, string location)
        {
            // Registers the flag icon under the same name that Bookmarks_OnUpdateBookmarks stores
            // as each row's stockIcon. AddDefault makes it available to the stock-id renderer of
            // the first column.
            IconFactory fact = new IconFactory();
            fact.Add("Icon.Flag.Green.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Flag.Green.png")));
            fact.Add("Icon.Bookmark.Toggle.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bookmark.Toggle.png")));
            fact.AddDefault();

            sw = new ScrolledWindow();
            nodeView = new Gtk.NodeView();
            nodeView.EnableGridLines = TreeViewGridLines.Both;
            nodeView.EnableTreeLines = true;
            // Enables button-press events so that treeView_ButtonPressEvent receives the
            // double-clicks.
            nodeView.Events |= Gdk.EventMask.ButtonPressMask;
            sw.Add(nodeView);

            var column = GtkExtensions.NewColumn("Type", 160);
            var packIcon = new CellRendererPixbuf();
            column.PackStart(packIcon, false);
            // Column indices 0 to 3 used by the renderers match the TreeNodeValue columns declared
            // on MyTreeNode.
            column.AddAttribute(packIcon, "stock-id", 0);
            var packText = new CellRendererText();
            column.PackStart(packText, true);
            column.AddAttribute(packText, "text", 1);
            packText.Ellipsize = Pango.EllipsizeMode.End;

            var column2 = GtkExtensions.NewColumn("File", 360);
            var packText2 = new CellRendererText();
            column2.PackStart(packText2, true);
            column2.AddAttribute(packText2, "text", 2);
            packText2.Ellipsize = Pango.EllipsizeMode.End;

            var column3 = new TreeViewColumn();
            column3.Title = "Line";
            column3.Resizable = true;
            column3.Sizing = TreeViewColumnSizing.Autosize;
            var packText3 = new CellRendererText();
            column3.PackStart(packText3, true);
            column3.AddAttribute(packText3, "text", 3);

            nodeView.AppendColumn(column);
            nodeView.AppendColumn(column2);
            nodeView.AppendColumn(column3);


            items = new NodeStore(typeof(MyTreeNode));
            GtkWorkarounds.SetNodeViewStore(nodeView, items);
            nodeView.ButtonPressEvent += treeView_ButtonPressEvent;

            bookmarkspad_item = workspace.AddItem("Bookmarks");
            bookmarkspad_item.Label = Mono.Unix.Catalog.GetString("Bookmarks");
            bookmarkspad_item.DefaultLocation = location;
            bookmarkspad_item.Content = sw;
            bookmarkspad_item.Visible = true;
            bookmarkspad_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Bookmark.Toggle.png");
            sw.ShowAll();

            var show_bookmarks = padMenu.AppendToggleAction("Bookmarks", Mono.Unix.Catalog.GetString("Bookmarks"), null, "Icon.Bookmark.Toggle.png", Gdk.Key.M, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, PositionType.Left);
            // The two handlers keep the toggle and the dock item in step in both directions, and
            // the assignment below sets the initial state.
            show_bookmarks.Activated += (a, b) =>
            {
                bookmarkspad_item.Visible = show_bookmarks.Active;
            };

            bookmarkspad_item.VisibleChanged += (a, b) =>
            {
                show_bookmarks.Active = bookmarkspad_item.Visible;
            };
            show_bookmarks.Active = bookmarkspad_item.Visible;

            Gtk.Menu contextMenu = new Gtk.Menu();
            contextMenu.Append(RedshiftCore.Actions.Search.PreviousBookmark.CreateMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Search.NextBookmark.CreateMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Search.DeleteAllBookmarks.CreateMenuItem());
            nodeView.AddContextMenu((a, b) =>
            {
                contextMenu.Popup();
                contextMenu.ShowAll();
            });

            // From here on, every toggle or clear in the bookmark collection rebuilds the list
            // through Bookmarks_OnUpdateBookmarks.
            RedshiftCore.Bookmarks.OnUpdateBookmarks += Bookmarks_OnUpdateBookmarks;
            RedshiftCore.Actions.Search.NextBookmark.Activated += NextBookmark_Activated;
            RedshiftCore.Actions.Search.PreviousBookmark.Activated += PreviousBookmark_Activated;

            RedshiftCore.InitializeBookmarkPad(this);
        }

        /// <summary>
        /// Starts from the selected row, or from the first row when nothing is selected. Prev
        /// returns false on the first row, so nothing changes there; for example, with row 2
        /// selected, row 1 becomes selected and its location opens.
        /// </summary>
        void PreviousBookmark_Activated(object sender, EventArgs e)
        {
            TreeIter iter;
            if (nodeView.Selection.GetSelected(out iter) || nodeView.Model.GetIterFirst(out iter)) {
                TreePath path = nodeView.Model.GetPath(iter);
                if (path.Prev()) {
                    nodeView.Selection.SelectPath(path);
                    JumpToBookmark(nodeView.NodeSelection.SelectedNode as MyTreeNode);
                }
            }
        }

        void NextBookmark_Activated(object sender, EventArgs e)
        {
            TreeIter iter;
            // The flag is kept because GetSelected also fills iter, and the flag alone decides
            // whether the path is advanced.
            bool selected = nodeView.Selection.GetSelected(out iter);
            if (selected || nodeView.Model.GetIterFirst(out iter)) {
                TreePath path = nodeView.Model.GetPath(iter);
                // With nothing selected the first row is the next one. Moving past the last row
                // selects nothing, so SelectedNode becomes null and JumpToBookmark does nothing.
                if (selected)
                    path.Next();
                nodeView.Selection.SelectPath(path);
                JumpToBookmark(nodeView.NodeSelection.SelectedNode as MyTreeNode);
            }
        }

        /// <summary>
        /// Handles clicking on nodes in the tree-view.
        /// </summary>
        [GLib.ConnectBefore]
        void treeView_ButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
        {
            // Only double-clicks open a location. The ConnectBefore attribute lets this handler
            // run before the view's default handling, and RetVal true marks the event handled when
            // a jump happened.
            if (args.Event.Type == Gdk.EventType.TwoButtonPress) {
                MyTreeNode dataNode = nodeView.NodeSelection.SelectedNode as MyTreeNode;
                args.RetVal = JumpToBookmark(dataNode);
            }
        }

        /// <summary>
        /// When double-clicking a bookmark this function jumps to the source file and bookmarked location.
        /// </summary>
        private static bool JumpToBookmark(MyTreeNode node)
        {
            // lineNumber holds the text of an int written by MyTreeNode's constructor, so
            // int.Parse reads it back. A null node (no row selected) or an empty file name returns
            // false and opens nothing.
            if (node != null && !string.IsNullOrEmpty(node.fileName)) {
                RedshiftCore.Workspace.OpenDocument(node.fileName, int.Parse(node.lineNumber), true);
                return true;
            }
            return false;
        }

        void Bookmarks_OnUpdateBookmarks(object sender, EventArgs e)
        {
            // Rebuilds the whole list rather than patching it, so rows appear in whatever order
            // All yields at the time of the event.
            items.Clear();
            foreach (Bookmark bookmark in RedshiftCore.Bookmarks.All) {
                MyTreeNode node = new MyTreeNode(stockIcon: "Icon.Flag.Green.png", bookmark: bookmark);
                items.AddNode(node);
            }
            nodeView.ExpandAll();
        }

        public void Present(bool giveFocus)
        {
            bookmarkspad_item.Present(giveFocus);
        }

        /// <summary>
        /// ListOnly gives a flat list with no child rows. The public fields are the displayed
        /// columns.
        /// </summary>
        [TreeNode(ListOnly = true)]
        public class MyTreeNode : TreeNode
        {
            [TreeNodeValue(Column = 0)]
            public string stockIcon;
            [TreeNodeValue(Column = 1)]
            public string type;
            [TreeNodeValue(Column = 2)]
            public string fileName;
            [TreeNodeValue(Column = 3)]
            public string lineNumber;

            protected WeakRef<Bookmark> bookmark;

            public MyTreeNode(string stockIcon, Bookmark bookmark)
            {
                this.stockIcon = stockIcon;
                type = "Bookmark";
                // The row holds its bookmark only through this WeakRef field; the file name and
                // line number shown are read once here. If the bookmark's line later moves, the
                // row keeps the old number until the next rebuild.
                this.bookmark = (WeakRef<Bookmark>)bookmark;
                fileName = bookmark.Filename;
                lineNumber = bookmark.LineNumber.ToString();
            }
        }
    }
}
