using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.CUDA;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;

namespace Quasar
{
    /// <summary>
    /// Process-wide state of the Quasar runtime: platform detection, file and module location,
    /// console redirection, the GTK message loop, the per-thread object slots and the creation of
    /// computation engines.
    /// </summary>
    public static partial class RuntimeSystem
    {
        #region Enums

        /// <summary>
        /// Operating system family the runtime is running on. The values are passed to native
        /// hosts (CPUInfo.platform), so existing numbers must stay.
        /// </summary>
        public enum Platforms : int
        {
            Windows = 0,
            Unix = 1,
            MacOS = 2,
            LinuxArm = 3
        }

        /// <summary>
        /// Kind of computation engine that CreateComputationEngine builds.
        /// </summary>
        public enum ComputationPreference
        {
            /// <summary>
            /// No preference: the GPU when CUDA reports a device, the CPU otherwise.
            /// </summary>
            None = 0,
            /// <summary>
            /// The (multi-threaded) CPU engine.
            /// </summary>
            CPU,
            /// <summary>
            /// The CUDA engine; falls back to the CPU engine when CUDA has no device.
            /// </summary>
            GPU,
            /// <summary>
            /// CPU and OpenCL targets, run through a Hyperion device configuration.
            /// </summary>
            GenericCPU_CUDA_OpenCL,
            /// <summary>
            /// The CPU engine with OpenMP disabled (one thread).
            /// </summary>
            SingleThreaded,
            /// <summary>
            /// A device described by a Hyperion device configuration file (*.device.xml).
            /// </summary>
            PreferDevice
        }

        /// <summary>
        /// Directories searched by LocateFile; the value returned through foundInDir holds the
        /// one flag of the directory where the file was found.
        /// </summary>
        [Flags]
        public enum LocateFileDirs
        {
            None = 0,
            /// <summary>The name as given (relative names against the current directory).</summary>
            FullPath = 0x1,
            /// <summary>The directory of the Quasar runtime assemblies.</summary>
            AssemblyDirectory = 0x2,
            /// <summary>The per-user Quasar application directory.</summary>
            ApplicationDirectory = 0x4,
            /// <summary>The Quasar installation directory (QUASAR_PATH).</summary>
            BaseDirectory = 0x8,
            /// <summary>The directory of the program being run and the directory the process started in.</summary>
            StartupDirectory = 0x10,
            /// <summary>The module (library) directories, the directories listed in QUASAR_PATH and the
            /// per-user application directory (where --install writes the device files).</summary>
            QuasarSystemDir = 0x20,
            All = FullPath | AssemblyDirectory | ApplicationDirectory | BaseDirectory | StartupDirectory | QuasarSystemDir
        }

        /// <summary>
        /// Slots of the thread-pool object table with a fixed meaning.
        /// </summary>
        public enum WifInfo
        {
            CURRENT_COMPUTATION_ENGINE = 5
        }

        /// <summary>
        /// OpenGL implementation details, as reported by the driver.
        /// </summary>
        public struct OpenGlInfo
        {
            public Version version;
            public string vendor;
            public string renderer;
        }

        #endregion

        #region Fields

        private const int NumThreadPoolSlots = 16;
        private static readonly object syncRoot = new object();
        private static bool isInitialized;
        private static Thread mainThread;
        private static string startupDirectory;
        private static string moduleDir;
        private static Platforms? platform;
        private static bool? gtkInitialized;
        private static OpenGlInfo? openGlInfo;
        private static int inMessageLoop;
        private static global::Quasar.Resources.ResourceManager resources;
        private static readonly object[] globalSlots = new object[NumThreadPoolSlots];
        [ThreadStatic]
        private static object[] threadSlots;
        private static readonly List<Gtk.Window> windows = new List<Gtk.Window>();
        private static readonly Dictionary<ConsoleTypes, List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>>> consoleListeners =
            new Dictionary<ConsoleTypes, List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>>>();

        /// <summary>
        /// The arguments given to the program after the name of the .q file (the first entry is
        /// the .q file itself).
        /// </summary>
        public static string[] program_arguments = new string[0];

        /// <summary>
        /// Ordinal of the CUDA device used by CreateComputationEngine.
        /// </summary>
        public static int default_computation_device_ordinal;

        /// <summary>
        /// When true, no windows (imshow, plot, ...) are shown.
        /// </summary>
        public static bool SilentMode { get; set; }

        /// <summary>
        /// When true, every thread has its own runtime context (thread-pool object slots);
        /// otherwise all threads share one context.
        /// </summary>
        public static bool UseRuntimeContextPerThread { get; set; }

        /// <summary>
        /// Directory of the program being run (or debugged); searched by LocateFile.
        /// </summary>
        public static string DebuggingDirectory { get; set; }

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes the runtime system: records the main thread, routes the console through
        /// the console listeners and loads the runtime configuration. Later calls do nothing.
        /// </summary>
        public static void Initialize()
        {
            lock (syncRoot)
            {
                if (isInitialized)
                    return;
                isInitialized = true;
            }

            mainThread = Thread.CurrentThread;
            startupDirectory = Environment.CurrentDirectory;

            Console.SetOut(TextWriter.Synchronized(new ConsoleRedirector(ConsoleTypes.Output, Console.Out)));
            Console.SetError(TextWriter.Synchronized(new ConsoleRedirector(ConsoleTypes.Error, Console.Error)));

            ConfigurationSystem.LoadConfigurationFile(typeof(RuntimeSystem).Assembly, "Quasar.Runtime.Properties", "Quasar.Runtime.config.xml");
        }

        /// <summary>
        /// Initializes GTK# once; returns false when no display is available.
        /// </summary>
        public static bool InitializeGtk()
        {
            lock (syncRoot)
            {
                if (gtkInitialized == null)
                {
                    if (Platform != Platforms.Windows && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                        gtkInitialized = false;
                    else
                    {
                        string[] args = new string[0];
                        gtkInitialized = Gtk.Application.InitCheck("Quasar", ref args);
                    }
                    if (mainThread == null)
                        mainThread = Thread.CurrentThread;
                }
                return gtkInitialized.Value;
            }
        }

        /// <summary>
        /// Adds the GTK# assemblies the runtime uses (gtk, gdk, glib, atk, pango, cairo) to a list
        /// of assembly references, for compiling programs that use the runtime.
        /// </summary>
        public static void AddGtkDependencies(System.Collections.Specialized.StringCollection referencedAssemblies)
        {
            foreach (var type in new[] { typeof(Gtk.Widget), typeof(Gdk.Pixbuf), typeof(GLib.Object), typeof(Atk.Object), typeof(Pango.Layout), typeof(Cairo.Context) })
            {
                string location = type.Assembly.Location;
                if (!referencedAssemblies.Contains(location))
                    referencedAssemblies.Add(location);
            }
        }

        /// <summary>
        /// Returns true when GTK# windows can be shown (a display is available and GTK initialized).
        /// </summary>
        public static bool SupportsGTK()
        {
            return InitializeGtk();
        }

        #endregion

        #region Platform

        /// <summary>
        /// The operating system family.
        /// </summary>
        public static Platforms Platform
        {
            get
            {
                if (platform == null)
                {
                    switch (Environment.OSVersion.Platform)
                    {
                        case PlatformID.MacOSX:
                            platform = Platforms.MacOS;
                            break;
                        case PlatformID.Unix:
                            platform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Platforms.MacOS : Platforms.Unix;
                            break;
                        default:
                            platform = Platforms.Windows;
                            break;
                    }
                }
                return platform.Value;
            }
        }

        /// <summary>
        /// True when running on the Mono runtime.
        /// </summary>
        public static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// True on ARM processors.
        /// </summary>
        public static bool IsARM()
        {
            var arch = RuntimeInformation.ProcessArchitecture;
            return arch == Architecture.Arm || arch == Architecture.Arm64;
        }

        /// <summary>
        /// True when the process runs in a remote session (Windows terminal server, or an SSH
        /// login or a session without a display elsewhere), where OpenGL acceleration and the GUI
        /// event loop are not available.
        /// </summary>
        public static bool IsTerminalServerSession()
        {
            if (Platform == Platforms.Windows)
                return System.Windows.Forms.SystemInformation.TerminalServerSession;
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION")) ||
                   !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CLIENT")) ||
                   string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
        }

        /// <summary>
        /// True on the thread that initialized the runtime system (the GUI thread).
        /// </summary>
        public static bool IsMainThread()
        {
            return mainThread == null || mainThread == Thread.CurrentThread;
        }

        /// <summary>
        /// File extension of native modules for the given precision, for example ".64D.so"
        /// (64-bit, double precision, Linux).
        /// </summary>
        public static string GetNativeDllExtension(ScalarTypes scalarType)
        {
            string ext = Platform == Platforms.MacOS ? ".dylib" : Platform == Platforms.Unix ? ".so" : ".dll";
            return string.Format(".{0}{1}{2}", 8 * IntPtr.Size, TypeEnvironment.GetSuffix(scalarType), ext);
        }

        /// <summary>
        /// The date the runtime assembly was built.
        /// </summary>
        public static DateTime GetBuildDate()
        {
            return File.GetLastWriteTime(typeof(RuntimeSystem).Assembly.Location);
        }

        /// <summary>
        /// Prints the version of the runtime, the platform and the CPU, and with verbose set the
        /// CUDA devices.
        /// </summary>
        public static void PrintVersionInfo(bool verbose = false)
        {
            var asm = typeof(RuntimeSystem).Assembly.GetName();
            Console.WriteLine("Quasar runtime {0} - build date {1:yyyy/MM/dd} - {2}-bit", asm.Version, GetBuildDate(), 8 * IntPtr.Size);
            Console.WriteLine("Platform: {0} ({1}){2}", Platform, Environment.OSVersion.VersionString, IsMono() ? " - Mono" : string.Empty);
            Console.WriteLine("CPU: {0} ({1} cores)", CpuMgr.ProcessorName, Environment.ProcessorCount);
            if (CuMgr.NumDevices == 0)
                Console.WriteLine("CUDA: no device found");
            else if (verbose)
                CuMgr.PrintVersion();
            else
                Console.WriteLine("CUDA: {0} device(s), version {1}", CuMgr.NumDevices, CuMgr.CUDAVersion);
        }

        #endregion

        #region Directories

        /// <summary>
        /// The Quasar installation directory: QUASAR_PATH when set, otherwise the directory of
        /// the runtime assembly.
        /// </summary>
        public static string BaseDirectory
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("QUASAR_PATH");
                if (!string.IsNullOrEmpty(path))
                {
                    path = path.Split(Path.PathSeparator).FirstOrDefault(Directory.Exists);
                    if (path != null)
                        return Path.GetFullPath(path);
                }
                return GetAssemblyDir();
            }
        }

        /// <summary>
        /// The current working directory.
        /// </summary>
        public static string CurrentDirectory
        {
            get { return Environment.CurrentDirectory; }
            set { Environment.CurrentDirectory = value; }
        }

        /// <summary>
        /// The module directories, separated by ';' (relative ones are relative to the
        /// BaseDirectory). Defaults to QUASAR_MODULE_DIR, or "Library".
        /// </summary>
        public static string ModuleDir
        {
            get
            {
                if (moduleDir == null)
                {
                    string env = Environment.GetEnvironmentVariable("QUASAR_MODULE_DIR");
                    moduleDir = string.IsNullOrEmpty(env) ? "Library" : env;
                }
                return moduleDir;
            }
            set { moduleDir = value; }
        }

        /// <summary>
        /// Enumerates the entries of ModuleDir.
        /// </summary>
        public static IEnumerable<string> EnumModuleDirs()
        {
            return ModuleDir.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim());
        }

        /// <summary>
        /// Directory of the Quasar runtime assembly (and its sibling assemblies).
        /// </summary>
        public static string GetAssemblyDir()
        {
            return Path.GetDirectoryName(Path.GetFullPath(typeof(RuntimeSystem).Assembly.Location));
        }

        /// <summary>
        /// The per-user application directory (created when missing), or null when it cannot be
        /// created.
        /// </summary>
        public static string GetApplicationDir()
        {
            return EnsureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quasar"));
        }

        /// <summary>
        /// The machine-wide Quasar directory holding shared configuration files.
        /// </summary>
        public static string GetCommonDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quasar");
        }

        /// <summary>
        /// The per-user cache directory (created when missing).
        /// </summary>
        public static string GetCacheDir()
        {
            string root = Platform == Platforms.Windows ? null : Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrEmpty(root))
                root = Platform == Platforms.Windows
                    ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".cache");
            return EnsureDirectory(Path.Combine(root, "Quasar")) ?? Path.GetTempPath();
        }

        /// <summary>
        /// The directory for intermediate files (generated sources, native modules), created
        /// when missing.
        /// </summary>
        public static string GetIntermediateDir()
        {
            return EnsureDirectory(Path.Combine(GetCacheDir(), "intermediate")) ?? Path.GetTempPath();
        }

        private static string EnsureDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return path;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Directories searched for native libraries: the assembly directory, the module
        /// directories and the system library path.
        /// </summary>
        public static IEnumerable<string> GetDllSearchDirectories()
        {
            var dirs = new List<string> { GetAssemblyDir() };
            dirs.AddRange(EnumModuleDirs().Select(d => Path.Combine(BaseDirectory, d)));
            string path = Environment.GetEnvironmentVariable(Platform == Platforms.Windows ? "PATH" : Platform == Platforms.MacOS ? "DYLD_LIBRARY_PATH" : "LD_LIBRARY_PATH");
            if (!string.IsNullOrEmpty(path))
                dirs.AddRange(path.Split(Path.PathSeparator));
            return dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct();
        }

        /// <summary>
        /// The Hyperion device configuration files (*.device.xml) in the application and
        /// assembly directories.
        /// </summary>
        public static IEnumerable<string> GetHyperionDeviceConfigFiles()
        {
            return new[] { GetApplicationDir(), GetAssemblyDir() }
                .Where(d => d != null && Directory.Exists(d)).Distinct()
                .SelectMany(d => Directory.GetFiles(d, "*.device.xml").OrderBy(f => f, StringComparer.Ordinal));
        }

        /// <summary>
        /// The file name part of a path. With osAgnostic set, both '/' and '\' separate
        /// directories, whatever the platform.
        /// </summary>
        public static string GetFileName(string path, bool osAgnostic)
        {
            if (path == null || !osAgnostic)
                return Path.GetFileName(path);
            int i = path.LastIndexOfAny(new[] { '/', '\\' });
            return i < 0 ? path : path.Substring(i + 1);
        }

        /// <summary>
        /// The directory part of a path. With osAgnostic set, both '/' and '\' separate
        /// directories, whatever the platform.
        /// </summary>
        public static string GetDirectoryName(string path, bool osAgnostic)
        {
            if (path == null || !osAgnostic)
                return Path.GetDirectoryName(path);
            int i = path.LastIndexOfAny(new[] { '/', '\\' });
            return i < 0 ? string.Empty : path.Substring(0, i);
        }

        #endregion

        #region File and module location

        /// <summary>
        /// Looks for a file in the directories selected by dirs, in this order: the name as
        /// given, the startup directories, the assembly directory, the application directory,
        /// the base directory and the module directories. On success fileName is replaced by the
        /// full path and foundInDir tells where it was found; searchedDirs receives every
        /// directory that was looked in.
        /// </summary>
        public static bool LocateFile(ref string fileName, ref List<string> searchedDirs, LocateFileDirs dirs, out LocateFileDirs foundInDir)
        {
            foundInDir = LocateFileDirs.None;
            if (searchedDirs == null)
                searchedDirs = new List<string>();
            if (string.IsNullOrEmpty(fileName))
                return false;

            if (dirs.HasFlag(LocateFileDirs.FullPath) && File.Exists(fileName))
            {
                fileName = Path.GetFullPath(fileName);
                foundInDir = LocateFileDirs.FullPath;
                return true;
            }
            // A rooted name that does not exist is looked up by its bare file name.
            string name = Path.IsPathRooted(fileName) ? Path.GetFileName(fileName) : fileName;

            foreach (var candidate in EnumSearchDirectories(dirs))
            {
                if (candidate.Value == null || searchedDirs.Contains(candidate.Value))
                    continue;
                searchedDirs.Add(candidate.Value);
                string path = Path.Combine(candidate.Value, name);
                if (File.Exists(path))
                {
                    fileName = Path.GetFullPath(path);
                    foundInDir = candidate.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for a file in all known directories. searchedDirs receives the directories that
        /// were looked in, separated by newlines.
        /// </summary>
        public static bool LocateFile(ref string fileName, ref string searchedDirs)
        {
            var dirList = new List<string>();
            LocateFileDirs foundInDir;
            bool found = LocateFile(ref fileName, ref dirList, LocateFileDirs.All, out foundInDir);
            searchedDirs = string.Join("\n", dirList);
            return found;
        }

        /// <summary>
        /// Looks for a file in all known directories; searchedDirs receives the directories that
        /// were looked in.
        /// </summary>
        public static bool LocateFile(ref string fileName, ref List<string> searchedDirs)
        {
            LocateFileDirs foundInDir;
            return LocateFile(ref fileName, ref searchedDirs, LocateFileDirs.All, out foundInDir);
        }

        private static IEnumerable<KeyValuePair<LocateFileDirs, string>> EnumSearchDirectories(LocateFileDirs dirs)
        {
            if (dirs.HasFlag(LocateFileDirs.StartupDirectory))
            {
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.StartupDirectory, DebuggingDirectory);
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.StartupDirectory, startupDirectory ?? Environment.CurrentDirectory);
            }
            if (dirs.HasFlag(LocateFileDirs.AssemblyDirectory))
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.AssemblyDirectory, GetAssemblyDir());
            if (dirs.HasFlag(LocateFileDirs.ApplicationDirectory))
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.ApplicationDirectory, GetApplicationDir());
            if (dirs.HasFlag(LocateFileDirs.BaseDirectory))
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.BaseDirectory, BaseDirectory);
            if (dirs.HasFlag(LocateFileDirs.QuasarSystemDir))
            {
                foreach (var d in EnumModuleDirs())
                    yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.QuasarSystemDir, Path.GetFullPath(Path.Combine(BaseDirectory, d)));
                string env = Environment.GetEnvironmentVariable("QUASAR_PATH");
                if (!string.IsNullOrEmpty(env))
                    foreach (var d in env.Split(Path.PathSeparator).Where(d => d.Length > 0))
                        yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.QuasarSystemDir, Path.GetFullPath(d));
                yield return new KeyValuePair<LocateFileDirs, string>(LocateFileDirs.QuasarSystemDir, GetApplicationDir());
            }
        }

        /// <summary>
        /// Finds a module (a .q file or library) imported by a program: first next to the
        /// program, then as given, then in the startup, module, assembly and base directories.
        /// Returns the full path, or null (or throws FileNotFoundException) when not found.
        /// </summary>
        public static string ResolveModule(ICompiledProgram program, string fileName, bool throw_execption_if_not_found = false)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;

            var searched = new List<string>();
            if (program != null && !string.IsNullOrEmpty(program.module_path) && !Path.IsPathRooted(fileName))
            {
                string dir = Path.IsPathRooted(program.module_path) ? program.module_path : Path.Combine(BaseDirectory, program.module_path);
                string path = Path.Combine(dir, fileName);
                searched.Add(dir);
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }

            string file = fileName;
            LocateFileDirs foundInDir;
            if (LocateFile(ref file, ref searched, LocateFileDirs.FullPath | LocateFileDirs.StartupDirectory | LocateFileDirs.QuasarSystemDir |
                                                   LocateFileDirs.AssemblyDirectory | LocateFileDirs.BaseDirectory, out foundInDir))
                return file;

            if (throw_execption_if_not_found)
                throw new FileNotFoundException(string.Format("Module '{0}' not found! Searched in:\n{1}", fileName, string.Join("\n", searched)), fileName);
            return null;
        }

        /// <summary>
        /// Finds a native module (shared library): next to the calling module, in the module and
        /// assembly directories, the intermediate directory and the library path. On success
        /// fileName is replaced by the full path.
        /// </summary>
        public static bool ResolveNativeModule(ref string fileName, string callingModulePath)
        {
            if (File.Exists(fileName))
            {
                fileName = Path.GetFullPath(fileName);
                return true;
            }
            string name = Path.GetFileName(fileName);
            var dirs = new List<string>();
            if (!string.IsNullOrEmpty(callingModulePath))
                dirs.Add(Path.IsPathRooted(callingModulePath) ? callingModulePath : Path.Combine(BaseDirectory, callingModulePath));
            if (DebuggingDirectory != null)
                dirs.Add(DebuggingDirectory);
            dirs.AddRange(GetDllSearchDirectories());
            dirs.Add(GetIntermediateDir());

            foreach (var dir in dirs)
            {
                string path = Path.Combine(dir, name);
                if (File.Exists(path))
                {
                    fileName = Path.GetFullPath(path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How the runtime itself (Quasar.Runtime.dll, holding the core library) is imported as
        /// a module.
        /// </summary>
        public static ModuleImportInfo ModuleImportInfo
        {
            get { return ExpressionCompiler.GetModuleImportInfo(typeof(RuntimeSystem).Assembly.Location); }
        }

        #endregion

        #region Program arguments

        /// <summary>
        /// Converts command line arguments into values for the main function: numbers become
        /// scalars, other arguments strings. With asCellArray set, one value is returned: a cell
        /// array holding all arguments.
        /// </summary>
        public static QValue[] GetProgramArguments(string[] args, bool asCellArray = false)
        {
            var values = args.Select(a =>
            {
                double d;
                return double.TryParse(a, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)
                    ? new QValue(d) : new QValue(a);
            }).ToArray();

            if (!asCellArray)
                return values;

            var ce = CoreLibrary.ComputationEngine;
            if (ce == null)
                return new[] { new QValue(QValue.Types.QVT_VARIADIC_VALS, values) };
            foreach (var v in values)
                ce.EvaluationStack.Push(v);
            ce.ConstructCellMatrix(values.Length);
            return new[] { ce.EvaluationStack.Pop() };
        }

        #endregion

        #region Computation engines

        /// <summary>
        /// Creates a computation engine: a CuEngine for the GPU preferences when CUDA has a
        /// device, a CpuEngine otherwise.
        /// </summary>
        public static IComputationEngine CreateComputationEngine(ComputationPreference pref, RuntimeSettings runtimeSettings)
        {
            var device = new ComputationDeviceInfo { ordinal = default_computation_device_ordinal };
            return CreateComputationEngine(pref, ref device, runtimeSettings);
        }

        /// <summary>
        /// Creates a computation engine for the given device (its deviceConfigFile selects a
        /// Hyperion engine) and fills in the device description.
        /// </summary>
        public static IComputationEngine CreateComputationEngine(ComputationPreference pref, ref ComputationDeviceInfo device, RuntimeSettings runtimeSettings)
        {
            if ((pref == ComputationPreference.PreferDevice || pref == ComputationPreference.GenericCPU_CUDA_OpenCL) && device.deviceConfigFile == null)
            {
                device.deviceConfigFile = GetHyperionDeviceConfigFiles().ElementAtOrDefault(device.ordinal);
                if (device.deviceConfigFile == null)
                    throw new FileNotFoundException("No device configuration file (*.device.xml) found; run 'Quasar --install=hyperion' first.");
            }

            IComputationEngine engine;
            if (device.deviceConfigFile != null)
            {
                engine = QuasarHost.CreateHyperionComputationEngine(device.deviceConfigFile, runtimeSettings);
                device.target = ModuleTargets.Hyperion;
                device.name = device.shortName = engine.Name;
            }
            else if ((pref == ComputationPreference.GPU || pref == ComputationPreference.None) && CuMgr.NumDevices > 0)
            {
                if (device.ordinal < 0 || device.ordinal >= CuMgr.NumDevices)
                    throw new ArgumentOutOfRangeException("device", string.Format("CUDA device #{0} does not exist ({1} device(s) found)!", device.ordinal, CuMgr.NumDevices));
                engine = new CuEngine(device.ordinal, runtimeSettings);
                device.target = ModuleTargets.CUDA;
                device.name = device.shortName = engine.Name;
            }
            else
            {
                if (pref == ComputationPreference.SingleThreaded)
                    runtimeSettings.EnableOpenMP = false;
                engine = new CpuEngine(runtimeSettings, true);
                device.target = ModuleTargets.CPU;
                device.ordinal = 0;
                device.name = CpuMgr.ProcessorName;
                device.shortName = engine.Name;
                device.vendor = CpuMgr.GetCPUVendor();
                device.totalMemory = CpuMgr.GetTotalSystemMemory();
            }
            device.available = true;
            return engine;
        }

        #endregion

        #region Thread-pool objects

        /// <summary>
        /// Reads slot 'slot' of the runtime context (per thread when UseRuntimeContextPerThread is set).
        /// </summary>
        public static T GetThreadPoolObj<T>(int slot)
        {
            object[] slots = UseRuntimeContextPerThread ? threadSlots : globalSlots;
            return slots == null ? default(T) : (T)slots[slot];
        }

        /// <summary>
        /// Writes slot 'slot' of the runtime context (per thread when UseRuntimeContextPerThread is set).
        /// </summary>
        public static void SetThreadPoolObj<T>(int slot, T value)
        {
            if (UseRuntimeContextPerThread)
            {
                if (threadSlots == null)
                    threadSlots = new object[NumThreadPoolSlots];
                threadSlots[slot] = value;
            }
            else
                globalSlots[slot] = value;
        }

        #endregion

        #region Message loop and windows

        /// <summary>
        /// Processes the pending GTK events on the main thread. With queued set, the caller is
        /// waiting for queued work, so the thread yields when no event is pending.
        /// </summary>
        public static void HandleMessageLoop(bool queued)
        {
            bool handled = false;
            if (IsMainThread() && SupportsGTK())
            {
                while (Gtk.Application.EventsPending())
                {
                    Gtk.Application.RunIteration(false);
                    handled = true;
                }
            }
            else if (IsMainThread())
            {
                // Without a display, handlers posted with Gtk.Application.Invoke still wait in
                // GLib's default main context.
                while (GLib.MainContext.Pending())
                {
                    GLib.MainContext.Iteration(false);
                    handled = true;
                }
            }
            if (queued && !handled)
                Thread.Sleep(1);
        }

        /// <summary>
        /// Marks that an event handler runs from within the message loop.
        /// </summary>
        public static void PushInMessageLoop()
        {
            Interlocked.Increment(ref inMessageLoop);
        }

        /// <summary>
        /// Ends a PushInMessageLoop.
        /// </summary>
        public static void PopInMessageLoop()
        {
            Interlocked.Decrement(ref inMessageLoop);
        }

        /// <summary>
        /// True while an event handler runs from within the message loop.
        /// </summary>
        public static bool GetIsInMessageLoop()
        {
            return inMessageLoop > 0;
        }

        /// <summary>
        /// Runs a handler on the main (GUI) thread.
        /// </summary>
        public static void Invoke(EventHandler handler)
        {
            if (!IsMainThread() && SupportsGTK())
                Gtk.Application.Invoke(handler);
            else
                handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Registers a top-level window: WaitTillFinished waits until every registered window is
        /// closed.
        /// </summary>
        public static void RegisterWindow(Gtk.Window window)
        {
            lock (windows)
                windows.Add(window);
            window.Destroyed += (sender, e) =>
            {
                lock (windows)
                    windows.Remove(window);
            };
            window.DeleteEvent += (sender, e) => window.Destroy();
        }

        /// <summary>
        /// Closes every registered window.
        /// </summary>
        public static void CloseAll()
        {
            Gtk.Window[] open;
            lock (windows)
                open = windows.ToArray();
            foreach (var w in open)
                w.Destroy();
        }

        /// <summary>
        /// Runs the GTK main loop until all windows shown by the program are closed.
        /// </summary>
        public static void WaitTillFinished()
        {
            if (SilentMode || !SupportsGTK())
                return;
            while (true)
            {
                lock (windows)
                    if (windows.Count == 0)
                        break;
                Gtk.Application.RunIteration(true);
            }
            HandleMessageLoop(false);
        }

        /// <summary>
        /// Checks at program end: runs the finalizers of unreferenced objects (which release
        /// their native and device memory) and flushes the console.
        /// </summary>
        public static void TerminationChecks()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Console.Out.Flush();
            Console.Error.Flush();
        }

        /// <summary>
        /// Compacts the large object heap.
        /// </summary>
        public static void CollectLOH()
        {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
        }

        /// <summary>
        /// Shows an error message: a dialog when GTK is available, the console otherwise.
        /// </summary>
        public static void ShowErrorMsg(string message, string details)
        {
            if (SilentMode || !SupportsGTK())
            {
                Console.Error.WriteLine("Error: {0}{1}", message, string.IsNullOrEmpty(details) ? string.Empty : " - " + details);
                return;
            }
            using (var dlg = new Gtk.MessageDialog(null, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Ok, "{0}", message))
            {
                if (!string.IsNullOrEmpty(details))
                    dlg.SecondaryText = details;
                dlg.Run();
                dlg.Destroy();
            }
        }

        /// <summary>
        /// Asks the user for a file to save to. fileName holds the initial name and receives the
        /// chosen one; defaultExtension is appended when the chosen name has no extension.
        /// Returns false when the dialog is cancelled.
        /// </summary>
        public static bool ShowSaveFileDialog(string title, Gtk.FileFilter[] filters, string defaultExtension, ref string fileName, Gtk.Window parent)
        {
            if (!SupportsGTK())
                return false;
            var dlg = new Gtk.FileChooserDialog(title, parent, Gtk.FileChooserAction.Save,
                Gtk.Stock.Cancel, Gtk.ResponseType.Cancel, Gtk.Stock.Save, Gtk.ResponseType.Accept);
            try
            {
                dlg.DoOverwriteConfirmation = true;
                foreach (var f in filters ?? new Gtk.FileFilter[0])
                    dlg.AddFilter(f);
                if (!string.IsNullOrEmpty(fileName))
                {
                    string dir = Path.GetDirectoryName(fileName);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        dlg.SetCurrentFolder(dir);
                    dlg.CurrentName = Path.GetFileName(fileName);
                }
                else
                    dlg.SetCurrentFolder(CurrentDirectory);
                if (dlg.Run() != (int)Gtk.ResponseType.Accept)
                    return false;
                fileName = dlg.Filename;
                if (string.IsNullOrEmpty(Path.GetExtension(fileName)) && !string.IsNullOrEmpty(defaultExtension))
                    fileName += defaultExtension;
                return true;
            }
            finally
            {
                dlg.Destroy();
            }
        }

        /// <summary>
        /// File filters for the image formats GdkPixbuf can read (or, with writableOnly set,
        /// write), preceded by one filter for all of them.
        /// </summary>
        public static Gtk.FileFilter[] GetImageCodecFilters(bool writableOnly)
        {
            var all = new Gtk.FileFilter { Name = "All images" };
            var filters = new List<Gtk.FileFilter> { all };
            foreach (var format in Gdk.Pixbuf.Formats)
            {
                if (writableOnly && !format.IsWritable)
                    continue;
                var filter = new Gtk.FileFilter { Name = format.Description };
                foreach (var ext in format.Extensions)
                {
                    filter.AddPattern("*." + ext);
                    all.AddPattern("*." + ext);
                }
                filters.Add(filter);
            }
            return filters.ToArray();
        }

        /// <summary>
        /// Access to the icons and other resources of the runtime.
        /// </summary>
        public static global::Quasar.Resources.ResourceManager Resources
        {
            get { return resources ?? (resources = new global::Quasar.Resources.ResourceManager()); }
        }

        /// <summary>
        /// Records an internal error in internal_error.log (application directory) and prints it.
        /// </summary>
        public static void LogException(Exception e)
        {
            Console.Error.WriteLine("Internal error: {0}", e.Message);
            string dir = GetApplicationDir();
            if (dir == null)
                return;
            try
            {
                File.AppendAllText(Path.Combine(dir, "internal_error.log"), string.Format("[{0:u}] {1}\n", DateTime.Now, e));
            }
            catch (IOException) { }
        }

        #endregion

        #region OpenGL

        /// <summary>
        /// Queries the OpenGL version, vendor and renderer (once) through a temporary context.
        /// A version of 0.0 means that no OpenGL context could be created.
        /// </summary>
        public static OpenGlInfo GetOpenGlInfo()
        {
            if (openGlInfo == null)
            {
                var info = new OpenGlInfo { version = new Version(0, 0), vendor = string.Empty, renderer = string.Empty };
                try
                {
                    using (CreateDisposableOpenglContext())
                    {
                        string ver = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Version) ?? string.Empty;
                        var m = System.Text.RegularExpressions.Regex.Match(ver, @"^(\d+)\.(\d+)");
                        if (m.Success)
                            info.version = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                        info.vendor = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Vendor);
                        info.renderer = OpenTK.Graphics.OpenGL.GL.GetString(OpenTK.Graphics.OpenGL.StringName.Renderer);
                    }
                }
                catch (Exception e)
                {
                    if (!(e is OpenTK.Graphics.GraphicsContextException || e is PlatformNotSupportedException || e is DllNotFoundException ||
                          e is InvalidOperationException || e is TypeInitializationException))
                        throw;
                }
                openGlInfo = info;
            }
            return openGlInfo.Value;
        }

        /// <summary>
        /// True when OpenGL 2.0 (GLSL shaders) is available.
        /// </summary>
        public static bool SupportsOpenGLShaders()
        {
            return GetOpenGlInfo().version >= new Version(2, 0);
        }

        /// <summary>
        /// Creates an OpenGL context on a hidden window and makes it current; disposing releases
        /// both.
        /// </summary>
        public static IDisposable CreateDisposableOpenglContext()
        {
            return new OpenGlContextScope();
        }

        private sealed class OpenGlContextScope : IDisposable
        {
            private readonly OpenTK.NativeWindow window;
            private readonly OpenTK.Graphics.GraphicsContext context;

            public OpenGlContextScope()
            {
                window = new OpenTK.NativeWindow();
                try
                {
                    context = new OpenTK.Graphics.GraphicsContext(OpenTK.Graphics.GraphicsMode.Default, window.WindowInfo);
                    context.MakeCurrent(window.WindowInfo);
                    context.LoadAll();
                }
                catch
                {
                    window.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                context.MakeCurrent(null);
                context.Dispose();
                window.Dispose();
            }
        }

        #endregion

        #region Python

        /// <summary>
        /// The Python environment chosen in the runtime configuration (RUNTIME_PYTHON_ENV), or
        /// null for the current environment settings.
        /// </summary>
        private static global::Quasar.Runtime.Python.PythonEnvironment GetConfiguredPythonEnvironment()
        {
            string name = ConfigurationSystem.Runtime == null ? null : (string)ConfigurationSystem.Runtime["RUNTIME_PYTHON_ENV"];
            if (string.IsNullOrEmpty(name))
                return null;
            var environments = new global::Quasar.Runtime.Python.PythonEnvironments();
            environments.AutoDetect();
            return environments.FirstOrDefault(e => e.name == name);
        }

        /// <summary>
        /// Environment for running Python: the module search path (PYTHONPATH), the executable
        /// search path (PATH, with the environment's DLL directories first) and the directory of
        /// the Python executable, for the configured environment or else the current settings
        /// (also for an environment found on PATH, which names no executable of its own).
        /// </summary>
        public static void GetPythonEnvVariables(out string sysPath, out string pathPath, out string dynlibPath)
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var env = GetConfiguredPythonEnvironment();
            if (env != null && !string.IsNullOrEmpty(env.pythonExecutable))
            {
                dynlibPath = Path.GetDirectoryName(env.pythonExecutable);
                sysPath = env.pythonPath;
                pathPath = string.Join(Path.PathSeparator.ToString(), dynlibPath, env.sysPath, path);
                return;
            }
            string exe = Platform == Platforms.Windows ? "python.exe" : "python3";
            dynlibPath = path.Split(Path.PathSeparator).FirstOrDefault(d => d.Length > 0 && File.Exists(Path.Combine(d, exe))) ?? string.Empty;
            sysPath = Environment.GetEnvironmentVariable("PYTHONPATH") ?? string.Empty;
            pathPath = path;
        }

        /// <summary>
        /// Applies the configured Python environment (PYTHONPATH and PATH) to this process.
        /// </summary>
        public static void SetupPythonPath()
        {
            if (GetConfiguredPythonEnvironment() == null)
                return;
            string sysPath, pathPath, dynlibPath;
            GetPythonEnvVariables(out sysPath, out pathPath, out dynlibPath);
            Environment.SetEnvironmentVariable("PYTHONPATH", sysPath);
            Environment.SetEnvironmentVariable("PATH", pathPath);
        }

        #endregion

        #region Console

        /// <summary>
        /// Adds a listener that receives the text written to the given console. The IDE shows a
        /// console in one place at a time, so an IDE listener replaces the console's previous IDE
        /// listener; other listeners are added beside the existing ones. A listener that is
        /// already attached to the console is not added twice.
        /// </summary>
        public static void AddConsoleListener(ConsoleTypes console, ConsoleListenerTypes type, IConsoleListener listener)
        {
            lock (consoleListeners)
            {
                List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>> list;
                if (!consoleListeners.TryGetValue(console, out list))
                    consoleListeners[console] = list = new List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>>();
                list.RemoveAll(p => p.Value == listener || (type == ConsoleListenerTypes.IDE && p.Key == ConsoleListenerTypes.IDE));
                list.Add(new KeyValuePair<ConsoleListenerTypes, IConsoleListener>(type, listener));
            }
        }

        /// <summary>
        /// Removes a listener added with AddConsoleListener.
        /// </summary>
        public static void RemoveConsoleListener(ConsoleTypes console, IConsoleListener listener)
        {
            lock (consoleListeners)
            {
                List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>> list;
                if (consoleListeners.TryGetValue(console, out list))
                    list.RemoveAll(p => p.Value == listener);
            }
        }

        /// <summary>
        /// True when the listener is attached to the given console.
        /// </summary>
        public static bool IsListenerAttached(ConsoleTypes console, IConsoleListener listener)
        {
            lock (consoleListeners)
            {
                List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>> list;
                return consoleListeners.TryGetValue(console, out list) && list.Any(p => p.Value == listener);
            }
        }

        /// <summary>
        /// Console writer installed by Initialize: text goes to the listeners of its console and
        /// to the original console, unless an IDE listener takes the output.
        /// </summary>
        private sealed class ConsoleRedirector : TextWriter
        {
            private readonly ConsoleTypes console;
            private readonly TextWriter original;

            public ConsoleRedirector(ConsoleTypes console, TextWriter original)
            {
                this.console = console;
                this.original = original;
            }

            public override Encoding Encoding
            {
                get { return original.Encoding; }
            }

            private KeyValuePair<ConsoleListenerTypes, IConsoleListener>[] Listeners
            {
                get
                {
                    lock (consoleListeners)
                    {
                        List<KeyValuePair<ConsoleListenerTypes, IConsoleListener>> list;
                        return consoleListeners.TryGetValue(console, out list) ? list.ToArray() : new KeyValuePair<ConsoleListenerTypes, IConsoleListener>[0];
                    }
                }
            }

            public override void Write(char value)
            {
                var listeners = Listeners;
                foreach (var l in listeners)
                    l.Value.Write(value);
                if (!listeners.Any(l => l.Key == ConsoleListenerTypes.IDE))
                    original.Write(value);
            }

            public override void Write(string value)
            {
                var listeners = Listeners;
                foreach (var l in listeners)
                    l.Value.Write(value);
                if (!listeners.Any(l => l.Key == ConsoleListenerTypes.IDE))
                    original.Write(value);
            }

            public override void Flush()
            {
                foreach (var l in Listeners)
                    l.Value.Flush();
                original.Flush();
            }
        }

        #endregion
    }
}
