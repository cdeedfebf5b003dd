/*
 * Builds the debugger's menu and keeps the debug session manager in step with the chosen start
 * mode and the active document. CreateMainMenu registers icons, creates the actions and the radio
 * groups for start mode, error breaking and parallel simulation, appends them to the given menu
 * with accelerators, and fills an ordered list of session managers. A switch happens when the
 * start mode changes, or when an activated document's module type isn't served by the current
 * manager or that manager is the not-supported one. The first list entry matching both type and
 * mode then becomes RedshiftCore.DebugSessionManager and OnDebugSessionManagerChanged is raised.
 * That event hooks the new manager's state event, whose handler recomputes which buttons are
 * sensitive. CreateMainMenu has to run before SetStartMode or the document handler from
 * RegisterHandlers, because both reach the list it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gtk;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Interpreter;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Actions
{
    /// <summary>
    /// Debug actions.
    /// </summary>
    public class DebugActions
    {
        /// <summary>
        /// Each action stays null until CreateMainMenu assigns it, and handler classes such as
        /// DebugSetNextStatementAction subscribe to these properties, so their Initialize has to
        /// come after the menu is built.
        /// </summary>
        public Gtk.Action Start { get; private set; }
        public Gtk.Action StartWithoutDebugging { get; private set; }
        public Gtk.Action StartExternalProcess { get; private set; }
        public Gtk.Action StartCUDAMemCheck { get; private set; }
        public Gtk.Action Pause { get; private set; }
        public Gtk.Action Stop { get; private set; }
        public Gtk.Action Restart { get; private set; }
        public Gtk.Action Reset { get; private set; }
        public Gtk.Action CloseDisplayWindows { get; private set; }
        public Gtk.Action ParallelDebugSimulationModel { get; private set; }
        public Gtk.Action StepInto { get; private set; }
        public Gtk.Action StepOver { get; private set; }
        public Gtk.Action StepOut { get; private set; }
        public Gtk.Action SetNextStatement { get; private set; }
        public Gtk.Action ShowNextStatement { get; private set; }
        public Gtk.Action ToggleBreakpoint { get; private set; }
        public Gtk.Action ClearAllBreakpoints { get; private set; }
        public Gtk.Action SetProgramCmdLineArgs { get; private set; }

        public Gtk.ToggleAction ConcurrentKernelExecution { get; private set; }

        public Gtk.RadioAction ParallelDebugSimulationModel_Sequential { get; private set; }
        public Gtk.RadioAction ParallelDebugSimulationModel_MimickedConcurrency { get; private set; }

        public Gtk.Action StartMode { get; private set; }
        public Gtk.RadioAction StartMode_InternalDebugging { get; private set; }
        public Gtk.RadioAction StartMode_InternalNoDebugging { get; private set; }
        public Gtk.RadioAction StartMode_ExternalNoDebugging { get; private set; }
        public Gtk.RadioAction StartMode_CUDAMemcheck { get; private set; }

        public Gtk.Action BreakMode { get; private set; }
        public Gtk.RadioAction BreakMode_NoBreak { get; private set; }
        public Gtk.RadioAction BreakMode_BreakOnUnhandledErrors { get; private set; }
        public Gtk.RadioAction BreakMode_BreakOnAllErrors { get; private set; }

        /// <summary>
        /// Current start mode; it keeps the enum default until SetStartMode changes it. It both
        /// filters the session managers and indexes the start-mode radios when a change is
        /// cancelled.
        /// </summary>
        private StartModes startMode;
        /// <summary>
        /// Order sets priority: UpdateDebugSessionManager takes the first manager that handles both
        /// the module type and the start mode, so an earlier manager wins over a later one that
        /// also matches; if none matches, First throws InvalidOperationException.
        /// </summary>
        private List<IDebugSessionManager> debugSessionManagers;

        /// <summary>
        /// Creates the main menu items and adds them to the parameter.
        /// </summary>
        /// <param name="menu">
        /// A <see cref="Menu"/>
        /// </param>
        public void CreateMainMenu(Menu menu)
        {
            // Create icon factory and add new icon(breakpointIconSource, breakpointDisable...etc) into factory
            IconFactory icons = new IconFactory();
            // Each key is also the stock id handed to an action below, so a renamed icon has to be
            // renamed in both places for the action to find it.
            icons.Add("Icon.Breakpoint.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Breakpoint.png")));
            icons.Add("Icon.Breakpoint.DisableAll.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Breakpoint.DisableAll.png")));
            icons.Add("Icon.StepInto.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.StepInto.png")));
            icons.Add("Icon.StepOver.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.StepOver.png")));
            icons.Add("Icon.StepOut.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.StepOut.png")));
            icons.Add("Icon.ShowNextStatement.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.ShowNextStatement.png")));
            icons.Add("Icon.SetNextStatement.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.SetNextStatement.png")));
            icons.Add("Icon.Bug.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Bug.png")));
            icons.Add("Icon.Flame.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Flame.png")));
            icons.Add("Icon.Reset.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Reset.png")));
            icons.Add("Icon.Playback.Start.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Playback.Start.png")));
            icons.Add("Icon.Playback.Stop.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Playback.Stop.png")));
            icons.Add("Icon.Playback.Pause.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Playback.Pause.png")));
            icons.Add("Icon.Playback.Previous.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Playback.Previous.png")));
            // AddDefault adds the factory to GTK's default lookup list, which is how the stock ids
            // above resolve when the menu items are created.
            icons.AddDefault();

            // Create actions and items

            Start = new Gtk.Action("Start", Catalog.GetString("_Start/Continue"), null, "Icon.Playback.Start.png");
            // StartMode has no handler; it is only the parent item whose submenu holds the four
            // start-mode radios.
            StartMode = new Gtk.Action("StartMode", Catalog.GetString("Start _mode"), null, null);
            // Each radio's value is its StartModes value cast to int, so the value of a radio
            // equals the mode it selects.
            StartMode_InternalDebugging = new Gtk.RadioAction("InternalDebugging", Catalog.GetString("Default debugger"), null, null, (int)StartModes.InternalDebugging);
            StartMode_InternalNoDebugging = new Gtk.RadioAction("InternalNoDebugging", Catalog.GetString("Run without debugging"), null, null, (int)StartModes.InternalNoDebugging);
            StartMode_ExternalNoDebugging = new Gtk.RadioAction("ExternalNoDebugging", Catalog.GetString("Run as external process without debugging"), null, null, (int)StartModes.ExternalNoDebugging);
            StartMode_CUDAMemcheck = new Gtk.RadioAction("ExternalCUDAMemcheck", Catalog.GetString("Run as external process with CUDA memcheck"), null, null, (int)StartModes.ExternalCUDAMemcheck);
            // This local MenuItem has the same name as the startMode field, so inside
            // CreateMainMenu the name means the menu item, not the mode. Its submenu is attached
            // further down, after the main items are appended.
            MenuItem startMode = (MenuItem)StartMode.CreateMenuItem();
            // Activating before the Activated handlers are attached leaves the default radio
            // checked without calling SetStartMode; startMode keeps its default value.
            StartMode_InternalDebugging.Activate();
            Pause = new Gtk.Action("Pause", Catalog.GetString("_Pause"), null, "Icon.Playback.Pause.png");
            Stop = new Gtk.Action("Stop", Catalog.GetString("S_top"), null, "Icon.Playback.Stop.png");
            Restart = new Gtk.Action("Restart", Catalog.GetString("_Restart"), null, "Icon.Playback.Previous.png");
            Reset = new Gtk.Action("Reset", Catalog.GetString("Debugger _hard reset"), Catalog.GetString("Resets the debugging session by unloading all modules and resetting the computation devices."), "Icon.Reset.png");
            CloseDisplayWindows = new Gtk.Action("CloseDisplayWindows", Catalog.GetString("Close all display windows"), null, Gtk.Stock.Close);

            // Parent item for the two simulation-model radios, whose submenu is filled near the
            // end of the method.
            ParallelDebugSimulationModel = new Gtk.Action("Parallel debug simulation", Catalog.GetString("Parallel debug simulation"), null, "Icon.Bug.png");
            StepInto = new Gtk.Action("StepInto", Catalog.GetString("Step _into"), null, "Icon.StepInto.png");
            StepOver = new Gtk.Action("StepOver", Catalog.GetString("Step _over"), null, "Icon.StepOver.png");
            StepOut = new Gtk.Action("StepOut", Catalog.GetString("Step o_ut"), null, "Icon.StepOut.png");
            SetNextStatement = new Gtk.Action("SetNextStatement", Catalog.GetString("Set next statement"), null, "Icon.SetNextStatement.png");
            ShowNextStatement = new Gtk.Action("ShowNextStatement", Catalog.GetString("Show next statement"), null, "Icon.ShowNextStatement.png");
            ToggleBreakpoint = new Gtk.Action("ToggleBreakpoint", Catalog.GetString("Toggle _breakpoint"), null, "Icon.Breakpoint.png");
            ClearAllBreakpoints = new Gtk.Action("ClearAllBreakpoints", Catalog.GetString("Clear all breakpoints"), null, "Icon.Breakpoint.DisableAll.png");
            ConcurrentKernelExecution = new Gtk.ToggleAction("ConcurrentKernelExecution", Catalog.GetString("Enable concurrent kernel execution"), Catalog.GetString("Enable concurrent kernel execution"), "Icon.Flame.png");
            SetProgramCmdLineArgs = new Gtk.Action("SetProgramCmdLineArgs", Catalog.GetString("Set _command line arguments..."), null, null);

            BreakMode = new Gtk.Action("BreakMode", Catalog.GetString("Error _handling method"), null, Gtk.Stock.DialogError);
            // The values 0, 1 and 2 only tell the radios apart; the settings are written by the
            // three separate Activated handlers, not from these values.
            BreakMode_NoBreak = new Gtk.RadioAction("BreakModeNoBreak", Catalog.GetString("Never break on errors"), Catalog.GetString("Never breaks the debugger when an error occurs"), null, 0);
            BreakMode_BreakOnUnhandledErrors = new Gtk.RadioAction("BreakModeUnhandled", Catalog.GetString("Break on unhandled errors"), Catalog.GetString("Only breaks the debugger on unhandled errors"), null, 1);
            BreakMode_BreakOnAllErrors = new Gtk.RadioAction("BreakModeAll", Catalog.GetString("Break on all errors"), Catalog.GetString("Breaks the debugger on all (handled and unhandled) errors"), null, 2);

            // The unboxing casts need both settings to hold bool values; a null or non-bool entry
            // throws here. Example: stored false and true select "all errors" by the rule below,
            // although no handler ever writes that pair.
            bool breakOnError = (bool)RedshiftCore.Settings["DEBUGGER_BREAKONERROR"];
            bool breakOnHandledError = (bool)RedshiftCore.Settings["DEBUGGER_BREAKONHANDLEDERROR"];
            // The two stored flags map to three radios. A handled-error flag is enough to select
            // "all errors", even when the unhandled flag is false.
            if (!breakOnHandledError && !breakOnError)
            {
                // No break mode
                BreakMode_NoBreak.Active = true;
            }
            else if (breakOnHandledError)
            {
                // Break on all errors
                BreakMode_BreakOnAllErrors.Active = true;
            }
            else
            {
                // Break on unhandled errors
                BreakMode_BreakOnUnhandledErrors.Active = true;
            }

            MenuItem breakMode = (MenuItem)BreakMode.CreateMenuItem();

            MenuItem menuPDS = (MenuItem)ParallelDebugSimulationModel.CreateMenuItem();

            // F5 starts, Shift+F5 restarts; F9 toggles a breakpoint, Ctrl+F9 sets the next
            // statement.
            menu.Append(Start.CreateAcceleratedMenuItem(Gdk.Key.F5, 0));

            menu.Append(startMode);
            menu.Append(SetProgramCmdLineArgs.CreateMenuItem());

            menu.AppendSeparator();

            // Ctrl+Break pauses; Stop, Reset and CloseDisplayWindows get no shortcut.
            menu.Append(Pause.CreateAcceleratedMenuItem(Gdk.Key.Break, Gdk.ModifierType.ControlMask));
            menu.Append(Stop.CreateMenuItem());
            menu.Append(Restart.CreateAcceleratedMenuItem(Gdk.Key.F5, Gdk.ModifierType.ShiftMask));

            menu.Append(Reset.CreateMenuItem());
            menu.Append(CloseDisplayWindows.CreateMenuItem());

            menu.AppendSeparator();

            menu.Append(menuPDS);
            menu.Append(breakMode);

            menu.AppendSeparator();

            // F8 steps into and Shift+F8 steps over; Step out has no shortcut.
            menu.Append(StepInto.CreateAcceleratedMenuItem(Gdk.Key.F8, 0));
            menu.Append(StepOver.CreateAcceleratedMenuItem(Gdk.Key.F8, Gdk.ModifierType.ShiftMask));
            menu.Append(StepOut.CreateMenuItem());
            menu.Append(SetNextStatement.CreateAcceleratedMenuItem(Gdk.Key.F9, Gdk.ModifierType.ControlMask));
            menu.Append(ShowNextStatement.CreateMenuItem());

            menu.AppendSeparator();

            menu.Append(ToggleBreakpoint.CreateAcceleratedMenuItem(Gdk.Key.F9, 0));
            menu.Append(ClearAllBreakpoints.CreateMenuItem());

            // Add error handling method submenu
            breakMode.Submenu = new Menu();
            ((Menu)breakMode.Submenu).Append(BreakMode_NoBreak.CreateMenuItem());
            ((Menu)breakMode.Submenu).Append(BreakMode_BreakOnUnhandledErrors.CreateMenuItem());
            ((Menu)breakMode.Submenu).Append(BreakMode_BreakOnAllErrors.CreateMenuItem());

            // Joining the radios into one group after their menu items exist still makes them
            // exclusive; only one of the three stays active.
            BreakMode_BreakOnUnhandledErrors.Group = BreakMode_NoBreak.Group;
            BreakMode_BreakOnAllErrors.Group = BreakMode_NoBreak.Group;

            // Add start mode submenu
            startMode.Submenu = new Menu();
            ((Menu)startMode.Submenu).Append(StartMode_InternalDebugging.CreateMenuItem());
            ((Menu)startMode.Submenu).Append(StartMode_InternalNoDebugging.CreateMenuItem());
            ((Menu)startMode.Submenu).Append(StartMode_ExternalNoDebugging.CreateMenuItem());
            ((Menu)startMode.Submenu).Append(StartMode_CUDAMemcheck.CreateMenuItem());

            // Same grouping for the four start-mode radios, so picking one unchecks the other
            // three.
            StartMode_InternalNoDebugging.Group = StartMode_InternalDebugging.Group;
            StartMode_ExternalNoDebugging.Group = StartMode_InternalDebugging.Group;
            StartMode_CUDAMemcheck.Group = StartMode_InternalDebugging.Group;

            // Add parallel simulation submenu
            ParallelDebugSimulationModel_Sequential = new Gtk.RadioAction("PDS Sequential", Catalog.GetString("Sequential model"), null, null, 0);
            // Values 0 and 1 only tell the two radios apart; each radio's own handler picks the
            // model.
            ParallelDebugSimulationModel_MimickedConcurrency = new Gtk.RadioAction("PDS Concurrency", Catalog.GetString("Mimicked concurrency model"), null, null, 1);

            menuPDS.Submenu = new Menu();
            ((Menu)menuPDS.Submenu).Append(ParallelDebugSimulationModel_Sequential.CreateMenuItem());
            ((Menu)menuPDS.Submenu).Append(ParallelDebugSimulationModel_MimickedConcurrency.CreateMenuItem());
            // Grouped before the default is activated just below, so activating Sequential leaves
            // MimickedConcurrency unchecked.
            ParallelDebugSimulationModel_MimickedConcurrency.Group = ParallelDebugSimulationModel_Sequential.Group;

            // Activate default option
            ParallelDebugSimulationModel_Sequential.Activate();

            // Register action handlers

            ParallelDebugSimulationModel_Sequential.Activated += delegate (object sender, EventArgs e) {
                // GTK fires Activated on both the radio being turned on and the one being turned
                // off, so Active tells which one is new.
                if (ParallelDebugSimulationModel_Sequential.Active)
                {
                    // Each selection replaces the debugger's ParallelEmulationParams with a new
                    // object holding only the model. The Activate call above runs before this
                    // handler is attached, so building the menu does not set these params.
                    RedshiftCore.Debugger.ParallelEmulationParams = new ParallelEmulationParams() { model = ParallelEmulationParams.Model.Sequential };
                }
            };

            ParallelDebugSimulationModel_MimickedConcurrency.Activated += delegate (object sender, EventArgs e) {
                // Same test on Active as the sequential handler, so only the radio turning on
                // writes its model.
                if (ParallelDebugSimulationModel_MimickedConcurrency.Active)
                {
                    RedshiftCore.Debugger.ParallelEmulationParams = new ParallelEmulationParams() { model = ParallelEmulationParams.Model.MimickedConcurrency };
                }
            };

            // Each radio passes its own fixed mode; SetStartMode returns at once when that mode is
            // already current.
            StartMode_InternalDebugging.Activated += delegate (object sender, EventArgs e) {
                SetStartMode(StartModes.InternalDebugging);
            };

            StartMode_InternalNoDebugging.Activated += delegate (object sender, EventArgs e) {
                SetStartMode(StartModes.InternalNoDebugging);
            };

            StartMode_ExternalNoDebugging.Activated += delegate (object sender, EventArgs e) {
                SetStartMode(StartModes.ExternalNoDebugging);
            };

            StartMode_CUDAMemcheck.Activated += delegate (object sender, EventArgs e) {
                SetStartMode(StartModes.ExternalCUDAMemcheck);
            };

            // Attached only after the stored mode was restored above, so building the menu neither
            // writes the settings back nor touches a running session.
            BreakMode_NoBreak.Activated += BreakMode_NoBreak_Activated;
            BreakMode_BreakOnUnhandledErrors.Activated += BreakMode_BreakOnUnhandledErrors_Activated;
            BreakMode_BreakOnAllErrors.Activated += BreakMode_BreakOnAllErrors_Activated;

            // Each manager change subscribes the current manager's state event; handlers on
            // earlier managers stay attached.
            OnDebugSessionManagerChanged += delegate (object sender, EventArgs e) {
                RedshiftCore.DebugSessionManager.OnDebuggerStateChanged += DebugSessionManager_OnDebuggerStateChanged;
            };

            // Init debug session managers
            debugSessionManagers = new List<IDebugSessionManager>
            {
                new InternalDebugSessionManager(true),
                new InternalDebugSessionManager(false),
                new ExternalDebugSessionManager(),
                new ExternalDebugSessionManagerWithCudaMemcheck(),
                new PythonNoDebugSessionManager(),
                new NotSupportedDebugSessionManager(),
            };

            // Raised once by hand so the first selected session manager gets the state-changed
            // hook that updates the buttons.
            OnDebugSessionManagerChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Must run after CreateMainMenu: the document handler may call UpdateDebugSessionManager,
        /// which needs the session manager list.
        /// </summary>
        public void RegisterHandlers()
        {
            RedshiftCore.Workspace.OnDocumentActivate += Workspace_OnDocumentActivate;
        }

        /// <summary>
        /// A manager that already handles the new document's module type is kept, so moving between
        /// documents of one type leaves the current manager and its session alone.
        /// </summary>
        private void Workspace_OnDocumentActivate(Document previousDoc, Document document)
        {
            string filepath = document.Filename;
            // The module type from the file name is what HandlesModuleType is tested against, here
            // and again in UpdateDebugSessionManager.
            ModuleImportInfo moduleInfo = ExpressionCompiler.GetModuleImportInfo(filepath);

            // Pick another session manager if the current one doesn't handle the document's module type or doesn't support debugging
            if (!RedshiftCore.DebugSessionManager.HandlesModuleType(moduleInfo.type) || RedshiftCore.DebugSessionManager is NotSupportedDebugSessionManager)
            {
                // UpdateDebugSessionManager reads the workspace's ActiveDocument rather than this
                // handler's document argument, so it relies on the workspace already reporting the
                // new document as active.
                UpdateDebugSessionManager();
            }
        }

        /// <summary>
        /// Raised after every manager switch and once at the end of CreateMainMenu; the handler
        /// added there subscribes the new manager's state event.
        /// </summary>
        public event EventHandler OnDebugSessionManagerChanged;
        private void DebugSessionManager_OnDebuggerStateChanged(object sender, EventArgs e)
        {
            // Reads the global manager, not sender, so a state event from an earlier manager that
            // is still subscribed also sets the buttons from the current manager's rules.
            IDebugSessionManager dbgMgr = RedshiftCore.DebugSessionManager;

            // Sensitivity is always read again from the current manager, which owns the rules for
            // which buttons apply in each debugger state.
            Start.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.Start);
            Pause.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.Pause);
            Stop.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.Stop);
            Restart.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.Restart);
            StepInto.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.StepInto);
            StepOver.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.StepOver);
            StepOut.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.StepOut);
            Reset.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.Reset);
            CloseDisplayWindows.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.CloseDisplayWindows);
            SetNextStatement.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.SetNextStatement);
            // Breakpoint, start-mode, break-mode and command-line actions are not changed here, so
            // their sensitivity does not follow the debugger state.
            ShowNextStatement.Sensitive = dbgMgr.IsButtonSensitive(StateButtons.ShowNextStatement);
        }

        /// <summary>
        /// A call with the mode already in place does nothing, which keeps the reverting radio
        /// activation from looping.
        /// </summary>
        public void SetStartMode(StartModes startMode)
        {
            // Example with the order the check relies on: going from InternalNoDebugging to
            // ExternalCUDAMemcheck crosses from below ExternalNoDebugging to at or above it, so
            // the user is asked first; going from ExternalCUDAMemcheck back to InternalDebugging
            // skips the question and only terminates the old manager.
            if (this.startMode != startMode)
            {
                // Dropping from an internal mode into an external one (ExternalNoDebugging or
                // later) needs the running internal session to end first; the test depends on the
                // enum order of StartModes.
                if (this.startMode < StartModes.ExternalNoDebugging && startMode >= StartModes.ExternalNoDebugging)
                {
                    // Ask the user if they want to close the session
                    if (ActionManager.QueryFinishDebuggingSession(Catalog.GetString("Changing start mode")))
                    {
                        // Close session
                        RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
                    }
                    else
                    {
                        // Cancel action
                        RadioAction[] effectiveStartModes = new RadioAction[] {
                            StartMode_InternalDebugging,
                            StartMode_InternalNoDebugging,
                            StartMode_ExternalNoDebugging,
                            StartMode_CUDAMemcheck
                        };

                        // Putting the old radio back fires that action's Activated, which calls
                        // SetStartMode with the unchanged mode and so returns without effect; the
                        // array index assumes the StartModes values are 0 to 3 in this order.
                        effectiveStartModes[(int)this.startMode].Active = true;
                        // Returning here leaves the field, the session and the current manager as
                        // they were.
                        return;
                    }
                }

                // Deactivate old debug session manager
                RedshiftCore.DebugSessionManager.Terminate();

                // The field has to be set before UpdateDebugSessionManager, because the lookup
                // matches against startMode.
                this.startMode = startMode;
                // The new manager is picked for the active document with the mode just stored, and
                // the change event it raises hooks that manager's state event. After an accepted
                // prompt, both EndSession and Terminate have run before this point.
                UpdateDebugSessionManager();
            }
        }

        /// <summary>
        /// Needs an active document in the workspace; its file's module type and the current start
        /// mode together select the manager.
        /// </summary>
        private void UpdateDebugSessionManager()
        {
            string filepath = RedshiftCore.Workspace.ActiveDocument.Filename;
            ModuleImportInfo moduleInfo = ExpressionCompiler.GetModuleImportInfo(filepath);

            // Find session manager that applies
            RedshiftCore.DebugSessionManager = debugSessionManagers.First(mgr => mgr.HandlesModuleType(moduleInfo.type) && mgr.HandlesStartMode(startMode));
            // Subscribers are told after the assignment, so they read the new manager from
            // RedshiftCore.DebugSessionManager.
            OnDebugSessionManagerChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each break-mode handler writes both stored flags and mirrors them into an open session:
        /// no break is false/false, unhandled errors true/false, all errors true/true.
        /// DEBUGGER_BREAKONERROR corresponds to BreakOnUnhandledError in the session settings.
        /// </summary>
        private void BreakMode_NoBreak_Activated(object sender, EventArgs e)
        {
            RedshiftCore.Settings["DEBUGGER_BREAKONERROR"] = false;
            RedshiftCore.Settings["DEBUGGER_BREAKONHANDLEDERROR"] = false;

            // The setting is saved for future sessions and also sent to a session that is open
            // now.
            if (RedshiftCore.Debugger.GetCurrentSession() != null)
            {
                // With no session open, the values only take effect later through the stored
                // settings.
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnUnhandledError = false;
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnHandledError = false;
            }
        }

        /// <summary>
        /// Stored as true/false, so the startup rule in CreateMainMenu maps this pair back to the
        /// unhandled-errors radio.
        /// </summary>
        private void BreakMode_BreakOnUnhandledErrors_Activated(object sender, EventArgs e)
        {
            RedshiftCore.Settings["DEBUGGER_BREAKONERROR"] = true;
            RedshiftCore.Settings["DEBUGGER_BREAKONHANDLEDERROR"] = false;

            if (RedshiftCore.Debugger.GetCurrentSession() != null)
            {
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnUnhandledError = true;
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnHandledError = false;
            }
        }

        /// <summary>
        /// Both flags become true; on the next start the handled-error flag alone is enough to
        /// reselect this radio.
        /// </summary>
        private void BreakMode_BreakOnAllErrors_Activated(object sender, EventArgs e)
        {
            RedshiftCore.Settings["DEBUGGER_BREAKONERROR"] = true;
            RedshiftCore.Settings["DEBUGGER_BREAKONHANDLEDERROR"] = true;

            if (RedshiftCore.Debugger.GetCurrentSession() != null)
            {
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnUnhandledError = true;
                RedshiftCore.Debugger.GetCurrentSession().DebuggerSettings.BreakOnHandledError = true;
            }
        }

        /// <summary>
        /// Gets the Document that was created as startup program.
        /// </summary>
        /// <returns>
        /// A <see cref="Document"/>
        /// </returns>
        public static Document GetStartupProgram()
        {
            // A document marked as startup program is preferred; otherwise the active document is
            // used, which may be null.
            Document retval = RedshiftCore.Workspace.Documents.FirstOrDefault((Document d) => d.IsStartupProgram);

            // Example: with no document flagged, the active document is returned; with two
            // flagged, the first in Documents order wins.
            return retval ?? RedshiftCore.Workspace.ActiveDocument;
        }

        /// <summary>
        /// Returns true if Edit&Continue should be enabled
        /// </summary>
        public static bool EnableEditAndContinue
        {
            // Reads the flag from the live session on every call, so it follows changes made to
            // that session's settings.
            get
            {
                // With no session open, Edit and Continue counts as off.
                IDebugger session = RedshiftCore.Debugger.GetCurrentSession();
                if (session == null)
                    return false;
                return session.DebuggerSettings.EnableEditAndContinue;
            }
        }
    }
}
