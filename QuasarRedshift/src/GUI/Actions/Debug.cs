/*
 * Each class here handles one debug menu action: `Initialize` attaches its private `Activated`
 * method to a shared `RedshiftCore.Actions.Debug` action, and `Uninitialize` detaches it again.
 * The step handlers branch on `RedshiftCore.Debugger.State`. With no session, Step Into starts the
 * startup program through the command window, and Step Over and Step Out forward to the Step Into
 * action. While paused, they step the live session, rebuilding first when edit-and-continue is on.
 * The other handlers show the next statement, toggle or clear breakpoints, reset the session,
 * close display windows, toggle concurrent kernel execution and edit program startup options.
 */
using System;
using Gtk;
using Quasar.Compiler;
using Quasar.Spectroscope;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.CodeEditors;
using Mono.Unix;
using System.IO;
using System.Text;

namespace Quasar.Redshift.GUI.Actions
{
    /// <summary>
    /// Opens the source file of the current statement and places it at the statement's line.
    /// </summary>
    class DebugShowNextStatementAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugShowNextStatementAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.ShowNextStatement.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.ShowNextStatement.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            IDebugger session = RedshiftCore.Debugger.GetCurrentSession();
            // The first entry of the session's context list is taken as the location to show.
            Computations.IContext context = session.Contexts[0];

            // The session indexer, keyed by the context's declaring module, yields the compiled
            // program whose `source_filename` names the file to open. The line number comes from
            // the context, not from the program.
            ICompiledProgram program = session[context.Descriptor.declaring_module];

            RedshiftCore.Workspace.OpenDocument(program.source_filename, context.LineNumber);
        }

        #endregion Methods
    }

    class DebugStepIntoAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugStepIntoAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.StepInto.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.StepInto.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            try
            {
                // `Uninitialized` and `Finished` both mean there is no program to step, so a new
                // one is started instead. Any other state falls through to a step inside the
                // existing session.
                switch (RedshiftCore.Debugger.State)
                {
                    case DebuggerManager.States.Uninitialized:
                    case DebuggerManager.States.Finished:
                        // The start-up work is posted to the GTK main loop, so it runs after this
                        // handler has returned. The `return` inside the lambda only ends that
                        // queued work.
                        Gtk.Application.Invoke((o, args) =>
                        {
                            var activeDocument = DebugActions.GetStartupProgram();
                            if (activeDocument != null)
                            {
                                if (activeDocument.IsDirty)
                                    RedshiftCore.Actions.File.Save.Activate();

                                // `IsDirty` is checked again because the save may be cancelled or
                                // may fail. If the file is still unsaved, stepping is abandoned
                                // rather than running the old file contents.
                                if (activeDocument.IsDirty)
                                    return;

                                // For a document named demo.q this builds the command "step
                                // demo.q", which the command window executes like typed input.
                                string runCommand = string.Format("step {0}", activeDocument.Filename);

                                // The caret is moved to the end first, so the echoed line and the
                                // command's output append after existing text. The prompt is
                                // rewritten once the command has been sent.
                                RedshiftCore.CommandWindow.MoveCaretToEnd();
                                RedshiftCore.CommandWindow.Output.WriteLine("% {0}: stepping into program {1}...", DateTime.Now.ToString(), Path.GetFileName(activeDocument.Filename));
                                RedshiftCore.CommandWindow.SendCmd(runCommand, CommandWindowPad.PrintErrorsToConsoleModes.None);

                                RedshiftCore.CommandWindow.WritePrompt();
                            }
                        });
                        return;
                }

                // With edit-and-continue the program is rebuilt first. The step happens only in
                // the build callback when `args.RetVal` reports success, so a failed build leaves
                // the debugger where it was.
                if (DebugActions.EnableEditAndContinue)
                {
                    CompileBuildAction.InvokeCompilation((s, args) =>
                    {
                        if (args.RetVal)
                        {
                            RedshiftCore.Debugger.StepInto();
                        }
                    }, CompileBuildAction.BuildModes.NormalBuild);
                }
                else
                {
                    RedshiftCore.Debugger.StepInto();
                }

                // This is queued right after the step or build request, so it reads whatever
                // context the session reports when the main loop runs it. It opens that file only
                // when it is not already open; an open document is left as it is.
                Gtk.Application.Invoke((o, args) =>
                {
                    var session = RedshiftCore.Debugger.GetCurrentSession();
                    Computations.IContext context = session.Contexts[0];
                    if (RedshiftCore.Workspace.FindDocument(context.SourceFileName) == null)
                    {
                        RedshiftCore.Workspace.OpenDocument(context.SourceFileName, context.LineNumber);
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the state check, the build request or the step become a dialog
                // titled "Step into". Work queued through `Application.Invoke` runs later and is
                // outside this try block.
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Step into"), ex.Message);
            }
        }

        #endregion Methods
    }

    class DebugStepOverAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugStepOverAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.StepOver.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.StepOver.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            try
            {
                // With no session, the Step Into action is activated, which starts the program.
                // Only `Paused` performs a step, and any other state leaves the handler doing
                // nothing.
                switch (RedshiftCore.Debugger.State)
                {
                    case DebuggerManager.States.Uninitialized:
                    case DebuggerManager.States.Finished:
                        RedshiftCore.Actions.Debug.StepInto.Activate();
                        return;

                    case DebuggerManager.States.Paused:
                        if (DebugActions.EnableEditAndContinue)
                        {
                            CompileBuildAction.InvokeCompilation((s, args) =>
                            {
                                if (args.RetVal)
                                {
                                    RedshiftCore.Debugger.StepOver();
                                }
                            }, CompileBuildAction.BuildModes.NormalBuild);
                        }
                        else
                        {
                            RedshiftCore.Debugger.StepOver();
                        }
                        return;
                }
            }
            catch (Exception ex)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Step over"), ex.Message);
            }
        }

        #endregion Methods
    }

    class DebugStepOutAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugStepOutAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.StepOut.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.StepOut.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            try
            {
                // Same state handling as Step Over: no session starts the program through Step
                // Into, `Paused` steps out (after a successful build when edit-and-continue is
                // on), and other states do nothing.
                switch (RedshiftCore.Debugger.State)
                {
                    case DebuggerManager.States.Uninitialized:
                    case DebuggerManager.States.Finished:
                        RedshiftCore.Actions.Debug.StepInto.Activate();
                        return;

                    case DebuggerManager.States.Paused:
                        if (DebugActions.EnableEditAndContinue)
                        {
                            CompileBuildAction.InvokeCompilation((s, args) =>
                            {
                                if (args.RetVal)
                                {
                                    RedshiftCore.Debugger.StepOut();
                                }
                            }, CompileBuildAction.BuildModes.NormalBuild);
                        }
                        else
                        {
                            RedshiftCore.Debugger.StepOut();
                        }
                        return;
                }
            }
            catch (Exception ex)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Pause"), ex.Message);
            }
        }

        #endregion Methods
    }

    class DebugToggleBreakpointAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugToggleBreakpointAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.ToggleBreakpoint.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.ToggleBreakpoint.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            // The focused widget is cast with `as`, so it becomes null when focus is not a
            // `Mono.TextEditor` editor. When `Get` yields null, nothing is toggled.
            var codeEditor = SourceCodeEditor.Get(RedshiftCore.MainWindow.Window.Focus as Mono.TextEditor.TextEditor);

            if (codeEditor != null)
                codeEditor.ToggleBreakpoint(codeEditor.CurrentLineNumber);
        }

        #endregion Methods
    }

    class DebugClearAllBreakpointsAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugClearAllBreakpointsAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            RedshiftCore.Breakpoints.Clear();
        }

        #endregion Methods
    }

    class DebugResetAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugResetAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.Reset.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.Reset.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            // The session ends only if the user confirms the prompt. A failure while ending is
            // written to the log instead of being shown as a dialog.
            if (ActionManager.QueryFinishDebuggingSession(Catalog.GetString("A hard debugger reset disposes all device resources.")))
            {
                try
                {
                    RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
                }
                catch (Exception ex)
                {
                    RedshiftCore.System.LogException(ex);
                }
            }
        }

        #endregion Methods
    }

    class DebugCloseDisplayWindows : IActionHandler
    {
        #region Constructors and Destructors

        public DebugCloseDisplayWindows()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.CloseDisplayWindows.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.CloseDisplayWindows.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            // Sends the "closeall" command to the current session.
            RedshiftCore.Debugger.GetCurrentSession().SendCmd("closeall", null, false);
        }

        #endregion Methods
    }

    class DebugConcurrentKernelExecutionAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugConcurrentKernelExecutionAction()
        {
        }

        #endregion Constructors and Destructors

        #region Fields

        /// <summary>
        /// Holds the session between `OnBeginSession` and `OnEndSession` and is null at other
        /// times. A toggle made with no session therefore only updates the stored setting.
        /// </summary>
        private IDebugger debugger;

        #endregion Fields

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Activated += Activated;
            // The action starts out enabled; beginning a session may disable it.
            RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Sensitive = true;

            RedshiftCore.Debugger.OnBeginSession += Debugger_OnBeginSession;
            RedshiftCore.Debugger.OnEndSession += Debugger_OnEndSession;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Activated -= Activated;
            RedshiftCore.Debugger.OnBeginSession -= Debugger_OnBeginSession;
            RedshiftCore.Debugger.OnEndSession -= Debugger_OnEndSession;
        }

        private void Debugger_OnBeginSession(IDebugger debugger)
        {
            this.debugger = debugger;

            // With `PreferDevice` the sensitivity is left unchanged. Otherwise the action is
            // enabled only for a GPU preference or when the platform target has the CUDA flag set.
            // For example, a CPU preference whose target lacks the CUDA bit disables it.
            if (debugger.CompilerSettings.computationPreference != RuntimeSystem.ComputationPreference.PreferDevice)
            {
                RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Sensitive = (debugger.CompilerSettings.computationPreference == RuntimeSystem.ComputationPreference.GPU || (debugger.CompilerSettings.PlatformTarget & Quasar.Computations.PlatformTargets.NVidia_CUDA) != 0);
            }

            // The check state is synced to the new session's runtime setting, so the menu shows
            // what the session actually uses.
            RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Active = debugger.RuntimeSettings.EnableConcurrentKernelExecution;
        }

        private void Debugger_OnEndSession(IDebugger debugger)
        {
            this.debugger = null;
        }

        private void Activated(object sender, EventArgs e)
        {
            // The action's check state is applied to the live session, if there is one. It is
            // always written to `RedshiftCore.Settings` under the concurrent-kernels key, with or
            // without a session.
            var state = RedshiftCore.Actions.Debug.ConcurrentKernelExecution.Active;

            if (debugger != null)
            {
                debugger.RuntimeSettings.EnableConcurrentKernelExecution = state;
            }

            RedshiftCore.Settings["RUNTIME_CUDA_ENABLECONCURRENTKERNELS"] = state;
        }

        #endregion Methods
    }

    class DebugSetProgramCmdLineArgsAction : IActionHandler
    {
        #region Constructors and Destructors

        public DebugSetProgramCmdLineArgsAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Debug.SetProgramCmdLineArgs.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Debug.SetProgramCmdLineArgs.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            var dialog = new ProgramStartupOptionsDialog();
            // Any response other than Ok ends the loop. Ok ends it only when `Commit` returns
            // true; otherwise the dialog runs again so the input can be corrected. The dialog is
            // destroyed once the loop ends.
            for (; ; )
            {
                int response = dialog.Run();
                if (response != (int)ResponseType.Ok)
                {
                    break;
                }
                else if (dialog.Commit())
                {
                    break;
                }
            }
            dialog.Destroy();
        }

        #endregion Methods
    }
}
