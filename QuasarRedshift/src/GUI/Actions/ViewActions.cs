/*
 * Builds the View menu and the handlers that link its actions to the main window, the dock layouts
 * and the canvas. CreateMainMenu creates the actions and the empty layout submenu. The handlers'
 * Initialize methods read those fields, so CreateMainMenu must run first. Some handlers sync in
 * both directions, so the toolbar check item follows the toolbar's real visibility as well as
 * setting it.
 */
using System;
using Gtk;
using MonoDevelop.Components.Docking;
using Mono.TextEditor;
using Pango;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	public class ViewActions
	{
		/// <summary>
		/// Created empty in CreateMainMenu and filled with one radio item per dock layout by
		/// LayoutMenuAction.Initialize.
		/// </summary>
		internal Menu layoutMenu;
		internal Menu codeListingMenu;

		public ViewActions()
		{
		}

		public Gtk.ToggleAction Fullscreen  	 	 	  { get; private set; }
		public Gtk.Action Layouts 		 	 	 	  	  { get; private set; }
		public Gtk.ToggleAction FunctionBarVisible  	  { get; private set; }
		public Gtk.ToggleAction ToolbarVisible  	 	  { get; private set; }
		public Gtk.ToggleAction DocumentationPreviewVisible  { get; private set; }

		public Gtk.Action SwitchEditorImmediateWindow { get; private set; }
		public Gtk.Action ShowHideAllToolwindows      { get; private set; }

		public void CreateMainMenu(Gtk.Menu menu)
		{

			// Creates the View menu
			IconFactory viewFactory = new IconFactory();

			viewFactory.Add("Icon.Layout.png", 					 new IconSet(RedshiftCore.Resources.GetIcon("Icon.Layout.png")));

			viewFactory.AddDefault();

			this.Fullscreen = new ToggleAction("Full screen", Mono.Unix.Catalog.GetString("Toggle full screen"), null, Stock.Fullscreen);

			this.Layouts 	= new Gtk.Action("Layouts", Mono.Unix.Catalog.GetString("Layouts"), null, "Icon.Layout.png");

			this.FunctionBarVisible 			= new ToggleAction("Function bar", 			   Mono.Unix.Catalog.GetString("Function bar"), 			  null, null);
			// Toolbar and function bar start checked and documentation preview unchecked.
			this.FunctionBarVisible.Active 		= true;

			this.ToolbarVisible 				= new ToggleAction("Tool bar", 			 	   Mono.Unix.Catalog.GetString("Toolbar"), 			  null, null);
			this.ToolbarVisible.Active     		= true;

			this.DocumentationPreviewVisible = new ToggleAction("Documentation preview", Mono.Unix.Catalog.GetString("Documentation preview"), null, null);
			this.DocumentationPreviewVisible.Active = false;

			this.SwitchEditorImmediateWindow = new Gtk.Action("SwitchEditorImmediate", 	   Mono.Unix.Catalog.GetString("Switch editor/immediate window"), null, null);
			// This label is the starting text; ViewShowHideAllToolwindowsAction swaps it to match
			// the canvas full-view mode.
			this.ShowHideAllToolwindows 	 = new Gtk.Action("ShowHideAllToolwindows",   Mono.Unix.Catalog.GetString("Hide all Tool Windows"),    	     null, null);

			Gtk.MenuItem layouts = (MenuItem)this.Layouts.CreateMenuItem();
			layoutMenu 			 = new Menu();
			// Inserting at 0 and then adding a separator at 1 puts the Layouts submenu and its
			// divider at the head of the menu, before any items it already holds, while the rest
			// is appended at the end.
			menu.Insert(layouts, 0);
			layouts.Submenu = layoutMenu;

			menu.InsertSeparator(1);

			menu.Append(ShowHideAllToolwindows.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(ToolbarVisible.CreateMenuItem());
			menu.Append(FunctionBarVisible.CreateMenuItem());
			menu.Append(DocumentationPreviewVisible.CreateMenuItem());

			menu.AppendSeparator();

			menu.Append(SwitchEditorImmediateWindow.CreateAcceleratedMenuItem(Gdk.Key.F1, 0));

			// Mod1 is usually the Alt key, so the shortcut is Alt+Enter; F1 above switches between
			// editor and immediate window.
			menu.Append(Fullscreen.CreateAcceleratedMenuItem(Gdk.Key.Return, Gdk.ModifierType.Mod1Mask));
		}

		public void RegisterHandlers()
		{
			// do nothing
		}
	}

	class LayoutMenuAction : IActionHandler
	{
		public void Initialize()
		{
			Menu layoutMenu = RedshiftCore.Actions.View.layoutMenu;
			DockFrame dock = RedshiftCore.MainWindow.Dock;
			GLib.SList group = null;

			// A null group starts a new radio group and each later item joins it through the
			// previous item's Group. For layouts "A", "B" with current "B", both share one group
			// and "B" ends up checked, which unchecks "A".
			foreach (string layout in dock.Layouts)
			{
				RadioMenuItem item = new RadioMenuItem(group, layout);
				layoutMenu.Append(item);
				// Active is set before Toggled is hooked up, so marking the current layout does
				// not switch the layout again.
				if (layout.Equals(dock.CurrentLayout))
					item.Active = true;
				item.Toggled += menuItem_Toggled;
				group = item.Group;
			}

			// The items are added after the submenu was built, so they must be shown explicitly to
			// appear.
			layoutMenu.ShowAll();
		}

		void menuItem_Toggled(object sender, EventArgs e)
		{
			RadioMenuItem item = (RadioMenuItem)sender;
			// The item being unchecked fires Toggled too; only the checked one picks the layout.
			if (!item.Active)
				return;
			DockFrame dock = RedshiftCore.MainWindow.Dock;
			// Sets the dock layout to the item's text, which is the layout name the item was built
			// from.
			dock.CurrentLayout = item.GetText();
		}

		public void Uninitialize()
		{

		}
	}

	class ViewFullscreenAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.View.Fullscreen.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.View.Fullscreen.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			MDIContainer container = RedshiftCore.MainWindow.Window;

			// The action has already flipped its state when Activated fires, so Active is the new
			// mode. Entering full screen hides the main toolbar and leaving shows it.
			bool fullscreen = RedshiftCore.Actions.View.Fullscreen.Active;

			RedshiftCore.MainWindow.MainToolbar.Visible = !fullscreen;

			if (fullscreen)
				container.Fullscreen();
			else
				container.Unfullscreen();
		}
	}

	class ViewToolbarVisibleAction : IActionHandler
	{
		public void Initialize()
		{
			// The toolbar check item and the toolbar's real visibility are kept in step both ways.
			// Setting Active to the value it already has fires no Toggled, so Shown followed by
			// Active = true does not loop back.
			RedshiftCore.Actions.View.ToolbarVisible.Toggled += ToolbarVisible_Toggled;
			RedshiftCore.MainWindow.MainToolbar.Shown += MainToolbar_Shown;
			RedshiftCore.MainWindow.MainToolbar.Hidden += MainToolbar_Hidden;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.View.ToolbarVisible.Toggled -= ToolbarVisible_Toggled;
			RedshiftCore.MainWindow.MainToolbar.Shown -= MainToolbar_Shown;
			RedshiftCore.MainWindow.MainToolbar.Hidden -= MainToolbar_Hidden;
		}

		void ToolbarVisible_Toggled(object sender, System.EventArgs e)
		{
			RedshiftCore.MainWindow.MainToolbar.Visible = RedshiftCore.Actions.View.ToolbarVisible.Active;
		}

		void MainToolbar_Hidden(object sender, EventArgs e)
		{
			RedshiftCore.Actions.View.ToolbarVisible.Active = false;
		}

		void MainToolbar_Shown(object sender, EventArgs e)
		{
			RedshiftCore.Actions.View.ToolbarVisible.Active = true;
		}
	}
	class ViewShowHideAllToolwindowsAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.View.ShowHideAllToolwindows.Activated += Activated;
			RedshiftCore.Canvas.OnFullViewModeChanged += OnFullViewModeChanged;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.View.ShowHideAllToolwindows.Activated -= Activated;
			RedshiftCore.Canvas.OnFullViewModeChanged -= OnFullViewModeChanged;
		}

		void OnFullViewModeChanged(object sender, EventArgs e)
		{
			// In full-view mode the tool windows are hidden, so the item offers to show them;
			// otherwise it offers to hide them.
			RedshiftCore.Actions.View.ShowHideAllToolwindows.Label = RedshiftCore.Canvas.IsInFullViewMode ? Mono.Unix.Catalog.GetString("Show all Tool Windows") : Mono.Unix.Catalog.GetString("Hide all Tool Windows");
		}

		void Activated(object sender, EventArgs e)
		{
			RedshiftCore.Canvas.ToggleFullViewMode();
		}
	}
	class ViewSwitchEditorImmediateWindowAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.View.SwitchEditorImmediateWindow.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.View.SwitchEditorImmediateWindow.Activated -= Activated;

		}

		void Activated(object sender, EventArgs e)
		{
			Mono.TextEditor.TextEditor tEdit = RedshiftCore.MainWindow.Window.Focus as Mono.TextEditor.TextEditor;

			// Current focus is inside immediate window - switch to editor
			if (tEdit != null && Quasar.Redshift.GUI.CommandWindowPad.Get(tEdit) != null)
			{
				RedshiftCore.Canvas.Present();

				// Always give focus to code editor, command window will be empty so this is ok
				if(RedshiftCore.Workspace.ActiveDocument != null)
					RedshiftCore.Workspace.ActiveDocument.GrabFocus();
			// Current focus must be in editor - switch to immediate window
			}else
			{
				// DETECTED: Focus in editor, Present immediate window
				RedshiftCore.CommandWindow.Present(true);
			}

			// Immediately highlight input field with caret animation so the user
			// knows where his focus currently is
			tEdit = RedshiftCore.MainWindow.Window.Focus as Mono.TextEditor.TextEditor;
			if(tEdit != null)
				tEdit.StartCaretPulseAnimation();
		}
	}
}
