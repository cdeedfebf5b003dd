using Glade;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.GUI.Managers;
using Quasar.Redshift.GUI.Pads;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.Reflection;

namespace Quasar.Redshift.Core
{
	/// <summary>
	/// Thematic class that controls the core functionality of the Quasar Redshift integrated development
	/// environment. It has several subclasses that deal with specific areas of the development environment.
	/// </summary>
	public static class RedshiftCore
	{
		/// <summary>
		/// Gets the action manager.
		/// </summary>
		public static ActionManager Actions { get; private set; }
		
		/// <summary>
		/// Gets the resource manager.
		/// </summary>
		public static ResourceManager Resources { get; private set; }
		
		/// <summary>
		/// Gets the recent file manager.
		/// </summary>
		public static RecentFileManager RecentFiles { get; private set; }
		
		/// <summary>
		/// Gets the main window object.
		/// </summary>
		public static MainWindow MainWindow { get; private set; }
		
		/// <summary>
		/// Gets the document workspace.
		/// </summary>
		public static DocumentWorkspace Workspace { get; private set; }
	
		/// <summary>
		/// Gets the system manager.
		/// </summary>
		public static SystemManager System { get; private set; }
		
		/// <summary>
		/// Gets the debugger manager.
		/// </summary>
		public static DebuggerManager Debugger { get; private set; }
		
		/// <summary>
		/// Gets the breakpoint manager.
		/// </summary>
		public static BreakpointManager Breakpoints { get; private set; }
		
		/// <summary>
		/// Gets the bookmark manager.
		/// </summary>
		public static BookmarkManager Bookmarks { get; private set; }
		
		/// <summary>
		/// Gets the bookmarks pad object.
		/// </summary>
		public static BookmarkPad BookmarkPad { get; private set; }

		/// <summary>
		/// Gets the automatic update manager.
		/// </summary>
		public static AutomaticUpdateManager AutomaticUpdates { get; private set; }

		/// <summary>
		/// Gets the profiler manager.
		/// </summary>
		public static ProfilerManager Profiler { get; private set; }
		
		/// <summary>
		/// Gets the canvas pad.
		/// </summary>
		public static CanvasPad Canvas { get; private set; }
		
		/// <summary>
		/// Gets the auxiliary canvas pad.
		/// </summary>
		public static CanvasPad AuxCanvas { get; internal set; }
		
		/// <summary>
		/// Gets the command window pad.
		/// </summary>
		public static CommandWindowPad CommandWindow { get; private set; }
		
		/// <summary>
		/// Gets the variables pad.
		/// </summary>
		public static VariablesPad Variables { get; private set; }
		
		/// <summary>
		/// Gets the variable watch pad.
		/// </summary>
		public static VariableWatchPad VariableWatch { get; private set; }
		
		/// <summary>
		/// Gets the error list pad.
		/// </summary>
		public static ErrorListPad ErrorList { get; private set; }
		
		/// <summary>
		/// Gets the output log pad.
		/// </summary>
		public static OutputLogPad OutputLogPad { get; private set; }
		
		/// <summary>
		/// Gets the callstack pad.
		/// </summary>
		public static CallstackPad CallstackPad { get; private set; }
		
		/// <summary>
		/// Gets the parallel debugger pad.
		/// </summary>
		public static ParallelDebuggerPad ParallelDebuggerPad { get; private set; }
		
		/// <summary>
		/// Gets the directory browser pad.
		/// </summary>
		public static DirectoryBrowserPad DirectoryBrowser { get; private set; }

		/// <summary>
		/// Gets the breakpoints pad.
		/// </summary>
		public static BreakpointsPad BreakpointsPad { get; private set; }
		
		/// <summary>
		/// Gets the resource utilization pad.
		/// </summary>
		public static ResourceUtilizationPad ResourceUtilizationPad { get; private set; }
		
		/// <summary>
		/// Gets the reflection service manager.
		/// </summary>
		public static ReflectionServiceManager ReflectionServices { get; private set; }
		
		/// <summary>
		/// Gets the the background compilation service manager.
		/// </summary>
		public static BackgroundCompilationServiceManager BackgroundCompilationService { get; private set; }
		
		/// <summary>
		/// Gets the session manager.
		/// </summary>
		public static SessionManager Sessions { get; private set; }
		
		/// <summary>
		/// Gets the navigation history manager.
		/// </summary>
		public static NavigationHistoryManager NavigationHistory { get; private set; }
		
		/// <summary>
		/// Gets the settings manager.
		/// </summary>
		public static SettingsManager Settings { get; private set; }
		
		/// <summary>
		/// Gets the docoumentation pad.
		/// </summary>
		public static DocumentationPad Documentation { get; private set; }
		
		/// <summary>
		/// Gets the loop optimizer pad.
		/// </summary>
		public static LoopOptimizerPad LoopOptimizerPad {get; private set; }

		/// <summary>
		/// Settable from outside, unlike the other services.
		/// </summary>
		public static IDebugSessionManager DebugSessionManager { get; set; }

		/// <summary>
		/// Creation order matters because constructors may reach back into RedshiftCore. System and
		/// Settings come first, and Workspace comes before Debugger. Pads and the main window are
		/// left null until their Initialize methods run.
		/// </summary>
		static RedshiftCore ()
		{
			System = new SystemManager();
			Settings = new SettingsManager();
			Actions = new ActionManager();
			Resources = new ResourceManager();
			RecentFiles = new RecentFileManager();
			Workspace = new DocumentWorkspace();
			Debugger = new DebuggerManager();
			ReflectionServices = new ReflectionServiceManager();
			Breakpoints = new BreakpointManager();
			Bookmarks = new BookmarkManager();
			Profiler = new ProfilerManager();
			BackgroundCompilationService = new BackgroundCompilationServiceManager();
			Sessions = new SessionManager();
			NavigationHistory = new NavigationHistoryManager();
			AutomaticUpdates = new AutomaticUpdateManager();

			DebugSessionManager = new InternalDebugSessionManager(true); // Initially, we support internal debug sessions
		}
		
		/// <summary>
		/// Initializes the main window object.
		/// </summary>
		/// <param name="win">Window object to register as main window.</param>
		internal static void InitializeMainWindow(MainWindow win)
		{
			MainWindow = win;
		}
		
		/// <summary>
		/// Registers a pad as a canvas pad. The first pad that calls this will be registered as the canvas pad, and
		/// any subsequent pad will be registered as an auxiliary canvas pad.
		/// </summary>
		/// <param name="pad">Pad object to register as canvas pad.</param>
		internal static void InitializeCanvas(CanvasPad pad)
		{
			// A third and any later canvas pad is silently ignored.
			if(Canvas == null)
				Canvas = pad;
			else if(AuxCanvas == null)
				AuxCanvas = pad;
		}
		
		/// <summary>
		/// Initializes the command window pad.
		/// </summary>
		/// <param name="pad">Pad object to register as command window pad.</param>
		internal static void InitializeCommandWindow(CommandWindowPad pad)
		{
			CommandWindow = pad;
		}

		/// <summary>
		/// Initializes the variable watch pad.
		/// </summary>
		/// <param name="pad">Pad object to register as variable watch pad.</param>
		internal static void InitializeVariableWatch(VariableWatchPad pad)
		{
			VariableWatch = pad;
		}
		
		/// <summary>
		/// Initializes the error list pad.
		/// </summary>
		/// <param name="pad">Pad object to register as error list pad.</param>
		internal static void InitializeErrorList(ErrorListPad pad)
		{
			ErrorList = pad;
		}
		
		/// <summary>
		/// Initializes the output log pad.
		/// </summary>
		/// <param name="pad">Pad object to register as output log pad.</param>
		internal static void InitializeOutputLogPad(OutputLogPad pad)
		{
			OutputLogPad = pad;
		}
		
		/// <summary>
		/// Initializes the resource utilization pad.
		/// </summary>
		/// <param name="pad">Pad object to register as resource utilization pad.</param>
		internal static void InitializeResourceUtilizationPad(ResourceUtilizationPad pad)
		{
			ResourceUtilizationPad = pad;
		}

		/// <summary>
		/// Initializes the parallel debugger pad.
		/// </summary>
		/// <param name="pad">Pad object to register as parallel debugger pad.</param>
		internal static void InitializeParallelDebuggerPad(ParallelDebuggerPad pad)
		{
			ParallelDebuggerPad = pad;
		}
		
		/// <summary>
		/// Initializes the directory browser pad.
		/// </summary>
		/// <param name="pad">Pad object to register as directory browser pad.</param>
		internal static void InitializeDirectoryBrowser(DirectoryBrowserPad pad)
		{
			DirectoryBrowser = pad;
		}
		
		/// <summary>
		/// Initializes the documentation pad.
		/// </summary>
		/// <param name="pad">Pad object to register as documentation pad.</param>
		internal static void InitializeDocumentationPad(DocumentationPad pad)
		{
			Documentation = pad;
		}
		
		/// <summary>
		/// Initializes the breakpoints pad.
		/// </summary>
		/// <param name="pad">Pad object to register as breakpoints pad.</param>
		internal static void InitializeBreakpointsPad(BreakpointsPad pad)
		{
			BreakpointsPad = pad;
		}
		
		/// <summary>
		/// Initializes the loop optimizer pad.
		/// </summary>
		/// <param name="pad">Pad object to register as loop optimizer pad.</param>
		internal static void InitializeLoopOptimizerPad(LoopOptimizerPad pad)
		{
			LoopOptimizerPad = pad;
		}
		
		/// <summary>
		/// Initializes the callstack pad.
		/// </summary>
		/// <param name="pad">Pad object to register as callstack pad.</param>
		internal static void InitializeCallstackPad(CallstackPad pad)
		{
			CallstackPad = pad;
		}

		/// <summary>
		/// Initializes the bookmarks pad.
		/// </summary>
		/// <param name="bookmarkPad">Pad object to register as bookmarks pad.</param>
		internal static void InitializeBookmarkPad(BookmarkPad bookmarkPad)
		{
			BookmarkPad = bookmarkPad;
		}
		
		/// <summary>
		/// Initializes the variables pad.
		/// </summary>
		/// <param name="variablesPad">Pad object to register as variables pad.</param>
		internal static void InitializeVariablesPad(VariablesPad variablesPad)
		{
			Variables = variablesPad;
		}
	}
}
