/*
 * Interactive debugger for Quasar programs that serves both as a console line evaluator and as the
 * engine behind a host that subscribes to its events. Typed lines are first matched against
 * built-in and registered commands; any other text is compiled incrementally by a session compiler
 * and run by a line interpreter, and the results left on its evaluation stack are printed. Program
 * files go through Compile, which reuses a pool of compiled modules. Load and InitInterpreter then
 * run the top-level code on a second interpreter that shares the same engine, and Run calls main.
 * Breakpoints, steps and runtime errors arrive through a static interpreter callback; each break
 * starts a nested session on a new thread running the input procedure, while the breaking thread
 * pumps events and waits. The session stack, the module pool and the static interpreter context
 * stack are shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Interpreter;
using Quasar.Computations.Runtime;
using Quasar.Profiler;
using Quasar.HyperionEngine.Devices;
using Instruction = Quasar.Compiler.Instruction;
using CompilationPhases = Quasar.Compiler.Compiler.CompilationPhases;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Derives from MarshalByRefObject so a host can call it through a proxy, which is why
    /// ElevatedContext unwraps RemoteContext values. Each constructor subscribes the instance to
    /// the static interpreter callback, and only Dispose unsubscribes it.
    /// </summary>
    public sealed class Debugger : MarshalByRefObject, IDebugger, IDisposable
    {
        #region members
        /// <summary>
        /// Session compiler for typed lines; its Program is the one the line interpreter runs, and
        /// SendCmd compiles into it incrementally. Program files use separate compiler instances
        /// built from clones of its settings.
        /// </summary>
        private Compiler.Compiler compiler = null;
        /// <summary>
        /// Parsed nodes of entered lines, held until every opened block is closed; cleared after
        /// each successful compile and when a function definition is rejected.
        /// </summary>
        private readonly InstructionList inputBuffer = new InstructionList();
        private DirectInterpreter interpreter = null;
        /// <summary>
        /// Counter of accepted typed lines, stamped on every node of a line so that line ranges
        /// refer to the entry number.
        /// </summary>
        private int lineNumber = 0;

        /// <summary>
        /// Interpreter for the loaded program, created by InitInterpreter on the engine of the line
        /// interpreter so both work on the same engine; Reset sets it to null.
        /// </summary>
        private DirectInterpreter debugInterpreter = null;
        /// <summary>
        /// Input loop run for the top-level session by Start and for each break by
        /// FunctionDebugger; it receives the DebuggingSession it serves.
        /// </summary>
        private readonly ParameterizedThreadStart debugProc = null;
        /// <summary>
        /// True once InitInterpreter has run the loaded program's top-level code to completion;
        /// Compile clears it, and Run calls InitInterpreter again while it is false.
        /// </summary>
        private bool programDebugSessionStarted = false;
        private Compiler.CompiledProgram currentProgram = null;

        /// <summary>
        /// Platforms written into the settings of BuildBinary; set from the computation preference
        /// and replaced by the buildplatforms command.
        /// </summary>
        private Computations.PlatformTargets platformTarget = default(Computations.PlatformTargets);
        private TextWriter stdOut = Console.Out;

        /// <summary>
        /// Compiled modules keyed by module name; Compile reuses and replaces it, and the
        /// breakpoint calls search its values by source file name.
        /// </summary>
        private CompiledProgram.Pool pool = new CompiledProgram.Pool();
        /// <summary>
        /// Bottom entry is the top-level session pushed by Start; each break pushes one on the
        /// debugger thread, and StartSubsession pops it once that thread has finished.
        /// </summary>
        private readonly Stack<DebuggingSession> sessions = new Stack<DebuggingSession>();

        /// <summary>
        /// Raw argument text set by cmdargs, split anew on every Run to build the arguments of
        /// main.
        /// </summary>
        private string commandLineArgs = String.Empty;

        public bool EnableCUDAProfilingTools { get; set; } = true;

        /// <summary>
        /// Handlers for commands the built-in switch does not handle, keyed by the exact first
        /// token.
        /// </summary>
        private readonly Dictionary<string, CommandHandlerDelegate> customCommands = new Dictionary<string, CommandHandlerDelegate>();
        #endregion

        #region constructor / destructor
        /// <summary>
        /// Console constructor: prints a banner, builds unoptimized incremental compiler settings
        /// for the given preference, and creates the line interpreter on an engine made for that
        /// preference. The custom loader is stored on the session compiler and in CustomFileLoader,
        /// which Load and Compile also consult.
        /// </summary>
        public Debugger(ParameterizedThreadStart debugProc, RuntimeSettings runtimeSettings, RuntimeSystem.ComputationPreference pref, Compiler.Compiler.CustomFileLoaderDelegate customFileLoader)
        {
            this.stdOut = Console.Out;
            RuntimeSystem.SetThreadPoolObj(6, Console.Out);

            // Banner lines go through print, so the console color set before each call applies to
            // the lines that follow it.
            Console.ForegroundColor = ConsoleColor.Gray;
            print("                         :?++tVY+++:.                 ");
            print("                         >+iitYI+=;?                  ");
            print("                         ?iIYYViti>.                  ");
            print("                         ,>ttIViI+?                   ");
            print("                         ..IYVVI+i;                   ");
            print("                           :XYXVIY.                   ");
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            print("                 ...,,:;;::;XXBZXY>>;::,,,..          ");
            Console.ForegroundColor = ConsoleColor.Red;
            print("            ,;>?=+++itIYVXXZRZVVZVXXXVVIi+iii=?>;:,.  ");
            Console.ForegroundColor = ConsoleColor.Yellow;
            print("          :>=iiiiitIIIYYYYYVVYIYXXXXVYYIiiiiiii+=??;. ");
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            print("           .,:;;>>>>?==+++++ittti++====+==??>;;::,    ");
            print("                       .....:>>;:....    ..           ");
            Console.ForegroundColor = ConsoleColor.Gray;
            print("                            .>i?:                     ");
            print("                             ,+>:                     ");
            print(string.Empty);
            print("Note: type 'help' for a list of debugging commands.");
            print(string.Empty);

            CompilerSettings = new Compiler.CompilerSettings()
            {
                typeEnvironment = runtimeSettings.TypeEnvironment,
                computationPreference = pref,
                DisableLambdaToRegularConversion = true,
                EnableIncrementalCompilation = true,
                EnableQBinGeneration = false,
                OptimizationLevel = OptimizationLevels.Off,
            };
            this.compiler = new Compiler.Compiler(CompilerSettings, stdOut);
            // The session program starts with no instructions and no source file; SendCmd fills it
            // by compiling typed lines.
            this.compiler.Program.instructions = new Instruction[0];
            this.compiler.Program.module_name = "Quasar.Spectroscope";
            this.compiler.Program.module_path = RuntimeSystem.BaseDirectory;
            this.compiler.Program.source_filename = null;
            // Typed lines get a global basic block of their own, named $debugsession.
            this.compiler.globalBasicBlock = new BasicBlock(compiler, "$debugsession");
            this.compiler.customFileLoader = CustomFileLoader = customFileLoader;

            // Init platform target
            InitPlatformTargets(CompilerSettings.computationPreference);

            // Runtime system

            this.RuntimeSettings = runtimeSettings;
            this.DebuggerSettings = new DebuggerSettings();

            // Create interpreter
            this.interpreter = new DirectInterpreter(compiler.Program, RuntimeSystem.CreateComputationEngine(pref, runtimeSettings));
            this.interpreter.RestoreNDRangeSettingsFromClassBinder = true;
            this.debugProc = debugProc;
            // Attach global debugger event handler
            DirectInterpreter.Contexts.debuggerCallback += interpreter_debuggerCallback;
        }

        /// <summary>
        /// Constructor for a given device and output writer. A HYP device loads its compiler
        /// settings and engine from its device config; CPU runs single-threaded, and any other
        /// target uses Auto (the multi-threaded CPU when CUDA has no device).
        /// </summary>
        public Debugger(ParameterizedThreadStart debugProc, RuntimeSettings runtimeSettings, ref ComputationDeviceInfo computationDevice, TextWriter stdOut)
        {
            // The given writer replaces the console for the session compiler and for the thread
            // pool object.
            this.stdOut = stdOut;
            RuntimeSystem.SetThreadPoolObj(6, stdOut);

            // Unlike the console constructor, this one leaves incremental compilation at its
            // default and asks the compiler to show expression optimizations and missed
            // optimization chances. Example of the preference choice: a CUDA target on a machine
            // where CuMgr reports zero devices gets CPU; the same target with one device gets
            // None.
            CompilerSettings = new Compiler.CompilerSettings()
            {
                typeEnvironment = runtimeSettings.TypeEnvironment,
                ShowMissedOptOpportunities = true,
                DisplayExpressionOptimizations = true,
                DisableLambdaToRegularConversion = true,
                EnableQBinGeneration = false,
                OptimizationLevel = OptimizationLevels.Off,
                computationPreference = (computationDevice.target == ModuleTargets.CPU ?
                    RuntimeSystem.ComputationPreference.SingleThreaded :
                    // as Quasar.exe: without a CUDA device (and no device config) the CPU, else CPU and CUDA kernels scheduled at run time
                    computationDevice.target != ModuleTargets.Hyperion && Computations.CUDA.CuMgr.NumDevices == 0 ?
                    RuntimeSystem.ComputationPreference.CPU :
                    RuntimeSystem.ComputationPreference.None),
                KernelDynamicMemory = runtimeSettings.KernelDynamicMemory,
                KernelDynamicMemoryMaxBlocksize = runtimeSettings.KernelDynamicMemoryMaxBlocksize
            };

            // For a Hyperion device the XML config is loaded after the settings above, so values
            // in the file take precedence; RuntimeTarget is set before loading, so the file can
            // replace it as well.
            if (computationDevice.target == ModuleTargets.Hyperion)
            {
                string deviceConfigFile = GetDeviceConfigFile(computationDevice);
                CompilerSettings.RuntimeTarget = QuasarRuntimeTarget.Quasar_1_1;
                CompilerSettings.LoadFromXmlConfigFile(deviceConfigFile);
            }

            this.compiler = new Compiler.Compiler(CompilerSettings, stdOut);
            this.compiler.Program.instructions = new Instruction[0];
            this.compiler.Program.module_name = "Quasar.Spectroscope";
            this.compiler.Program.module_path = RuntimeSystem.BaseDirectory;
            this.compiler.Program.source_filename = null;
            this.compiler.globalBasicBlock = new BasicBlock(compiler, "$debugsession");

            // Runtime system
            this.RuntimeSettings = runtimeSettings;
            this.DebuggerSettings = new DebuggerSettings();

            // Init platform target
            InitPlatformTargets(CompilerSettings.computationPreference);

            // A Hyperion device gets an engine built from its device config; every other target
            // gets one from the runtime system for the chosen preference, with the device passed
            // by reference so that call may update it.
            IComputationEngine compEngine;
            if (computationDevice.target == ModuleTargets.Hyperion)
                compEngine = CreateHyperionEngine(computationDevice, runtimeSettings);
            else
                compEngine = RuntimeSystem.CreateComputationEngine(CompilerSettings.computationPreference, ref computationDevice, runtimeSettings);

            var interpreter = new DirectInterpreter(compiler.Program, compEngine);
            interpreter.RestoreNDRangeSettingsFromClassBinder = true;
            this.interpreter = interpreter;
            this.debugProc = debugProc;
            // Attach global debugger event handler
            DirectInterpreter.Contexts.debuggerCallback += interpreter_debuggerCallback;
        }
        #endregion

        #region properties
        public CompilerSettings CompilerSettings { get; private set; }

        public RuntimeSettings RuntimeSettings { get; private set; }

        public DebuggerSettings DebuggerSettings { get; private set; }

        public Compiler.Compiler.CustomFileLoaderDelegate CustomFileLoader { get; set; }

        /// <summary>
        /// Chooses whether Step records the current line end or the instruction pointer in each
        /// context as the step target.
        /// </summary>
        public StepStrategies StepStrategy { get; set; }
        #endregion

        #region events
        public event ProgramCompiledDelegate OnCompilationFinished;
        public event ProgramCompilationStarted OnCompilationStart;
        public event DebuggerDelegate OnDebuggerBreak;
        public event DebuggerDelegate OnDebuggerContinue;
        public event DebuggerDelegate OnDebuggerFinished;
        public event DebuggerDelegate OnDebuggerCatastrophy;
        public event DebuggerDelegate OnResetVariables;
        public event ProfilerDelegate OnProfileStart;
        public event ProfilerDelegate OnProfileEnd;
        public event DebuggerDelegate OnCloseAll;
        public event ParallelDebugEventDelegate OnParallelDebugEvent;
        /// <summary>
        /// Raised after a recompile with the old and new program and the messages; handlers may
        /// clear recompile, which is then passed on to the finished action.
        /// </summary>
        public event ProgramEditAndContinueDelegate OnProgramEditAndContinue;
        /// <summary>
        /// Lets the host mark a module as outdated; DependencyRequiresRecompilation asks it before
        /// the file-based check.
        /// </summary>
        public event GetModuleOutdatedDelegate OnGetModuleOutdated;
        /// <summary>
        /// Raised each time the debugger pumps events, both while a break waits for its session
        /// thread and on timer events.
        /// </summary>
        public event DebuggerDelegate OnHandleEventLoop;

        public event CompilationStageChangedDelegate OnCompilationStageChanged;
        public event CompilationProgressChangedDelegate OnCompilationProgressChanged;
        #endregion

        #region custom commands
        /// <summary>
        /// A later registration for the same name replaces the earlier one; names matched by the
        /// built-in switch never reach these handlers.
        /// </summary>
        public void RegisterCmd(string cmdName, CommandHandlerDelegate handler)
        {
            customCommands[cmdName] = handler;
        }
        #endregion

        #region emulation

        /// <summary>
        /// Evaluates one console line. Commands are dispatched by ProcessCmd; any other text is
        /// parsed by the session compiler and buffered until its blocks are closed, then compiled
        /// into the session program and run from its first instruction. Example: 'for i=1:3' and
        /// 'print(i)' are only buffered while ControlStackDepth is above zero, and the loop runs
        /// once 'end' is entered.
        /// </summary>
        public void SendCmd(string text, EventHandler<DebuggerEventArgs> callback = null, bool wait = false)
        {
            if (ProcessCmd(text, callback))
                return;

            // ParseLine returns the first node of a chain linked through Next.
            var list = compiler.ParseLine(text);
            var curNode = list;

            // Function definitions are rejected: the parse result, the pending buffer and the
            // block depth are reset so the next line starts clean.
            if (list.IsFunction())
            {
                Console.ForegroundColor = ConsoleColor.Red;
                print("Sorry, defining functions is not supported at this time.");
                compiler.ControlStackDepth = 0;
                list.List.Clear();// reset list
                inputBuffer.Clear();
                return;
            }

            // Counts only lines that reach the buffer, so a rejected definition does not advance
            // the number.
            lineNumber++;

            // Walks the chain so that every node, the last one included, carries the line number
            // before it is queued.
            while (curNode.Next != null)
            {
                curNode.LineNumber = lineNumber;
                inputBuffer.AddLast(curNode);
                curNode = curNode.Next;
            }
            curNode.LineNumber = lineNumber;
            inputBuffer.AddLast(curNode);

            // wait for correct number of 'end' statements
            if (compiler.ControlStackDepth > 0)
                return;

            // The terminator closes the buffered statements before they are handed to the
            // compiler.
            inputBuffer.AddTerminator(LineNumberRange.Empty);

            try
            {
                // The compiler is synchronized with the interpreter's current local context, and
                // errors left by the previous line are cleared before compiling.
                compiler.SynchronizeContext(interpreter.LocalContext);
                compiler.ResetErrors();

                // The line is compiled against the current local context, which during a break is
                // the frame of the break, so typed code reads and changes that frame's variables.
                compiler.CompileProgram(inputBuffer);
                // The buffer is cleared only after CompileProgram returns; if it throws, the
                // statements stay queued and the next line is appended to them.
                inputBuffer.Clear();

                // Elevated context access is on for the run and turned off in the finally block,
                // also when the run throws.
                DirectInterpreter.Contexts.EnableElevatedContextAccess();
                interpreter.InstructionPointer = 0;
                interpreter.Run();

                int stackSize;
                // Whatever the line left on the evaluation stack is its result; all of those
                // values are popped at once.
                if ((stackSize = interpreter.Engine.EvaluationStack.Count) > 0)
                {
                    QValue[] args = interpreter.Engine.EvaluationStack.PopValue(stackSize);

                    // Nothing is printed when every value is empty or a variable reference, so
                    // plain assignments stay silent; otherwise the values are interleaved with
                    // newline values and printed.
                    if (!args.All(v => v.Equals(QValue.Empty) || v.type == QValue.Types.QVT_VARIABLE_REF))
                    {
                        CoreLibrary.print(args.Interleave(new QValue(Environment.NewLine)).ToArray());
                    }

                    // Every popped value is disposed, whether it was printed or not.
                    foreach (QValue arg in args)
                        arg.Dispose();
                }
            }
            finally
            {
                // Clears anything left on the stack, also when compiling or running threw, so the
                // next line starts with an empty stack.
                interpreter.Engine.EvaluationStack.Clear();
                DirectInterpreter.Contexts.DisableElevatedContextAccess();
            }
        }

        /// <summary>
        /// Splits the line into tokens and runs a built-in or registered command; returns false
        /// when the text is not a command, and SendCmd then compiles it as code. Text that yields
        /// no token, or whose first token starts with %, is treated as code.
        /// </summary>
        private bool ProcessCmd(string cmd, EventHandler<DebuggerEventArgs> callback = null)
        {
            bool processed = true;
            // Each token is a run of quoted strings and of characters other than space and quote.
            // Example: load "my prog.q" gives the tokens load and "my prog.q", quotes kept.
            string[] args = Regex.Matches(cmd, @"("".*?""|[^ ""]+)+")
                .OfType<Match>()
                .Select(m => m.Groups[0].Value)
                .ToArray();
            if (args.Length < 1 || args[0].StartsWith("%"))
                return false;

            const string quote = "\"";

            // Returns the token at the index with one pair of surrounding quotes removed, and
            // throws when the command has too few tokens. Example: "my prog.q" becomes my prog.q.
            Func<int, string> getFilenameQuoted = index =>
            {
                if (index >= args.Length)
                    throw new ApplicationException(string.Format("Command '{0}' requires extra arguments", args[0]));

                string fname = args[index];

                if (fname.StartsWith(quote) && fname.EndsWith(quote))
                    fname = fname.Substring(1, fname.Length - 2);   // strip quotes

                return fname;
            };

            // Built-in names are matched exactly and case-sensitively against the first token.
            switch (args[0])
            {
                case "cls":
                    Cls();
                    break;
                case "help":
                    Help();
                    break;
                case "load":
                    Load(getFilenameQuoted(1));
                    break;
                case "compile":
                    Compile(getFilenameQuoted(1));
                    break;
                case "recompile":
                    Recompile(getFilenameQuoted(1));
                    break;
                case "clear":
                    Clear();
                    break;
                case "closeall":
                    Closeall();
                    break;
                // Without an argument this runs or continues the loaded program; with one it loads
                // that file first.
                case "r":
                case "run":
                    if (args.Length == 1)
                        Run();
                    else
                        Run(getFilenameQuoted(1));
                    break;
                case "run_nodbg":
                    Run_without_debugging(getFilenameQuoted(1));
                    break;
                case "run_prof":
                    Run_profiled(getFilenameQuoted(1));
                    break;
                case "run_prof_kernel":
                    // Needs both a file and a kernel name; the kernel name selects profiling of
                    // that single kernel.
                    Run_kernelProfiling(getFilenameQuoted(1), getFilenameQuoted(2));
                    break;
                case "run_prof_mod":
                    // Profiles the kernels of the module given as the second argument.
                    string fileName = getFilenameQuoted(1), moduleName = getFilenameQuoted(2);
                    Run_kernelProfiling(fileName, null, moduleName);
                    break;
                // Here the first argument is the file that is loaded, and the second is the
                // profiling target passed with the speed-of-light mode.
                case "run_prof_sol":
                    moduleName = getFilenameQuoted(1); fileName = getFilenameQuoted(2);
                    Run_kernelProfiling(moduleName, null, fileName, true);
                    break;
                case "run_acc":
                    Run_accuracyprofiling(getFilenameQuoted(1));
                    break;
                case "run_cloudtuning":
                    Run_cloudtuning(getFilenameQuoted(1));
                    break;
                // With a file, this loads it and breaks at main or, when there is no main, at the
                // first instruction; without an argument it steps into.
                case "s":
                case "step":
                    if (args.Length == 1)
                        Step(DirectInterpreter.StepModes.StepInto);
                    else
                        Step(getFilenameQuoted(1));
                    break;
                case "so":
                case "stepover":
                    Step(DirectInterpreter.StepModes.StepOver);
                    break;
                case "sx":
                case "stepout":
                    Step(DirectInterpreter.StepModes.StepOut);
                    break;
                case "l":
                case "list":
                    List();
                    break;
                case "t":
                case "trace":
                    Trace();
                    break;
                case "mod":
                    Modules();
                    break;
                case "stop":
                    Stop();
                    break;
                case "path":
                    ShowPath();
                    break;
                case "username":
                    ShowUserName();
                    break;
                case "version":
                    ShowVersion();
                    break;
                case "reset":
                    Reset();
                    break;
                case "buildexe":
                    BuildBinary(getFilenameQuoted(1), CodeGeneratorTarget.Executable);
                    break;
                case "buildqlib":
                    BuildBinary(getFilenameQuoted(1), CodeGeneratorTarget.ClassLibrary);
                    break;
                case "buildplatforms":
                    SetBuildPlatforms(getFilenameQuoted(1));
                    break;
                case "bunny":
                    Bunny();
                    break;
                // The argument text is everything after the first eight characters, the length of
                // 'cmdargs' plus one space. Example: 'cmdargs -v 3' stores '-v 3', which is only
                // split when Run calls main.
                case "cmdargs":
                    commandLineArgs = cmd.Substring(8);
                    break;
                case "ptx2cubin":
                    AssemblePtxToCubin(getFilenameQuoted(1));
                    break;
                default:
                    CommandHandlerDelegate handler;
                    // Handlers receive the first space-separated word of the raw text and every
                    // token after the first.
                    string query = cmd.Split(' ')[0];
                    if (customCommands.TryGetValue(args[0], out handler))
                    {
                        handler(this, query, args.Subarray(1, args.Length - 1));
                        return true;
                    }
                    processed = false;
                    break;
            }

            return processed;
        }

        /// <summary>
        /// Maps the computation preference to build platforms; preferences not listed, such as
        /// None, leave platformTarget unchanged.
        /// </summary>
        private void InitPlatformTargets(RuntimeSystem.ComputationPreference pref)
        {
            switch (pref)
            {
                case RuntimeSystem.ComputationPreference.SingleThreaded:
                    platformTarget = Computations.PlatformTargets.None;
                    break;
                case RuntimeSystem.ComputationPreference.CPU:
                    platformTarget = Computations.PlatformTargets.None | Computations.PlatformTargets.CPU;
                    break;
                case RuntimeSystem.ComputationPreference.GPU:
                    platformTarget = Computations.PlatformTargets.None | Computations.PlatformTargets.NVidia_CUDA;
                    break;
            }
        }

        /// <summary>
        /// Builds the engine for a Hyperion device from its XML device config.
        /// </summary>
        private IComputationEngine CreateHyperionEngine(ComputationDeviceInfo computationDevice, RuntimeSettings runtimeSettings)
        {
            string deviceConfigFile = GetDeviceConfigFile(computationDevice);

            return DeviceConfigManager.CreateComputationEngineFromXmlConfig(deviceConfigFile, runtimeSettings);
        }

        /// <summary>
        /// When the device has no config file set, the entry at the device's ordinal in the
        /// runtime's list of Hyperion config files is used; ElementAt throws when the ordinal lies
        /// past the end of that list.
        /// </summary>
        private static string GetDeviceConfigFile(ComputationDeviceInfo computationDevice)
        {
            if (computationDevice.deviceConfigFile == null)
                computationDevice.deviceConfigFile = RuntimeSystem.GetHyperionDeviceConfigFiles().ElementAt(computationDevice.ordinal);

            return computationDevice.deviceConfigFile;
        }

        /// <summary>
        /// Starts the top-level session only once; while any session is on the stack, further calls
        /// return at once. With multiThreaded the input loop runs on a new thread and Start
        /// returns; otherwise Start blocks until the loop ends.
        /// </summary>
        public void Start(bool multiThreaded)
        {
            if (sessions.Count > 0)
                return;

            DebuggingSession session = new DebuggingSession();
            session.isToplevel = true;
            sessions.Push(session);

            if (multiThreaded)
            {
                // start a new thread and enter the input loop
                new Thread(debugProc).Start(session);
            }
            else
            {
                debugProc(session);
            }
        }

        public bool IsInputBufferEmpty { get { return inputBuffer.Count == 0; } }

        /// <summary>
        /// Forwards stage changes of the session compiler to OnCompilationStageChanged as full
        /// compilations, with the debugger as sender; nothing is raised once the weak reference is
        /// no longer alive.
        /// </summary>
        public void AddCompilerStateChangedCallback(CompilationStageChangedDelegate compilationStageChanged)
        {
            WeakReference debuggerRef = new WeakReference(this);
            this.compiler.OnCompilationStageChanged += (compiler, stage, moduleName) =>
            {
                // reference auto object of debugger, so that it wont be freed by GC unless the Debugger object itself gets collected
                if (debuggerRef.IsAlive)
                {
                    if (OnCompilationStageChanged != null)
                        OnCompilationStageChanged(debuggerRef.Target as IDebugger, stage, moduleName, CompilationMode.FullCompilation);
                }
            };
        }

        /// <summary>
        /// After clearing, the next Compile of any file finds nothing pooled and compiles from
        /// source.
        /// </summary>
        public void ClearProgramPool()
        {
            if (pool == null)
                return;
            pool.Clear();
        }
        #endregion

        #region command line sub routines
        private void Cls()
        {
            Console.Clear();
        }

        /// <summary>
        /// Closes everything the runtime system has open, then informs the host with a zero line.
        /// </summary>
        private void Closeall()
        {
            RuntimeSystem.CloseAll();
            if (OnCloseAll != null)
                OnCloseAll(this, new DebuggerEventArgs(this, null, 0));
        }

        /// <summary>
        /// Prints a summary of the common commands in cyan through the core print routine.
        /// </summary>
        private void Help()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            CoreLibrary.print(new QValue("Quasar Spectroscope - help"));
            CoreLibrary.print(new QValue("   compile prog.q - compiles the specified program (without loading)"));
            CoreLibrary.print(new QValue("   load prog.q - loads the specified program"));
            CoreLibrary.print(new QValue("   run/r - run or continue program"));
            CoreLibrary.print(new QValue("   list/l - lists all variables"));
            CoreLibrary.print(new QValue("   trace/t - lists the trace"));
            CoreLibrary.print(new QValue("   step/s - step into"));
            CoreLibrary.print(new QValue("   stepover/so - step over"));
            CoreLibrary.print(new QValue("   stepout/sx - step out"));
            CoreLibrary.print(new QValue("   quit - exits this program"));
            CoreLibrary.print(new QValue("   mod - lists the loaded modules"));
            CoreLibrary.print(new QValue("   clear - clears all variables, unloads all modules"));
            CoreLibrary.print(new QValue("   closeall - closes all windows"));
            CoreLibrary.print(new QValue("   stop - stops the debugging session"));
            CoreLibrary.print(new QValue("   reset - resets the debugging session and all devices"));
            CoreLibrary.print(new QValue("   path - prints the current module search directory"));
            CoreLibrary.print(new QValue("   buildexe output.q - builds a portable executable (.exe)"));
            CoreLibrary.print(new QValue("   buildqlib output.q - builds a portable library (.qlib)"));
            CoreLibrary.print(new QValue("   cls - clears the screen"));
        }

        /// <summary>
        /// Resets only from the top-level session; inside a break, where more than one session is
        /// stacked, it refuses and asks to end the session first.
        /// </summary>
        private void Clear()
        {
            if (sessions.Count <= 1)
            {
                Reset();
            }
            else
            {
                print("Clear cannot be performed right now.");
                print("Please terminate the debugging session first (q).");
            }
        }

        /// <summary>
        /// Compiles a program file and runs its top-level code. Returns false when compilation
        /// fails or yields no program, and leaves the interpreter unreset in that case. On success
        /// it resets the line interpreter, prunes the pool, tells the host the variables were reset
        /// and calls InitInterpreter with the given debugging and profiling options.
        /// </summary>
        public bool Load(string qModule, bool attachDebugger = true, bool breakIfNoMain = false, ProfilingModes profilingMode = ProfilingModes.None, string profilingTarget = null)
        {
            // Bare module names are resolved through the module search path unless a custom loader
            // is set; the loader then receives the name as given.
            if (!System.IO.File.Exists(qModule) && CustomFileLoader == null)
            {
                qModule = RuntimeSystem.ResolveModule(null, qModule, true);
            }

            print("Loading {0}...", Path.GetFileName(qModule));

            // A full reset is needed when a file other than the current program is loaded, while
            // reloading the same file keeps the default reset; it is computed before Compile
            // replaces currentProgram.
            bool triggerReset = currentProgram != null && currentProgram.source_filename != qModule;
            RuntimeSystem.DebuggingDirectory = Path.GetDirectoryName(qModule);
            IsProfiling = (profilingMode != ProfilingModes.None);

            // Tic and Toc time the compilation and print it under Compilation, even when compiling
            // fails or throws.
            CoreUtils.Tic();
            try
            {
                currentProgram = Compile(qModule);

                // Don't even consider running when compilation has not been successful!
                if (currentProgram == null || !currentProgram.compilation_successful)
                    return false;
            }
            finally
            {
                CoreUtils.Toc("Compilation");
            }

            interpreter.Reset(triggerReset ? DirectInterpreter.ResetModes.ResetAll : DirectInterpreter.ResetModes.Default);

            if (currentProgram != null)
            {
                // Clear program pool
                string[] removeKeys = pool.Keys.Where(x => currentProgram.RecursiveDependencies.Values.All(dep => dep.module_name != x)).ToArray();
                foreach (string key in removeKeys)
                    pool.Remove(key);
            }

            if (OnResetVariables != null)
            {
                OnResetVariables(this, new DebuggerEventArgs(this, currentProgram, 0));
            }

            InitInterpreter(attachDebugger, breakIfNoMain, profilingMode, profilingTarget);

            return true;
        }

        /// <summary>
        /// Creates the program interpreter on the shared engine and runs the program's top-level
        /// code, either plain or under a profiler. Does nothing once a session has started for the
        /// current compile; programDebugSessionStarted is set only when the run returns normally,
        /// so after an exception the next Run repeats this step.
        /// </summary>
        private void InitInterpreter(bool attachDebugger = true, bool breakIfNoMain = false, ProfilingModes profilingMode = ProfilingModes.None,
            string profilingTarget = null)
        {
            if (programDebugSessionStarted)
                return;

            // Resets only when the interpreter is not already in reset state, and raises
            // OnResetVariables only in that case.
            if (!interpreter.IsReset)
            {
                interpreter.Reset(DirectInterpreter.ResetModes.ResetAll);
                if (OnResetVariables != null)
                {
                    OnResetVariables(this, new DebuggerEventArgs(this, currentProgram, 0));
                }
            }

            IsProfiling = (profilingMode != ProfilingModes.None);

            try
            {
                // A new interpreter is made for each run, bound to the current program and to the
                // engine of the line interpreter.
                debugInterpreter = new DirectInterpreter(currentProgram, interpreter.Engine);
                debugInterpreter.DebuggerAttached = attachDebugger;
                // Kernel function breaks are enabled per interpreter, so the setting is read again
                // for each run.
                if (this.DebuggerSettings.EnableKernelFunctionBreaks)
                {
                    debugInterpreter.EnableKernelFunctionDebugging();
                }
                // Parallel emulation settings are kept on the debugger and copied to each new
                // interpreter; SetParallelEmulationParams also updates a live one.
                debugInterpreter.ParallelDoInterpreter.emulationParams = parallelEmulationParams;

                // The top context of the shared context stack is handed to the program interpreter
                // and labelled with the program's module.
                DirectInterpreter.Context ctx = DirectInterpreter.Contexts.Peek();
                ctx.fd.declaring_module = currentProgram.module_name;
                ctx.Interpreter = debugInterpreter;

                if (OnDebuggerContinue != null)
                {
                    OnDebuggerContinue(this, new DebuggerEventArgs(this, currentProgram, 1));
                }

                QLambdaExpression lambda;
                // With breakIfNoMain and no main function, a breakpoint flag on the first
                // instruction stops the top-level code at once; an empty program gets no flag.
                if (breakIfNoMain && !interpreter.FunctionExists("main", out lambda))
                {
                    if (currentProgram.instructions.Length > 0)
                        currentProgram.instructions[0].flags |= DebuggingFlags.Breakpoint;
                }

                try
                {
                    ProfilerBase profiler = null;

                    // Without profiling, the top-level code runs here and profiler stays null;
                    // every other listed mode only creates a profiler, and the code runs through
                    // RunProfiled below. A mode that is not listed runs nothing.
                    switch(profilingMode)
                    {
                        case ProfilingModes.None:
                            debugInterpreter.Run(); break;
                        case ProfilingModes.CloudTuning:
                            profiler = new AutoTuner(debugInterpreter); break;
                        case ProfilingModes.ExecutionTime:
                        case ProfilingModes.CUDA_KernelMetricProfiling:
                            // EnableCUDAProfilingTools selects the CUPTI event profiler; otherwise
                            // the extended profiler is used, for both execution time and kernel
                            // metric modes.
                            if (EnableCUDAProfilingTools)
                                profiler = new CUPTIEventProfiler(debugInterpreter.Engine);
                            else
                                profiler = new ExtendedProfiler(debugInterpreter.Engine);
                            break;
                        case ProfilingModes.Accuracy:
                            profiler = new AccuracyProfiler(debugInterpreter); break;
                        case ProfilingModes.Kernel:
                            // Kernel mode passes the target as the kernel name; the module and
                            // speed-of-light modes pass null there and the target in the following
                            // parameter.
                            profiler = KernelMetricProfiler.Create(debugInterpreter.Engine, KernelMetricProfilingModes.ProfileKernelByName, profilingTarget); break;
                        case ProfilingModes.KernelsInModule:
                            profiler = KernelMetricProfiler.Create(debugInterpreter.Engine, KernelMetricProfilingModes.ProfileKernelsInModule, null, profilingTarget); break;
                        case ProfilingModes.SpeedOfLight:
                            profiler = KernelMetricProfiler.Create(debugInterpreter.Engine, KernelMetricProfilingModes.ProfileSpeedOfLight, null, profilingTarget); break;
                    }

                    if (profiler != null)
                    {
                        debugInterpreter.Profiler = profiler;
                        if (OnProfileStart != null)
                            OnProfileStart(this, currentProgram, profiler);

                        debugInterpreter.RunProfiled();
                    }
                }
                catch (DebuggerEndSessionException)
                {
                    if (debugInterpreter != null)
                    {
                        DebuggerEventArgs args = new DebuggerEventArgs(this, debugInterpreter.Program, debugInterpreter.LineNumber);
                        if (OnDebuggerFinished != null)
                            OnDebuggerFinished(this, args);
                        CheckIfEndProfilingSession();
                    }
                    throw;
                }
                catch
                {
                    if (debugInterpreter != null)
                    {
                        DebuggerEventArgs args = new DebuggerEventArgs(this, debugInterpreter.Program, debugInterpreter.LineNumber);
                        if (OnDebuggerBreak != null)
                            OnDebuggerBreak(this, args);
                        CheckIfEndProfilingSession();
                    }
                    throw;
                }
            }
            finally
            {
                // Raised on every exit, including after the catch blocks above have raised their
                // own events.
                if (OnDebuggerFinished != null)
                {
                    OnDebuggerFinished(this, new DebuggerEventArgs(this, currentProgram, 1));
                }
            }

            programDebugSessionStarted = true;
        }

        /// <summary>
        /// Compiles a file and reuses the pool when it can. If the module is pooled and none of its
        /// dependencies is outdated, only the backend phase is rerun for each dependency; otherwise
        /// a new compiler builds it from source, incrementally against the pool when that is
        /// enabled. Host events report start, stages, progress, edit-and-continue and finish, and
        /// the result may be null or unsuccessful.
        /// </summary>
        private CompiledProgram Compile(string qModule, EventHandler<DebuggerEventArgs> finishedAction = null)
        {
            CompiledProgram output;

            Compiler.Compiler prg_compiler = null;

            // Program debug session is no longer valid after recompilation! (Module dependencies might have changed)
            programDebugSessionStarted = false;

            if (CustomFileLoader == null && !File.Exists(qModule))
            {
                qModule = RuntimeSystem.ResolveModule(null, qModule, true);
            }

            // The pool is looked up by file name without folder and extension. Example:
            // src/denoise.q looks for denoise.
            if (pool.TryGetValue(Path.GetFileNameWithoutExtension(qModule), out output))
            {
                // changedModules is a deferred query, so each use below calls
                // DependencyRequiresRecompilation, and with it the host's outdated check, again.
                var changedModules = output.RecursiveDependencies.Values.Where(DependencyRequiresRecompilation);

                // No dependency has changed: only the backend phase is run again, everything else is taken from the pool.
                if (!changedModules.Any())
                {
                    // Backend tasks of all dependencies are collected in one queue, run in
                    // parallel when the settings allow, and its progress is forwarded to the host.
                    BackEndTaskQueue queue = new BackEndTaskQueue(CompilerSettings.EnableParallelBackendCompilation);
                    queue.OnProgress += (numTasksCompleted, numTotalTasks) =>
                        {
                            if (OnCompilationProgressChanged != null)
                                OnCompilationProgressChanged(this, CompilationPhases.BackendCompilation, numTasksCompleted, numTotalTasks);
                        };

                    interpreter.UnloadModules(output.RecursiveDependencies.Values.Select(i => i.module_name));   // local scope destructors would corrupt memory if not unloaded before recompilation

                    // Distinct keeps a module listed under several keys from being processed
                    // twice; each compiler is disposed right after its backend phase.
                    foreach (var dep in output.RecursiveDependencies.Values.Distinct())
                    {
                        using (prg_compiler = new Compiler.Compiler(compiler.Settings.Clone(), pool, (CompiledProgram)dep, stdOut, queue))
                        {
                            prg_compiler.PhaseIV(false);
                        }
                    }

                    // Has any backend code generation been started?
                    if (queue.Count > 0)
                    {
                        if (OnCompilationStart != null)
                            OnCompilationStart(this, qModule, new DebuggerEventArgs(this), CompilationMode.FullCompilation);
                        if (OnCompilationStageChanged != null)
                            OnCompilationStageChanged(this, CompilationPhases.BackendCompilation, output.module_name, CompilationMode.FullCompilation);
                        // The program is marked unsuccessful while the queue runs and set back
                        // only after RunTasks returns, so a failing task leaves it marked
                        // unsuccessful.
                        output.compilation_successful = false;

                        try
                        {
                            // Run the backend compilation queue just as in a regular compiler run would.
                            queue.RunTasks();

                            stdOut.WriteLine("Parallel compilation tasks completed.");
                            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
                            {
                                // On Unix a half-second pause follows the completed tasks before
                                // success is set.
                                Thread.Sleep(500);
                            }
                            output.compilation_successful = true;
                        }
                        finally
                        {
                            if (OnCompilationStageChanged != null)
                                OnCompilationStageChanged(this, CompilationPhases.Finished, output.module_name, CompilationMode.FullCompilation);
                            if (OnCompilationFinished != null)
                            {
                                OnCompilationFinished(this, qModule, output, new List<CompilerMessage>(), CompilationMode.FullCompilation);
                            }
                        }
                    }

                    // The host sees the pooled program as both the old and the new version, and
                    // may clear recompile before the finished action receives it.
                    bool recompile = true;
                    if (OnProgramEditAndContinue != null)
                    {
                        OnProgramEditAndContinue(this, qModule, output, output, new List<CompilerMessage>(), ref recompile);
                    }
                    if (finishedAction != null)
                        finishedAction(this, new DebuggerEventArgs(this, output, recompile));

                    return output;
                }
                else
                {
                    if (interpreter != null)
                    {
                        // Changed modules are unloaded before recompiling, unless
                        // edit-and-continue is enabled while a session exists; in that case they
                        // stay loaded.
                        if (!DebuggerSettings.EnableEditAndContinue || sessions.Count == 0)
                        {
                            interpreter.UnloadModules(changedModules.Select(i => i.module_name));
                        }
                    }
                }
            }

            // With incremental compilation the new compiler shares the pool, and the pool it ends
            // with replaces this one.
            if (compiler.Settings.EnableIncrementalCompilation)
            {
                prg_compiler = new Compiler.Compiler(compiler.Settings.Clone(), pool, stdOut);
            }
            else
            {
                prg_compiler = new Compiler.Compiler(compiler.Settings.Clone(), stdOut);
            }

            prg_compiler.OnCompilationStageChanged += Compiler_OnCompilationStageChanged;
            prg_compiler.OnCompilationProgressChanged += Compiler_OnCompilationProgressChanged;
            prg_compiler.customFileLoader = CustomFileLoader;
            // This works on the cloned settings, so the session compiler keeps lambda conversion
            // disabled.
            prg_compiler.Settings.DisableLambdaToRegularConversion = false; // enable lambda reduction in debug mode

            // The pooled program, or null when the module was not pooled; it serves as the old
            // version for edit-and-continue.
            CompiledProgram orig_output = output;

            try
            {
                if (OnCompilationStart != null)
                    OnCompilationStart(this, qModule, new DebuggerEventArgs(this), CompilationMode.FullCompilation);

                output = prg_compiler.CompileFile(qModule);

                if (compiler.Settings.EnableIncrementalCompilation)
                {
                    pool = prg_compiler.Program.pool;
                }
            }
            catch (Exception ex)
            {
                // The compiler's message, as Quasar.exe prints it; a compile that throws still
                // yields the compiler's partial program, which is reported with its messages below,
                // unless it stopped inside a block whose jumps cannot be stored (then none).
                print("{0}\n{1}", ex.Message, (ex as CompilerException)?.line_text);
                try
                {
                    output = prg_compiler.Program;
                }
                catch (KeyNotFoundException)
                {
                    output = null;
                }
            }
            finally
            {
                // recompile starts true and is cleared when the compile failed; with no output it
                // stays true.
                bool recompile = true;
                if (output != null)
                    recompile &= output.compilation_successful;

                // Edit-and-continue is offered only when both an earlier pooled version and a new
                // program exist.
                if (output != null && orig_output != null)
                {
                    if (OnProgramEditAndContinue != null)
                    {
                        OnProgramEditAndContinue(this, qModule, orig_output, output, prg_compiler.messages, ref recompile);
                    }
                }

                if (OnCompilationFinished != null)
                {
                    OnCompilationFinished(this, qModule, output, prg_compiler.messages, CompilationMode.FullCompilation);
                }
                if (finishedAction != null)
                    finishedAction(this, new DebuggerEventArgs(this, output, recompile));

                // Handlers are detached in the finally block, so a compile that throws does not
                // leave this debugger subscribed to the temporary compiler.
                prg_compiler.OnCompilationStageChanged -= Compiler_OnCompilationStageChanged;
                prg_compiler.OnCompilationProgressChanged -= Compiler_OnCompilationProgressChanged;
            }

            return output;
        }

        /// <summary>
        /// Relays progress of a file compiler to the host, with this debugger as sender.
        /// </summary>
        void Compiler_OnCompilationProgressChanged(Compiler.Compiler compiler, CompilationPhases stage, int progressVal, int progressMax)
        {
            if (OnCompilationProgressChanged != null)
                OnCompilationProgressChanged(this, stage, progressVal, progressMax);
        }

        /// <summary>
        /// Relays stage changes of a file compiler, always as a full compilation.
        /// </summary>
        private void Compiler_OnCompilationStageChanged(Compiler.Compiler compiler, CompilationPhases stage, string moduleName)
        {
            if (OnCompilationStageChanged != null)
                OnCompilationStageChanged(this, stage, moduleName, CompilationMode.FullCompilation);
        }

        /// <summary>
        /// Forces a rebuild of every module. Pooled modules are unloaded and the pool emptied so
        /// that Compile takes the full path, and ForceRebuild is on only for the duration of that
        /// call.
        /// </summary>
        private CompiledProgram Recompile(string qModule, EventHandler<DebuggerEventArgs> finishedAction = null)
        {
            CompiledProgram prg = null;

            try
            {
                if (pool != null)
                {
                    // this is important (cannot rely on a reset state). Otherwise, destructors
                    // might mess up the whole debugging thing.
                    interpreter.UnloadModules(pool.Values.Select(x => x.module_name));
                    pool.Clear();
                }

                // Ensure that all modules are recompiled
                if (this.compiler != null)
                    this.compiler.Settings.ForceRebuild = true;

                prg = Compile(qModule, finishedAction);
            }
            finally
            {
                this.compiler.Settings.ForceRebuild = false;
            }

            return prg;
        }

        /// <summary>
        /// A module needs recompiling when the host says so through OnGetModuleOutdated, which is
        /// checked first, or when CompiledProgram.RequiresRecompilation reports it.
        /// </summary>
        private bool DependencyRequiresRecompilation(ICompiledProgram prog)
        {
            bool requires = false;
            if (OnGetModuleOutdated != null)
                OnGetModuleOutdated(this, prog.source_filename, prog.module_name, ref requires);

            if (requires)
                return true;

            requires |= CompiledProgram.RequiresRecompilation(prog);

            return requires;
        }

        /// <summary>
        /// Resolves the name relative to the given root when it is not an existing file, then
        /// returns the pooled program with exactly that source file name, or null.
        /// </summary>
        public ICompiledProgram FindModule(ICompiledProgram root, string qModule, bool throwExceptionIfNotFound)
        {
            if (!File.Exists(qModule))
            {
                qModule = RuntimeSystem.ResolveModule(root, qModule, throwExceptionIfNotFound);
            }

            return pool.Values.FirstOrDefault(p => p.source_filename == qModule);
        }

        public CompiledProgram.Pool Pool
        {
            get { return pool; }
        }

        /// <summary>
        /// Loads with debugging attached, and runs main only if loading succeeded.
        /// </summary>
        private void Run(string fileName)
        {
            if (Load(fileName))
                Run();
        }

        /// <summary>
        /// Same as run, but with DebuggerAttached off on the program interpreter.
        /// </summary>
        private void Run_without_debugging(string fileName)
        {
            if (Load(fileName, false))
            {
                Run();
            }
        }

        /// <summary>
        /// Loads under execution-time profiling, then runs main.
        /// </summary>
        private void Run_profiled(string fileName)
        {
            if (Load(fileName, false, false, ProfilingModes.ExecutionTime))
            {
                Run();
            }
        }

        /// <summary>
        /// Picks the profiling mode from the arguments: a kernel name selects Kernel; otherwise
        /// startupoptimization selects SpeedOfLight, else KernelsInModule. The target passed to
        /// Load is the kernel name when given, else the module name.
        /// </summary>
        private void Run_kernelProfiling(string fileName, string kernelName = null, string moduleName = null, bool startupoptimization = false)
        {
            ProfilingModes mode = (kernelName != null ? ProfilingModes.Kernel : (startupoptimization ? ProfilingModes.SpeedOfLight : ProfilingModes.KernelsInModule));
            if (Load(fileName, false, false, mode, kernelName ?? moduleName))
            {
                Run();
            }
        }

        private void Run_accuracyprofiling(string fileName)
        {
            if (Load(fileName, false, false, ProfilingModes.Accuracy))
            {
                Run();
            }
        }

        private void Run_cloudtuning(string fileName)
        {
            if (Load(fileName, false, false, ProfilingModes.CloudTuning))
            {
                Run();
            }
        }

        /// <summary>
        /// Inside a break (the innermost session is not the top-level one), run means continue and
        /// is signalled with DebuggerContinueException.
        /// </summary>
        private void Run(bool breakInMain = false)
        {
            if (sessions.Count > 0 && !sessions.Peek().isToplevel)
                throw new DebuggerContinueException();

            // The top-level code runs once per compile; later runs go straight to main.
            if (!programDebugSessionStarted)
            {
                if (currentProgram == null)
                {
                    print("No program to run!");
                    return;
                }

                if (!currentProgram.compilation_successful)
                {
                    print("Program compilation was not successful - cannot run.");
                    return;
                }
                InitInterpreter();
            }

            QLambdaExpression main_lambda;
            // Only a program with a main function has anything run here; without one, only the
            // closing message is printed.
            if (interpreter.FunctionExists("main", out main_lambda))
            {
                if (OnDebuggerContinue != null)
                {
                    OnDebuggerContinue(this, new DebuggerEventArgs(this, currentProgram, main_lambda.functionDescriptor.ip));
                }

                try
                {
                    if (breakInMain)
                    {
                        // breakInMain flags main's first instruction, and the flag stays set
                        // afterwards like any other breakpoint.
                        currentProgram.instructions[main_lambda.functionDescriptor.ip].flags |= DebuggingFlags.Breakpoint;
                    }

                    // The cmdargs text is split into arguments on each run and converted by the
                    // runtime system before main is called.
                    var args = Utils_II.SplitCommandLine(commandLineArgs);
                    interpreter.EvaluateFunctionCall("main", RuntimeSystem.GetProgramArguments(args.ToArray(), false));
                }
                finally
                {
                    // Finish and profiling end are reported in the finally block, so a main that
                    // throws still closes the profiling session.
                    if (OnDebuggerFinished != null)
                    {
                        OnDebuggerFinished(this, new DebuggerEventArgs(this, currentProgram, 0));
                    }
                    CheckIfEndProfilingSession();
                }
            }

            // Last on a Stack enumerates to the bottom entry, the top-level session, and its end
            // flag selects the message.
            if (sessions.Count > 0 && sessions.Last().endSessionEvent)
                print("Debugging session terminated.");
            else
                print("Program finished!");
            // CheckIfEndProfilingSession clears IsProfiling the first time it raises its event, so
            // this second call raises nothing more.
            CheckIfEndProfilingSession();
        }

        /// <summary>
        /// Raises OnProfileEnd once per profiling run. It needs a program interpreter with a
        /// profiler, a subscriber and IsProfiling set, and it then clears IsProfiling.
        /// </summary>
        private void CheckIfEndProfilingSession()
        {
            if (this.debugInterpreter != null && 
                this.debugInterpreter.Profiler != null && 
                this.OnProfileEnd != null)
            {
                if (IsProfiling)
                {
                    ProfilerBase profiler = debugInterpreter.Profiler;
                    OnProfileEnd(this, currentProgram, profiler);
                    IsProfiling = false;
                }
            }
        }

        /// <summary>
        /// Reads and sets DebuggerAttached on the interpreter of the first entry of Contexts; with
        /// no contexts the getter reports false and the setter does nothing.
        /// </summary>
        public bool Attached
        {
            get
            {
                var contextStack = Contexts;
                
                if (contextStack.Length == 0)
                    return false;
                DirectInterpreter contextInterpreter = contextStack[0].Descriptor.interpreter;
                return contextInterpreter != null && contextInterpreter.DebuggerAttached;
            }
            set
            {
                var contextStack = Contexts;

                if (contextStack.Length == 0)
                    return;
                DirectInterpreter contextInterpreter = contextStack[0].Descriptor.interpreter;
                if (contextInterpreter != null)
                    contextInterpreter.DebuggerAttached = value;
            }
        }

        /// <summary>
        /// Loads with debugging and breakIfNoMain, then runs with a breakpoint on main, so the
        /// first stop is at main or at the first top-level instruction.
        /// </summary>
        private void Step(string fileName)
        {
            if (Load(fileName, true, true))
            {
                Run(true);
            }
        }

        /// <summary>
        /// Records the step mode in every context on the shared stack, together with the current
        /// line end or ip as chosen by StepStrategy. Modes other than the three below and StepOut
        /// clear the targets.
        /// </summary>
        public void Step(DirectInterpreter.StepModes stepMode)
        {
            DirectInterpreter.ContextStack contexts = DirectInterpreter.Contexts;
            if (stepMode == DirectInterpreter.StepModes.StepInto || stepMode == DirectInterpreter.StepModes.StepOver ||
                stepMode == DirectInterpreter.StepModes.BreakImmediately)
            {
                if (stepMode == DirectInterpreter.StepModes.BreakImmediately)
                {
                    // Force reevaluation of ip for backward step (jump cannot be detected since it is already executed!)
                    contexts.Peek().ip--;
                }

                foreach (DirectInterpreter.Context ctx in contexts)
                {
                    if (this.StepStrategy == StepStrategies.LineNumber)
                    {
                        // BreakImmediately records -1 instead of the frame's current position.
                        ctx.DebugStepLinenumber = (stepMode == DirectInterpreter.StepModes.BreakImmediately) ? -1 : ctx.lineNumber.end;
                    }
                    else
                    {
                        ctx.DebugStepIp = (stepMode == DirectInterpreter.StepModes.BreakImmediately) ? -1 : ctx.ip;
                    }
                    ctx.DebugStepMode = stepMode;
                }
            }
            else if (stepMode == DirectInterpreter.StepModes.StepOut)
            {
                // step out: continue until previous frame (at this instruction position)
                contexts.Peek().DebugStepMode = DirectInterpreter.StepModes.Off;    // don't break in this frame
                // Skip(1) leaves out the top context, set to Off above; each caller frame records
                // its own position.
                foreach (DirectInterpreter.Context ctx in contexts.Skip(1))
                {
                    if (this.StepStrategy == StepStrategies.LineNumber)
                    {
                        ctx.DebugStepLinenumber = ctx.lineNumber.end;
                    }
                    else
                    {
                        ctx.DebugStepIp = ctx.ip;
                    }
                    ctx.DebugStepMode = stepMode;                   // break in preceeding frame
                }
            }
            else
            {
                foreach (DirectInterpreter.Context ctx in contexts)
                {
                    ctx.DebugStepLinenumber = null;
                    ctx.DebugStepIp = null;
                    ctx.DebugStepMode = stepMode;
                }
            }
            // Off is applied silently; any other mode tells the host that execution continues from
            // the top context's line.
            if (stepMode != DirectInterpreter.StepModes.Off)
            {
                if (OnDebuggerContinue != null)
                {
                    OnDebuggerContinue(this, new DebuggerEventArgs(this, currentProgram, contexts.Peek().lineNumber));
                }
            }
        }

        /// <summary>
        /// Prints each variable of the top context in cyan as name = value, formatted by
        /// ValueToString so that matrices show only their sizes.
        /// </summary>
        private void List()
        {
            DirectInterpreter.Context ctx = DirectInterpreter.Contexts.Peek();

            Console.ForegroundColor = ConsoleColor.Cyan;
            foreach (string k in ctx)
            {
                QValue v = ctx[k];
                print("{0} = {1}", k, ValueToString(ref v));
            }
        }

        private void ShowPath()
        {
            print(RuntimeSystem.ModuleDir);
        }

        private void ShowUserName()
        {
            print(Environment.UserName);
        }

        private void ShowVersion()
        {
            RuntimeSystem.PrintVersionInfo();
        }

        /// <summary>
        /// Compiles a module with a fresh compiler and generates a CIL executable or class library
        /// from it. The settings are cloned from the session compiler, and the build platforms,
        /// lambda conversion and in-memory output are set on the clone. Compiler errors are printed
        /// one per line and other exceptions by their message; the host is always notified, with a
        /// null program when compiling threw.
        /// </summary>
        private void BuildBinary(string qModule, CodeGeneratorTarget cgTarget)
        {
            qModule = RuntimeSystem.ResolveModule(null, qModule);

            CompilerSettings compilerSettings = compiler.Settings.Clone();
            compilerSettings.PlatformTarget = platformTarget;
            compilerSettings.DisableLambdaToRegularConversion = false;
            compilerSettings.KeepOutputInMemory = true;
            Quasar.Compiler.Compiler cmp = new Quasar.Compiler.Compiler(compilerSettings, stdOut);

            if (OnCompilationStart != null)
                OnCompilationStart(this, qModule, new DebuggerEventArgs(this), CompilationMode.FullCompilation);
            CompiledProgram output = null;
            var messages = new List<CompilerMessage>();

            try
            {
                print(string.Format("Quasar CIL compiler. (C) 2012-{0} Examplesoft.", DateTime.UtcNow.Year));
                output = cmp.CompileFile(qModule);
                Quasar.Compiler.CodeGenerator cg = new Quasar.Compiler.CodeGenerator(cmp, new Quasar.Compiler.Backends.CIL.CILBackend(generateAssembly: true), cgTarget);
                cg.Compile(output, ModuleTypes.SourceCodeModule);

                // Messages are taken only when generation completed; after an exception the host
                // receives an empty list.
                messages = cmp.messages;
                cmp.Dispose();
            }
            catch (CompilerMultipleErrorException ex)
            {
                foreach (var msg in ex.errors)
                    stdOut.WriteLine(msg.ToString());
            }
            catch (Exception ex)
            {
                stdOut.WriteLine(ex.Message);
            }
            finally
            {
                if (OnCompilationFinished != null)
                    OnCompilationFinished(this, qModule, output, messages, CompilationMode.FullCompilation);
            }
        }

        /// <summary>
        /// Parses a comma list of platform names, ignoring case, and ORs them onto the default
        /// value. Example: 'cpu,nvidia_cuda' gives CPU | NVidia_CUDA; an unknown name makes
        /// Enum.Parse throw and leaves platformTarget unchanged.
        /// </summary>
        private void SetBuildPlatforms(string strPlatforms)
        {
            var strvals = strPlatforms.Split(',');
            platformTarget = strvals.Aggregate(default(Computations.PlatformTargets), 
                (current, platform) => current | (Computations.PlatformTargets)Enum.Parse(typeof(Computations.PlatformTargets), platform, true));
        }

        /// <summary>
        /// Assembles the module's PTX file into a .cubin beside it, only when the cubin is missing
        /// or older than the PTX; nothing happens when no PTX file exists. The module must be in
        /// the pool under that name, or an ArgumentException is thrown.
        /// </summary>
        private void AssemblePtxToCubin(string qModule)
        {
            CompiledProgram program;
            if (pool == null || !pool.TryGetValue(qModule, out program))
                throw new ArgumentException("Module not loaded: " + qModule);

            string ptxFile = program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile);

            if (File.Exists(ptxFile))
            {
                string cubinFile = Path.ChangeExtension(ptxFile, ".cubin");
                if (!File.Exists(cubinFile) || File.GetLastWriteTimeUtc(cubinFile) < File.GetLastWriteTimeUtc(ptxFile))
                {
                    var exe = new ModuleCuBinAssembler(interpreter.Engine);
                    exe.AssembleModule(ptxFile, cubinFile);
                }
            }
        }

        /// <summary>
        /// Runs cuobjdump to dump the SASS of one function from the module's .cubin file and
        /// returns the tool's output as text.
        /// </summary>
        public string DisassembleModule(string qModule, DisassemblerFormat format, string funcName)
        {
            CompiledProgram program;
            if (pool == null || !pool.TryGetValue(qModule, out program))
                throw new ArgumentException("Module not loaded: " + qModule);

            string ptxFile = program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile);
            string cubinFile = Path.ChangeExtension(ptxFile, ".cubin");

            // Quote characters are removed so the name cannot close its quoted argument early; a
            // null name becomes empty.
            string safeFuncName = (funcName ?? string.Empty).Replace("\"", string.Empty);
            ProcessStartInfo psi = new ProcessStartInfo("cuobjdump", string.Format
                ("--dump-sass --function \"{0}\" \"{1}\"", safeFuncName, cubinFile));
            psi.WorkingDirectory = RuntimeSystem.CurrentDirectory;

            StringBuilder sb = new StringBuilder();
            using (StringWriter strWriter = new StringWriter(sb))
            {
                Utils_II.InvokeProcess(psi, strWriter, true);
                strWriter.Flush();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats matrices by their three dimensions and external functions by their declaring
        /// module; every other type uses ToString. Example: a real matrix of 256 by 256 by 1 prints
        /// as 256x256x1 matrix.
        /// </summary>
        public static string ValueToString(ref QValue value)
        {
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                    Quasar.Computations.Math.Matrix mat = (Quasar.Computations.Math.Matrix)value.value;
                    return string.Format("{0}x{1}x{2} matrix", mat.dim1, mat.dim2, mat.dim3);
                case QValue.Types.QVT_COMPLEXMATRIX:
                    Quasar.Computations.Math.ComplexMatrix cmat = (Quasar.Computations.Math.ComplexMatrix)value.value;
                    return string.Format("{0}x{1}x{2} complex matrix", cmat.dim1, cmat.dim2, cmat.dim3);
                case QValue.Types.QVT_CELLMATRIX:
                    // Cell matrices are read through the same Matrix type to get their sizes.
                    mat = (Quasar.Computations.Math.Matrix)value.value;
                    return string.Format("{0}x{1}x{2} cell matrix", mat.dim1, mat.dim2, mat.dim3);
                case QValue.Types.QVT_EXTERNAL_FUNCTION:
                    FunctionDescriptor descr = ((QLambdaExpression)value).functionDescriptor;
                    return string.Format("[external, {0}]", descr.declaring_module);
                default:
                    return value.ToString();
            }
        }

        private void Modules()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            foreach (string key in pool.Keys)
            {
                CompiledProgram p = pool[key];
                // Paths longer than 40 characters are shown as three dots followed by their last
                // 40 characters. Example: a 52-character path loses its first 12 characters.
                print("{0} [{1}]", p.module_name, p.source_filename.Length > 40 ? "..." + p.source_filename.Substring(p.source_filename.Length - 40) : p.source_filename);
            }
            print("{0} modules loaded.", pool.Count);
        }

        /// <summary>
        /// Ends the session by exception; InitInterpreter, Run and StartSubsession let it pass on
        /// after their own notifications.
        /// </summary>
        public void Stop()
        {
            throw new DebuggerEndSessionException();
        }

        /// <summary>
        /// Looks up a pooled module by name; a null or unknown name gives null.
        /// </summary>
        public ICompiledProgram this[string module_name]
        {
            get
            {
                CompiledProgram program;
                if (module_name != null && pool.TryGetValue(module_name, out program))
                    return program;
                return null;
            }
        }
        #endregion

        #region method calls (from Spectroscope_form)
        private int[] GetInstructionIndicesForLineNumber(CompiledProgram prg, ref int line_number)
        {
            var list = new List<int>();
            int maxLine = 0;

            while (true)
            {
                for (int i = 0; i < prg.instructions.Length; i++)
                {
                    LineNumberRange ln = prg.instructions[i].linenumber;
                    if (ln.end == line_number)
                    {
                        list.Add(i);
                        // Skips the rest of the run so that one contiguous block yields one index;
                        // the maximum check below then sees the run's last instruction.
                        while (i + 1 < prg.instructions.Length && prg.instructions[i + 1].linenumber.end == line_number)
                            i++;
                    }
                    if (prg.instructions[i].linenumber.end > maxLine)
                        maxLine = prg.instructions[i].linenumber.end;
                }

                // Each retry rescans all instructions for the next line.
                if (list.Count == 0 && line_number < maxLine)
                {
                    line_number = line_number + 1;
                    continue;
                }
                break;
            }

            if (list.Count > 0)
            {
                line_number = prg.instructions[list.Last()].linenumber.end;
            }

            return list.ToArray();
        }

        public BreakpointSetResults SetBreakpoint(string filename, ref int line_number, bool value)
        {
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null)
                return BreakpointSetResults.SourceFileNotLoaded;

            int line = line_number;
            int[] indices = GetInstructionIndicesForLineNumber(prg, ref line_number);
            // Combine breakpoints when multiple opcodes have been assigned to single line.
            if (indices.Length > 0)
            {
                // Every index is visited and the results are ORed; the kernel function result is
                // returned only when all of them fail.
                bool rs = indices.Aggregate(false, (current, index) => (current | DirectInterpreter.SetBreakpoint(prg, index, value)));
                if (!rs)
                    return BreakpointSetResults.FailedDueToUnsupportedKernelFunction;

                return (line == line_number) ? BreakpointSetResults.Ok : BreakpointSetResults.BreakpointMoved;
            }

            return BreakpointSetResults.Failed;
        }

        /// <summary>
        /// Reports the breakpoint flag of the first matching instruction, after the same line
        /// adjustment as SetBreakpoint; false when the file is not pooled or no line at or after it
        /// has code.
        /// </summary>
        public bool GetBreakpoint(string filename, ref int line_number)
        {
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null)
                return false;

            int[] indices = GetInstructionIndicesForLineNumber(prg, ref line_number);
            // Combine breakpoints when multiple opcodes have been assigned to single line.
            if (indices.Length > 0)
                return (prg.instructions[indices[0]].flags & DebuggingFlags.Breakpoint) > 0;

            return false;
        }

        /// <summary>
        /// Sets or clears a breakpoint on a single instruction index; an index past the end gives
        /// Failed without touching the program.
        /// </summary>
        public BreakpointSetResults SetBreakpointByIp(string filename, Int32 ip, bool value)
        {
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null)
                return BreakpointSetResults.SourceFileNotLoaded;

            if (ip >= prg.instructions.Length)
                return BreakpointSetResults.Failed;

            bool rs = DirectInterpreter.SetBreakpoint(prg, ip, value);

            return rs ? (BreakpointSetResults.Ok) : (BreakpointSetResults.Failed);
        }

        /// <summary>
        /// Reads the breakpoint flag at one index; false for an unknown file or an index past the
        /// end.
        /// </summary>
        public bool GetBreakpointByIp(string filename, int ip)
        {
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null || ip >= prg.instructions.Length)
                return false;

            return (prg.instructions[ip].flags & DebuggingFlags.Breakpoint) > 0;
        }

        /// <summary>
        /// Returns the indices of the range that lie inside the program and carry the breakpoint
        /// flag, in the range's order; the list is empty for an unknown file.
        /// </summary>
        public List<int> GetBreakpointsByIpRange(string filename, Range ipRange)
        {
            List<int> ret = new List<int>();
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null)
                return ret;

            ret.AddRange(ipRange.Where(index => index < prg.instructions.Length && 
                (prg.instructions[index].flags & DebuggingFlags.Breakpoint) > 0));

            return ret;
        }

        /// <summary>
        /// Clears the breakpoint flag from every instruction, and the RunInterpreted flag from
        /// every kernel function descriptor of the module; returns false only when the file is not
        /// pooled.
        /// </summary>
        public bool ClearAllBreakpoints(string filename)
        {
            CompiledProgram prg = pool.Values.FirstOrDefault(p => p.source_filename == filename);

            if (prg == null || prg.instructions == null)
                return false;

            for (int i = 0; i < prg.instructions.Length; i++)
            {
                prg.instructions[i].flags &= ~DebuggingFlags.Breakpoint;
            }

            foreach (FunctionDescriptor fd in prg.kernelFunctions.Values)
            {
                fd.debuggingFlags &= ~FunctionDebuggingFlags.RunInterpreted;
            }

            return true;
        }

        /// <summary>
        /// Moves the paused top context to the start of a source line, moved forward to the next
        /// line with code if needed, and reports the new position as a break. The file must be in
        /// the pool, otherwise First throws; when no line at or after it has code, the context is
        /// left untouched and nothing is raised.
        /// </summary>
        public void MoveCursor(string filename, int line_number)
        {
            CompiledProgram prg = pool.Values.First(p => p.source_filename == filename);

            DirectInterpreter.Context ctx = DirectInterpreter.Contexts.Peek();

            int[] indices = GetInstructionIndicesForLineNumber(prg, ref line_number);
            if (indices.Length > 0)
            {
                // A paused context's ip is one past the instruction that runs next (the interpreter
                // fetches, then increments), as the edit-and-continue mapping sets it too.
                ctx.ip = indices[0] + 1;
                ctx.lineNumber = line_number;

                // With several matches and a known function, matches outside that function are
                // ignored.
                if (indices.Length > 1 && ctx.fd != null)
                {
                    var ipStart = ctx.fd.ip;
                    // The instruction before the function start is its header, and its jump offset
                    // marks the end of the function. Example: matches at 12 and 48 inside a
                    // function spanning 40 to 60 make 48 the next instruction.
                    var ipEnd = prg.instructions[ipStart - 1].jump.offset;

                    foreach (
                        var ipExec in
                            indices.Where(x => x >= ipStart && x < ipEnd))
                        ctx.ip = ipExec + 1;    // Take the last matching instruction inside the current function
                }

                DebuggerEventArgs e = new DebuggerEventArgs(this, prg, line_number);
                if (OnDebuggerBreak != null)
                {
                    OnDebuggerBreak(this, e);
                }
            }
        }

        /// <summary>
        /// Prints the call stack in cyan, outermost first, one line per context with the function
        /// name and argument values; the two bottom contexts of the stack are not printed. Example:
        /// with five contexts, array indices 2, 1 and 0 print as [0], [1] and [2].
        /// </summary>
        private void Trace()
        {
            IContext[] ctxStack = Contexts;
            Console.ForegroundColor = ConsoleColor.Cyan;
            for (int i = ctxStack.Length - 3; i >= 0; i--)
            {
                FunctionDescriptor descr = ctxStack[i].Descriptor;

                StringBuilder arglist = new StringBuilder();
                // A descriptor whose input argument array is null is shown as [global].
                if (descr.inArgs == null)
                {
                    arglist.Append("[global]");
                }
                else
                {
                    for (int j = 0; j < descr.inArgs.Length; j++)
                    {
                        if (j > 0)
                            arglist.Append(", ");
                        QValue argval = ((DirectInterpreter.Context)ctxStack[i])[descr.inArgs[j].name];
                        arglist.Append(descr.inArgs[j].name);
                        arglist.Append('=');
                        arglist.Append(Debugger.ValueToString(ref argval));
                    }
                }

                print("[{0}] {1}({2})", ctxStack.Length - 3 - i, descr.name, arglist.ToString());
            }
        }

        /// <summary>
        /// Prints a three-line picture; the verbatim strings keep backslashes, and each doubled
        /// quote inside them prints as one quote.
        /// </summary>
        private void Bunny()
        {
            print(@"(\ /)");
            print(@"( .,.)");
            print(@"c("")("")");
        }
        #endregion

        #region evaluation loop
        /// <summary>
        /// Thread body of a break: pushes a nested session that is not top-level and runs the input
        /// loop in it until the loop returns. Any exception is stored for the waiting thread, and
        /// debuggerReady is set in every case so that StartSubsession stops waiting;
        /// StartSubsession pops the session pushed here.
        /// </summary>
        private void FunctionDebugger(object _state)
        {
            FunctionDebuggerState state = (FunctionDebuggerState)_state;

            try
            {
                DebuggingSession session = new DebuggingSession();
                session.endSessionEvent = false;
                sessions.Push(session);
                debugProc(session);
            }
            catch (Exception ex)
            {
                state.ex = ex;
            }
            finally
            {
                state.debuggerReady.Set();
            }
        }
        #endregion

        #region runtime hooks

        /// <summary>
        /// Handles events raised by any interpreter through the static context stack. Breakpoints,
        /// step stops and stop events open a nested session; errors print the evaluation stack and
        /// then either break or end the session; timer events pump events; parallel events are
        /// forwarded to the host. Every listed event is marked handled, and the method returns
        /// false in every case.
        /// </summary>
        private bool interpreter_debuggerCallback(DirectInterpreter source, DebuggerEvent evt)
        {
            switch (evt.type)
            {
                case DebuggerEvent.Types.Breakpoint:
                    StartSubsession(source, BreakTypes.Breakpoint, evt.debuggingFlags);
                    evt.handled = true;
                    break;
                case DebuggerEvent.Types.StepOver:
                    StartSubsession(source, BreakTypes.StepOver, evt.debuggingFlags);
                    evt.handled = true;
                    break;
                case DebuggerEvent.Types.Stop:
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    print("Breakpoint encountered:");
                    PrintCurrentLine(source);
                    StartSubsession(source, BreakTypes.Stop, evt.debuggingFlags);
                    evt.handled = true;
                    break;
                case DebuggerEvent.Types.HandledError:
                case DebuggerEvent.Types.UnhandledError:
                    // Handled errors are passed over unless BreakOnHandledError is set. Past that
                    // check a handled error always breaks, while an unhandled one breaks only with
                    // BreakOnUnhandledError and otherwise ends the session through the exception
                    // thrown by Stop.
                    if (evt.type == DebuggerEvent.Types.HandledError && !this.DebuggerSettings.BreakOnHandledError)
                    {
                        evt.handled = true;
                        break;
                    }

                    Console.ForegroundColor = ConsoleColor.Red;
                    // The whole evaluation stack is passed to the engine's print function while
                    // the console color is red.
                    source.Engine.FunctionCall("print", source.Engine.EvaluationStack.Count);

                    Console.ForegroundColor = ConsoleColor.Cyan;
                    // Exceptions that DirectInterpreter.IsFatalException accepts also raise
                    // OnDebuggerCatastrophy before the break or stop.
                    if (evt.data != null && RecognizeCatastrophy((Exception)evt.data))
                    {
                        if (OnDebuggerCatastrophy != null)
                            OnDebuggerCatastrophy(this, new DebuggerEventArgs(this, source.Program, source.LineNumber));
                    }

                    if ((evt.type == DebuggerEvent.Types.UnhandledError && this.DebuggerSettings.BreakOnUnhandledError) || evt.type == DebuggerEvent.Types.HandledError)
                        StartSubsession(source, (evt.type == DebuggerEvent.Types.HandledError) ? BreakTypes.HandledError : BreakTypes.UnhandledError, evt.debuggingFlags, (Exception)evt.data);
                    else
                        Stop();

                    evt.handled = true;
                    break;
                case DebuggerEvent.Types.Timer:
                    // handled is set before pumping, so the flag is already in place if event
                    // handling throws.
                    evt.handled = true;
                    InternalDoEvents();
                    break;
                case DebuggerEvent.Types.ParallelDebugStart:
                    if (OnParallelDebugEvent != null)
                    {
                        OnParallelDebugEvent(this, ParallelDebugEvents.Start, (ParallelDoInterpreter.BlockProcessor)evt.data);
                    }
                    evt.handled = true;
                    break;
                case DebuggerEvent.Types.ParallelDebugEnd:
                    if (OnParallelDebugEvent != null)
                    {
                        OnParallelDebugEvent(this, ParallelDebugEvents.End, (ParallelDoInterpreter.BlockProcessor)evt.data);
                    }
                    evt.handled = true;
                    break;
            }

            return false;
        }

        private bool RecognizeCatastrophy(Exception ex)
        {
            return DirectInterpreter.IsFatalException(ex);
        }

        /// <summary>
        /// Pauses the running interpreter for a break: clears all step targets, notifies the host,
        /// then runs a nested input loop on a new thread while this thread waits and pumps events.
        /// When the loop ends, the nested session is popped; DebuggerEndSessionException is thrown
        /// if that session asked to end, otherwise the method returns and execution resumes.
        /// </summary>
        private void StartSubsession(DirectInterpreter source, BreakTypes breakType, Quasar.Compiler.DebuggingFlags debuggingFlags, Exception runtimeErrorInfo = null)
        {
            // A break while the runtime is inside its message loop is turned into Stop, which ends
            // the session instead.
            if (RuntimeSystem.GetIsInMessageLoop())
            {
                Stop();
                return;
            }

            // reset all step modes to free debugger responsibility
            foreach (DirectInterpreter.Context ctx in DirectInterpreter.Contexts)
            {
                ctx.DebugStepLinenumber = null;
                ctx.DebugStepIp = null;
                ctx.DebugStepMode = DirectInterpreter.StepModes.Off;
            }

            // Notify subscribers that debugger is about to break.
            DebuggerEventArgs args = new DebuggerEventArgs(this, source.Program, source.LineNumber, debuggingFlags, breakType, runtimeErrorInfo);
            if (OnDebuggerBreak != null)
            {
                OnDebuggerBreak(this, args);

                // user switched breakType, so the interpreter must stop here and continue
                // the main program
                if (breakType != args.BreakType)
                    return;
            }

            // Spawn new debugger thread
            using (FunctionDebuggerState state = new FunctionDebuggerState())
            {
                // Avoid using a thread-pool thread to keep main thread's apartment state
                Thread dbgThread = new Thread(FunctionDebugger);
                dbgThread.Start(state);

                // Waits in 10 ms slices and pumps events between them until the session thread
                // sets debuggerReady.
                while (!state.debuggerReady.WaitOne(10))
                {
                    // Required to avoid freezing of GUI thread
                    InternalDoEvents();
                }

                // The session pushed by the failed loop is popped here before its exception is
                // rethrown on this thread.
                if (state.ex != null)
                {
                    this.sessions.Pop();
                    throw state.ex;
                }
            }

            if (OnDebuggerContinue != null)
            {
                OnDebuggerContinue(this, args);
            }

            // Pops the nested session; an endSessionEvent set during the break turns into
            // DebuggerEndSessionException here, which unwinds the paused program.
            if (this.sessions.Pop().endSessionEvent)
                throw new DebuggerEndSessionException();
        }

        /// <summary>
        /// Lets the host handle its events first, then calls the runtime's message loop handler.
        /// </summary>
        private void InternalDoEvents()
        {
            if (OnHandleEventLoop != null)
            {
                OnHandleEventLoop(this, new DebuggerEventArgs(this));
            }

            RuntimeSystem.HandleMessageLoop(false);
        }

        /// <summary>
        /// Prints the file name, line number and source text of the line the interpreter is on,
        /// followed by an empty line.
        /// </summary>
        private void PrintCurrentLine(DirectInterpreter source)
        {
            print("{0} - Line {1}: {2}", Path.GetFileName(source.Program.source_filename), source.LineNumber, source.Program.GetCodeLine(source.LineNumber));
            print();
        }

        #endregion

        #region console print methods

        /// <summary>
        /// Engine of the line interpreter, which the program interpreter shares; null after
        /// Dispose.
        /// </summary>
        public IComputationEngine ComputationEngine { get { return interpreter?.Engine; } }

        public IEvaluationStack EvaluationStack { get { return interpreter?.Engine?.EvaluationStack; } }

        /// <summary>
        /// The text is always used as a format string, so braces in text passed without arguments
        /// must be doubled.
        /// </summary>
        private void print(string format, params object[] args)
        {
            CoreLibrary.print(new QValue(string.Format(format, args)));
        }

        private void print()
        {
            CoreLibrary.print();
        }

        #endregion

        #region API

        /// <summary>
        /// Drops the program interpreter, clears the profiling state, fully resets the line
        /// interpreter when there is one, and tells the host the variables were reset.
        /// </summary>
        public void Reset()
        {
            debugInterpreter = null;
            IsProfiling = false;

            if (interpreter != null)
            {
                interpreter.Reset(DirectInterpreter.ResetModes.ResetAll);
            }

            if (OnResetVariables != null)
            {
                OnResetVariables(this, new DebuggerEventArgs(this, currentProgram, 0));
            }
        }

        /// <summary>
        /// Returns the second context from the bottom of the shared stack: Stack.ToArray lists the
        /// top first, so Count - 2 indexes that entry. Example: with four contexts the array index
        /// is 2.
        /// </summary>
        public IContext GetGlobalContext()
        {
            Stack<DirectInterpreter.Context> contextStack = DirectInterpreter.Contexts;
            return contextStack.ToArray()[contextStack.Count - 2];
        }

        /// <summary>
        /// Disposes the value before removing the name; an unknown name changes nothing.
        /// </summary>
        public void DeleteGlobalVariable(string name)
        {
            DirectInterpreter.Context globalCtx = (DirectInterpreter.Context)GetGlobalContext();
            QValue value = default(QValue);
            if (globalCtx.TryGetValue(name, out value))
            {
                value.Dispose();
                globalCtx.Remove(name);
            }

        }

        /// <summary>
        /// Moves the value to the new name without disposing it; an unknown old name does nothing,
        /// and an existing new name throws before anything is removed.
        /// </summary>
        public void RenameGlobalVariable(string old_name, string new_name)
        {
            DirectInterpreter.Context globalCtx = (DirectInterpreter.Context)GetGlobalContext();
            QValue value = default(QValue);
            if (globalCtx.TryGetValue(old_name, out value))
            {
                if (globalCtx.ContainsKey(new_name))
                    throw new ApplicationException(string.Format("A variable with name '{0}' does already exist!", new_name));

                globalCtx.Remove(old_name);
                globalCtx.Add(new_name, value);
            }
        }

        /// <summary>
        /// Switches the program interpreter to an edited program and remaps positions into it.
        /// moduleMapping holds, per module name, the new instruction index of each old index. Frame
        /// instruction pointers are remapped first, then every value reachable from the context
        /// variables is walked so that function descriptors get their new start.
        /// </summary>
        public void UpdateProgram(ICompiledProgram newProgram, Dictionary<string, int[]> moduleMapping)
        {
            this.debugInterpreter.Program = (CompiledProgram)newProgram;
            int[] mapping;

            foreach (var context in DirectInterpreter.Contexts)
            {
                if (context.fd != null && moduleMapping.TryGetValue(context.fd.declaring_module, out mapping))
                {
                    // ip is one past the next instruction, so instruction ip - 1 is mapped and one
                    // added. Example: ip 13 with mapping[12] = 20 becomes 21.
                    if (context.ip < mapping.Length) // could be positioned behind last return instruction...
                        context.ip = mapping[context.ip - 1] + 1;
                }
            }

            // Several lambdas can share one descriptor; the set ensures each descriptor's ip is
            // remapped only once.
            HashSet<FunctionDescriptor> patchedFunctionDescriptors = new HashSet<FunctionDescriptor>();
            var graphEnum = new GraphSerializer.ObjectMappingDelegate((graph, obj) => 
            {
                if (obj.type == QValue.Types.QVT_LAMBDAEXPRESSION || obj.type == QValue.Types.QVT_FUNCTION)
                {
                    QLambdaExpression lambda = (QLambdaExpression)obj;
                    if (!patchedFunctionDescriptors.Contains(lambda.functionDescriptor) && moduleMapping.TryGetValue(lambda.functionDescriptor.declaring_module, out mapping))
                    {
                        lambda.functionDescriptor.ip = mapping[lambda.functionDescriptor.ip]; // <- first instruction is function header hence (=> +1 then -1)
                        patchedFunctionDescriptors.Add(lambda.functionDescriptor);
                    }
                }

                // Every visited value is passed to CoreLibrary.Addref and returned unchanged to
                // the serializer.
                CoreLibrary.Addref(obj);
                return obj;
            });

            var serializer = new GraphSerializer(this.ComputationEngine, graphEnum);

            // Processes each variable of every context on the shared stack.
            foreach (var context in DirectInterpreter.Contexts)
                foreach (var key in context)
                    serializer.Process(context[key]);
        }

        /// <summary>
        /// Default parameters until the host supplies others; kept here so that each new program
        /// interpreter receives them.
        /// </summary>
        private ParallelEmulationParams parallelEmulationParams = new ParallelEmulationParams();
        public void SetParallelEmulationParams(ParallelEmulationParams @params)
        {
            this.parallelEmulationParams = @params;
            if (this.debugInterpreter != null)
            {
                this.debugInterpreter.ParallelDoInterpreter.emulationParams = @params;
            }
        }

        public bool IsEvaluatingExpression { get { return isEvaluatingExpression; } }

        private bool isEvaluatingExpression = false;

        /// <summary>
        /// Evaluates an expression for the host with elevated context access and with missing
        /// variables raising no exception. The finally block turns both back, setting the
        /// missing-variable flag to true whatever its earlier value, and clears
        /// IsEvaluatingExpression.
        /// </summary>
        public QValue EvaluateExpression(string expression)
        {
            try
            {
                isEvaluatingExpression = true;
                DirectInterpreter.Contexts.EnableElevatedContextAccess();
                this.ComputationEngine.EvaluationStack.GenerateExceptionWhenVariableNotExists = false;
                return CoreLibrary.eval(new QValue(QValue.Types.QVT_STRING, expression));
            }
            finally
            {
                this.ComputationEngine.EvaluationStack.GenerateExceptionWhenVariableNotExists = true;
                DirectInterpreter.Contexts.DisableElevatedContextAccess();
                isEvaluatingExpression = false;
            }
        }

        public bool IsProfiling { get; private set; }

        /// <summary>
        /// Snapshot of the shared context stack as an array, or an empty array when the stack is
        /// null.
        /// </summary>
        public IContext[] Contexts
        {
            get { return DirectInterpreter.Contexts?.ToArray() ?? new IContext[0]; }
        }

        /// <summary>
        /// Returns the contexts whose source file name equals the given name exactly.
        /// </summary>
        public IContext[] GetContextsForModule(string filename)
        {
            return DirectInterpreter.Contexts.Where(ctx => ctx.sourceFileName == filename).ToArray();
        }

        public IContext ElevatedContext
        {
            get { return DirectInterpreter.Contexts?.elevatedContext; }
            // RemoteContext values are unwrapped to their underlying context before the cast; any
            // other value must already be a DirectInterpreter.Context.
            set
            {
                RemoteContext proxy = value as RemoteContext;
                if (proxy != null)
                    value = proxy.UnderlyingContext;
                DirectInterpreter.Contexts.elevatedContext = (DirectInterpreter.Context)value;
            }
        }

        public IRuntimeReductionEngine RuntimeReductionEngine
        {
            get { return ComputationEngine.RuntimeReductionEngine; }
        }

        #endregion

        #region dispose

        /// <summary>
        /// Unsubscribes from the static interpreter callback and disposes the session compiler. It
        /// then resets while the line interpreter still exists, so its full reset runs, disposes
        /// both interpreters and asks the runtime to collect the large object heap.
        /// </summary>
        public void Dispose()
        {
            // Detach all GUI events when disposed
            DirectInterpreter.Contexts.debuggerCallback -= interpreter_debuggerCallback;

            if (compiler != null)
            {
                compiler.Dispose();
                compiler = null;
            }

            Reset();

            if (interpreter != null)
            {
                interpreter.Dispose();
                interpreter = null;
            }

            if (debugInterpreter != null)
            {
                debugInterpreter.Dispose();
                debugInterpreter = null;
            }

            RuntimeSystem.CollectLOH();
        }

        #endregion
    }
}
