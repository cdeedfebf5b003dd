/*
 * Compiles generated CUDA source into a device code file, through an nvcc wrapper script or in
 * process through NVRTC, depending on the CUDA back-end setting. The caller sets moduleName and
 * the feature flags, plus linkModules for nvcc or outputStream for NVRTC, then calls
 * CallExternalCompiler. That method builds one shared list of defines and flags, then three steps:
 * a banner, the compile, and a finalizer that can drop .loc lines of other source files from the
 * output and reports its size. The steps run at once on stdOut or are queued in order. NVRTC
 * header texts are read once into a static cache that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Quasar.Compiler.Backends.CUDA
{
    using Computations.CUDA;

    using GASS.CUDA.NVRTC;

    sealed class CuExtCompilerInterface
    {
        public CompilerSettings compilerSettings;
        public TypeSystem.TypeEnvironment typeEnvironment;
        /// <summary>
        /// Each flag adds a define or option in CallExternalCompiler; useDynamicParallelism and
        /// useGridSynchronization each switch on relocatable device code.
        /// </summary>
        public bool useDynamicMem, useDynamicParallelism, useGridSynchronization, useCooperativeThreading, useTensorCore;
        public bool useNVCC; // use NVCC or NVRTC compiler front-end

        /// <summary>
        /// The constructor does not set moduleName; it appears in banners, names the NVRTC program
        /// and is matched against .file paths in FilterLocationInfo.
        /// </summary>
        public string inputFile, outputFile, moduleName;
        /// <summary>
        /// The NVRTC step reads this from its current position to the end and disposes the reader,
        /// which closes the stream, so one stream serves a single compile.
        /// </summary>
        public MemoryStream outputStream;
        /// <summary>
        /// Joined with spaces into CUDA_LINK_MODULES for the nvcc script; the NVRTC path does not
        /// read it.
        /// </summary>
        public List<String> linkModules;
        public System.IO.TextWriter stdOut;


        public CuExtCompilerInterface(TypeSystem.TypeEnvironment typeEnvironment, CompilerSettings compilerSettings, string inputFile, string outputFile, System.IO.TextWriter stdOut)
        {
            this.typeEnvironment = typeEnvironment;
            this.compilerSettings = compilerSettings;
            this.inputFile = inputFile;
            this.outputFile = outputFile;
            // Any other back end goes to the NVRTC branch, or to the unknown-compiler exception if
            // it is not NVidiaRTC either.
            this.useNVCC = compilerSettings.CUDABackEnd == CUDABackEndCompiler.NVidiaC;
            this.stdOut = stdOut;
        }

        public void CallExternalCompiler(BackEndTaskQueue taskQueue)
        {
            Action<System.IO.TextWriter> compilerInitializer, compilerTransformer, compilerFinalizer;

            // compiler options

            var defines = new List<string>();
            // A scalar type outside these three adds no precision macro.
            switch (typeEnvironment.ScalarType)
            {
                case TypeSystem.ScalarTypes.Single:
                    defines.Add("-DSNG_SCALAR");
                    break;
                case TypeSystem.ScalarTypes.Double:
                    defines.Add("-DDBL_SCALAR");
                    break;
                case TypeSystem.ScalarTypes.Half:
                    defines.Add("-DHALF_SCALAR");
                    break;
            }
            // Debug maps to -G; O0 to O2 map to their own flags, and every other mode value maps
            // to -O3.
            defines.Add(
                compilerSettings.BackEndCUDAOptimizationMode == BackEndOptimizationModes.Debug ? "-G" :
                compilerSettings.BackEndCUDAOptimizationMode == BackEndOptimizationModes.O0 ? "-O0" :
                compilerSettings.BackEndCUDAOptimizationMode == BackEndOptimizationModes.O1 ? "-O1" :
                compilerSettings.BackEndCUDAOptimizationMode == BackEndOptimizationModes.O2 ? "-O2"
                : "-O3"
            );

            // Debug mode also forces line info, but only BackEndOutputLineInfo makes the finalizer
            // filter it.
            var generateLineInfo = compilerSettings.BackEndCUDAOptimizationMode == BackEndOptimizationModes.Debug || compilerSettings.BackEndOutputLineInfo;
            if (generateLineInfo)
                defines.Add("-lineinfo");

            // The list mixes -D macros with compiler flags; the same list feeds the DEFINES
            // variable for the script and the NVRTC options.
            if (compilerSettings.CUDATargetFastMath) defines.Add("--use_fast_math");
            if (compilerSettings.CUDATargetPrecisionDivision) defines.Add("-prec-div=true");
            if (compilerSettings.CUDATargetPrecisionSqrt) defines.Add("-prec-sqrt=true");
            if (useDynamicMem) defines.Add("-DENABLE_DYNAMIC_KERNEL_MEM");
            if (useCooperativeThreading) defines.Add("-DUSE_COOPERATIVE_THREADING");
            if (useTensorCore) defines.Add("-DUSE_TENSOR_CORE");

            if (useNVCC)
            {
                var defs = new List<string>(defines); // make a copy

                compilerInitializer = (outputWriter) =>
                {
                    outputWriter.WriteLine(String.Format(
                        "{0}.q >> {1}...",
                        moduleName, compilerSettings.CUDABackEnd.GetDescription()
                        ));
                };

                var startInfo = new ProcessStartInfo();

                startInfo.WorkingDirectory = RuntimeSystem.GetIntermediateDir();

                // setup compiler options (environment variables and external compiler invocation arguments)

                string machineOpt = CuEngine.CUDA32 ? "-m32" : "-m64";
                string computeArch = compilerSettings.GetCUDATargetGPUArchitecture();

                startInfo.EnvironmentVariables["CC_COMPILER"] = compilerSettings.CPUBackEnd.ToString();
                // "true" when either dynamic parallelism or grid synchronization is used, the same
                // condition that adds --relocatable-device-code in the NVRTC branch.
                startInfo.EnvironmentVariables["CUDA_RDC"] = (!useDynamicParallelism && !useGridSynchronization) ? "false" : "true";
                startInfo.EnvironmentVariables["CUDA_LINK_MODULES"] = string.Join(" ", linkModules);
                startInfo.EnvironmentVariables["DEFINES"] = string.Join(" ", defs);

                SetupIncludeDirs(startInfo);

                // decide which mode to use (shell script or native NVCC (on Windows platforms))

                switch (RuntimeSystem.Platform)
                {
                    case RuntimeSystem.Platforms.Unix:
                    case RuntimeSystem.Platforms.MacOS:
                        startInfo.FileName = "/bin/bash";
                        // Paths are single-quoted for bash; the sixth argument, passed only on
                        // Unix and macOS, is the RUNTIME_CUDA_ENABLEJIT runtime setting as text.
                        startInfo.Arguments = String.Format(
                            "-- '{0}' '{1}' '{2}' {3} {4} {5}",
                            EscapeSingleQuotes(Utils_II.GetShellScript("NVCC_PATH", true)),
                            EscapeSingleQuotes(inputFile),
                            EscapeSingleQuotes(outputFile),
                            machineOpt, computeArch,
                            ConfigurationSystem.Runtime["RUNTIME_CUDA_ENABLEJIT"].ToString() // pass an option for JIT execution
                            );
                        break;
                    default:
                        startInfo.FileName = Utils_II.GetShellScript("NVCC_PATH", true);
                        startInfo.Arguments = String.Format(
                            "\"{0}\" \"{1}\" {2} {3}",
                            inputFile,
                            outputFile,
                            machineOpt, computeArch
                            );

                        // compiler was not installed right (the environment variables have not been set yet?)

                        string cudaPath = Environment.GetEnvironmentVariable("CUDA_PATH");
                        // These checks run while the steps are being built, so a missing CUDA_PATH
                        // or nvcc.exe throws from CallExternalCompiler itself, even when a queue
                        // is given.
                        if (cudaPath == null)
                            throw new ApplicationException("NVIDIA CUDA compiler - the environment variable 'CUDA_PATH' is not defined. Cannot locate nvcc.exe!");

                        // The variable's value may contain %NAME% references, which must be
                        // expanded before it is combined into a file path.
                        cudaPath = Environment.ExpandEnvironmentVariables(cudaPath);

                        if (!File.Exists(Path.Combine(cudaPath, @"bin\nvcc.exe")))
                        {
                            string message = String.Format("NVIDIA CUDA compiler - 'nvcc.exe' could not be found in the directory '{0}' stored in environment variable 'CUDA_PATH'!", cudaPath);
                            Console.WriteLine(message);

                            throw new ApplicationException(message);
                        }
                        break;
                }

                // A nonzero exit code throws with that code; in the synchronous path the finalizer
                // is then skipped.
                compilerTransformer = (writer) =>
                {
                    Process p = Utils_II.InvokeProcess(startInfo, writer, true);

                    if (p.ExitCode != 0)
                        throw new System.ApplicationException(String.Format("NVCC finished with errors (exitcode = {0})!", p.ExitCode));
                };
            }
            else if (compilerSettings.CUDABackEnd == CUDABackEndCompiler.NVidiaRTC)
            {
                // A 4-byte IntPtr means a 32-bit process, where this branch refuses to run.
                if (IntPtr.Size == 4)
                    throw new System.ApplicationException("The selected CUDA back-end compiler (NVidia Runtime Compiler) is not available in 32-bit mode.");

                compilerInitializer = (outputWriter) =>
                {
                    outputWriter.WriteLine("Invoking NVRTC compiler...");
                };

                // The texts in headerSources follow this order, and both arrays go to the compiler
                // together, so each name pairs with the text at the same index.
                var includeNames = new string[] { "quasar.h", "quasar_ncube.h", "quasar_dynmem.h" };

                // Each "sm" in the architecture name becomes "compute". Precise square root and
                // division, C++11 and line info are always requested, and the shared defines
                // follow, so a flag such as -lineinfo can appear twice.
                var options = new List<string>() {
                        "--gpu-architecture=" + compilerSettings.CUDATargetGPUArchitecture.ToString().Replace("sm", "compute"),
                        "--prec-sqrt=true",
                        "--prec-div=true",
                        "-std=c++11", "-lineinfo"};
                options.AddRange(defines);

                // The CUDA toolkit include directory is added only when CUDA_PATH is set; _LP64 is
                // defined in 64-bit processes.
                if (Environment.GetEnvironmentVariable("CUDA_PATH") != null)
                    options.Add("--include-path=" + Path.Combine(Environment.GetEnvironmentVariable("CUDA_PATH"), "include"));
                if (IntPtr.Size == 8)
                    options.Add("-D_LP64");
                if (useDynamicParallelism || useGridSynchronization)
                    options.Add("--relocatable-device-code=true");

                // The cache is filled once per process. Later compiles reuse those texts even if
                // the files change, and a header missing from every include directory throws here,
                // at setup time.
                if (headerSources == null)
                    headerSources = Computations.CoreUtils.Map(includeNames, file => File.ReadAllText(LocateIncludeFile(file) ));
               
                // The source is read when this step runs, so outputStream must hold the generated
                // code by then. A failed compile prints the NVRTC log to the console before
                // throwing; success writes the PTX bytes to outputFile.
                compilerTransformer = (outputWriter) =>
                {
                    string source;
                    using (var sw = new StreamReader(outputStream))
                    {
                        source = sw.ReadToEnd();
                    }

                    var compiler = new CudaRuntimeCompiler(source, moduleName, headerSources, includeNames);

                    if (!compiler.Compile(options.ToArray()))
                    {
                        Console.WriteLine(compiler.GetLogAsString());
                        throw new ApplicationException("NVRTC finished with errors!");
                    }

                    File.WriteAllBytes(outputFile, compiler.GetPTX());
                };

            }
            else
                throw new ApplicationException("Unknown back-end compiler selected: " + compilerSettings.CUDABackEnd);

            // Runs for both front ends after the compile step; filtering happens only when
            // BackEndOutputLineInfo is set, not for Debug mode alone.
            compilerFinalizer = (writer) =>
            {
                if (compilerSettings.BackEndOutputLineInfo)
                {
                    // filter line location information from output file (not by default)

                    FilterLocationInfo(outputFile, moduleName);
                }

                // Other queued tasks may share the writer, so the size line is written under its
                // lock.
                lock (writer)
                    writer.WriteLine("Output file successfully created: {0} bytes.", new FileInfo(outputFile).Length);
            };

            // Without a queue all three steps run in order on stdOut, and the first exception
            // stops the rest.
            if (taskQueue == null)
            {
                compilerInitializer(stdOut);
                compilerTransformer(stdOut);
                compilerFinalizer(stdOut);
            }
            else
            {
                taskQueue.EnqueueSerialTasks(compilerInitializer, compilerTransformer, compilerFinalizer);
            }
        }

        static string EscapeSingleQuotes(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "'\\''");
        }

        /// <summary>
        /// Relative CPP_INCLUDE_DIRS entries resolve against the assembly directory. Windows also
        /// gets the entries as /I options in CL, with spaced paths quoted, and every platform gets
        /// the joined list in CPATH.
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

            startInfo.EnvironmentVariables["CPATH"] = string.Join(new string(Mono.Unix.UnixPath.PathSeparator, 1), directories);
        }

        

        /// <summary>
        /// Returns the path in the first CPP_INCLUDE_DIRS entry, in list order, that contains the
        /// file; throws KernelFunctionGeneratorException when no entry does.
        /// </summary>
        string LocateIncludeFile(string fileName)
        {
            string[] directories = ConfigurationSystem.Compiler["CPP_INCLUDE_DIRS"].ToString().Split(';');
            directories = Computations.CoreUtils.Map(directories, d => Path.IsPathRooted(d) ? d : Path.Combine(RuntimeSystem.GetAssemblyDir(), d));

            var fileDir = directories.FirstOrDefault(d => File.Exists(Path.Combine(d, fileName)));
            if (fileDir == null)
                throw new KernelFunctionGeneratorException("Error: could not locate include file `{0}`!", fileName);

            return Path.Combine(fileDir, fileName);
        }

        /// <summary>
        /// Static, so the header texts loaded by the first NVRTC compile are shared by every
        /// instance and never reloaded.
        /// </summary>
        static string[] headerSources = null;

        /// <summary>
        /// In the PTX text, .file lines map a number to a path, and .loc lines naming any other
        /// number than the module's are dropped. For example, with .file 1 "/tmp/mod.cu", .file 2
        /// "quasar.h" and moduleName mod, a tab-led .loc 2 10 3 is removed while .loc 1 5 0 stays.
        /// Every other line is written back unchanged.
        /// </summary>
        void FilterLocationInfo(string outputFile, string moduleName)
        {
            // Both patterns require a leading tab, and .loc must carry exactly three numbers, so
            // differently shaped lines are kept as they are.
            Regex locationRegex = new Regex(@"^\t\.loc\s+(?<f>\d+)\s+\d+\s+\d+$");
            Regex fileRegex = new Regex(@"^\t\.file\s+(?<f>\d+)\s\""(?<p>.*)\""$");

            var lines = File.ReadAllLines(outputFile);
            int mainFileId;
            Match match = null;
            // Reverse is lazy, so FirstOrDefault stops at the last matching .file line and match
            // still holds that line's groups. When no line matches, the check below returns before
            // match is read, and the file is left untouched.
            var fileLine = lines.Reverse().FirstOrDefault(line => (match = fileRegex.Match(line)).Success && Path.GetFileNameWithoutExtension(match.Groups["p"].Value) == moduleName);
            if (fileLine == null || !int.TryParse(match.Groups["f"].Value, out mainFileId))
                return;

            // All lines are already in memory, so opening the same path for writing, which
            // truncates it, loses nothing.
            using (var file_out = new StreamWriter(outputFile))
            {
                foreach (var line in lines)
                {
                    if ((match = locationRegex.Match(line)).Success)
                    {
                        int fileId;
                        if (int.TryParse(match.Groups["f"].Value, out fileId))
                        {
                            // An id too large for int fails TryParse, and such a line is kept.
                            if (fileId != mainFileId)
                                continue;
                        }
                    }

                    file_out.WriteLine(line);
                }

                file_out.Close();
            }
        }
    }
}
