/*
 * Builds the main window's menus and toolbar from a set of action groups and keeps the toolbar in
 * step with the debugger. The constructor creates one group per area, CreateMainMenu fills menu
 * bar items 0 to 9 from those groups, and CreateToolBar adds their buttons, a device chooser, a
 * precision chooser and a hidden progress bar, then subscribes to debugger events.
 * UpdateDeviceList, the device and precision handlers and the session-begin handler all share the
 * runMode button and its menu, so CreateToolBar has to run before any of them. The compilation
 * handlers share compiledProgramList and showProgressBar to decide when the progress bar appears
 * and what it counts. RegisterHandlers separately creates the full set of action handlers and then
 * initializes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using Gtk;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Runtime;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.GUI.Actions;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Redshift.GUI.Managers;

namespace Quasar.Redshift.GUI
{
    /// <summary>
    /// Holds the action groups and the device, precision and progress widgets of the main window's
    /// toolbar.
    /// </summary>
    public class ActionManager
    {
        //Managed by this action handler.
        private readonly List<IActionHandler> actionHandlers = new List<IActionHandler>();

        //Menus
        private Gtk.Menu runModeMenu;
        /// <summary>
        /// Toolbar button whose label shows the current device and whose dropdown is runModeMenu;
        /// both stay null until CreateToolBar runs, so UpdateDeviceList and the device handlers
        /// depend on that call.
        /// </summary>
        private MenuToolButton runMode;

        //Progress Bar
        private ProgressToolItem progressBar;

        /// <summary>
        /// Pool source file names of the last program that compiled to a non-null result; null
        /// until then, in which case no backend stage can start the progress bar.
        /// </summary>
        private string[] compiledProgramList;
        /// <summary>
        /// True while the progress bar is tracking the current compilation; set by the stage or
        /// progress handlers and cleared when a program finishes compiling.
        /// </summary>
        private bool showProgressBar;

        /// <summary>
        /// Only the action groups are built here; their menus and toolbar items are attached later
        /// by CreateMainMenu and CreateToolBar, which read these properties and so must run after
        /// construction.
        /// </summary>
        public ActionManager() 
        {
            AccelGroup = new Gtk.AccelGroup();

            //Group #0
            File = new FileActions();

            //Group #1
            Edit = new EditActions();

            //Group #2
            View = new ViewActions();

            //Group #3
            Search = new SearchActions();

            //Group #4
            Compile = new CompileActions();

            //Group #5
            Debug = new DebugActions();

            //Group #6
            Profile = new ProfileActions();

            //Group #7
            Device = new DeviceActions();

            //Group #9
            Help = new HelpActions();

            //Group #8
            Window = new WindowActions();

            //Workspace
            Workspace = new WorkspaceActions();

            //Variable watch.
            WatchActions = new VariableWatchActions();

            ErrorListActions = new ErrorListActions();
        }

        public AccelGroup AccelGroup { get; private set; }

        /// <summary>
        /// Each group is assigned only in the constructor, so the same instances back the menu, the
        /// toolbar and any other caller for the manager's whole life.
        /// </summary>
        public FileActions File { get; private set; }
        public EditActions Edit { get; private set; }
        public ViewActions View { get; private set; }
        public SearchActions Search { get; private set; }
        public CompileActions Compile { get; private set; }
        public DebugActions Debug { get; private set; }
        public ProfileActions Profile { get; private set; }
        public WindowActions Window { get; private set; }
        public HelpActions Help { get; private set; }
        public DeviceActions Device { get; private set; }
        public WorkspaceActions Workspace { get; private set; }
        public VariableWatchActions WatchActions { get; private set; }
        public ErrorListActions ErrorListActions { get; private set; }

        /// <summary>
        /// Fills the menu bar by position: children 0 to 9 must be, in order, File, Edit, View,
        /// Search, Compile, Debug, Profile, Device, Window and Help, each an ImageMenuItem, or the
        /// cast throws. Each group builds its submenu first and registers its handlers right after.
        /// </summary>
        public void CreateMainMenu(Gtk.MenuBar menu)
        {
            //File
            var fileMenu = (ImageMenuItem) menu.Children[0];
            // File, Edit, Debug, Profile, Device, Window and Help get a fresh empty submenu,
            // replacing any the menu bar item already had.
            fileMenu.Submenu = new Gtk.Menu();
            File.CreateMainMenu((Gtk.Menu) fileMenu.Submenu);
            File.RegisterHandlers();

            //Edit
            var editMenu = (ImageMenuItem)menu.Children[1];
            editMenu.Submenu = new Gtk.Menu();
            Edit.CreateMainMenu((Gtk.Menu)editMenu.Submenu);
            Edit.RegisterHandlers();

            //View
            var viewMenu = (ImageMenuItem)menu.Children[2];
            // View, Search and Compile instead fill whatever submenu the menu bar item already
            // carries, so that item needs a Gtk.Menu submenu before this call.
            View.CreateMainMenu((Gtk.Menu) viewMenu.Submenu);
            View.RegisterHandlers();

            //Search
            var searchMenu = (ImageMenuItem)menu.Children[3];
            Search.CreateMainMenu((Gtk.Menu) searchMenu.Submenu);
            Search.RegisterHandlers();

            //Compile
            var compileMenu = (ImageMenuItem)menu.Children[4];
            Compile.CreateMainMenu((Gtk.Menu) compileMenu.Submenu);
            Compile.RegisterHandlers();

            //Debug
            var debugMenu = (ImageMenuItem)menu.Children[5];
            debugMenu.Submenu = new Gtk.Menu();
            Debug.CreateMainMenu((Gtk.Menu)debugMenu.Submenu);
            Debug.RegisterHandlers();

            //Profile
            var profileMenu = (ImageMenuItem)menu.Children[6];
            profileMenu.Submenu = new Gtk.Menu();
            Profile.CreateMainMenu((Gtk.Menu) profileMenu.Submenu);
            Profile.RegisterHandlers();

            //Device
            var deviceMenu = (ImageMenuItem)menu.Children[7];
            deviceMenu.Submenu = new Gtk.Menu();
            Device.CreateMainMenu((Gtk.Menu) deviceMenu.Submenu);
            Device.RegisterHandlers();

            //Window
            var windowMenu = (ImageMenuItem)menu.Children[8];
            windowMenu.Submenu = new Gtk.Menu();
            Window.CreateMainMenu((Gtk.Menu)windowMenu.Submenu);
            Window.RegisterHandlers();

            //Help
            var helpMenu = (ImageMenuItem)menu.Children[9];
            helpMenu.Submenu = new Gtk.Menu();
            Help.CreateMainMenu((Gtk.Menu)helpMenu.Submenu);
            Help.RegisterHandlers();

            // Workspace has no menu bar entry of its own; only its handlers are registered.
            Workspace.RegisterHandlers();
        }

        /// <summary>
        /// Appends every toolbar item in display order, creates runMode, runModeMenu and
        /// progressBar, selects the default device and precision, and finally subscribes to
        /// debugger events.
        /// </summary>
        public void CreateToolBar(Gtk.Toolbar toolbar)
        {
            //File.
            toolbar.AppendItem(File.New.CreateToolBarItem());
            toolbar.AppendItem(File.Open.CreateToolBarItem());
            toolbar.AppendItem(File.Save.CreateToolBarItem());
            toolbar.AppendItem(File.Print.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());

            //Edit
            if (SystemManager.OperatingSystem == OS.Windows)
            {
                // On Windows the clipboard buttons come before Undo and Redo; on every other
                // system the else branch reverses these two blocks.
                toolbar.AppendItem(Edit.Cut.CreateToolBarItem());
                toolbar.AppendItem(Edit.Copy.CreateToolBarItem());
                toolbar.AppendItem(Edit.Paste.CreateToolBarItem());
                toolbar.AppendItem(new SeparatorToolItem());

                toolbar.AppendItem(Edit.Undo.CreateToolBarItem());
                toolbar.AppendItem(Edit.Redo.CreateToolBarItem());
                toolbar.AppendItem(new SeparatorToolItem());
            }
            else
            {
                toolbar.AppendItem(Edit.Undo.CreateToolBarItem());
                toolbar.AppendItem(Edit.Redo.CreateToolBarItem());
                toolbar.AppendItem(new SeparatorToolItem());

                toolbar.AppendItem(Edit.Cut.CreateToolBarItem());
                toolbar.AppendItem(Edit.Copy.CreateToolBarItem());
                toolbar.AppendItem(Edit.Paste.CreateToolBarItem());
                toolbar.AppendItem(new SeparatorToolItem());
            }

            //History
            var historyItem = new MenuToolButton(Stock.GoForward);
            // Back is a plain button; forward is a split button whose body steps forward and whose
            // dropdown lists the navigation history.
            toolbar.AppendItem(Edit.PreviousLocation.CreateToolBarItem());
            toolbar.AppendItem(historyItem);
            // The dropdown arrow shows the history menu instead, so only the button body reaches
            // NextLocation.
            historyItem.Clicked += (a, b) => { Edit.NextLocation.Activate(); };
            historyItem.Menu = RedshiftCore.NavigationHistory.GetMenu();
            historyItem.Menu.ShowAll();

            toolbar.AppendItem(new SeparatorToolItem());

            //Debug.
            toolbar.AppendItem(Debug.Reset.CreateToolBarItem());
            toolbar.AppendItem(Debug.Stop.CreateToolBarItem());
            toolbar.AppendItem(Debug.Start.CreateToolBarItem());
            toolbar.AppendItem(Debug.Pause.CreateToolBarItem());

            //Profile.
            toolbar.AppendItem(Profile.Start.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());

            //Compile
            toolbar.AppendItem(Compile.Compile.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());

            //Run Options
            runMode = new MenuToolButton(Label.New("GPU"), "GPU");
            // The Label passed in as the icon is reused as the label widget, which is why later
            // code can cast LabelWidget to Label and change its text.
            runMode.LabelWidget = ((Gtk.ToolButton)runMode).IconWidget;

            toolbar.Add(runMode);
            // The button body opens device configuration, while this dropdown menu lists the
            // devices to pick from.
            runMode.Menu = runModeMenu = new Gtk.Menu();
            // The first device is made current before the list is built, so a device stays
            // selected even when no menu item matches the saved default; an empty device list
            // makes this index fail.
            RedshiftCore.Debugger.CurrentComputationDevice = RedshiftCore.Debugger.ComputationDevices[0];

            // Needs runMode and runModeMenu from the lines above; it may replace the current
            // device with the saved default.
            UpdateDeviceList();
            runModeMenu.ShowAll();

            //Precision
            runMode.Clicked += (a, b) => RedshiftCore.Actions.Device.ConfigureDevices.Activate();

            // Read as a string and compared with each precision's long name below; if none
            // matches, no item is checked and the button keeps its initial float32 caption.
            var defaultPrecision = (string)RedshiftCore.Settings["ENVIRONMENT_DEFAULTPRECISION"];
            var precisionMode = new MenuToolButton(Label.New("float32"), "float32");
            precisionMode.LabelWidget = ((Gtk.ToolButton)precisionMode).IconWidget;

            toolbar.Add(precisionMode);
            precisionMode.Menu = new Gtk.Menu();

            foreach (var precision in RedshiftCore.Debugger.PrecisionInfo)
            {
                // Both the precision value and its menu item are captured by the handler, so each
                // item reports its own precision.
                var currentPrecision = precision;
                var precisionItem = ((Gtk.Menu)(precisionMode.Menu)).AppendRadioMenuItem(precision.longName);
                precisionItem.Activated += (a, b) =>
                {
                    // The Active check ignores any activation of an item that is not the one left
                    // checked.
                    if (precisionItem.Active) OnPrecisionSelected(precisionMode, precisionItem, currentPrecision);
                };

                // The default precision is matched by its long name. Checking an item other than
                // the first runs the handler, which applies the default precision and caption.
                if (precision.longName == defaultPrecision)
                    precisionItem.Active = true;
            }

            precisionMode.Menu.ShowAll();

            toolbar.AppendItem(new SeparatorToolItem());

            //Intellisense.
            toolbar.AppendItem(Edit.GotoDefinition.CreateToolBarItem());
            toolbar.AppendItem(Edit.ShowCompletionWindow.CreateToolBarItem());
            toolbar.AppendItem(Edit.ShowTooltipInfo.CreateToolBarItem());

            //Search.
            toolbar.AppendItem(Search.QuickFind.CreateToolBarItem());
            toolbar.AppendItem(Search.FindPrevious.CreateToolBarItem());
            toolbar.AppendItem(Search.FindNext.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());

            //Bookmarks
            toolbar.AppendItem(Search.ToggleBookmark.CreateToolBarItem());
            toolbar.AppendItem(Search.PreviousBookmark.CreateToolBarItem());
            toolbar.AppendItem(Search.NextBookmark.CreateToolBarItem());

            //Debugger
            toolbar.AppendItem(Debug.ToggleBreakpoint.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());
            toolbar.AppendItem(Debug.StepInto.CreateToolBarItem());
            toolbar.AppendItem(Debug.StepOver.CreateToolBarItem());
            toolbar.AppendItem(Debug.StepOut.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());

            //Compilation settings.
            toolbar.AppendItem(Compile.ProgramSettings.CreateToolBarItem());

            //Progress bar.
            toolbar.AppendItem(progressBar = new ProgressToolItem(false), false);
            // Stays hidden until a compilation stage or progress event shows it.
            progressBar.Visible = false;

            //
            // Registers to debugger events.
            //
            RedshiftCore.Debugger.OnBeginSession += Debugger_OnBeginSession;
            // Subscribed last because these handlers use runModeMenu, runMode and progressBar,
            // which exist only after the code above.
            RedshiftCore.Debugger.OnProgramCompiled += Debugger_OnProgramCompiled;
            RedshiftCore.Debugger.OnCompilationStageChanged += Debugger_OnCompilationStageChanged;
            RedshiftCore.Debugger.OnCompilationProgressChanged += Debugger_OnCompilationProgressChanged;
        }

        /// <summary>
        /// Only the device group takes part; the shell argument is not read.
        /// </summary>
        public void InitializeConnections(MDIContainer shell)
        {
            Device.InitializeConnections();
        }

        /// <summary>
        /// Rebuilds runModeMenu from the debugger's devices, labeling each one and checking the
        /// saved default device. Any item it checks also becomes the current computation device.
        /// </summary>
        public void UpdateDeviceList()
        {
            //Is Active
            var Active = RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Remote;

            //Clear the list first.
            runModeMenu.Clear();

            //Add new devices
            var defaultDevice = (string) RedshiftCore.Settings["ENVIRONMENT_DEFAULTDEVICE"];
            foreach (var comp in RedshiftCore.Debugger.ComputationDevices)
            {
                // SMP targets get no entry, so the first device in the list may have no menu item
                // at all.
                if (comp.target == ModuleTargets.SMP)
                    continue;

                // A device with short name X1 and name Card gives "[X1] Card" locally and "[remote
                // - X1] Card" in a remote session; the saved default is compared with this whole
                // string, so the prefix has to match too.
                var s = string.Format("[{2}{0}] {1}", comp.shortName, comp.name, Active ? "remote - " : string.Empty);
                var item = runModeMenu.AppendRadioMenuItem(s);
                // The device is stored on the item so the selection and session-begin handlers can
                // read it back.
                item.Data.Add("device", comp);
                item.Activated += (a, b) =>
                {
                    // Checking one radio item also unchecks another; only the item that ends up
                    // active leads on to OnDeviceSelected.
                    if (item.Active) OnDeviceSelected(runMode, item);
                };

                //Check the default one.
                if ((!string.IsNullOrEmpty(defaultDevice) && (defaultDevice == s)) ||
                        (string.IsNullOrEmpty(defaultDevice) && comp.Equals(RedshiftCore.Debugger.ComputationDevices[0])))
                {
                    ((Label)runMode.LabelWidget).Text = comp.target.ToString();
                    // Setting the current device before checking the item makes the activation it
                    // fires return early in OnDeviceSelected, since the device already equals the
                    // current one, so no restart prompt appears.
                    RedshiftCore.Debugger.CurrentComputationDevice = comp;
                    item.Active = true;
                }
            }

            runModeMenu.ShowAll();
        }

        /// <summary>
        /// After the user agrees to end the session, shows the precision's short name on the
        /// button, ends the session and stores the new scalar type; declining leaves the debugger
        /// unchanged.
        /// </summary>
        private static void OnPrecisionSelected(MenuToolButton precisionMode, RadioMenuItem item, PrecisionInfo precisionInfo)
        {
            if (QueryFinishDebuggingSession(Catalog.GetString("Changing the floating precision requires restarting the debugging session.")))
            {
                ((Label) precisionMode.LabelWidget).Text = precisionInfo.shortName;

                // The session is ended first and the scalar type set afterwards, so the new type
                // applies only to the next session.
                RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
                RedshiftCore.Debugger.ScalarType = precisionInfo.scalarType;
            }
        }

        /// <summary>
        /// Switches the computation device after the user agrees to end the debugging session,
        /// updating the button caption and whether concurrent kernel execution can be toggled.
        /// </summary>
        private static void OnDeviceSelected(MenuToolButton runMode, RadioMenuItem item)
        {
            var device = (ComputationDeviceInfo)item.Data["device"];
            // Returns quietly when the device is already current, which covers the programmatic
            // checks in UpdateDeviceList and Debugger_OnBeginSession.
            if (device.Equals(RedshiftCore.Debugger.CurrentComputationDevice))
                return;

            if (QueryFinishDebuggingSession(Catalog.GetString("Changing the computation device requires restarting the debugging session.")))
            {
                ((Label) runMode.LabelWidget).Text = device.shortName;
                // A failure in switching the device or ending the session is shown as an error
                // message and does not stop the lines after this block.
                try
                {
                    RedshiftCore.Debugger.CurrentComputationDevice = device;
                    RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
                }
                catch (Exception e)
                {
                    RedshiftCore.System.ShowErrorMsg(e.Message, Catalog.GetString("Select device"));
                }

                // The option is enabled only for CUDA and OpenCL devices and disabled for any
                // other target; this also runs when the switch above threw.
                RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Sensitive = 
                    device.target == ModuleTargets.CUDA ||
                    device.target == ModuleTargets.OpenCL;
            }
        }

        /// <summary>
        /// When a session starts on a device other than the one checked in the menu, asks the user
        /// to accept it, then checks that device's item and updates the caption. Declining throws
        /// DebugSessionCanceledException out of the event so the session does not go on.
        /// </summary>
        private void Debugger_OnBeginSession(Spectroscope.IDebugger debugger)
        {
            var computationTarget = RedshiftCore.Debugger.CurrentComputationDevice;
            foreach (var item in runModeMenu.ChildrenOfType<RadioMenuItem>())
            {
                var curr = (ComputationDeviceInfo) item.Data["device"];
                // Only the item for the session's device that is not yet checked triggers the
                // prompt; a matching checked item means nothing has changed.
                if (computationTarget.Equals(curr) && !item.Active)
                {
                    var currentDevice = ((Label)runMode.LabelWidget).Text;
                    string msg;

                    // Outside a remote session the mismatch is read as a failed device start; in a
                    // remote session as the server choosing another device.
                    if (RedshiftCore.Debugger.SessionType != DebuggerManager.SessionTypes.Remote)
                        msg = Catalog.GetString("Could not initialize device '{0}', possibly due to a previous driver error. Would you like to switch to '{1}' instead?");
                    else msg = Catalog.GetString("You requested to use device '{0}', but the remote server proposes to use '{1}' instead. Would you like to continue?");

                    // The message names the caption still on the button and then the device the
                    // session is actually using.
                    if (!RedshiftCore.System.ConfirmWithDialog(string.Format(msg, currentDevice, computationTarget.name), 
                            Catalog.GetString("Begin debugger session")))
                        throw new DebugSessionCanceledException("The debug session was cancelled by the user.");

                    ((Label)runMode.LabelWidget).Text = computationTarget.shortName;
                    // Checking the item fires OnDeviceSelected, which returns at once because this
                    // device is already current.
                    item.Active = true;
                }
            }
        }

        /// <summary>
        /// Shows a per-program progress bar during full compilation, counting programs of the last
        /// compiled pool by how many reach the Finished stage.
        /// </summary>
        private void Debugger_OnCompilationStageChanged(Spectroscope.IDebugger debugger, string programName, Quasar.Compiler.Compiler.CompilationPhases stage, Spectroscope.CompilationMode mode)
        {
            if (stage == Quasar.Compiler.Compiler.CompilationPhases.BackendCompilation && mode == Spectroscope.CompilationMode.FullCompilation)
            {
                //Set progress bar.
                if (!showProgressBar)
                {
                    // The bar starts only for a program named in the last compiled pool; with no
                    // earlier successful compile the list is null and the bar stays off.
                    showProgressBar = compiledProgramList?.Contains(programName) ?? false;
                    if (showProgressBar)
                    {
                        progressBar.Visible = true;
                        // The maximum is the pool's file count, so with four files, two Finished
                        // stages bring the value to 2 of 4.
                        progressBar.MaxValue = compiledProgramList.Length;
                        progressBar.Value = 0;
                    }
                }

                // The percentage is rounded to a whole number by the "0" format, so a fraction of
                // 0.375 shows as 38%.
                if (showProgressBar)
                    progressBar.Text = $"{programName}.q ({progressBar.Fraction*100:0}%)";
            }

            // Only counts once the bar is active; a Finished stage before any tracked backend
            // stage adds nothing.
            if (stage == Quasar.Compiler.Compiler.CompilationPhases.Finished && mode == Spectroscope.CompilationMode.FullCompilation && showProgressBar)
            {
                progressBar.Value++;
            }
        }

        /// <summary>
        /// Drives the bar straight from the compiler's own progress values, setting the maximum and
        /// value outright instead of counting programs.
        /// </summary>
        private void Debugger_OnCompilationProgressChanged(Spectroscope.IDebugger debugger, Quasar.Compiler.Compiler.CompilationPhases stage, int progressVal, int progressMax)
        {
            // Setting the flag also lets later stage events rename the text and increment Value on
            // top of the maximum set here.
            showProgressBar = true;
            progressBar.MaxValue = progressMax;
            progressBar.Value = progressVal;
            progressBar.Visible = true;
            progressBar.Text = $"Back-end compilation ({progressBar.Fraction*100:0}%)";
        }

        /// <summary>
        /// Keeps the pool file list of each successful compile for the next run's progress bar and
        /// hides the bar once compilation ends.
        /// </summary>
        private void Debugger_OnProgramCompiled(Spectroscope.IDebugger debugger, 
                                                string programName, 
                                                ICompiledProgram program, 
                                                Reflection.ProgramStructure programStructure,
                                                List<CompilerMessage> messages,
                                                Spectroscope.CompilationMode mode)
        {
            // A null program leaves the earlier list in place, so a failed compile does not clear
            // what the next run checks against.
            if (program != null)
                compiledProgramList = program.GetPoolSourceFileNames().ToArray();

            // Both the flag and the bar are reset so the next compilation starts with no bar and a
            // fresh decision to show it.
            if (showProgressBar || progressBar.Visible)
            {
                showProgressBar = false;
                progressBar.Visible = false;
                progressBar.Text = string.Empty;
            }
        }

        /// <summary>
        /// Returns true without asking when there is no session or it is empty, the debugger cannot
        /// be reached over the socket, or the warning setting is off; otherwise asks with a modal
        /// warning and returns true only when OK is chosen.
        /// </summary>
        public static bool QueryFinishDebuggingSession(string primary, Gtk.Window window = null)
        {
            try
            {
                // An empty session holds nothing that could be lost, so no confirmation is needed.
                if (RedshiftCore.Debugger.GetCurrentSession() is null ||
                    RedshiftCore.Debugger.IsEmptySession())
                    return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A socket failure while checking the session is treated as having no session to
                // lose.
                return true;
            }

            // The setting is cast straight to bool, so it must hold a boolean value.
            if (!(bool) RedshiftCore.Settings["DEBUGGER_SHOWWARNINGSWITCHINGDEVICES"])
                return true;

            var secondary = Catalog.GetString("Are you sure? All workspace variables will be lost!");
            var windowContent = $"<span weight=\"bold\" size=\"larger\">{primary}</span>\n\n{secondary}";
            // The dialog uses Pango markup, showing the primary text bold and larger above the
            // warning; with no window given it is attached to the main window.
            var dialog = new MessageDialog(window ?? RedshiftCore.MainWindow.Window, DialogFlags.Modal, MessageType.Warning,
                ButtonsType.None, true, windowContent);

            dialog.AddButton(Stock.Cancel, ResponseType.Cancel);
            dialog.AddButton(Stock.Ok, ResponseType.Yes);
            // OK returns Yes and is the default response; Cancel, or closing the dialog any other
            // way, returns a different response and so gives false.
            dialog.DefaultResponse = ResponseType.Yes;
            var result = (ResponseType) dialog.Run();
            dialog.Destroy();

            // The response is read before the dialog is destroyed, so destroying it does not
            // affect the result.
            return (result == ResponseType.Yes);
        }

        /// <summary>
        /// Adds one instance of each action handler to actionHandlers and then calls Initialize on
        /// each. The list is never cleared, so a second call would append a second full set and
        /// initialize the earlier entries again as well.
        /// </summary>
        public void RegisterHandlers()
        {
            //File
            this.actionHandlers.Add(new FileNewAction());
            this.actionHandlers.Add(new FileOpenAction());
            this.actionHandlers.Add(new FileOpenRecentAction());
            this.actionHandlers.Add(new FileSaveAction());
            this.actionHandlers.Add(new FileSaveAsAction());
            this.actionHandlers.Add(new FileRevertToSavedAction());
            this.actionHandlers.Add(new FileSessionManagerAction());
            this.actionHandlers.Add(new FilePrintAction());
            this.actionHandlers.Add(new FilePrintPreviewAction());
            this.actionHandlers.Add(new FileExportPackageAction());
            this.actionHandlers.Add(new FileCloseAction());
            this.actionHandlers.Add(new FileQuitAction());

            //Edit
            this.actionHandlers.Add(new EditUndoAction());
            this.actionHandlers.Add(new EditRedoAction());
            this.actionHandlers.Add(new EditSelectAllAction());
            this.actionHandlers.Add(new EditCutAction());
            this.actionHandlers.Add(new EditCopyAction());
            this.actionHandlers.Add(new EditPasteAction());
            this.actionHandlers.Add(new EditDeleteAction());

            //Edit-Intellisense
            this.actionHandlers.Add(new EditShowCompletionWindowAction());
            this.actionHandlers.Add(new EditShowTooltipInfoAction());
            this.actionHandlers.Add(new EditGotoDefinitionAction());

            // Edit-Code Tools
            this.actionHandlers.Add(new EditCommentSelectionAction());
            this.actionHandlers.Add(new EditUncommentSelectionAction());
            this.actionHandlers.Add(new EditFoldingCollapseAllAction());
            this.actionHandlers.Add(new EditFoldingExpandAllAction());
            this.actionHandlers.Add(new EditAddWatchHandlerAction());
            this.actionHandlers.Add(new EditEvaluateSelectionAction());

            // Edit-Text Tools
            this.actionHandlers.Add(new EditIndentSelectionAction());
            this.actionHandlers.Add(new EditUnindentSelectionAction());
            this.actionHandlers.Add(new EditFormatSelectionAction());
            this.actionHandlers.Add(new EditGenerateDocumentationHdr());
            this.actionHandlers.Add(new EditPreferencesAction());
            this.actionHandlers.Add(new NavigationHistoryManager.NavigateBack());
            this.actionHandlers.Add(new NavigationHistoryManager.NavigateForward());

            //Search
            this.actionHandlers.Add(new SearchQuickFindAction());
            this.actionHandlers.Add(new SearchQuickReplaceAction());
            this.actionHandlers.Add(new SearchGotoLineAction());
            this.actionHandlers.Add(new SearchFindPreviousAction());
            this.actionHandlers.Add(new SearchFindNextAction());
            this.actionHandlers.Add(new SearchToggleBookmarkAction());
            this.actionHandlers.Add(new SearchDeleteAllBookmarksAction());

            //View
            this.actionHandlers.Add(new ViewFullscreenAction());
            this.actionHandlers.Add(new ViewToolbarVisibleAction());
            this.actionHandlers.Add(new ViewShowHideAllToolwindowsAction());
            this.actionHandlers.Add(new ViewSwitchEditorImmediateWindowAction());
            this.actionHandlers.Add(new LayoutMenuAction());

            //Compilation
            this.actionHandlers.Add(new CompileBuildAction(CompileBuildAction.BuildModes.NormalBuild));
            // The same handler type is added twice with different build modes, giving a normal
            // build and a rebuild.
            this.actionHandlers.Add(new CompileBuildAction(CompileBuildAction.BuildModes.Rebuild));
            this.actionHandlers.Add(new CompileBuildExeAction());
            this.actionHandlers.Add(new CompileProgramSettingsAction());

            //Debug
            this.actionHandlers.Add(new DebugStartAction());
            this.actionHandlers.Add(new DebugStopAction());
            this.actionHandlers.Add(new DebugRestartAction());
            this.actionHandlers.Add(new DebugPauseAction());
            this.actionHandlers.Add(new DebugResetAction());
            this.actionHandlers.Add(new DebugCloseDisplayWindows());
            this.actionHandlers.Add(new DebugSetProgramCmdLineArgsAction());

            //Debug-Stepping
            this.actionHandlers.Add(new DebugStepIntoAction());
            this.actionHandlers.Add(new DebugStepOverAction());
            this.actionHandlers.Add(new DebugStepOutAction());
            this.actionHandlers.Add(new DebugSetNextStatementAction());
            this.actionHandlers.Add(new DebugShowNextStatementAction());

            //Debug-Breakpoints
            this.actionHandlers.Add(new DebugToggleBreakpointAction());
            this.actionHandlers.Add(new DebugClearAllBreakpointsAction());
            this.actionHandlers.Add(new DebugConcurrentKernelExecutionAction());

            //Profile
            this.actionHandlers.Add(new ProfileStartAction());
            // One handler type covers four profiling modes, one instance per mode.
            this.actionHandlers.Add(new ProfileStartKernelAction(ProfileStartKernelAction.Modes.CollectLineInformationSingle));
            this.actionHandlers.Add(new ProfileStartKernelAction(ProfileStartKernelAction.Modes.CollectLineInformationAllKernels));
            this.actionHandlers.Add(new ProfileStartKernelAction(ProfileStartKernelAction.Modes.GenerateKernelReport));
            this.actionHandlers.Add(new ProfileStartKernelAction(ProfileStartKernelAction.Modes.SpeedOfLightAnalysis));
            this.actionHandlers.Add(new ProfileCompareAccuracyAction());
            this.actionHandlers.Add(new ProfileComparePerformanceAction());

            //Device
            this.actionHandlers.Add(new DeviceShowDeviceInfoAction());
            this.actionHandlers.Add(new DeviceConfigureAction());
            // One connect handler is added per session type: legacy, local and remote.
            this.actionHandlers.Add(new DeviceConnectToServerAction(DebuggerManager.SessionTypes.Legacy));
            this.actionHandlers.Add(new DeviceConnectToServerAction(DebuggerManager.SessionTypes.Local));
            this.actionHandlers.Add(new DeviceConnectToServerAction(DebuggerManager.SessionTypes.Remote));
            this.actionHandlers.Add(new DeviceRestartRemoteServer());
            this.actionHandlers.Add(new DeviceRestartLocalServer());
            this.actionHandlers.Add(new DeviceShowRemoteDeviceInfo());

            //Window
            this.actionHandlers.Add(new WindowCloseAllAction());
            this.actionHandlers.Add(new WindowCloseAllButThisAction());
            this.actionHandlers.Add(new WindowSaveAllAction());
            this.actionHandlers.Add(new WindowNextDocumentTabAction());
            this.actionHandlers.Add(new WindowPreviousDocumentTabAction());
            this.actionHandlers.Add(new WindowNewHorizontalTabGroupAction());
            this.actionHandlers.Add(new WindowNewVerticalTabGroupAction());
            this.actionHandlers.Add(new WindowMoveToNextTabGroupAction());
            this.actionHandlers.Add(new WindowListAction());
            this.actionHandlers.Add(new WindowShowWelcomeScreenAction());

            //Help
            this.actionHandlers.Add(new CheckAppUpdatesAction());
            this.actionHandlers.Add(new AboutDialogAction());
            this.actionHandlers.Add(new ClearVariablesAction());
            this.actionHandlers.Add(new ImportVariablesAction());
            this.actionHandlers.Add(new ExportVariablesAction());
            this.actionHandlers.Add(new ImportRawDataAction());
            // The loop below starts only after this last handler is added, so every Initialize
            // call runs with the whole list already built.
            this.actionHandlers.Add(new ImportNumPyDataAction());

            //Call initializers of found handlers.
            foreach (var handler in actionHandlers)
                handler.Initialize();
        }
    }
}
