/*
 * Command-line driver for the Quasar compiler and interpreter. Main parses the options with
 * Mono.Options into locals and static fields, runs any early-exit action (help, version, component
 * install, server mode, compression), and then passes the source file to CompileAndRun.
 * CompileAndRun resolves the module and builds CompilerSettings and a type environment from those
 * static fields, so option parsing must happen first. After compiling, it either interprets the
 * program with a DirectInterpreter (optionally under a profiler, tuner or leak detector, or
 * forwarding main to a remote host), or emits a CIL assembly or C++ through a CodeGenerator. Error
 * prints to stderr and ends the process, so no caller continues past it. NDEBUG is defined so that
 * the Conditional("NDEBUG") calls to CheckRegistry in this file are compiled in.
 */
#define NDEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Text;

using Mono.Options;
using Microsoft.Win32;

using Quasar.Profiler;
using Quasar.Compiler;
using Quasar.Remoting;
using Quasar.Computations;
using Quasar.GUI;
using Quasar.Interpreter;
using Quasar.Utils.Compress;

using RuntimeConfig = Quasar.Computations.Runtime.RuntimeSettings;


namespace Quasar
{
    using ComputationPreference = RuntimeSystem.ComputationPreference;

    /// <summary>
    /// Derives from MarshalByRefObject, so across application-domain boundaries it is reached
    /// through a proxy rather than copied. Every member shown is static, and the option fields
    /// below act as shared state between Main, CompileAndRun and the reporting helpers.
    /// </summary>
    public class Program : MarshalByRefObject
    {
        /// <summary>
        /// Stays at the enum's default value unless --optimize is given; a bare --optimize selects
        /// Full. CompileAndRun takes the maximum of this and the settings' own level, so this field
        /// can raise the optimisation level but never lower it.
        /// </summary>
        static OptimizationLevels optimizationLevel;
        /// <summary>
        /// CompileAndRun picks Double when this is set, Half when only use_halfprecision is set,
        /// and Single otherwise.
        /// </summary>
        static bool use_doubleprecision = false;
        /// <summary>
        /// When set, Half precision also requires a device configuration file, unless the run is
        /// compile-only; otherwise CompileAndRun throws an ApplicationException.
        /// </summary>
        static bool use_halfprecision = false;
        /// <summary>
        /// Set by --turbo and copied into RuntimeSettings.EnableConcurrentKernelExecution.
        /// </summary>
        static bool use_concurrentkernelexecution = false;
        static bool hwmon = false;
        /// <summary>
        /// When set, the CPU, CUDA and OpenCL back ends are all switched to LLVM together.
        /// </summary>
        static bool use_llvm = false;
        /// <summary>
        /// Set by --compile_only and also by --transpile. With no generation flag, CompileAndRun
        /// returns right after compiling; with one, code is still generated but never run.
        /// </summary>
        static bool compile_only = false;
        static bool verbose = false;
        /// <summary>
        /// ORed into CompilerSettings.ForceRebuild, so it can only turn a rebuild on.
        /// </summary>
        static bool force_fullrebuild = false;
        /// <summary>
        /// When set, CompileAndRun installs throwing assertion and contract handlers and replaces
        /// the GUI builtins with stubs before the program runs.
        /// </summary>
        public static bool silent_mode = false;
        /// <summary>
        /// Shared by --profile, --tune and --accuracy. Under --profile, a null value selects the
        /// console profiler. PrintProfilingReport appends a default extension when this path has
        /// none.
        /// </summary>
        static string profile_output_file = null;
        /// <summary>
        /// Receives the value of --make_native or --transpile and is handed to the C++ back end.
        /// </summary>
        static string transpile_output_file = null;
        /// <summary>
        /// Value of --transpiling-opt, passed unchanged to the C++ back end.
        /// </summary>
        static string transpiling_options = null;
        /// <summary>
        /// Set by --remote, which also forces the CPU preference. When it is set, the interpreter
        /// calls main on this host instead of locally.
        /// </summary>
        static string remote_host = null;
        /// <summary>
        /// Copied into RuntimeSettings.LogFile.
        /// </summary>
        static string logFile = null;
        /// <summary>
        /// When non-null, engines are created through the Hyperion device loader, the
        /// no-CUDA-device fallback is skipped, and the compiler settings are loaded from this XML
        /// file.
        /// </summary>
        public static string device_config_file = null;
        /// <summary>
        /// No option sets this here. When it is true, the compiled program is written as JSON to
        /// json_output.txt in the current directory.
        /// </summary>
        static bool generate_json_output = false;

        /// <summary>
        /// When assigned, this factory takes precedence over every built-in profiler chosen under
        /// --profile.
        /// </summary>
        public static Func<IComputationEngine, Profiler.ProfilerBase> create_custom_profiler = null;

        /// <summary>
        /// Holds every non-option argument, with the source file at index 0. main receives all of
        /// them except that first one.
        /// </summary>
        static readonly List<string> program_arguments = new List<string>();


        /// <summary>
        /// Entry-point for the compiler/interpreter.
        /// </summary>
        /// 
        /// <param name="args">
        /// A list of command-line arguments as passed to the program. These arguments
        /// may include program flags (e.g. --help, --gpu) but also free-standing qualifiers
        /// that are passed to the Quasar program as its first argument (args[0]), e.g:
        /// 
        ///     quasar.exe anisodiff.q 10.0 20 "7.5"
        ///     
        ///     anisodiff.q: __quasar__ main(5.0, 20, new string("7.5"))
        /// 
        /// </param>
        [MTAThread]
        static void Main(string[] args)
        {
            // Same three-step start-up (runtime, registry, compiler) that RunServer repeats for
            // the daemon path.
            RuntimeSystem.Initialize();

            CheckRegistry();
            CompilerSystem.Initialize();

            var pause = false;
            // Starts true, which makes CompileAndRun interpret the program. --make_exe and
            // --make_lib clear it; --tune and --accuracy set it again.
            var debug = true;
            var make_exe = false;
            var make_lib = false;
            var make_nativebin = false;
            var transpile = false;
            var detect_memleaks = false;
            var auto_tuning = false;
            var accuracy_profiling = false;
            var compress_file = false;
            var print_ver = false;
            var print_help = false;
            var run_server = false;
            var run_server_local = false;
            // Stays null unless --port is given. RunServer uses it both for the listening port and
            // to name the start-up event.
            int? port = null;
            string install_component = null;

            use_doubleprecision = false;
            use_concurrentkernelexecution = false;


            // GPU is the default. CompileAndRun falls back to CPU when no CUDA device exists and
            // no device configuration file was given.
            var computationPreference = ComputationPreference.GPU;

            bool profile = false;

            // In this table, a trailing ':' marks an optional value, '=' a required value, and no
            // suffix a flag whose callback receives a non-null value when the flag is present.
            // Some callbacks act during parsing itself: --compare prints its report and
            // --vstudiodbg launches the debugger, after which parsing continues.
            var p = new OptionSet {
                {"debug", "enable debugging", v => debug = v != null},
                {"make_exe", "build a fast executable and runs it", v => { debug = v == null; make_exe = true; }},
                {"make_lib", "build a fast library", v => { debug = v == null; make_lib = true; }},
                {"make_native:", "builds a native binary (experimental)", (v) => { make_nativebin = true; transpile_output_file = v; }},
                {"transpile:", "transpiles the Quasar source code to C++", (v) => { transpile = true; transpile_output_file = v; compile_only = true; }},
                {"transpiling-opt:", "provides options for the profiling",   (v) => transpiling_options = v},
                {"compile_only", "compiles the program but does NOT run it", v => compile_only = (v != null)},
                {"optimize:", "sets the optimization level for the generated code [off, basic, moderate, full]", v => optimizationLevel = v != null? (OptimizationLevels)Enum.Parse(typeof(OptimizationLevels), v, true): OptimizationLevels.Full },
                {"double", "use double precision floating point numbers (instead of single precision)", v => use_doubleprecision = v != null},
                {"version", "show the program version and quit", v => print_ver = v != null},
                {"server:", "starts a Quasar daemon process (for remote connections)", v => { run_server = true ; run_server_local = v == "local"; } },
                {"port=", "sets the port used by the Quasar daemon process", v => port = int.Parse(v) },
                { "nogl", "disables OpenGL for visualization (uses GTK/Cairo instead)", v => ConfigurationSystem.Runtime["USE_OPENGL"] = (v == null) },
                {"turbo", "enables the turbo mode (concurrent kernel execution)", v => use_concurrentkernelexecution = v != null} ,
                {"v|verbose", "increase verbosity", v => verbose = v != null},
                {"memleak", "enable memory-leak detection", v => detect_memleaks = v != null},
                {"llvm", "use the LLVM back-end", v => use_llvm = v != null},
                {"rebuild", "forces a full rebuild of the program (ignoring all files in the intermediate directory)", v => force_fullrebuild = v != null},
                {"vstudiodbg", "launch the Visual Studio debugger", (v) => { if (v != null) Debugger.Launch(); }},
                {"silent", "enter silent mode", (v) => silent_mode = v != null},
                {"cpu", "default to the CPU computation engine", v => computationPreference = ComputationPreference.CPU},
                {"gpu:", "default to the GPU computation engine (optionally specifying an ordinal)", v => { if (v != null) { computationPreference = ComputationPreference.GPU; if (v != "gpu") RuntimeSystem.default_computation_device_ordinal = Int32.Parse(v);}}},
                {"profile:", "enable the regular profiler (optionally specifying an output .qprof file)", v => { profile = true; profile_output_file = v != "profile" ? v : null; }},
                {"tune:", "enable the tuner (optionally specifying an output tuning file)",     v => { debug = auto_tuning = true; computationPreference = ComputationPreference.GPU; profile_output_file = v; }},
                {"accuracy:", "enable the regular profiler (optionally specifying an output .qprof file)",            v => { debug = accuracy_profiling = true; profile_output_file = v ?? "profile_accuracy"; }},
                {"compare=", "compare two comma-separated profile files", v => { ProfilerComparisonReport(v.Split(',')); }},
                {"dev=", "specifies a Hyperion device configuration file (OpenCL/multi-GPU configurations)", v => device_config_file = v },
                {"log=", "specifies an output log file for diagnostic purposes (Hyperion engine only)", v => logFile = v },
                {"install=", "installs the specified component", v => install_component = v},
                {"remote=", "runs the program on a remote host", v => {remote_host = v; computationPreference = ComputationPreference.CPU;}},
                {"h|help",  "show this message and exit", v => print_help = v != null},
                {"pause", "pauses after program execution", v => pause = true}
            };

            List<string> extra;

            // Stays null when no free-standing argument follows the options; Main then reports the
            // missing source file.
            string source_file = null;
             
            try
            {
                // Parse returns the arguments not consumed as options, in order. The first one is
                // taken as the source file, and all of them (source file included) are stored for
                // the program.
                extra = p.Parse(args);
                // An empty list leaves source_file null so the check below can report it.
                if (extra.Count != 0)
                {
                    source_file = extra.First();
                }

                // optional qualifiers, passed along to main()
                program_arguments.AddRange(extra);

                // make program arguments available through RuntimeConfig
                RuntimeSystem.program_arguments = program_arguments.ToArray();
            }
            catch (OptionException e)
            {
                // Exits with WrongUsage and adds the "--help" referral line, so no later code runs
                // after a parse failure.
                Error("could not parse command line", e.Message, ExitCode.WrongUsage, false, true);                
            }


            // print help information and return
            if (print_help)
            {
                // Help wins over every other action, because it is checked before version,
                // install, server and compilation.
                PrintHelp(p);
                return;
            }

            // print version information and return
            if (print_ver)
            {
                // Version output ends the run without needing a source file.
                RuntimeSystem.PrintVersionInfo();
                return;
            }

            // installs the specified component
            if (install_component != null)
            {
                // An installation exception is reported as RuntimeFailure. An unknown component
                // name only prints a message and returns normally.
                try { InstallComponent(install_component); }
                catch (Exception e) { Error("Installation failed", e.Message, ExitCode.RuntimeFailure, pause); }
                return;
            }

            // Server mode ignores any source file and never returns to the compile path.
            if (run_server)
            {
                // Blocks inside RunServer until its wait handle is signalled.
                RunServer(run_server_local, port);
                return;
            }

            // check if we have specified a source file
            if (source_file == null)
            {
                // Error terminates the process, so source_file is non-null from here on.
                Error("no source files specified", null, ExitCode.WrongUsage, false);
            }

            // remove surrounding quotes (probably passed by education platforms)
            if (source_file.StartsWith("\"") && source_file.EndsWith("\""))
                source_file = source_file.Substring(1, source_file.Length - 2);

            // if we're on Mono/Linux, make sure to specify the current local folder (otherwise
            // Mono will try and open a standard program)
            if (RuntimeSystem.Platform != RuntimeSystem.Platforms.Windows && Path.GetFileName(source_file) == source_file)
                source_file = @"./" + source_file;

            // compression
            if (compress_file)
            {
                // Compression ends the run whether it succeeds or fails; any exception becomes an
                // InternalCompilerError exit.
                try
                {
                    CompressFile(source_file);
                }
                catch (Exception e)
                {
                    Error("Compression failed", e.Message, ExitCode.InternalCompilerError, false, false);
                }
                return;
            }

            // Create and drive compiler
            try
            {
                // The specific catch clauses come before the general one so that compiler and
                // interpreter failures get their own messages and exit codes.
                CompileAndRun(source_file, computationPreference, profile, debug,
                    make_exe, make_lib, make_nativebin, transpile,
                    detect_memleaks, auto_tuning, accuracy_profiling);
            }
            catch (CompilerException ex)
            {
                // Shows the compiler message followed by the offending source line text on a new
                // line.
                Error("Compilation failed",
                    string.Format("{0}\n{1}", ex.Message, ex.line_text),
                    ExitCode.CompilationFailure,
                    pause);
            }
            catch (CompilerMultipleErrorException ex)
            {
                // Each individual error goes to standard output before the summary count goes to
                // stderr, e.g. three errors print three lines, then "3 compilation errors".
                foreach (var error in ex.errors)
                    Console.WriteLine("Compilation error: {0}", error);

                Error("Compilation failed",
                    string.Format("{0} compilation errors", ex.errors.Count()),
                    ExitCode.CompilationFailure,
                    pause);
            }
            catch (Interpreter.DirectInterpreter.RuntimeError e)
            {
                StringBuilder messageBuilder = new StringBuilder(e.Message);
                if (e.Program != null)
                    messageBuilder.AppendFormat(" at {0}.q:line {1}\n{2}", e.Program.module_name, e.LineNumber, e.Program.GetCodeLine(e.LineNumber));
                Error("Runtime failure", messageBuilder.ToString(), ExitCode.RuntimeFailure, pause);
            }
            catch (Exception e)
            {
                // Any other exception, including ones thrown by the throwing assertion listener,
                // exits with RuntimeFailure.
                Error("Runtime error", e.Message, ExitCode.RuntimeFailure, pause);
            }

            // success :)
            Environment.ExitCode = (int)ExitCode.Success;

            // Reached only on success, because every failure path above exits inside Error, which
            // does its own pausing.
            if (pause)
                Pause();
        }

        /// <summary>
        /// Blocks until a key arrives on the console.
        /// </summary>
        private static void Pause()
        {
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();
        }

        /// <summary>
        /// Prints the runtime assembly's version, a coloured banner, a usage line built from the
        /// running program's name, and then the description column of every option in the table.
        /// </summary>
        private static void PrintHelp(OptionSet p)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Quasar command-line compiler/interpreter v{0}", typeof(RuntimeSystem).Assembly.GetName().Version.ToString());
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("(C) 2011-{0} Renreno - fendelio - Ixrevex University", DateTime.Now.Year);
            Console.WriteLine(); 
            Console.WriteLine(@"
                .....................=..................
                .....................=..................
                ...................,=...................
                ..................,:+,..................
                ...........,.,..,,:==,..................
                .......,...::,,,::=?=:..................
                ............:~.~==+?+~~:.,..............
                ...........::::.:,.::~~~+~..............
                ............,,:=~~+=..,:,:..............
                ............,,..:~==,,=~~,..............
                .....,..........=?=..:,,~.,.............
                ...............,:=:....,................
                ..................,.....................
                .........................:..............
                .................................~......
                .............,,=........................");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine();
            Console.WriteLine(string.Format("Usage: {0} [OPTIONS] PROGRAM.Q [PROGRAM OPTIONS]", AppDomain.CurrentDomain.FriendlyName));
            Console.WriteLine();
            Console.WriteLine("Options:");
            p.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Replaces the debug trace listeners in silent mode. A failed Debug assertion becomes an
        /// ApplicationException that Main's catch-all reports, instead of interrupting a run that
        /// has no interactive user; ordinary trace output still goes to the console.
        /// </summary>
        private sealed class DebugListener : System.Diagnostics.TraceListener
        {
            public DebugListener()
                : base()
            {
            }

            public override void Fail(string message)
            {
                throw new ApplicationException("Assertion failed: " + message);
            }

            public override void Fail(string message, string detailMessage)
            {
                throw new ApplicationException("Assertion failed: " + message + ", " + detailMessage);
            }

            public override void Write(string message)
            {
                Console.Write(message);
            }

            public override void WriteLine(string message)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Called once per CompileAndRun before the compiler is created, so assertion and contract
        /// failures raised during compilation are also turned into exceptions. SetHandled is called
        /// first, and the throw then carries the failure kind, message and condition text.
        /// </summary>
        private static void EnterSilentMode()
        {
            System.Diagnostics.Debug.Listeners.Clear();
            System.Diagnostics.Debug.Listeners.Add(new DebugListener());
            Contract.ContractFailed += (sender, e) => { e.SetHandled(); throw new ApplicationException(e.FailureKind + ": " + e.Message + " " + e.Condition); };
        }

        /// <summary>
        /// Wraps a value factory in a builtin that ignores its arguments and pushes the factory's
        /// result onto the engine's evaluation stack, which is where the runtime reads the call's
        /// return value.
        /// </summary>
        internal static QLambdaDelegate SilentModeOverride(IComputationEngine engine, Func<QValue> action)
        {
            return new QLambdaDelegate(
                (args) =>
                {
                    engine.EvaluationStack.Push(action());
                }
            );
        }

        /// <summary>
        /// Must run after the interpreter exists and before the program starts, so that the stubs
        /// replace the real builtins on the engine the program uses. imshow returns a dummy
        /// display's controller, and plot and scatter return a new Plot each call, so code that
        /// goes on to use the returned object keeps working; disp and legend return Empty.
        /// </summary>
        internal static void SilentModeOverrideGUIFunctions(IComputationEngine engine)
        {
            var reductionEngine = engine.RuntimeReductionEngine;


            // disable GUI-related functionality
            reductionEngine.AddFunction("imshow", SilentModeOverride(engine, () => new DummyImageDisplay().Controller));
            reductionEngine.AddFunction("plot", SilentModeOverride(engine, () => new Runtime.GUI.Plot()));
            reductionEngine.AddFunction("scatter", SilentModeOverride(engine, () => new Runtime.GUI.Plot()));
            reductionEngine.AddFunction("disp", SilentModeOverride(engine, () => QValue.Empty));
            reductionEngine.AddFunction("legend", SilentModeOverride(engine, () => QValue.Empty));


            // Sets a global flag, so silent mode also affects later runs in the same process.
            RuntimeSystem.SilentMode = true;
        }

        /// <summary>
        /// The file kind is chosen only from the first name's extension, and every name is then
        /// loaded with that same loader, e.g. "a.qprof,b.qprof" compares two timing profiles. Any
        /// other extension does nothing.
        /// </summary>
        private static void ProfilerComparisonReport(string[] fileNames)
        {
            var ext = Path.GetExtension(fileNames[0]);

            switch (ext)
            {
                // accuracy profiling output
                case ".qacc":
                    var profiler_accuracy = new AccuracyProfiler[fileNames.Length];
                    for (int j = 0; j < fileNames.Length; j++)
                    {
                        // Stops at the first missing file without printing a partial report.
                        if (!File.Exists(fileNames[j]))
                        {
                            Console.WriteLine("Could not find file '{0}'!", fileNames[j]);
                            return;
                        }

                        // load the profile
                        profiler_accuracy[j] = AccuracyProfiler.Load(fileNames[j]);
                    }

                    // print the report
                    var report_accuracy = AccuracyProfiler.MakeComparisonReport(profiler_accuracy, Console.Out);

                    break;

                // profiling output
                case ".qprof":
                    var profiler = new Profiler.ExtendedProfiler[fileNames.Length];
                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        if (!File.Exists(fileNames[i]))
                        {
                            Console.WriteLine("Could not find file '{0}'!", fileNames[i]);
                            return;
                        }

                        // load the profile
                        profiler[i] = Profiler.ExtendedProfiler.Load(fileNames[i]);
                    }

                    // print the report
                    Profiler.ExtendedProfiler.PrintComparisonReport(profiler);

                    break;
            }
        }

        /// <summary>
        /// Only "hyperion" is recognised; other names print a notice rather than throw.
        /// </summary>
        private static void InstallComponent(string c)
        {
            switch (c)
            {
                case "hyperion":
                    InstallHyperionEngine();
                    break;

                default:
                    Console.WriteLine("Unknown component: " + c);
                    break;
            }
        }

        /// <summary>
        /// Availability is judged only by the presence of the engine DLL in the assembly directory.
        /// </summary>
        public static bool IsHyperionEngineAvailable()
        {
            var dll = Path.Combine(RuntimeSystem.GetAssemblyDir(), "Quasar.HyperionEngine.dll");
            return File.Exists(dll);
        }

        /// <summary>
        /// Compiles the module twice, first in Single and then in Double precision. Both passes
        /// share one settings object, and only its type environment's scalar type is changed
        /// between them. A failing pass prints its errors and the loop still runs the next pass.
        /// </summary>
        private static void BuildBinary(string qModule, CodeGeneratorTarget cgTarget, PlatformTargets platformTargets)
        {
            var c = new CompilerSettings
            {
                typeEnvironment = new Quasar.TypeSystem.TypeEnvironment(),
                computationPreference = ComputationPreference.GPU,
                PlatformTarget = platformTargets,
                SaveTypeInformation = true,
                ForceRebuild = true,
                OptimizationLevel = OptimizationLevels.Full,
                KeepOutputInMemory = true
            };

            // build single and double precision
            var scalartypes = new[] { Quasar.TypeSystem.ScalarTypes.Single, Quasar.TypeSystem.ScalarTypes.Double };

            // The scalar type must be set before each new Compiler is created, because the
            // compiler receives the shared settings object.
            foreach (var val in scalartypes)
            {
                Console.WriteLine("Compiling in {0} mode", val);
                
                c.typeEnvironment.ScalarType = val;
                var compiler = new Compiler.Compiler(c, Console.Out);
                List<Compiler.CompilerMessage> errors = new List<CompilerMessage>();

                try
                {
                    // compile main file
                    var pr = compiler.CompileFile(qModule);

                    // compile into binary
                    var generator = new Compiler.CodeGenerator(compiler, new Compiler.Backends.CIL.CILBackend(true), cgTarget);
                    generator.Compile(pr, ModuleTypes.SourceCodeModule);
                    errors = compiler.messages;
                    compiler.Dispose();
                }
                catch(CompilerMultipleErrorException e)
                {
                    foreach (var error in e.errors)
                        Console.WriteLine(error.ToString());                    
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }

        public static void InstallHyperionEngine()
        {
            // The throw flag makes this call raise an exception when compact_core.q cannot be
            // found, rather than returning quietly.
            var qModule = RuntimeSystem.ResolveModule(null, "compact_core.q", throw_execption_if_not_found: true);

            if(!IsHyperionEngineAvailable() || qModule == null)
            {
                Console.WriteLine("The Hyperion engine is not available in this installation.");
                return;
            }

            // CPU and OpenCL are always targeted; CUDA is added when at least one CUDA device is
            // reported, e.g. two GPUs give CPU | OpenCL | NVidia_CUDA.
            var target = PlatformTargets.CPU | PlatformTargets.OpenCL;
            
            if (Computations.CUDA.CuMgr.NumDevices > 0)            
                target |= PlatformTargets.NVidia_CUDA;
            

            Console.WriteLine("Installing Hyperion engine...");
            Console.WriteLine("Detected targets: {0}", target);

            // build Quasar DLL files
            BuildBinary(qModule, CodeGeneratorTarget.ClassLibrary, target);

            // create .device.xml files
            var deviceList = new List<Tuple<string, string, string>>();
            // Each reported device becomes a tuple of (file stem, friendly name, XML text), which
            // the loop at the end writes out as "<stem>.device.xml".
            var machineInfo = Server.LocalHostInfo();

            foreach(var device in machineInfo.computationDevices)
            {
                switch(device.target)
                {
                    // The CPU entry uses the fixed stem "cpu", two worker threads and a command
                    // queue of 32.
                    case ModuleTargets.CPU:
                        deviceList.Add(new Tuple<string, string, string>(
                                "cpu",
                                "v2 CPU engine",
                                "<quasar>\n    <computation-engine name=\"v2 CPU engine\" short-name=\"CPU - v2\">\n" +
                                "        <cpu-device num-threads=\"2\" max-cmdqueue-size=\"32\" />\n" +
                                "    </computation-engine>\n" +
                                "</quasar>\n"
                        ));
                        break;
                    // The stem carries the ordinal, e.g. ordinal 1 gives cuda1.device.xml. The
                    // file pairs a two-thread CPU device with the CUDA device of that ordinal.
                    case ModuleTargets.CUDA:
                        deviceList.Add(new Tuple<string, string, string>(
                                "cuda" + device.ordinal,
                                string.Format("v2 CUDA engine {0} ({1})", device.ordinal, device.name),
                                string.Format(
                                    "<quasar>\n    <computation-engine name=\"v2 {0} engine\" short-name=\"CUDA - v2\">\n" +
                                    "        <cpu-device num-threads=\"2\" max-cmdqueue-size=\"32\" />\n" +
                                    "        <cuda-device max-concurrency=\"4\" max-cmdqueue-size=\"64\" ordinal=\"{1}\" />\n" +
                                    "    </computation-engine>\n" +
                                    "</quasar>\n",
                                    device.name, device.ordinal
                                )
                        ));
                        break;

                    // Same layout as the CUDA entry but with an OpenCL device of any type ("*")
                    // and a command queue of 16.
                    case ModuleTargets.OpenCL:
                        deviceList.Add(new Tuple<string, string, string>(
                                "opencl" + device.ordinal,
                                string.Format("v2 OpenCL engine {0} ({1})", device.ordinal, device.name),
                                string.Format(
                                    "<quasar>\n    <computation-engine name=\"v2 {0} engine\" short-name=\"OpenCL - v2\">\n" +
                                    "        <cpu-device num-threads=\"2\" max-cmdqueue-size=\"32\" />\n" +
                                    "        <opencl-device max-concurrency=\"4\" max-cmdqueue-size=\"16\" type=\"*\" ordinal=\"{1}\" />\n" +
                                    "    </computation-engine>\n" +
                                    "</quasar>\n",
                                    device.name, device.ordinal
                                )
                        ));
                        break;

                    // Hyperion devices produce no configuration file of their own.
                    case ModuleTargets.Hyperion:
                        break;
                }

            }

            // aggregated engines
            var num_cudaengines = machineInfo.computationDevices.Where(device => device.target == ModuleTargets.CUDA).Count();
            // An aggregate engine is added only with two or more CUDA devices. E.g. 3 devices give
            // "v2 triple CUDA/CPU engine" saved as hycuda3.device.xml, while counts not in the
            // table, such as 5 or 7, are named "multi".
            if(num_cudaengines > 1)
            {
                string friendly_name = string.Format("v2 {0} CUDA/CPU engine",
                    num_cudaengines == 2 ? "dual" :
                    num_cudaengines == 3 ? "triple" :
                    num_cudaengines == 4 ? "quad" :
                    num_cudaengines == 6 ? "hexa" :
                    num_cudaengines == 8 ? "octa" : "multi"
                );

                // The aggregate pairs one CPU device with host-pinnable memory and one cuda-device
                // element per CUDA device, in enumeration order.
                var engineText = new StringBuilder();
                engineText.AppendFormat(
                    "<quasar>\n    <computation-engine name=\"{0}\" short-name=\"CUDA - v2\">\n" +
                    "        <cpu-device num-threads=\"2\" max-cmdqueue-size=\"32\" cuda-hostpinnable-memory=\"true\" />\n",
                    friendly_name);
                foreach(var device in machineInfo.computationDevices.Where(device => device.target == ModuleTargets.CUDA))
                {
                    engineText.AppendFormat(
                        "        <cuda-device max-concurrency=\"4\" max-cmdqueue-size=\"64\" ordinal=\"{0}\" />\n",
                        device.ordinal
                    );
                }
                engineText.Append("    </computation-engine>\n</quasar>\n");
                deviceList.Add(new Tuple<string, string, string>("hycuda" + num_cudaengines, friendly_name, engineText.ToString()));
            }
            
            // write .device.xml files
            var assemblyDir = RuntimeSystem.GetAssemblyDir();
            // Files go to the application directory when it is non-null, otherwise to the assembly
            // directory; WriteAllText replaces any existing file.
            var applicationDir = RuntimeSystem.GetApplicationDir();

            foreach(var item in deviceList)
            {
                var xmlFile = Path.Combine(applicationDir ?? assemblyDir, item.Item1 + ".device.xml");
                Console.WriteLine("Created {0}", item.Item2);
                File.WriteAllText(xmlFile, item.Item3);
            }
        }


        /// <summary>
        /// Calls are compiled only where NDEBUG is defined, as it is at the top of this file. The
        /// method stores the directory of this assembly as QUASAR_PATH in the current user's
        /// Environment key, writing only when the stored value differs; a missing value compares as
        /// empty, so the first run always writes it.
        /// </summary>
        [Conditional("NDEBUG")]
        private static void CheckRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Environment"))
            {
                var path = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                if((string)key.GetValue("QUASAR_PATH", string.Empty) != path)
                    key.SetValue("QUASAR_PATH", path);
                key.Close();
            }
        }

        /// <summary>
        /// Compresses a file using LZMA (7-Zip) compression.
        /// </summary>
        private static void CompressFile(string file_name)
        {
            // Replaces the last character of the extension with 'z', e.g. "prog.q" becomes
            // "prog.z" and "x.qlib" becomes "x.qliz". An input with no extension makes Substring
            // throw, which Main reports as a compression failure.
            var output_file = Path.ChangeExtension(file_name, Path.GetExtension(file_name).Substring(0, Path.GetExtension(file_name).Length - 1) + "z");
            
            var encoder = new Utils.Compress.LZMA.Encoder();

            using (FileStream inStream = new FileStream(file_name, FileMode.Open, FileAccess.Read))
            {
                using (FileStream outStream = new FileStream(output_file, FileMode.Create, FileAccess.Write))
                {
                    // The output layout is the coder properties, then the uncompressed length as 8
                    // bytes in the machine's byte order from BitConverter, then the compressed
                    // data. A reader needs that length to know how much to decode.
                    encoder.WriteCoderProperties(outStream);
                    outStream.Write(BitConverter.GetBytes(inStream.Length), 0, 8);
                    encoder.Code(inStream, outStream, -1, -1, null);
                    inStream.Close();
                    outStream.Close();
                }
            }
        }

        /// <summary>
        /// Reports an error to the executing console environment, using a specified error message
        /// an error code and optionally some additional details and the help message.
        /// </summary>
        /// 
        /// <param name="message">
        /// An error message that specifies the error.
        /// </param>
        /// <param name="cause">
        /// [optional] Details about the error produced (e.g. a compiler/run-time stack-trace).
        /// </param>
        /// <param name="code">
        /// [optional] The exit code reported on error. If not specified, defaults to ExitCode.InternalCompilerError.
        /// </param>
        /// <param name="pause">
        /// If true, prompts the user to confirm console display by pressing a key before exiting the program.
        /// Default: false
        /// </param>
        /// <param name="showHelpMsg">
        /// If true, "Try FILE --help for more information" will be printed after the specified error message.
        /// Default: false
        /// </param>
        private static void Error(string message, string cause = null, ExitCode code = ExitCode.InternalCompilerError, bool pause = false, bool showHelpMsg = false)
        {
            // Every message is prefixed with the running program's name, e.g. "quasar.exe:
            // Compilation failed".
            TextWriter writer = Console.Error;
            writer.Write("{0}: ", AppDomain.CurrentDomain.FriendlyName);
            writer.WriteLine(message);

            // if specified, print cause message
            if (cause != null)
                writer.WriteLine(cause);

            // if specified, print help message referral
            if (showHelpMsg)
                writer.WriteLine("Try `{0} --help' for more information.", AppDomain.CurrentDomain.FriendlyName);


            // Pauses before exiting so the message stays visible in a console that closes when the
            // process ends.
            if (pause)
                Pause();

            // report error code to shell/OS
            Environment.Exit((int)code);
        }

        /**
         * Entrypoint for compiling and running Quasar programs.        
         */
        public static void CompileAndRun(string qModule, ComputationPreference computationPreference,
            bool profile = false, bool debug = true, bool make_exe = false, bool make_lib = false,
            bool make_nativebin = false, bool transpile = false,
            bool detect_memleaks = false, bool auto_tuning = false, bool accuracy_profiling = false,
            bool generate_qbin = false)
        {
            // Stays null when the run is compile-only, so the code-generation branches then pass a
            // null engine.
            IComputationEngine ceng = null;

            // if a module is provided as a relative path or without a path at all, locate the file
            if ((!Path.IsPathRooted(qModule) || !File.Exists(qModule)))
            {
                // Any path that is not both rooted and existing is resolved by the runtime; the
                // throw flag makes a module that cannot be found end the run with an exception.
                qModule = RuntimeSystem.ResolveModule(null, qModule, throw_execption_if_not_found: true);
            }

            // perform some checks
            if (make_nativebin || transpile)
            {
                // The C++ paths accept only .q sources; Error exits the process, so the return is
                // never reached.
                if (Path.GetExtension(qModule) != ".q")
                {
                    Error("Quasar module (.q) expected!", null, ExitCode.WrongUsage, false);
                    return;
                }
            }


            // set up type environment
            var te = new Quasar.TypeSystem.TypeEnvironment();
            // Double takes priority over Half, which takes priority over Single.
            te.ScalarType = use_doubleprecision ? Quasar.TypeSystem.ScalarTypes.Double : use_halfprecision ? Quasar.TypeSystem.ScalarTypes.Half : Quasar.TypeSystem.ScalarTypes.Single;
            // True means the program will be interpreted. E.g. "quasar prog.q" gives debug true
            // with no generation flag, so it is true; "--make_exe" clears debug and sets make_exe,
            // so it is false. It also decides whether type information is saved and whether the
            // compiler is disposed early.
            bool production_mode = (profile || debug || detect_memleaks) && !(make_lib || make_exe || transpile || make_nativebin);
            bool incremental_build = true;

            // sanity checks for no devices
            if (computationPreference == ComputationPreference.GPU && device_config_file == null && Computations.CUDA.CuMgr.NumDevices == 0)
            {
                Console.WriteLine("Warning: requested GPU compilation, but no devices available. Falling back to CPU.");
                computationPreference = ComputationPreference.CPU;
            }

            CompilerSettings cs;
            {
                cs = new CompilerSettings();

                cs.typeEnvironment = te;
                cs.computationPreference = computationPreference;
                cs.SaveTypeInformation = !production_mode;
                // The OR keeps a rebuild that the default settings already request.
                cs.ForceRebuild |= force_fullrebuild;
                cs.EnableQBinGeneration |= generate_qbin;

                cs.VerboseOutput = verbose;
                // Keeps the higher of the two levels, e.g. a default of Basic with --optimize=full
                // gives Full.
                cs.OptimizationLevel = Utils_II.Max(cs.OptimizationLevel, optimizationLevel);

                // Incremental build / Reference Caching 
                cs.EnableIncrementalCompilation = incremental_build;

                // Code Generation
                cs.KeepOutputInMemory = make_exe || make_lib || make_nativebin || transpile;
                // Assembly generation needs a concrete platform. When none is set, CPU gives CPU
                // only and GPU gives CPU plus CUDA; other preferences leave it Default.
                if (make_exe || make_lib)
                {
                    if (cs.PlatformTarget == PlatformTargets.Default)
                    {
                        switch (computationPreference)
                        {
                            case ComputationPreference.CPU: cs.PlatformTarget = PlatformTargets.CPU; break;
                            case ComputationPreference.GPU: cs.PlatformTarget = PlatformTargets.CPU | PlatformTargets.NVidia_CUDA; break;
                        }
                    }
                }
            }

            // back-ends
            if (use_llvm)
            {
                // All three back ends switch to LLVM together.
                cs.CPUBackEnd = CPUBackEndCompiler.LLVM;
                cs.CUDABackEnd = CUDABackEndCompiler.LLVM;
                cs.OpenCLBackEnd = OpenCLBackEndCompiler.LLVM;
            }

            // device config file
            if(device_config_file != null)
            {
                // A configuration file selects the 1.1 runtime target and then loads the device
                // settings into the same settings object.
                cs.RuntimeTarget = QuasarRuntimeTarget.Quasar_1_1;
                cs.LoadFromXmlConfigFile(device_config_file);
            }
            else if(te.ScalarType == Quasar.TypeSystem.ScalarTypes.Half && !compile_only)
            {
                // Half precision without a device file is allowed only for compile-only runs.
                throw new ApplicationException("Half-precision floating point format is only supported by the Hyperion engine!");
            }

            // Silent mode
            if (silent_mode)
                EnterSilentMode();

            // instantiate the Quasar platform compiler
            var compiler = new Compiler.Compiler(cs, Console.Out);

            // perform the actual compilation
            Computations.CoreUtils.Tic();
            // The timer covers only CompileFile. The reported line count is summed over every
            // module in the compiled pool.
            var pr = compiler.CompileFile(qModule);
            Computations.CoreUtils.Toc(string.Format("Compilation of {0} lines", pr.pool.Values.Sum(x => x.line_count)));


            // JSON output
            if (generate_json_output)
            {
                // Written to the current directory with a fixed name, replacing any earlier file.
                var outputFile = new StreamWriter("json_output.txt");
                var formatter = new Compiler.Formatters.JsonFormatter(outputFile);

                formatter.Write(pr);

                outputFile.Close();
            }

            // the compiler is no longer needed for interpretation
            if (production_mode)
                compiler.Dispose();


            // compile only?
            if (compile_only && !make_exe && !make_lib && !make_nativebin && !transpile)
                return;



            // create runtime configuration object
            RuntimeConfig rs;
            {
                // The enum-valued settings are stored as strings in the configuration and parsed
                // with the case-sensitive Enum.Parse, which throws ArgumentException on a name
                // that is not a member.
                rs = new RuntimeConfig
                {
                    TypeEnvironment = te,

                    EnableConcurrentKernelExecution = use_concurrentkernelexecution,

                    EnableOpenMP = ConfigurationSystem.Runtime["RUNTIME_OPENMP_ENABLE"],
                    EnableOpenGL = ConfigurationSystem.Runtime["USE_OPENGL"],

                    EnableCUDAPinnedHostMemory = ConfigurationSystem.Runtime["RUNTIME_CUDA_ENABLEPINNEDHOSTMEM"],
                    EnableBoundsChecks = ConfigurationSystem.Compiler["COMPILER_PERFORM_BOUNDSCHECKS"],
                    CUDAUnifiedMemoryMode = (Computations.Runtime.CUDAUnifiedMemoryModes)Enum.Parse(typeof(Computations.Runtime.CUDAUnifiedMemoryModes), (string)ConfigurationSystem.Runtime["RUNTIME_CUDA_UNIFIEDMEMORYMODE"]),
                    DefaultImageCodecProvider = (Computations.Runtime.DefaultImageCodecProvider)Enum.Parse(typeof(Computations.Runtime.DefaultImageCodecProvider), (string)ConfigurationSystem.Runtime["DEFAULT_IMAGECODEC_PROVIDER"]),
                    MaxConcurrentKernels = ConfigurationSystem.Runtime["RUNTIME_CUDA_MAXCONCURRENTKERNELS"],
                    MaxCPUThreads = ConfigurationSystem.Runtime["RUNTIME_OPENMP_MAXCPUTHREADS"],
                    GPUMemoryModel = (Computations.Runtime.GPUMemoryModel)Enum.Parse(typeof(Computations.Runtime.GPUMemoryModel), (string)ConfigurationSystem.Runtime["RUNTIME_GPU_MEMORYMODEL"]),
                    GPUSchedulingMode = (Computations.Runtime.GPUSchedulingMode)Enum.Parse(typeof(Computations.Runtime.GPUSchedulingMode), (string)ConfigurationSystem.Runtime["RUNTIME_GPU_SCHEDULINGMODE"]),
                    GPUReservedMemory = ConfigurationSystem.Runtime["RUNTIME_GPU_RESERVEDMEM"],
                    KernelDynamicMemory = ConfigurationSystem.Runtime["RUNTIME_KERNEL_DYNAMICMEMORY"],
                    KernelDynamicMemoryMaxBlocksize = ConfigurationSystem.Runtime["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"],
                    UseHW16bitFloatTextures = ConfigurationSystem.Runtime["RUNTIME_GPU_USEHW16BITFLOATTEXTURES"],
                    GLAntialiasingMode = (Computations.Runtime.GLAntialiasingModes)Enum.Parse(typeof(Computations.Runtime.GLAntialiasingModes), (string)ConfigurationSystem.Runtime["RUNTIME_OPENGL_ANTIALIASINGMODE"]),
                    LogFile = logFile,
                    EnableThermalThrottling = ConfigurationSystem.Runtime["RUNTIME_THERMALTHROTTLING_ENABLED"],
                    ThermalThrottlingTempThreshold = ConfigurationSystem.Runtime["RUNTIME_THERMALTHROTTLING_TEMPTHRESHOLD"],
                    DeviceMetricProfiling = ConfigurationSystem.Compiler["PROFILER_ENABLE_GLOBALDEVICEMETRICS"],
                    DeviceMetrics = ConfigurationSystem.Compiler["PROFILER_GLOBALDEVICEMETRICS"],
                    FFTPlanMaxCacheSize = ConfigurationSystem.Runtime["RUNTIME_FFT_PLAN_MAXCACHESIZE"]
                };
            }

            // ********************************
            // --- EXECUTE PROGRAM SECTION     ---
            // ********************************

            if (!compile_only)
            {
                // Debug output is tied to the source module's directory.
                RuntimeSystem.DebuggingDirectory = Path.GetDirectoryName(qModule);

                // Uses the Hyperion loader when a device file was given, otherwise the runtime's
                // default engine for the preference.
                ceng = CreateComputationEngine(cs.computationPreference, rs);


                // The new engine and its evaluation stack are handed to the core library before
                // any program code runs.
                CoreLibrary.run(ceng, ceng.EvaluationStack);
            }


            // interpretation
            if (production_mode)
            {
                // Disposing the interpreter at the end of this block also disposes the engine it
                // was given.
                using (var di = new DirectInterpreter(pr, ceng))
                {
                    // Must run after the interpreter exists and before the program starts, so the
                    // stubs are in place for the first GUI call.
                    if (silent_mode)
                        SilentModeOverrideGUIFunctions(ceng);

                    Computations.CoreUtils.Tic();

                    // objective #1: execute program
                    if (profile)
                    {
                        var profile_gpuapi = ConfigurationSystem.Compiler["PROFILER_ENABLE_CUDAPROFILINGTOOLS"];
                        // A custom factory wins first. Otherwise, with no output file the console
                        // profiler is used, and with one the CUDA-tools setting picks the CUPTI
                        // profiler or the extended profiler. E.g. "--profile=run1" with that
                        // setting off uses ExtendedProfiler, saved later as run1.qprof.
                        di.Profiler = (create_custom_profiler != null)
                                    ? create_custom_profiler(ceng)
                                    : profile_output_file == null
                                    ? new CmdLineProfiler(ceng)
                                    : profile_gpuapi
                                    ? (Profiler.ProfilerBase)new Profiler.CUPTIEventProfiler(ceng)
                                    : (Profiler.ProfilerBase)new Profiler.ExtendedProfiler(ceng);

                        // When several modes are given, the precedence is profile, then tuning,
                        // then accuracy, then leak detection, then a plain run.
                        di.RunProfiled();
                    }
                    else if (auto_tuning)
                    {
                        di.Profiler = new AutoTuner(di);
                        di.RunProfiled();
                    }
                    else if (accuracy_profiling)
                    {
                        di.Profiler = new AccuracyProfiler(di);
                        di.RunProfiled();
                    }
                    else if (detect_memleaks)
                    {
                        di.Profiler = new MemLeakDetector(ceng);
                        di.RunProfiled();
                    }
                    else
                    {
                        // Runs the top-level statements; main, if any, is called separately below.
                        di.Run();
                    }


                    QLambdaExpression qfun;
                    // With a remote host, main runs there instead of locally. The finally block
                    // releases both remote references, unloads native modules and stops the timer,
                    // and the method then returns without calling main locally or printing a
                    // profiling report.
                    if(remote_host != null && di.FunctionExists("main", out qfun))
                    {
                        // connect to remote host
                        var host = RemotingAPI.remote_connect(remote_host);

                        // obtain remote reference to 'main'
                        var mainFunc = (QLambdaExpression)RemotingAPI.remote_func(host, qfun);
                        try
                        {
                            mainFunc.Invoke();
                            WaitTillFinished();
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        finally
                        {
                            CoreLibrary.Release(mainFunc);
                            CoreLibrary.Release(host);

                            // Unloading native modules here matches the final reset of the local
                            // path, because the return skips that reset.
                            di.Reset(DirectInterpreter.ResetModes.UnloadNativeModules | DirectInterpreter.ResetModes.Default | DirectInterpreter.ResetModes.Default);

                            CoreUtils.Toc("Program execution");
                        }
                        return;
                    }


                    // objective #2: run the main function, if exists
                    if (di.FunctionExists("main", out qfun))
                        di.EvaluateFunctionCall(
                            "main",
                            RuntimeSystem.GetProgramArguments(program_arguments.Skip(1).ToArray())
                        );

                    // Objective #3: report profiling info
                    try
                    {
                        // Waits for outstanding device work. A failure is only printed, so the
                        // resets and termination checks below still run.
                        WaitTillFinished();

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    // The interpreter is reset before the report, and the report is printed or
                    // saved by PrintProfilingReport according to the profiler's type.
                    if (profile || detect_memleaks || auto_tuning || accuracy_profiling)
                    {
                        // Resetting first means the report is produced after the program's runtime
                        // state has been cleared.
                        di.Reset(Interpreter.DirectInterpreter.ResetModes.Default);
                        var profiler = di.Profiler;
                        PrintProfilingReport(qModule, profiler);
                    }


                    // objective #4: reset all GPU, program, and DSL reductions
                    di.Reset(Interpreter.DirectInterpreter.ResetModes.Default);
                    {
                        // Termination checks run between the default reset and the final reset,
                        // which also unloads native modules.
                        RuntimeSystem.TerminationChecks();
                    }
                    di.Reset(Interpreter.DirectInterpreter.ResetModes.UnloadNativeModules | Interpreter.DirectInterpreter.ResetModes.Default);


                    // Stops the timer started before the program ran, so the printed time covers
                    // execution, main and clean-up.
                    Computations.CoreUtils.Toc("Program execution");
                }
            }
            else
            {
                // Reached when code is generated instead of interpreted. The compiler was kept
                // alive for this, because production_mode was false.
                if (make_exe || make_lib)
                {
                    Console.WriteLine("Quasar CIL compiler. (C) 2012-{0} Renreno.", DateTime.Now.Year);

                    // build CIL edition
                    var cilBackend = new Compiler.Backends.CIL.CILBackend(generateAssembly: true);
                    // make_exe gives an executable, otherwise a class library.
                    var cg = new CodeGenerator(compiler, cilBackend, make_exe ? CodeGeneratorTarget.Executable : make_lib ? CodeGeneratorTarget.ClassLibrary : CodeGeneratorTarget.Auto);
                    cg.Compile(pr, ModuleTypes.SourceCodeModule);
                    

                    Profiler.ProfilerBase profiler = null;

                    // The leak detector exists only for the report. PrintProfilingReport does
                    // nothing when the profiler is null, because none of its type tests match
                    // null.
                    if (detect_memleaks)
                        profiler = new MemLeakDetector(ceng);

                    if (make_exe)
                    {
                        if (!compile_only)
                        {
                            // The built executable runs in-process only for make_exe without
                            // --compile_only; a library is built and never run.
                            cg.Run(ceng, silent_mode ? RunFlags.SilentMode : RunFlags.None);
                            PrintProfilingReport(qModule, profiler);
                        }
                    }

                    WaitTillFinished();

                    // Libraries skip the termination checks because nothing was executed.
                    if (!make_lib)
                        RuntimeSystem.TerminationChecks();
                    // no interpreter owns the engine here (one that does disposes it, ending the
                    // worker threads of a device engine, which would otherwise keep the process)
                    ceng?.Dispose();
                }


                // native compiler
                else if (make_nativebin || transpile)
                {                 
                    // create and execute C++ file
                    Console.WriteLine("Quasar high-level native compiler. (C) 2012-{0} Renreno.", DateTime.Now.Year);
                    // One profiling mode is passed, with the precedence execution time, then
                    // accuracy, then leaks, then none.
                    var cppBackend = new Compiler.Backends.Cpp.HLCppBackend(compiler, make_nativebin, transpile, transpile_output_file,
                        profile ? ProfilingModes.ExecutionTime
                        : accuracy_profiling ? ProfilingModes.Accuracy
                        : detect_memleaks ? ProfilingModes.MemLeaks
                        : ProfilingModes.None,
                        transpiling_options);
                              
                    cppBackend.CustomOutputSourceCodeFileNameSet = true;

                    // A native build produces an executable; transpiling produces only source
                    // code.
                    var generator = new CodeGenerator(compiler, cppBackend, make_nativebin ? CodeGeneratorTarget.Executable : CodeGeneratorTarget.SourceCode);
                    try
                    {
                        generator.Compile(pr, ModuleTypes.SourceCodeModule);
                    }
                    catch (Exception e)
                    {
                        // Any generator failure is rethrown as a CompilerException with an empty
                        // line range, so Main reports it as "Compilation failed" with the
                        // CompilationFailure exit code.
                        throw new CompilerException(pr.module_name, LineNumberRange.Empty, e.Message, null);
                    }

                    // if specified, execute the resulting object
                    if (!compile_only)
                        generator.Run(computationEngine: ceng, flags: silent_mode ? RunFlags.SilentMode : RunFlags.None);
                }
            }
        }



        /// <summary>
        /// Acts on the profiler's runtime type, and a null profiler matches no branch. The
        /// AutoTuner branch is tested before the ExtendedProfiler branch, and the tuner's output is
        /// saved through an ExtendedProfiler cast.
        /// </summary>
        private static void PrintProfilingReport(string qModule, Profiler.ProfilerBase profiler)
        {
            if (profiler is Profiler.CmdLineProfiler)
            {
                ((Profiler.CmdLineProfiler)profiler).PrintReport();
            }
            else if (profiler is AutoTuner)
            {
                // save .qprof file
                if (profile_output_file == null)
                    profile_output_file = Path.GetFileNameWithoutExtension(qModule);


                // save .csv output
                var outputFile_csv = Path.Combine(Directory.GetCurrentDirectory(), profile_output_file + ".csv");
                // With no output name, the module's name is used as the base, e.g. "anisodiff.q"
                // gives anisodiff.csv and anisodiff.qprof in the current directory.
                var outputFile_qprof = Path.Combine(Directory.GetCurrentDirectory(), profile_output_file + ".qprof");
                ((Profiler.AutoTuner)profiler).PrintReport(outputFile_csv);
                Console.WriteLine("Saved " + outputFile_csv + ".");
                ((Profiler.ExtendedProfiler)profiler).Save(profile_output_file + ".qprof");
                Console.WriteLine("Saved " + outputFile_qprof + ".");
            }
            else if (profiler is ExtendedProfiler)
            {
                // The default extension is added only when the name has none, e.g. "run1" becomes
                // "run1.qprof" while "run1.dat" stays as is. The size of the written file is then
                // printed.
                if (Path.GetExtension(profile_output_file) == string.Empty)
                    profile_output_file += ".qprof";

                Console.WriteLine("Writing profiling output to {0}", profile_output_file);
                ((Profiler.ExtendedProfiler)profiler).Save(profile_output_file);
                Console.WriteLine("Success: {0} bytes written!", (new FileInfo(profile_output_file)).Length);
            }
            else if (profiler is AccuracyProfiler)
            {
                // Same rule with ".qacc", e.g. the default "profile_accuracy" becomes
                // "profile_accuracy.qacc".
                if (Path.GetExtension(profile_output_file) == string.Empty)
                    profile_output_file += ".qacc";

                Console.WriteLine("Writing accuracy profiling output to {0}", profile_output_file);
                ((Profiler.AccuracyProfiler)profiler).Save(profile_output_file);
                Console.WriteLine("Success: {0} bytes written!", (new FileInfo(profile_output_file)).Length);
            }
            else if (profiler is MemLeakDetector)
            {
                ((Profiler.MemLeakDetector)profiler).PrintReport();
            }                
        }
        


        /// <summary>
        /// A device configuration file always overrides the preference.
        /// </summary>
        public static IComputationEngine CreateComputationEngine(ComputationPreference computationPreference, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            if (device_config_file != null)
                return CreateHyperionComputationEngine(device_config_file, runtimeSettings);
            else
                return RuntimeSystem.CreateComputationEngine(computationPreference, runtimeSettings);
        }
        

        private static Computations.IComputationEngine CreateHyperionComputationEngine(string configFile, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            // complete file name, if missing.
            // we're lenient here and allow specification of file names missing the .device.XML extension,
            // although it is actually specified within the name.
            var paths = new List<string>();
            // ".device.xml" is appended to a name without an extension, so "--dev=cuda0" looks for
            // "cuda0.device.xml" in the listed directories.
            var file = Path.GetExtension(configFile) == string.Empty ? string.Format("{0}.device.xml", configFile) : configFile;
            // Receives the directory kind in which the file was found.
            RuntimeSystem.LocateFileDirs ld;

            // file is passed by reference, and the value it holds after the search is the path
            // that gets loaded.
            if (!RuntimeSystem.LocateFile(ref file, ref paths, RuntimeSystem.LocateFileDirs.AssemblyDirectory |
                                                                RuntimeSystem.LocateFileDirs.StartupDirectory |
                                                                RuntimeSystem.LocateFileDirs.BaseDirectory |
                                                                RuntimeSystem.LocateFileDirs.StartupDirectory |
                                                                RuntimeSystem.LocateFileDirs.ApplicationDirectory, out ld))
            {
                // The message shows only the file name, not the directories that were searched.
                throw new InvalidOperationException(String.Format("Could not find device config file '{0}'!", Path.GetFileName(file)));
            }
            else
            {
                // load Hyperion engine
                return HyperionEngine.Devices.DeviceConfigManager.CreateComputationEngineFromXmlConfig(file, runtimeSettings);
            }
        }

        /// <summary>
        /// Calls to this method are compiled only where DEBUG is defined. When NVAPI is present it
        /// never returns, printing the usage and active sensor temperatures of each GPU once per
        /// second; otherwise it prints a single notice.
        /// </summary>
        [Conditional("DEBUG")]
        public static void HardwareMonitor()
        {
            if (Hardware.NVAPI.IsAvailable)
            {
                while (true)
                {
                    // Room for up to 16 GPU handles; the enumeration call stores the actual count
                    // in z.
                    var all = (Hardware.NVAPI.PhysicalGpuHandle[])Array.CreateInstance(typeof(Hardware.NVAPI.PhysicalGpuHandle), 16);
                    var thermalSettings = new Hardware.NVAPI.GPUThermalSettings();
                    var usage = new Hardware.NVAPI.Usages();
                    int z;
                    // Each NVAPI structure gets its version field set before it is passed to a
                    // query.
                    usage.Version = Hardware.NVAPI.GPU_USAGES_VER;
                    usage.Usage = new UInt32[33];
                    thermalSettings.Version = Hardware.NVAPI.GPU_THERMAL_SETTINGS_VER;
                    Hardware.NVAPI.EnumPhysicalGPUs.Invoke(all, out z);
                    for (int i = 0; i < z; i++)
                    {

                        Hardware.NVAPI.GPU_GetThermalSettings.Invoke(all[i], 0, ref thermalSettings);
                        usage.Usage[0] = Hardware.NVAPI.GPU_USAGES_VER;
                        Hardware.NVAPI.GPU_GetUsages.Invoke(all[i], ref usage);
                        Console.WriteLine("GPU #{0} usage: {1}%", i, usage.Usage[2]);
                        foreach (var sensor in thermalSettings.Sensor)
                            if (sensor.Controller != Hardware.NVAPI.ThermalController.NONE)
                                Console.WriteLine("GPU #{0} temperature: {1}: {2}°", i, sensor.Controller, sensor.CurrentTemp);
                    }
                    Thread.Sleep(1000);
                }
            }
            Console.WriteLine("NVAPI not available!");
        }

        /// <summary>
        /// Repeats Main's start-up because it is the server's own entry path. Each thread gets its
        /// own runtime context, and the connection filter comes from configuration, with local mode
        /// forcing local-only connections.
        /// </summary>
        public static void RunServer(bool runLocalServer, int? port)
        {
            RuntimeSystem.Initialize();

            CheckRegistry();
            CompilerSystem.Initialize();

            RuntimeSystem.UseRuntimeContextPerThread = true;

            var filter = ServerIncomingConnectionFilter.Parse(ConfigurationSystem.Compiler["SERVER_CONNECTIONFILTER"]);

            // allow localhost connections only?
            if (runLocalServer)
                filter.filterMode = ServerIncomingConnectionFilterModes.AcceptLocalOnly;

            // start server
            Server.Run(filter, port);

            // notify the launching process, if any
            EventWaitHandle sync;
            // A local server started with a port opens the event named after that port, e.g. port
            // 5555 gives "Quasar/IPC/Start/5555", and signals it so the launching process can
            // continue. OpenExisting throws if no such event exists.
            if (runLocalServer && port != null)
            {
                sync = EventWaitHandle.OpenExisting("Quasar/IPC/Start/" + port.Value);
                sync.Set();
            }
            else sync = new ManualResetEvent(false);

            // hang thread until remoting app unloads
            Thread.Sleep(1000);
            // In the non-local case the private event is never set here, so this call keeps the
            // main thread parked while the server runs.
            sync.WaitOne();
        }

        /// <summary>
        /// Blocks until the runtime reports that all outstanding work has finished.
        /// </summary>
        public static void WaitTillFinished()
        {
            RuntimeSystem.WaitTillFinished();
        }
    }
}
