/*
 * Builds the Search menu and the actions behind it, and holds one small handler class per action
 * that forwards its activation to the current editor. CreateMainMenu must run before any handler's
 * Initialize, since the Gtk.Action properties stay null until it creates them. Each handler
 * subscribes its Activated method in Initialize and removes the same delegate in Uninitialize, so
 * the two calls must come in pairs. Each editor-bound handler asks the workspace for a
 * SourceCodeEditor and does nothing when GetEditor returns false.
 */
using System;
using Gtk;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.CodeEditors;

namespace Quasar.Redshift.GUI.Actions
{
	public class SearchActions
	{
		public SearchActions()
		{
		}

		/// <summary>
		/// Null until CreateMainMenu assigns it; the handlers below dereference these properties
		/// directly.
		/// </summary>
		public Gtk.Action QuickFind    { get; private set; }
		public Gtk.Action FindNext 	   { get; private set; }
		public Gtk.Action FindPrevious { get; private set; }
		public Gtk.Action QuickReplace { get; private set; }
		public Gtk.Action ToggleBookmark { get; private set; }
		public Gtk.Action NextBookmark { get; private set; }
		public Gtk.Action PreviousBookmark { get; private set; }
		public Gtk.Action DeleteAllBookmarks { get; private set; }
		public Gtk.Action GotoLine { get; private set; }

		public void CreateMainMenu(Gtk.Menu menu)
		{
			// Creates the Search menu
			IconFactory searchFactory = new IconFactory();

			// Each icon is registered under its resource name, which the actions below pass as
			// their stock id so menu items can show the icon.
			searchFactory.Add("Icon.Find.png", 			  new IconSet(RedshiftCore.Resources.GetIcon("Icon.Find.png")));
			searchFactory.Add("Icon.FindNext.png", 		  new IconSet(RedshiftCore.Resources.GetIcon("Icon.FindNext.png")));
			searchFactory.Add("Icon.FindPrevious.png",    new IconSet(RedshiftCore.Resources.GetIcon("Icon.FindPrevious.png")));
            searchFactory.Add("Icon.Bookmark.Toggle.png", new IconSet (RedshiftCore.Resources.GetIcon("Icon.Bookmark.Toggle.png")));
			searchFactory.Add("Icon.Bookmark.Next.png",   new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bookmark.Next.png")));
			searchFactory.Add("Icon.Bookmark.Prev.png",   new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bookmark.Prev.png")));
			searchFactory.Add("Icon.Bookmark.ClearAll.png",   new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bookmark.ClearAll.png")));
                   
			// Adding the factory to the default search list is what lets the stock ids resolve;
			// without it the menu items get no image.
			searchFactory.AddDefault();
			     
			this.QuickFind    = new Gtk.Action("Quick find", Mono.Unix.Catalog.GetString("Quick find..."), null, "Icon.Find.png");
			this.FindNext 	  = new Gtk.Action("Find next", Mono.Unix.Catalog.GetString("Find next"), null, "Icon.FindNext.png");
			this.FindPrevious = new Gtk.Action("Find previous", Mono.Unix.Catalog.GetString("Find previous"), null, "Icon.FindPrevious.png");
			// Uses a built-in GTK stock icon rather than a resource icon, so it needs no entry in
			// the factory above.
			this.QuickReplace = new Gtk.Action("Quick replace", Mono.Unix.Catalog.GetString("Quick replace..."), null, Stock.FindAndReplace);

            this.ToggleBookmark = new Gtk.Action("Toggle bookmark", Mono.Unix.Catalog.GetString("Toggle bookmark"), null, "Icon.Bookmark.Toggle.png"); 
			this.NextBookmark = new Gtk.Action("Next bookmark", Mono.Unix.Catalog.GetString("Next bookmark"), null, "Icon.Bookmark.Next.png");
			this.PreviousBookmark = new Gtk.Action("Previous bookmark", Mono.Unix.Catalog.GetString("Previous bookmark"), null, "Icon.Bookmark.Prev.png");
			this.DeleteAllBookmarks = new Gtk.Action("Delete all bookmarks", Mono.Unix.Catalog.GetString("Delete all bookmarks"), null, "Icon.Bookmark.ClearAll.png");
			// A null stock id gives this item no icon.
			this.GotoLine = new Gtk.Action("Goto line", Mono.Unix.Catalog.GetString("Goto line"), null, null);


			// Shortcuts bound here: Ctrl+F quick find, F3 find next, Shift+F3 find previous,
			// Ctrl+H replace, then Ctrl+B for bookmarks and Ctrl+G for goto line.
			menu.Append(QuickFind.CreateAcceleratedMenuItem(Gdk.Key.F, Gdk.ModifierType.ControlMask));
			menu.Append(FindNext.CreateAcceleratedMenuItem(Gdk.Key.F3, 0));
			menu.Append(FindPrevious.CreateAcceleratedMenuItem(Gdk.Key.F3, Gdk.ModifierType.ShiftMask));
			menu.Append(QuickReplace.CreateAcceleratedMenuItem(Gdk.Key.H, Gdk.ModifierType.ControlMask));
	
			menu.AppendSeparator();

			menu.Append(ToggleBookmark.CreateAcceleratedMenuItem(Gdk.Key.B, Gdk.ModifierType.ControlMask));
			// Next, previous and delete-all bookmark items get plain menu items with no keyboard
			// shortcut.
			menu.Append(NextBookmark.CreateMenuItem());
			menu.Append(PreviousBookmark.CreateMenuItem());
			menu.Append(DeleteAllBookmarks.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(GotoLine.CreateAcceleratedMenuItem(Gdk.Key.G, Gdk.ModifierType.ControlMask));
		}

		public void RegisterHandlers()
		{
			// do nothing
		}
	}

	class SearchQuickFindAction : IActionHandler
	{
		public void Initialize()
		{
			// Initializing twice would add the delegate twice, and one activation would then open
			// the widget twice.
			RedshiftCore.Actions.Search.QuickFind.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.QuickFind.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			// Skips the action when the active editor is absent or is not a SourceCodeEditor.
			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
				editor.ShowSearchWidget();
		}
	}

	class SearchFindNextAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.FindNext.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.FindNext.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
				editor.FindNext();
		}
	}

	class SearchFindPreviousAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.FindPrevious.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.FindPrevious.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
				editor.FindPrevious();
		}
	}

	class SearchQuickReplaceAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.QuickReplace.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.QuickReplace.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
				editor.ShowReplaceWidget();
		}
	}

	class SearchGotoLineAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.GotoLine.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.GotoLine.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
				editor.ShowGotoLineNumberWidget();
		}
	}

	class SearchToggleBookmarkAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.ToggleBookmark.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.ToggleBookmark.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			// The bookmark is toggled on the line holding the caret, read from the editor at
			// activation time.
			if (RedshiftCore.Workspace.GetEditor<SourceCodeEditor>(out editor))
                editor.ToggleBookmark(editor.CurrentLineNumber);
		}
	}

	class SearchDeleteAllBookmarksAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Search.DeleteAllBookmarks.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Search.DeleteAllBookmarks.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			// Works on the shared bookmark collection rather than on an editor, so it runs even
			// with no source editor open and clears bookmarks beyond the current document.
			RedshiftCore.Bookmarks.Clear();
		}
	}
}
