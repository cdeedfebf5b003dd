/*
 * Builds and owns the IDE's main window, with its menus, toolbar, docked tool pads and
 * debugger-driven title. The constructor registers the instance with RedshiftCore, then
 * CreateWindow builds each part in a fixed order and reports each step through the statusUpdate
 * callback. The order matters because the Tool Windows submenu made by the menu step is passed to
 * every pad created later. Debugger events rewrite the window title on the GTK main thread.
 * Destroying the window saves sessions and settings, stops services and logs off.
 */
using System;
using Mono.Unix;
using Gtk;
using System.Diagnostics;
using System.Text;
using Quasar.Redshift.QuasarLink;
using MonoDevelop.Components.Docking;
using Quasar.Redshift.GUI.Pads;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.CodeEditors;
using System.IO;
using MonoDevelop.Components;
using Quasar.Redshift.Core;
using Quasar.Redshift.MacInterop;

namespace Quasar.Redshift
{
	public class MainWindow
	{
		private MDIContainer win;
		private DockFrame dock;

		/// <summary>
		/// The "Tool Windows" submenu under View. It is assigned in CreateMainMenu and passed to
		/// each pad's Initialize, so menus must be built before pads.
		/// </summary>
		private Menu show_pad;

		private CanvasPad canvas_pad;

		private Gtk.MenuBar main_menu;
		private Gtk.Toolbar main_toolbar;

		/// <summary>
		/// Base title; the debugger title formats insert it as argument {0}.
		/// </summary>
		private readonly String WINDOW_TITLE = Catalog.GetString ("Quasar Redshift");

		public MainWindow (Action<String> statusUpdate)
		{
			statusUpdate (Catalog.GetString ("Initializing Redshift..."));
			// Runs before CreateWindow, so win is still null while RedshiftCore registers this
			// instance.
			RedshiftCore.InitializeMainWindow(this);

			CreateWindow(statusUpdate);

			// Only possible after CreateWindow, because win is created there.
			win.AddAccelGroup(RedshiftCore.Actions.AccelGroup);
			win.Destroyed += win_Destroyed;

			RedshiftCore.Canvas.TabControl.GrabFocus ();
		}

		public MDIContainer Window 
		{
			get {
				return win;
			}
		}

		public Gtk.MenuBar MainMenu 
		{
			get {
				return main_menu;
			}
		}

		public Gtk.Toolbar MainToolbar 
		{
			get {
				return main_toolbar;
			}
		}

		public MonoDevelop.Components.Docking.DockFrame Dock 
		{
			get {
				return dock;
			}
		}


		/// <summary>
		/// Implicit cast from MainWindow to Gtk.Window (MDIContainer)
		/// </summary>
		/// <param name="wnd">The main window</param>
		/// <returns>Returns the MDIcontainer for the main window to be used as an implicit Gtk.Window</returns>
		public static implicit operator Window (MainWindow wnd)
		{
			// A null wnd throws NullReferenceException here.
			return wnd.Window;
		}

		/// <summary>
		/// Saves state before stopping services. Only the debugger shutdown is guarded, so a
		/// failure there still lets Logoff run; an exception in any earlier call skips the
		/// remaining steps.
		/// </summary>
		void win_Destroyed (object sender, EventArgs e)
		{
			RedshiftCore.Sessions.Save();
            RedshiftCore.Settings.Save ();
			RedshiftCore.BackgroundCompilationService.Stop();
            RedshiftCore.ResourceUtilizationPad.Close();

            try
            {
            	RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
            }catch(Exception)
            {}
            RedshiftCore.System.Logoff ();
        }


		/// <summary>
		/// Each step depends on the previous ones: menus create show_pad, pads use it, handlers and
		/// connections come after the UI exists, and the message loop is entered last.
		/// </summary>
		private void CreateWindow (Action<String> statusUpdate)
		{
			// Create main window

			win = new MDIContainer("Quasar.Redshift", WINDOW_TITLE, 1400, 900, true);
			win.Icon = RedshiftCore.Resources.GetIcon("Redshift.png");
			// Without this mask the window would not receive the key presses handled by
			// win_KeyPressEvent.
			win.Events |= Gdk.EventMask.KeyPressMask;

			//menus & toolbars

			statusUpdate(Catalog.GetString ("Creating main menu..."));
			CreateMainMenu (win);

			statusUpdate (Catalog.GetString ("Creating toolbar..."));
			CreateMainToolBar (win);

			//pad

			statusUpdate (Catalog.GetString ("Creating UI panels..."));
			CreatePanels (win);

			statusUpdate (Catalog.GetString ("Registering UI handlers..."));
			RegisterWindowHandlers ();

			statusUpdate (Catalog.GetString ("Initializing connections..."));
			InitializeConnections (win);

			win.KeyPressEvent += new KeyPressEventHandler (win_KeyPressEvent);

			statusUpdate (Catalog.GetString ("Displaying UI..."));

			RuntimeSystem.HandleMessageLoop(true);
		}

		/// <summary>
		/// ConnectBefore makes this handler run before GTK's default handlers, so focused widgets
		/// cannot consume these keys first.
		/// </summary>
		[GLib.ConnectBefore]
		private void win_KeyPressEvent(object o, KeyPressEventArgs args)
		{
			// Ctrl is tested as a bit of the modifier mask, so the check still passes when other
			// modifiers are also held.
			if (args.Event.Key == Gdk.Key.Cancel && (args.Event.State & Gdk.ModifierType.ControlMask) > 0)
			{
				RedshiftCore.Actions.Debug.Pause.Activate();
			}

			// Escape only leaves fullscreen mode; outside fullscreen it passes through unchanged.
			if (args.Event.Key == Gdk.Key.Escape && RedshiftCore.Actions.View.Fullscreen.Active) 
			{
				RedshiftCore.Actions.View.Fullscreen.Active = false;
			}
		}

		private void CreateMainMenu (MDIContainer win)
		{
			// Each top-level item comes from a Gtk.Action. Only Search, Compile, Window and View
			// get submenus here; RedshiftCore.Actions.CreateMainMenu receives the finished bar
			// afterwards.
			main_menu = win.CreateMainMenu ("main_menu");

			// Create the menu tabs

			// Create the File menu
			
			MenuItem file_menu = (MenuItem)new Gtk.Action ("file", Catalog.GetString ("_File")).CreateMenuItem ();

			main_menu.Append (file_menu);


			// Create the Edit menu

			MenuItem edit_menu = (MenuItem)new Gtk.Action ("edit", Catalog.GetString ("_Edit")).CreateMenuItem ();

			main_menu.Append (edit_menu);


			// Create the View menu

			MenuItem view_menu = (MenuItem)new Gtk.Action ("view", Catalog.GetString ("_View")).CreateMenuItem ();

			main_menu.Append (view_menu);

			// Create the Search menu
			MenuItem search_menu = (MenuItem)new Gtk.Action ("search", Catalog.GetString ("_Search")).CreateMenuItem ();
			search_menu.Submenu = new Menu();
			main_menu.Append (search_menu);
			
			// Create the Compile menu
			MenuItem compile_menu = (MenuItem)new Gtk.Action ("compile", Catalog.GetString ("_Compile")).CreateMenuItem ();
			compile_menu.Submenu = new Menu();
			main_menu.Append (compile_menu);


			// Create the Debug menu

			MenuItem debug_menu = (MenuItem)new Gtk.Action ("debug", Catalog.GetString ("_Debug")).CreateMenuItem ();

			main_menu.Append (debug_menu);


			// Create the Profiler menu

			MenuItem profile_menu = (MenuItem)new Gtk.Action ("profile", Catalog.GetString ("_Profile")).CreateMenuItem ();

			main_menu.Append (profile_menu);


			// Create the Connections menu

			MenuItem server_menu = (MenuItem)new Gtk.Action ("device", Catalog.GetString ("C_onnections")).CreateMenuItem ();


			main_menu.Append (server_menu);

			
			// Create the Window menu

			MenuItem window_menu = (MenuItem)new Gtk.Action ("window", Catalog.GetString ("_Window")).CreateMenuItem ();
			window_menu.Submenu = new Menu();

			main_menu.Append (window_menu);
			

			// Create the Pads menu

			Gtk.Action action = new Gtk.Action ("pads", Catalog.GetString ("Tool Windows"));
			// View needs its own submenu so the Tool Windows entry can be appended to it. That
			// entry's submenu is kept as show_pad.
			view_menu.Submenu = new Menu ();
			MenuItem pads_menu = ((Menu)view_menu.Submenu).AppendItem (action.CreateSubMenuItem ());
			show_pad = (Menu)pads_menu.Submenu;

			// Create the Help menu
			MenuItem help_menu = (MenuItem)new Gtk.Action ("help", Catalog.GetString ("_Help")).CreateMenuItem ();

			main_menu.Append (help_menu);


				
			RedshiftCore.Actions.CreateMainMenu(main_menu);
			
			// On macOS the bar is moved into the global application menu, with Quit and About
			// placed there. main_menu is hidden only if every step succeeds; after an exception it
			// stays visible inside the window.
			if (SystemManager.OperatingSystem == OS.Mac)
			{
				try
				{
					IgeMacMenu.GlobalKeyHandlerEnabled = true;
					IgeMacMenu.MenuBar = main_menu;
					IgeMacMenu.QuitMenuItem = (MenuItem)RedshiftCore.Actions.File.Quit.CreateMenuItem();
					IgeMacMenuGroup group = IgeMacMenu.AddAppMenuGroup ();
					MenuItem aboutItem = (MenuItem)RedshiftCore.Actions.Help.About.CreateMenuItem ();
					
					group.AddMenuItem (aboutItem, Catalog.GetString ("About"));
					main_menu.Hide();
				}
				catch{
					/* MDI Menu will stay enabled on mac in case of error */
				}
			}
			
		}
			
		private void CreateMainToolBar (MDIContainer win)
		{
			main_toolbar = win.CreateToolBar ("main_toolbar");
			// Icons without labels, at large toolbar size.
			main_toolbar.ToolbarStyle = ToolbarStyle.Icons;
			main_toolbar.IconSize = IconSize.LargeToolbar;
			Quasar.Redshift.Core.RedshiftCore.Actions.CreateToolBar (main_toolbar);
		}

		private void CreatePanels (MDIContainer shell)
		{
			// ShowAll runs after the dock is packed, so every pad widget is shown at once.
			HBox container = shell.CreateWorkspace ();
			CreateDockAndPads (container);
			container.ShowAll();
		}

		private void InitializeConnections(MDIContainer shell) 
		{
			RedshiftCore.Actions.InitializeConnections(shell);
		}

		private void CreateDockAndPads(HBox container)
		{
			IconFactory iconFactory = new IconFactory ();
			// Registers this factory in GTK's default stock-icon lookup.
			iconFactory.AddDefault ();

			//Dock
	        dock = new DockFrame ();
	        dock.CompactGuiLevel = 1;

	        //Pads
	        canvas_pad = new CanvasPad ();
	        // The canvas pad gets null instead of show_pad and no placement string, unlike every
	        // other pad here.
	        canvas_pad.Initialize (dock, null);

			DirectoryBrowserPad tPad = new DirectoryBrowserPad ();
			// Each placement is an id and a side relative to an earlier pad, so this creation
			// order must be kept. Several pads share "CommandWnd/Center" and "Canvas/Center".
			tPad.Initialize (dock, show_pad, "Canvas/Left");

			CommandWindowPad cwPad = new CommandWindowPad ();
			cwPad.Initialize(dock, show_pad, "Canvas/Bottom");

            OutputLogPad outputLogPad = new OutputLogPad();
            outputLogPad.Initialize(dock, show_pad, "CommandWnd/Center");

			VariablesPad varPad = new VariablesPad();
			varPad.Initialize(dock, show_pad, "DirectoryBrowser/Center");

			VariableWatchPad varWatchPad = new VariableWatchPad ();
			varWatchPad.Initialize (dock, show_pad, "DirectoryBrowser/Bottom");

			CallstackPad callstackPad = new CallstackPad ();
			callstackPad.Initialize (dock, show_pad, "CommandWnd/Center");

			BreakpointsPad breakpointPad = new BreakpointsPad();
			breakpointPad.Initialize(dock, show_pad, "CommandWnd/Center");

			BookmarkPad bookmarkPad = new BookmarkPad();
			bookmarkPad.Initialize(dock, show_pad, "CommandWnd/Center");

			ErrorListPad errorListPad = new ErrorListPad();
			errorListPad.Initialize(dock, show_pad, "CommandWnd/Center");

			ParallelDebuggerPad parallelDebuggerPad = new ParallelDebuggerPad();
			parallelDebuggerPad.Initialize(dock, show_pad, "CommandWnd/Center");

			ResourceUtilizationPad resourceUtilizationPad = new ResourceUtilizationPad();
			resourceUtilizationPad.Initialize (dock, show_pad, "DirectoryBrowser/Center");

			ProfilerPad profilerPad = new ProfilerPad ();
			profilerPad.Initialize (dock, show_pad, "Canvas/Center");

			DocumentationPad documentationPad = new DocumentationPad();
			documentationPad.Initialize (dock, show_pad, "Canvas/Center");

			GUI.Pads.LoopOptimizerPad loopOptimizerPad = new GUI.Pads.LoopOptimizerPad();
			loopOptimizerPad.Initialize (dock, show_pad, "Canvas/Right");


			Box workspace = container;
			workspace.PackStart (dock, true, true, 0);

			// A missing layouts.xml is first restored from the embedded resource. If the write
			// fails, the error is logged and loading is still attempted.
			String layoutFile = RedshiftCore.System.LocateApplicationFile ("layouts.xml");
			if (!File.Exists(layoutFile))
			{
				try
				{
					File.WriteAllText(layoutFile, GUI.ResourceManager.GetText (typeof(GUI.ResourceManager), "Quasar.Redshift.Resources.layouts.xml"));
				}catch(Exception e)
				{
					Console.Error.WriteLine (Catalog.GetString ("Error restoring layouts.xml: ") + e.ToString());
				}
			}

			try
			{
				// Load failures are only logged. The code below then creates "Default" if no such
				// layout was loaded.
				dock.LoadLayouts(layoutFile);
			}catch(Exception e)
			{
				Console.Error.WriteLine (Catalog.GetString ("Error reading layouts.xml: ") + e.ToString());
				Console.Error.WriteLine (Catalog.GetString ("You may try deleting this file, then it will be restored automatically."));
			}

			// Runs after layouts are loaded and before the current layout is chosen.
			RedshiftCore.Sessions.Load ();

			if (!dock.HasLayout ("Default"))
			{
				dock.CreateLayout ("Default", false);
			}

			dock.CurrentLayout = "Default";
			dock.GetDockBar (PositionType.Left).Visible = true;

			// Brings the command window pad forward among the pads that share its area.
			cwPad.Present (true);

			// Deferred to the main loop so it runs after construction finishes. If the selected
			// page is not a SourceCodeEditor, nothing happens.
			Gtk.Application.Invoke((object a, EventArgs b) => {
				SourceCodeEditor editor = RedshiftCore.Canvas.SelectedPage as SourceCodeEditor;
				if (editor != null)
				{
					editor.OnFocusInEvent(null, new FocusInEventArgs());
				}
			});
		}

		/// <summary>
		/// Besides the action handlers, subscribes to the debugger events that keep the window
		/// title current.
		/// </summary>
		public void RegisterWindowHandlers()
		{
			RedshiftCore.Actions.RegisterHandlers ();
			RedshiftCore.Debugger.OnStateChanged += new DebuggerManager.StateChangedDelegate (Debugger_OnStateChanged);
			RedshiftCore.Debugger.OnEndSession += new DebuggerManager.EndSessionDelegate(Debugger_OnEndSession);
		}

		/// <summary>
		/// Restores the plain title when a debugging session ends.
		/// </summary>
		private void Debugger_OnEndSession(Spectroscope.IDebugger debugger)
		{
			String title = WINDOW_TITLE;
			// GTK widgets must be changed on the main thread, so calls from other threads are
			// queued with Application.Invoke.
			if (RuntimeSystem.IsMainThread ())
			{
				win.Title = title;
			}else{
				Application.Invoke((object a, EventArgs b) => {
						win.Title = title;
				});
			}
		}

		private void Debugger_OnStateChanged(Spectroscope.IDebugger debugger, Spectroscope.DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts)
		{
			String titleFormat;
			String remoteString = String.Empty;
			String fileString = String.Empty;

			switch (newState)
			{
				case DebuggerManager.States.Paused:
					titleFormat = Catalog.GetString ("{0}{1} (paused at {2})");
					if(args.Program != null)
					fileString = String.Format("{0} - line {1}", System.IO.Path.GetFileName(args.Program.source_filename), args.LineNumber);
					break;
				case DebuggerManager.States.Running:
					titleFormat = Catalog.GetString ("{0}{1} (running)");
					break;
				case DebuggerManager.States.Compiling:
					// While background compilation is running, Compiling shows the plain title, so
					// background builds don't flag the title.
					if (!RedshiftCore.BackgroundCompilationService.IsCompiling)
					{
						titleFormat = Catalog.GetString ("{0}{1} (compiling)");
					}
					else
					{
						titleFormat = "{0}{1}";
					}
					break;
				default:
					// "{0}{1}" ignores the third argument; String.Format allows unused extra
					// arguments.
					titleFormat = "{0}{1}";
					break;
			}


			// Remote sessions add " @" and the host name, as argument {1}, in every state,
			// including the plain-title cases.
			if (RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Remote)
				remoteString = " @" + RedshiftCore.Debugger.RemoteHostName;

			String title = String.Format(titleFormat, WINDOW_TITLE, remoteString, fileString);
			if (RuntimeSystem.IsMainThread ())
			{
				win.Title = title;
			}else{
				Application.Invoke((object a, EventArgs b) => {
						win.Title = title;
				});
			}
		}
	}
}
