/*
 * Builds and runs the external C++ compiler for a generated module on the CPU back end. The caller
 * assigns linkModules and may set useHostAPI and useDynMem, then calls CallExternalCompiler. That
 * method turns the compiler settings into preprocessor defines, MSVC-style options in the CL
 * environment variable, gcc-style options in CPPFLAGS and include paths in CPATH, and then
 * launches the wrapper script named by the CC_PATH setting. The launch either runs at once on
 * stdOut or is queued as two steps: a banner, then a step that runs the process and checks its
 * exit code. ParseErrorLog separately turns the compiler's text output into CompilerMessage
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Mono.Unix;

namespace Quasar.Compiler.Backends.CUDA
{
    sealed class CppExtCompilerInterface
    {
        /// <summary>
        /// Selects which attribute string GetCompilerOptions returns; this class only requests Msvc
        /// and Gcc.
        /// </summary>
        private enum BackEndCppCompilers
        {
            Msvc = 0,
            Gcc,
            Clang
        }

        /// <summary>
        /// The constructor does not create this list, so the caller must assign it before
        /// CallExternalCompiler, which both adds to it and reads it.
        /// </summary>
        public List<String> linkModules;
        public List<String> preprocessorDefines;
        public TypeSystem.TypeEnvironment typeEnvironment;
        public CompilerSettings compilerSettings;
        public string moduleName;
        public string inputFile;
        public string outputFile;
        /// <summary>
        /// When true, CallExternalCompiler adds the host runtime sources to linkModules and defines
        /// USE_HOST_API, and SetupCppCompilerOptions appends /bigobj to CL.
        /// </summary>
        public bool useHostAPI;
        public bool useDynMem;
        public bool useCpp14, useCpp17;
        public System.IO.TextWriter stdOut;

        public CppExtCompilerInterface(TypeSystem.TypeEnvironment typeEnvironment, CompilerSettings compilerSettings, string moduleName, string inputFile, string outputFile, System.IO.TextWriter stdOut)
        {
            this.typeEnvironment = typeEnvironment;
            this.compilerSettings = compilerSettings;
            this.moduleName = moduleName;
            this.inputFile = inputFile;
            this.outputFile = outputFile;
            this.stdOut = stdOut;
            this.preprocessorDefines = new List<String>();

            // Because the standards are compared with >=, a C++17 setting sets both flags, and
            // SetupCppCompilerOptions tests useCpp17 first.
            useCpp14 = compilerSettings.BackEndCPUCppStandard >= BackEndCPUCppStandards.Cpp14;
            useCpp17 = compilerSettings.BackEndCPUCppStandard >= BackEndCPUCppStandards.Cpp17;
        }

        /// <summary>
        /// All settings are read and the ProcessStartInfo is filled during this call; only the
        /// launch of the process is deferred into the finalizer.
        /// </summary>
        public void CallExternalCompiler(BackEndTaskQueue taskQueue)
        {
            // DefaultDebug is shown as "default compiler" instead of its description.
            Action<System.IO.TextWriter> compilerInitializer = (outputWriter) =>
            {
                outputWriter.WriteLine(
                    "{0}.q >> {1}...",
                    moduleName,
                    compilerSettings.CPUBackEnd != CPUBackEndCompiler.DefaultDebug ? compilerSettings.CPUBackEnd.GetDescription() : "default compiler"
                    );
            };

            var startInfo = new ProcessStartInfo();
            
            startInfo.WorkingDirectory = RuntimeSystem.GetIntermediateDir();

            Action<System.IO.TextWriter> compilerFinalizer;

            // setup compiler options (environment variables and external compiler invocation arguments)

            string machineOpt = IntPtr.Size == 4 ? "-m32" : "-m64";

            // Any scalar type other than Single or Half falls back to DBL_SCALAR. This word and
            // machineOpt (-m32 for a 4-byte IntPtr, otherwise -m64, following the bitness of the
            // running process) reach the wrapper script as plain arguments.
            string floatingPointPrecision =
                typeEnvironment.ScalarType == TypeSystem.ScalarTypes.Single ? "SNG_SCALAR" :
                (typeEnvironment.ScalarType == TypeSystem.ScalarTypes.Half ? "HALF_SCALAR" : "DBL_SCALAR");
            
            string dynMem = "NO_DYNAMIC_KERNEL_MEM";
            if (useDynMem) dynMem = "ENABLE_DYNAMIC_KERNEL_MEM";
                
            // set working directory and C compiler to be used (wrapper)

            string backendCompiler = compilerSettings.CPUBackEnd.ToString();

            // preprocessor options to compiler program

            if (useHostAPI)
            {
                // Only the first entry of the semicolon-separated CPP_INCLUDE_DIRS list locates
                // the host sources, and a relative entry is resolved against
                // RuntimeSystem.BaseDirectory, whereas SetupIncludeDirs resolves against
                // GetAssemblyDir.
                string libDirectory = ConfigurationSystem.Compiler["CPP_INCLUDE_DIRS"].ToString().Split(';')[0];
                if ( ! Path.IsPathRooted(libDirectory))
                    libDirectory = Path.Combine(RuntimeSystem.BaseDirectory, libDirectory);

                linkModules.Add(Path.Combine(libDirectory, "quasar_host.cpp"));
                linkModules.Add(Path.Combine(libDirectory, "quasar_dsl.cpp"));
                linkModules.Add(Path.Combine(libDirectory, "char16_string.c"));

                preprocessorDefines.Add("USE_HOST_API");
                startInfo.EnvironmentVariables["USE_HOST_API"] = "true";
            }

            // The checks are cumulative in enum order; for example, an AVX2 setting adds HAS_SSE,
            // HAS_SSE2, HAS_AVX and HAS_AVX2.
            if (compilerSettings.BackEndCPUArchitecture >= BackEndCPUArchitectures.SSE)
                preprocessorDefines.Add("HAS_SSE");
            if (compilerSettings.BackEndCPUArchitecture >= BackEndCPUArchitectures.SSE2)
                preprocessorDefines.Add("HAS_SSE2");
            if (compilerSettings.BackEndCPUArchitecture >= BackEndCPUArchitectures.AVX)
                preprocessorDefines.Add("HAS_AVX");
            if (compilerSettings.BackEndCPUArchitecture >= BackEndCPUArchitectures.AVX2)
                preprocessorDefines.Add("HAS_AVX2");

            // These two defines are added whatever useDynMem says.
            preprocessorDefines.Add(string.Format("DYNAMIC_KERNEL_MEM_MB={0}", compilerSettings.KernelDynamicMemory));
            preprocessorDefines.Add(string.Format("DYNAMIC_KERNEL_MAX_BS={0}", compilerSettings.KernelDynamicMemoryMaxBlocksize));

            // Both calls append to CL, so the /I include options end up after the defines, the
            // standard and the optimization options.
            SetupCppCompilerOptions(startInfo, linkModules, preprocessorDefines);
            SetupIncludeDirs(startInfo);

            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.Unix:
                case RuntimeSystem.Platforms.MacOS:
                    startInfo.FileName = "/bin/bash";
                    // Each path is single-quoted for bash through EscapeSingleQuotes; the other
                    // four words contain no spaces and stay unquoted. The script receives them in
                    // this order: input, output, machine, precision, dynamic memory, back end.
                    startInfo.Arguments = String.Format(
                        "-- '{0}' '{1}' '{2}' {3} {4} {5} {6}",
                        EscapeSingleQuotes(Utils_II.GetShellScript("CC_PATH", true)),
                        EscapeSingleQuotes(inputFile), EscapeSingleQuotes(outputFile),
                        machineOpt, floatingPointPrecision,
                        dynMem, backendCompiler
                        );
                    break;
                default:
                    // On other platforms the script is started directly, so it is not in the
                    // argument list, and the paths are wrapped in double quotes without escaping.
                    startInfo.FileName = Utils_II.GetShellScript("CC_PATH", true);
                    startInfo.Arguments = String.Format(
                        "\"{0}\" \"{1}\" {2} {3} {4} {5}",
                        inputFile, outputFile,
                        machineOpt, floatingPointPrecision,
                        dynMem, backendCompiler
                        );
                    break;
            }

            // A nonzero exit code throws before the output file is looked at, so the file length
            // is only read after a successful run.
            compilerFinalizer = (writer) =>
            {
                Process p = Utils_II.InvokeProcess(startInfo, writer, true);
                if (p.ExitCode != 0)
                    throw new Quasar.Compiler.GenericCompilerException("C++ compiler finished with errors!");

                // The writer may be shared with other queued tasks; the lock keeps the size line
                // from interleaving with their output.
                lock (writer)
                    writer.WriteLine("Output file successfully created: {0} bytes.", new FileInfo(outputFile).Length);
            };

            // Without a queue both steps run synchronously on stdOut in this order; with a queue
            // they are handed over together, and an exception from the finalizer is raised
            // wherever the queue runs it.
            if (taskQueue == null)
            {
                compilerInitializer(stdOut);
                compilerFinalizer(stdOut);
            }
            else
            {
                taskQueue.EnqueueSerialTasks(compilerInitializer, compilerFinalizer);
            }
        }

        /// <summary>
        /// Prepares a value for a bash single-quoted argument: each quote closes the quoting, adds
        /// an escaped quote and reopens it. So a'b becomes a'\''b, and once the caller wraps it in
        /// quotes the script receives a'b. Null is returned unchanged.
        /// </summary>
        static string EscapeSingleQuotes(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "'\\''");
        }

        /// <summary>
        /// Builds two parallel flag strings: CL for MSVC, which reads extra options from that
        /// environment variable, and CPPFLAGS for the gcc-style script. Each is appended to
        /// whatever value the variable already has.
        /// </summary>
        void SetupCppCompilerOptions(ProcessStartInfo startInfo, IEnumerable<string> linkModules, IEnumerable<string> preprocessorDefines)
        {
            // The CL form quotes every module path while the CPPFLAGS form leaves them bare; both
            // end in a space so the next flag stays separate.
            var LINK_MODULES = string.Join(" ", linkModules.Select(mod => $"\"{mod}\"")) + " ";
            var LINK_MODULES2 = string.Join(" ", linkModules) + " ";

            var CPPFLAGS = new StringBuilder(LINK_MODULES2);
            var CL = new StringBuilder(LINK_MODULES);
            foreach (var define in preprocessorDefines)
            {
                // Each define is written with a space after the switch; for example, HAS_SSE
                // becomes "-D HAS_SSE " and "/D HAS_SSE ".
                CPPFLAGS.AppendFormat("-D {0} ", define);
                CL.AppendFormat("/D {0} ", define);
            }

            if (useCpp17)
            {
                CPPFLAGS.Append("-std=c++17 ");
                CL.Append("/std:c++17 ");
            }
            else if (useCpp14)
            {
                CPPFLAGS.Append("-std=c++14 ");
                CL.Append("/std:c++14 ");
            }
            else
            {
                // Below C++14 only the gcc-style flags name a standard; CL gets no standard
                // option.
                CPPFLAGS.Append("-std=c++11 ");
            }

            // /bigobj has no trailing space; the next piece is either a GetCompilerOptions result,
            // which begins with a space, or the " /I" text from SetupIncludeDirs.
            if (useHostAPI)
                CL.Append("/bigobj");

            // With DefaultDebug no architecture, floating-point, optimization, tuning or assembly
            // options are added. Otherwise each setting contributes the string from its
            // BackEndCompilerOptionAttribute, or nothing when it has none.
            if (compilerSettings.CPUBackEnd != CPUBackEndCompiler.DefaultDebug)
            {
                CL.AppendFormat("{0}{1}{2}{3}{4}",
                    GetCompilerOptions(compilerSettings.BackEndCPUArchitecture, BackEndCppCompilers.Msvc),
                    GetCompilerOptions(compilerSettings.BackEndCPUFloatingPointModel, BackEndCppCompilers.Msvc),
                    GetCompilerOptions(compilerSettings.BackEndCPUOptimizationMode, BackEndCppCompilers.Msvc),
                    GetCompilerOptions(compilerSettings.BackEndCPUTuning, BackEndCppCompilers.Msvc),
                    GetCompilerOptions(compilerSettings.BackEndGenerateAssembly, BackEndCppCompilers.Msvc)
                );
                CPPFLAGS.AppendFormat("{0}{1}{2}{3}{4}",
                    GetCompilerOptions(compilerSettings.BackEndCPUArchitecture, BackEndCppCompilers.Gcc),
                    GetCompilerOptions(compilerSettings.BackEndCPUFloatingPointModel, BackEndCppCompilers.Gcc),
                    GetCompilerOptions(compilerSettings.BackEndCPUOptimizationMode, BackEndCppCompilers.Gcc),
                    GetCompilerOptions(compilerSettings.BackEndCPUTuning, BackEndCppCompilers.Gcc),
                    GetCompilerOptions(compilerSettings.BackEndGenerateAssembly, BackEndCppCompilers.Gcc)
                );
            }

            // Indexing a key that is not set returns null, and concatenating null with a string
            // gives just that string, so this works whether or not CL already had a value.
            startInfo.EnvironmentVariables["CL"] = startInfo.EnvironmentVariables["CL"] + CL.ToString();
            startInfo.EnvironmentVariables["CPPFLAGS"] = startInfo.EnvironmentVariables["CPPFLAGS"] + CPPFLAGS.ToString();
        }

        /// <summary>
        /// Reads the attribute on the field named by source.ToString(), which is how an enum value
        /// maps to its declaring field. The chosen compiler's option gets a leading space, so "-O3"
        /// comes back as " -O3". A missing attribute, or a null or empty option, yields an empty
        /// string.
        /// </summary>
        static string GetCompilerOptions<T>(T source, BackEndCppCompilers compiler)
        {
            FieldInfo fi = source.GetType().GetField(source.ToString());
            var attributes = fi.GetCustomAttributes(typeof(BackEndCompilerOptionAttribute), false) as BackEndCompilerOptionAttribute[];
            if (attributes != null && attributes.Length > 0)
            {
                var compilerOption =
                    (compiler == BackEndCppCompilers.Msvc) ? attributes[0].msvc :
                    (compiler == BackEndCppCompilers.Gcc) ? attributes[0].gcc :
                    (compiler == BackEndCppCompilers.Clang) ? attributes[0].clang
                    : null;
                if (compilerOption == null)
                    compilerOption = string.Empty;
                var s = compilerOption;
                if (!string.IsNullOrEmpty(s))
                    s = " " + s;
                return s;
            }
            return string.Empty;
        }

        /// <summary>
        /// Relative CPP_INCLUDE_DIRS entries are resolved against the assembly directory. On
        /// Windows every entry also goes into CL as an /I option, with paths containing a space
        /// wrapped in double quotes. On every platform CPATH, the include search path read by gcc
        /// and clang, gets the list joined with UnixPath.PathSeparator.
        /// </summary>
        void SetupIncludeDirs(ProcessStartInfo startInfo)
        {
            string[] directories = ConfigurationSystem.Compiler["CPP_INCLUDE_DIRS"].ToString().Split(';');
            directories = Computations.CoreUtils.Map(directories, d => Path.IsPathRooted(d) ? d : Path.Combine(RuntimeSystem.GetAssemblyDir(), d));

            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
            {
                var includeDirStr = new StringBuilder();
                foreach (var incDir in directories)
                {
                    includeDirStr.Append(" /I");
                    if (incDir.Contains(" "))
                        includeDirStr.AppendFormat("\"{0}\"", incDir);
                    else
                        includeDirStr.Append(incDir);
                }

                startInfo.EnvironmentVariables["CL"] = startInfo.EnvironmentVariables["CL"] + includeDirStr.ToString();
            }

            startInfo.EnvironmentVariables["CPATH"] = string.Join(new string(UnixPath.PathSeparator, 1), directories);

        }

        public static void ParseErrorLog(Quasar.Compiler.CompiledProgram program, string errorLog, List<Quasar.Compiler.CompilerMessage> messages, string exceptionMessage)
        {
            var rgx = new Regex(@"^(?<file>.*)(\(|\:)(?<line>\d+)(\)|\:\d+)\s*\:\s*(?<msg>(?<type>(error|warning)).*)$", RegexOptions.Multiline);
            var errMatches = rgx.Matches(errorLog);

            // A log without any recognised diagnostic line counts as critical, so the generic
            // error below is still reported.
            bool criticalCompilerErrors = errMatches.Count == 0;

            int errCount = 0, warnCount = 0;
            foreach (Match match in errMatches)
            {
                string file = match.Groups["file"].Value;
                // short.Parse throws an OverflowException for a line number above 32767.
                short line = short.Parse(match.Groups["line"].Value);
                string msg = match.Groups["msg"].Value;
                string type = match.Groups["type"].Value;
                bool isError = type != "warning";

                if (isError) errCount++;
                else warnCount++;

                // Only diagnostics in a file whose name without extension equals the module name
                // become messages on that line. An error in any other file, such as a header,
                // forces the generic error instead, and a warning there is dropped.
                if (Path.GetFileNameWithoutExtension(file) == program.module_name)
                    messages.Add(new Quasar.Compiler.CompilerMessage(
                        program, new Quasar.Compiler.LineNumberRange(line, line),
                        (isError ? CompilerMessage.Types.Error : CompilerMessage.Types.Warning),
                        (isError ? (int)ErrorTypes.BackendCompilationError : (int)WarningTypes.BackendCompilationWarning),
                        msg
                    ));
                else if (isError)
                    criticalCompilerErrors = true;
            }

            // The generic message uses line range 0 and carries the caller's exception text.
            if (criticalCompilerErrors)
            {
                messages.Add(new CompilerMessage(
                    program, (LineNumberRange)0,
                    CompilerMessage.Types.Error,
                    (int)ErrorTypes.BackendCompilationError,
                    "Error while calling external compiler: " + exceptionMessage +
                    "\nCheck output log for more information."
                    ));
            }
        }
    }
}
