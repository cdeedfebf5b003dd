/*
 * Provides the session managers that the IDE picks between to run the startup program, chosen by
 * module type and start mode. InternalDebugSessionManager drives the shared RedshiftCore.Debugger
 * and starts runs by sending a command to the command window. ExternalDebugSessionManager and its
 * cuda-memcheck subclass start the Quasar executable as a child process, and
 * PythonNoDebugSessionManager starts a Python interpreter. NotSupportedDebugSessionManager accepts
 * every request and does nothing. Each manager raises OnDebuggerStateChanged when its run state
 * changes, so listeners can query IsButtonSensitive again; Terminate is meant as the last call on
 * an instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Gtk;
using Mono.Unix;

using Quasar;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;
using Quasar.Compiler;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.Actions;
using System.Diagnostics;


namespace Quasar.Redshift.GUI
{
    /// <summary>
    /// Runs the startup program inside the IDE's own runtime by sending a run command to the
    /// command window, and copies the global debugger's state into fields used for button
    /// sensitivity. The enableDebugging flag decides which of the two internal start modes an
    /// instance accepts.
    /// </summary>
    public class InternalDebugSessionManager : IDebugSessionManager
    {
        /// <summary>
        /// Guards the GTK event-pumping loop in StartContinue. A StartContinue call that arrives
        /// from an event handler while the loop is pumping returns at once instead of starting a
        /// nested loop.
        /// </summary>
        private bool isInSpinloop = false;
        private bool enableDebugging;

        /// <summary>
        /// Set only in Debugger_OnStateChanged, from the last event: whether a debugger object came
        /// with it, and the new state. IsButtonSensitive reads these instead of asking the
        /// debugger, except the Start case, which reads SessionType live.
        /// </summary>
        private bool hasDebugger = false;
        private DebuggerManager.States debuggerState = DebuggerManager.States.Uninitialized;
        
        public InternalDebugSessionManager(bool enableDebugging)
        {
            this.enableDebugging = enableDebugging;
         
            // The handler is called once by hand with the debugger's current state, so the cached
            // fields are correct before any real event fires. Passing a null debugger makes
            // hasDebugger start false.
            RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
            this.Debugger_OnStateChanged(null, null, DebuggerManager.States.Uninitialized, RedshiftCore.Debugger.State, null);
        }

        public event EventHandler OnDebuggerStateChanged;

        public bool HandlesModuleType(ModuleTypes moduleType)
        {
            return
                moduleType == ModuleTypes.CudaSourceCodeModule ||
                moduleType == ModuleTypes.SourceCodeModule ||
                moduleType == ModuleTypes.AutoDetect;
        }

        public bool HandlesStartMode(StartModes startMode)
        {
            // An instance built with enableDebugging = true accepts only InternalDebugging, and
            // one built with false accepts only InternalNoDebugging. Covering both modes therefore
            // takes two instances.
            return enableDebugging ? startMode == StartModes.InternalDebugging : startMode == StartModes.InternalNoDebugging;
        }

        /// <summary>
        /// Copies newState into debuggerState and records whether a debugger object came with the
        /// event, then forwards a plain state-changed event to this manager's own listeners.
        /// </summary>
        private void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, IContext[] contexts)
        {
            debuggerState = newState;
            hasDebugger = debugger != null;

            // An event with no subscribers is null in C#, so the check prevents a
            // NullReferenceException.
            if (OnDebuggerStateChanged != null)
            {
                OnDebuggerStateChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Either resumes a paused session or starts a new run of the startup program, depending on
        /// the debugger state.
        /// </summary>
        public void StartContinue()
        {
            // The local debugging server is restarted before the state switch, so the switch reads
            // the state after the restart.
            if (RedshiftCore.Debugger.RequiresSessionRestart)
            {
                RedshiftCore.Actions.Device.RestartLocalDebuggingServer(true);
            }

            // Only Uninitialized, Finished, and Compiling while a background compile is active go
            // on to start a new run. Paused resumes, and Running or any other state returns
            // without doing anything.
            switch (RedshiftCore.Debugger.State)
            {
                case DebuggerManager.States.Uninitialized:
                case DebuggerManager.States.Finished:
                    break;
                case DebuggerManager.States.Compiling:
                    // The state is Compiling but no background compilation is running, so no new
                    // run is started.
                    if (!RedshiftCore.BackgroundCompilationService.IsCompiling)
                    {
                        return;
                    }
                    break;
                case DebuggerManager.States.Paused:
                    
                    // With edit-and-continue on, the program is rebuilt first. Continue is called
                    // only if the build callback reports RetVal true, so a failed build leaves the
                    // session paused.
                    if (DebugActions.EnableEditAndContinue)
                    {
                        CompileBuildAction.InvokeCompilation(delegate(object s, DebuggerEventArgs args)
                        {
                            if (args.RetVal)
                            {
                                RedshiftCore.Debugger.Continue();
                            }
                        }, CompileBuildAction.BuildModes.NormalBuild);
                    }
                    else
                    {
                        RedshiftCore.Debugger.Continue();
                    }
                    return;
                default:
                    return;
            }

            // For Local and Threaded sessions, the method waits until background compilation ends.
            // RunIteration(false) does not block, so each pass handles pending GTK events and the
            // UI stays responsive while it waits.
            if (RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Local ||
                RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Threaded)
            {
                if (isInSpinloop)
                {
                    return;
                }

                // The finally block clears the guard even if an event handler throws during
                // pumping. Without it, every later StartContinue would return early.
                try
                {
                    isInSpinloop = true;

                    while (RedshiftCore.BackgroundCompilationService.IsCompiling)
                    {
                        Gtk.Application.RunIteration(false);
                    }
                }
                finally
                {
                    isInSpinloop = false;
                }
            }

            // The launch is queued on the GTK main loop with Application.Invoke, so it runs after
            // the current handler returns and not inside it.
            Gtk.Application.Invoke(delegate(object a, EventArgs b)
            {
                Document doc = DebugActions.GetStartupProgram();
                if (doc != null)
                {
                    try
                    {
                        // If AutoSave returns false, the method stops without running the program.
                        if (!DebugSessionManagerUtils.AutoSave(doc))
                        {
                            return;
                        }

                        // This exception is caught a few lines below, where it is printed to the
                        // console and logged, not rethrown to the caller.
                        if (!ProgramSupportsDebugging(doc.Filename))
                        {
                            throw new ApplicationException("Debugging is not supported for this file format!");
                        }

                        // The command depends on enableDebugging: for a file named demo.q, true
                        // gives run "demo.q" and false gives run_nodbg "demo.q".
                        string command = String.Format(enableDebugging ? "run \"{0}\"" : "run_nodbg \"{0}\"", doc.Filename);
                        // The caret is moved to the end so the status line and command output come
                        // after existing text. The prompt is written again after SendCmd so the
                        // window is ready for input.
                        RedshiftCore.CommandWindow.MoveCaretToEnd();
                        RedshiftCore.CommandWindow.Output.WriteLine("% {0}: starting program {1}...", 
                            DateTime.Now.ToString(), System.IO.Path.GetFileName(doc.Filename));
                        RedshiftCore.CommandWindow.SendCmd(command, CommandWindowPad.PrintErrorsToConsoleModes.GenericErrors);
                        RedshiftCore.CommandWindow.WritePrompt();
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.Message);
                        RedshiftCore.System.LogException(e);
                    }
                }
            });
        }

        /// <summary>
        /// Accepts the same three module types as HandlesModuleType, but reads the type from the
        /// file itself through GetModuleImportInfo instead of trusting the caller's value.
        /// </summary>
        private static bool ProgramSupportsDebugging(string filename)
        {
            ModuleImportInfo info = ExpressionCompiler.GetModuleImportInfo(filename);

            return 
                info.type == ModuleTypes.CudaSourceCodeModule ||
                info.type == ModuleTypes.SourceCodeModule ||
                info.type == ModuleTypes.AutoDetect;
        }
        
        public void Pause()
        {
            RedshiftCore.Debugger.Pause();
        }

        public void Stop()
        {
            RedshiftCore.Debugger.Stop();
        }

        /// <summary>
        /// Stops the session and removes the handler the constructor attached. After this call the
        /// instance no longer follows debugger state, and the debugger's event no longer holds a
        /// reference to it.
        /// </summary>
        public void Terminate()
        {
            Stop();
            RedshiftCore.Debugger.OnStateChanged -= Debugger_OnStateChanged;
        }

        /// <summary>
        /// Maps the cached debugger state to whether each toolbar button is enabled. Any button not
        /// listed returns false.
        /// </summary>
        public bool IsButtonSensitive(StateButtons stateButton)
        {
            bool retVal = false;

            switch (stateButton)
            {
                case StateButtons.Start:
                    // Start is enabled when the state is neither Compiling nor Running, and always
                    // for Remote or Local sessions. For example, Running with a Threaded session
                    // gives false, while Running with a Local session gives true.
                    retVal =
                        ((debuggerState != DebuggerManager.States.Compiling && debuggerState != DebuggerManager.States.Running) ||
                            RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Remote ||
                            RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Local);
                    break;

                case StateButtons.Pause:
                    retVal = (debuggerState == DebuggerManager.States.Running);
                    break;

                case StateButtons.Stop:
                    retVal = (debuggerState == DebuggerManager.States.Running || debuggerState == DebuggerManager.States.Paused);
                    break;

                case StateButtons.Restart:
                    // Restart is also enabled whenever the last event carried a debugger object,
                    // even in Finished or Uninitialized.
                    retVal = (debuggerState == DebuggerManager.States.Running || debuggerState == DebuggerManager.States.Paused || hasDebugger);
                    break;

                // Step commands are allowed from Finished as well as Paused.
                case StateButtons.StepInto:
                    retVal = (debuggerState == DebuggerManager.States.Paused || debuggerState == DebuggerManager.States.Finished);
                    break;

                case StateButtons.StepOver:
                    retVal = (debuggerState == DebuggerManager.States.Paused || debuggerState == DebuggerManager.States.Finished);
                    break;

                case StateButtons.StepOut:
                    retVal = (debuggerState == DebuggerManager.States.Paused || debuggerState == DebuggerManager.States.Finished);
                    break;

                case StateButtons.Reset:
                    retVal = (debuggerState != DebuggerManager.States.Running);
                    break;

                case StateButtons.CloseDisplayWindows:
                    retVal = (debuggerState != DebuggerManager.States.Running);
                    break;

                case StateButtons.SetNextStatement:
                case StateButtons.ShowNextStatement:
                    retVal = (debuggerState == DebuggerManager.States.Paused);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Breakpoints are reported as supported only for the instance built with debugging
        /// enabled.
        /// </summary>
        public bool SupportsBreakpoints()
        {
            return this.enableDebugging;
        }
    }

    /// <summary>
    /// Runs the startup program as a separate Quasar process with no debugger attached. The process
    /// field tracks the child process, and button sensitivity depends only on whether it is still
    /// running.
    /// </summary>
    public class ExternalDebugSessionManager : IDebugSessionManager
    {
        /// <summary>
        /// Holds the child process, or null when nothing has been started or the process was
        /// stopped or has exited. The memcheck subclass also assigns this field from its own
        /// RunProgram.
        /// </summary>
        protected Process process;

        public ExternalDebugSessionManager()
        {
        }

        public event EventHandler OnDebuggerStateChanged;

        public bool HandlesModuleType(ModuleTypes moduleType)
        {
            return
                moduleType == ModuleTypes.CudaSourceCodeModule ||
                moduleType == ModuleTypes.SourceCodeModule ||
                moduleType == ModuleTypes.AutoDetect;
        }

        /// <summary>
        /// This method is virtual so the memcheck subclass can accept a different start mode.
        /// </summary>
        public virtual bool HandlesStartMode(StartModes startMode)
        {
            return startMode == StartModes.ExternalNoDebugging;
        }

        /// <summary>
        /// A previous process that has already exited is disposed without asking. If it is still
        /// running, the user is asked to stop it; declining leaves it running and returns without
        /// starting another.
        /// </summary>
        public void StartContinue()
        {
            if (this.process != null)
            {
                if (this.process.HasExited ||
                    RedshiftCore.System.ConfirmWithDialog(Catalog.GetString("The program is already running! Would you like to stop the program?")))
                {
                    if (!this.process.HasExited)
                    {
                        this.process.Kill();
                    }
                    this.process.Dispose();
                    this.process = null;
                }
                else
                {
                    return;
                }
            }

            Document doc = DebugActions.GetStartupProgram();
            if (doc != null)
            {
                if (!DebugSessionManagerUtils.AutoSave(doc))
                {
                    return;
                }

                RunProgram(doc.Filename);
            }
        }

        /// <summary>
        /// For example, RemoveFromEnd("gpu1.device.xml", ".device.xml") returns "gpu1". A string
        /// without the suffix comes back unchanged.
        /// </summary>
        private static string RemoveFromEnd(string s, string suffix)
        {
            if (s.EndsWith(suffix))
            {
                return s.Substring(0, s.Length - suffix.Length);
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Builds the Quasar executable's arguments from the current debugger settings, with each
        /// option appended after a leading space. Example: CUDA target, Double scalar type, pause
        /// false, OpenGL on, concurrent kernels off, no extra arguments and program demo.q give
        /// fileName = the Quasar assembly path and arguments = -gpu -double -debug "demo.q".
        /// </summary>
        protected static void BuildCommandLine(string programName, bool pause, out string fileName, out string arguments)
        {
            StringBuilder cmdLine = new StringBuilder();

            // -cpu, -gpu, -device
            ComputationDeviceInfo cdInfo = RedshiftCore.Debugger.CurrentComputationDevice;
            // Any target other than CPU, CUDA or Hyperion adds no device flag. For Hyperion, the
            // device name is the config file's name without ".device.xml".
            switch (cdInfo.target)
            {
                case ModuleTargets.CPU: cmdLine.Append(" -cpu"); break;
                case ModuleTargets.CUDA: cmdLine.AppendFormat(" -gpu"); break;
                case ModuleTargets.Hyperion: cmdLine.AppendFormat(" -dev:{0}", RemoveFromEnd(Path.GetFileName(cdInfo.deviceConfigFile), ".device.xml")); break;
            }

            // -double, -half
            switch (RedshiftCore.Debugger.ScalarType)
            {
                // Any scalar type other than Double and Half adds no flag.
                case ScalarTypes.Double: cmdLine.Append(" -double"); break;
                case ScalarTypes.Half: cmdLine.Append(" -half"); break;
            }

            // -debug is added every time, even though this manager attaches no debugger.
            cmdLine.Append(" -debug");

            if (pause)
            {
                cmdLine.Append(" -pause");
            }

            // The configuration values are unboxed with a (bool) cast, so a missing or non-bool
            // entry throws. Run catches that and shows "Could not run program!".
            if (!(bool)ConfigurationSystem.Redshift["RUNTIME_ENABLE_OPENGL"])
            {
                cmdLine.Append(" -nogl");
            }
            // -turbo is added only when concurrent kernels are enabled and the target is CUDA.
            if ((bool)ConfigurationSystem.Redshift["RUNTIME_CUDA_ENABLECONCURRENTKERNELS"] &&
                cdInfo.target == ModuleTargets.CUDA)
            {
                cmdLine.Append(" -turbo");
            }

            // {program name} {program arguments}
            cmdLine.AppendFormat(" \"{0}\"", programName);
            // The user's extra arguments go after the program name without quoting, so they split
            // into separate arguments exactly as the user typed them.
            if (!string.IsNullOrEmpty(RedshiftCore.Debugger.CommandLineArgs))
                cmdLine.Append(" " + RedshiftCore.Debugger.CommandLineArgs);

            // Locate quasar executable
            fileName = typeof(Quasar.Program).Assembly.Location;
            // TrimStart with an empty char array trims whitespace, which removes the leading space
            // before the first option.
            arguments = cmdLine.ToString().TrimStart(new char[0]);
        }

        /// <summary>
        /// Clears the field when the process exits, so IsRunning and StartContinue then see nothing
        /// running.
        /// </summary>
        protected virtual void RunProgram(string programName)
        {
            process = Run(programName);
            if (process != null)
            {
                process.Exited += delegate(object a, EventArgs b)
                {
                    process = null;
                };
            }
        }

        /// <summary>
        /// Builds the command line, routes console output, and starts the process. On any failure
        /// it shows an error and returns null. On non-Windows systems the assembly is started
        /// through mono, with --pause placed before the built arguments.
        /// </summary>
        public Process Run(string programName)
        {
            string runFileName;
            string runArguments;

            try
            {
                BuildCommandLine(programName, false, out runFileName, out runArguments);
            }
            catch (Exception e)
            {
                RedshiftCore.System.ShowErrorMsg("Could not run program!", e.Message);
                return null;
            }
            
            // This listener is added to the runtime's output console for the lifetime of the
            // process, and removed on exit or when the launch fails.
            Compiler.Utils_II.StringConsoleListener listener = new Compiler.Utils_II.StringConsoleListener();

            try
            {
                // OutputLogPad.ReceiveConsoleOutput is called before launch, and
                // CommandWindow.ReceiveConsoleOutput on exit or failure, so the two calls always
                // come in pairs.
                RedshiftCore.OutputLogPad.ReceiveConsoleOutput();
                RuntimeSystem.AddConsoleListener(ConsoleTypes.Output, ConsoleListenerTypes.User, listener);

                ProcessStartInfo result;
                if (SystemManager.GetOperatingSystem() == OS.Windows)
                {
                    result = new ProcessStartInfo(runFileName, runArguments);
                }
                else
                {
                    result = new ProcessStartInfo("mono", runFileName + " --pause " + runArguments);
                }

                result.WorkingDirectory = RuntimeSystem.CurrentDirectory;
                // The state event is raised right after the start, so listeners can re-query
                // button sensitivity while the process runs.
                process = Compiler.Utils_II.InvokeProcess(result, Console.Out);
                RaiseOnDebuggerChanged();

                // On exit, this handler removes the listener, calls
                // CommandWindow.ReceiveConsoleOutput, and raises the state event again.
                process.Exited += delegate(object a, EventArgs b)
                {
                    RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                    RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                    RaiseOnDebuggerChanged();
                };
                return process;
            }
            catch (Exception e)
            {
                // Undoes the listener and console routing so a failed launch leaves output
                // handling as it was before.
                RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                RedshiftCore.System.ShowErrorMsg("Could not start process!", e.Message);
            }

            return null;
        }

        protected void RaiseOnDebuggerChanged()
        {
            if (OnDebuggerStateChanged != null)
            {
                OnDebuggerStateChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This method does nothing, and IsButtonSensitive never enables Pause for this manager.
        /// </summary>
        public void Pause()
        {
            // Pause is not supported
        }

        /// <summary>
        /// Kills the process only if it is still running, then clears the field so IsRunning
        /// returns false.
        /// </summary>
        public void Stop()
        {
            if (this.process != null)
            {
                if (!this.process.HasExited)
                {
                    this.process.Kill();
                }
                this.process = null;
            }
        }

        /// <summary>
        /// Returns false both when no process was started and when it has already exited.
        /// </summary>
        public bool IsRunning
        {
            get { return process != null && !process.HasExited; }
        }

        public void Terminate()
        {
            Stop();
        }

        /// <summary>
        /// Stop, Reset and Restart are enabled only while the process runs, and Start only when it
        /// doesn't; every other button is disabled.
        /// </summary>
        public bool IsButtonSensitive(StateButtons stateButton)
        {
            bool retVal = false;

            switch (stateButton)
            {
                case StateButtons.Stop:
                case StateButtons.Reset:
                case StateButtons.Restart:
                    retVal = IsRunning;
                    break;

                case StateButtons.Start:
                    retVal = !IsRunning;
                    break;
            }

            return retVal;
        }

        public bool SupportsBreakpoints()
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the same Quasar command line under cuda-memcheck. After the process exits, it turns the
    /// memory errors found in the captured output into Error List entries.
    /// </summary>
    public class ExternalDebugSessionManagerWithCudaMemcheck : ExternalDebugSessionManager
    {
        public ExternalDebugSessionManagerWithCudaMemcheck()
        {
        }

        public override bool HandlesStartMode(StartModes startMode)
        {
            return startMode == StartModes.ExternalCUDAMemcheck;
        }

        protected override void RunProgram(string programName)
        {
            // Matches a four-line report, each line starting with "=========": the message; "at
            // 0x… in file:line:kernel"; "by thread (…) in block (…)"; and a detail line. The file
            // group accepts a drive-letter path or a path preceded by whitespace.
            string matchExpr = @"(=========)\s(?<msg>.*)\s*\n(=========)\s*at\s0x[0-9a-f]+\sin\s(?<file>(\w\:[\w\\\/\.]*|\s+[\w\\\/\.]*))\:(?<line>\d+)\:(?<kernel>\w+)\s*\n(=========)\s*by\sthread\s\((?<thread>[\d\,]*)\)\sin\sblock\s\((?<block>[\d\,]*)\)\s*\n(=========)\s*(?<detail>.*)";
            

            string runFileName;
            string runArguments;

            // This call is outside the try block, so an exception here reaches the caller of
            // StartContinue instead of the error dialog below.
            BuildCommandLine(programName, false, out runFileName, out runArguments);
            Compiler.Utils_II.StringConsoleListener listener = new Compiler.Utils_II.StringConsoleListener();
            bool showErrorListPad = false;

            try
            {
                // The Quasar executable becomes memcheck's first argument, quoted when its path
                // contains a space, for example "C:\Program Files\Q\Quasar.exe" followed by the
                // built options.
                if (runFileName.Contains(" "))
                {
                    runArguments = @"""" + runFileName + @""" " + runArguments;
                }
                else
                {
                    runArguments = runFileName + " " + runArguments;
                }

                if (SystemManager.GetOperatingSystem() == OS.Windows)
                {
                    // On Windows, memcheck is looked up under CUDA_PATH\bin. A missing file throws
                    // into the catch below. An unset CUDA_PATH makes Path.Combine throw
                    // ArgumentNullException, which is caught there too.
                    runFileName = Path.Combine(Environment.GetEnvironmentVariable("CUDA_PATH"), @"bin\cuda-memcheck.exe");
                    if (!File.Exists(runFileName))
                    {
                        throw new ApplicationException("Could not locate 'cuda-memcheck.exe'!");
                    }
                }
                else
                {
                    // On other systems, memcheck is found through PATH and runs mono with the
                    // Quasar assembly; no --pause is added here, unlike in Run.
                    runFileName = "cuda-memcheck";
                    runArguments = "mono " + runArguments;
                }

                RedshiftCore.OutputLogPad.ReceiveConsoleOutput();
                RuntimeSystem.AddConsoleListener(ConsoleTypes.Output, ConsoleListenerTypes.User, listener);
                
                ProcessStartInfo result = new ProcessStartInfo(runFileName, runArguments);
                result.WorkingDirectory = RuntimeSystem.CurrentDirectory;
                process = Compiler.Utils_II.InvokeProcess(result, Console.Out);
                RaiseOnDebuggerChanged();

                // When the process exits, the captured console text is scanned, and the Error List
                // is updated only if at least one report matched.
                process.Exited += delegate(object a, EventArgs b)
                {
                    RaiseOnDebuggerChanged();
                    string consoleText = listener.ToString();

                    MatchCollection matches = Regex.Matches(consoleText, matchExpr);
                    if (matches.Count > 0)
                    {
                        List<CompilerMessage> msgList = new List<CompilerMessage>();
                        string moduleName = System.IO.Path.GetFileNameWithoutExtension(programName);

                        // A session is started if none exists, so FindModule has a session to
                        // search.
                        if (RedshiftCore.Debugger.GetCurrentSession() == null)
                        {
                            RedshiftCore.Debugger.BeginSession();
                        }

                        // The module is looked up by the program file's name without its
                        // extension, for example "demo" for demo.q.
                        ICompiledProgram program = RedshiftCore.Debugger.GetCurrentSession().FindModule(null, moduleName, false);

                        foreach (Match match in matches)
                        {
                            string detail = match.Groups["msg"].Value;
                            string source = match.Groups["file"].Value;
                            // The line group holds only digits, so int.Parse never sees other
                            // characters, though a digit run beyond the int range would throw.
                            int line = int.Parse(match.Groups["line"].Value);
                            // Coordinates captured as 3,0,0 become "[3,0,0]".
                            string thread = "[" + match.Groups["thread"].Value + "]";
                            string block = "[" + match.Groups["block"].Value + "]";
                            string msg = match.Groups["detail"].Value;

                            string sourceModuleName = System.IO.Path.GetFileNameWithoutExtension(source);
                            ICompiledProgram sourceModule = RedshiftCore.Debugger.GetCurrentSession().FindModule(null, sourceModuleName, false);

                            // Reports whose source file is not a module in the session are left
                            // out. Each kept entry shows the report message, then "Thread [..]
                            // block [..]", then the detail line, each on its own line.
                            if (sourceModule != null)
                            {
                                msgList.Add(new CompilerMessage(sourceModule, line, CompilerMessage.Types.Error, 0,
                                    string.Format("{0}\nThread {1} block {2}\n{3}", detail, thread, block, msg)));
                            }
                        }

                        // Replaces the module's Error List entries with the kept messages, which
                        // can be an empty list if no source file matched a module. process is
                        // cleared only on this path.
                        RedshiftCore.ErrorList.UpdateList(moduleName, program, msgList, CompilationMode.FullCompilation);
                        showErrorListPad = true;
                        process = null;
                    }

                    RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                    RedshiftCore.CommandWindow.ReceiveConsoleOutput();

                    // Presenting the Error List is queued on the GTK main loop with
                    // Application.Invoke instead of being called from the Exited handler.
                    if (showErrorListPad)
                    {
                        Gtk.Application.Invoke(delegate(object i, EventArgs s)
                        {
                            RedshiftCore.ErrorList.Present(true);
                        });
                    }
                };
            }
            catch (Exception e)
            {
                // Catches a missing memcheck and any launch failure, and undoes the listener and
                // console routing before showing the error.
                RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                RedshiftCore.System.ShowErrorMsg("Could not start CUDA memcheck!", e.Message);
            }
        }
    }

    /// <summary>
    /// Runs a Python module in an external interpreter, with the same process tracking and button
    /// rules as ExternalDebugSessionManager. It accepts only PythonModule but every start mode.
    /// </summary>
    public class PythonNoDebugSessionManager : IDebugSessionManager
    {
        protected Process process;

        public PythonNoDebugSessionManager()
        {
        }

        public event EventHandler OnDebuggerStateChanged;

        public bool HandlesModuleType(ModuleTypes moduleType)
        {
            return
                moduleType == ModuleTypes.PythonModule;
        }

        public virtual bool HandlesStartMode(StartModes startMode)
        {
            // Returns true for every start mode, so whether this manager is chosen depends only on
            // HandlesModuleType.
            return true;
        }

        /// <summary>
        /// A previous process that has exited is disposed without asking; one still running is
        /// stopped only if the user confirms.
        /// </summary>
        public void StartContinue()
        {
            if (this.process != null)
            {
                if (this.process.HasExited ||
                    RedshiftCore.System.ConfirmWithDialog(Catalog.GetString("The program is already running! Would you like to stop the program?")))
                {
                    if (!this.process.HasExited)
                    {
                        this.process.Kill();
                    }
                    this.process.Dispose();
                    this.process = null;
                }
                else
                {
                    return;
                }
            }

            Document doc = DebugActions.GetStartupProgram();
            if (doc != null)
            {
                if (!DebugSessionManagerUtils.AutoSave(doc))
                {
                    return;
                }

                RunProgram(doc.Filename);
            }
        }

        /// <summary>
        /// On Windows, the interpreter path and the PYTHONPATH and PATH values come from
        /// GetPythonEnvVariables. Elsewhere, python3 is found through PATH and envVars stays empty.
        /// For demo.py, arguments is "demo.py" in quotes.
        /// </summary>
        protected static void BuildCommandLine(string programName, bool pause, out string fileName, out string arguments, out Dictionary<string, string> envVars)
        {
            StringBuilder cmdLine = new StringBuilder();
            envVars = new Dictionary<string, string>();

            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                string sysPath, pathPath, dynlibPath;
                RuntimeSystem.GetPythonEnvVariables(out sysPath, out pathPath, out dynlibPath);

                fileName = Path.Combine(dynlibPath, "python.exe");

                // Set PATH environment variable
                envVars["PYTHONPATH"] = sysPath;
                envVars["PATH"] = pathPath;
            }
            else
            {
                fileName = "python3";
            }

            // {program name}
            cmdLine.AppendFormat("\"{0}\"", programName);
            // There is nothing to trim here, because the string starts with a quote.
            arguments = cmdLine.ToString().TrimStart(new char[0]);
        }

        protected virtual void RunProgram(string programName)
        {
            process = Run(programName);
            if (process != null)
            {
                process.Exited += delegate(object a, EventArgs b)
                {
                    process = null;
                };
            }
        }

        /// <summary>
        /// Works like the external Run: builds the command, routes console output, starts the
        /// process, and returns null after showing an error on failure.
        /// </summary>
        public Process Run(string programName)
        {
            string runFileName;
            string runArguments;
            Dictionary<string, string> envVars;
            
            try
            {
                BuildCommandLine(programName, false, out runFileName, out runArguments, out envVars);
            }
            catch (Exception e)
            {
                RedshiftCore.System.ShowErrorMsg("Could not run program!", e.Message);
                return null;
            }

            Compiler.Utils_II.StringConsoleListener listener = new Compiler.Utils_II.StringConsoleListener();

            try
            {
                RedshiftCore.OutputLogPad.ReceiveConsoleOutput();
                RuntimeSystem.AddConsoleListener(ConsoleTypes.Output, ConsoleListenerTypes.User, listener);

                ProcessStartInfo startInfo = new ProcessStartInfo(runFileName, runArguments);
                // The environment overrides are applied before launch; on non-Windows systems the
                // dictionary is empty.
                Compiler.Utils.SetEnvironmentVariables(startInfo, envVars);
                startInfo.WorkingDirectory = RuntimeSystem.CurrentDirectory;
                process = Compiler.Utils_II.InvokeProcess(startInfo, Console.Out);
                RaiseOnDebuggerChanged();

                process.Exited += delegate(object a, EventArgs b)
                {
                    // Exit cleanup is queued on the GTK main loop, so removing the listener, the
                    // console handoff and the state event all run there.
                    Gtk.Application.Invoke(delegate(object c, EventArgs d)
                    {
                        RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                        RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                        RaiseOnDebuggerChanged();
                    });
                };
                return process;
            }
            catch (Exception e)
            {
                RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, listener);
                RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                RedshiftCore.System.ShowErrorMsg("Could not start process!", e.Message);
            }

            return null;
        }

        protected void RaiseOnDebuggerChanged()
        {
            if (OnDebuggerStateChanged != null)
            {
                OnDebuggerStateChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// This method does nothing, and Pause is never enabled for this manager.
        /// </summary>
        public void Pause()
        {
            // Pause is not supported
        }

        public void Stop()
        {
            if (this.process != null)
            {
                if (!this.process.HasExited)
                {
                    this.process.Kill();
                }
                this.process = null;
            }
        }

        public bool IsRunning
        {
            get { return process != null && !process.HasExited; }
        }

        public void Terminate()
        {
            Stop();
        }

        /// <summary>
        /// Only Stop, Reset and Restart follow IsRunning, and Start its inverse; every other button
        /// is disabled.
        /// </summary>
        public bool IsButtonSensitive(StateButtons stateButton)
        {
            bool retVal = false;

            switch (stateButton)
            {
                case StateButtons.Stop:
                case StateButtons.Reset:
                case StateButtons.Restart:
                    retVal = IsRunning;
                    break;

                case StateButtons.Start:
                    retVal = !IsRunning;
                    break;
            }

            return retVal;
        }

        public bool SupportsBreakpoints()
        {
            return false;
        }
    }
    
    /// <summary>
    /// Accepts any module type and start mode, disables every button, does nothing on each action,
    /// and never raises OnDebuggerStateChanged.
    /// </summary>
    public class NotSupportedDebugSessionManager : IDebugSessionManager
    {
        public NotSupportedDebugSessionManager()
        {
        }

        public event EventHandler OnDebuggerStateChanged;

        public bool HandlesModuleType(ModuleTypes moduleType)
        {
            return true;
        }

        public bool HandlesStartMode(StartModes startMode)
        {
            return true;
        }

        public bool IsButtonSensitive(StateButtons stateButton)
        {
            return false;
        }

        public void Pause()
        {
        }

        public void StartContinue()
        {
        }

        public void Stop()
        {
        }

        public bool SupportsBreakpoints()
        {
            return false;
        }

        public void Terminate()
        {
        }
    }
}
