/*
 * Extends the base host with profiling control, compiler setup and module loading for a Quasar
 * interpreter. InitHost builds the compiler settings, computation engine and interpreter in a
 * fixed order, and keeps compilerSettings for later use. LoadSourceModule and LoadModuleFromSource
 * compile with those settings against the interpreter's program pool, so both depend on a
 * successful InitHost. EnableProfiling installs one profiler on the interpreter and records a
 * report file name. Dispose later uses that name to print or save the profiler's report after the
 * base teardown.
 */
using System;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Interpreter;
using Quasar.Profiler;
using Quasar.TypeSystem;

namespace Quasar
{
    public sealed class QuasarHostExt : QuasarHost
    {
        /// <summary>
        /// Report path given to EnableProfiling; Dispose passes it to the profilers that save to a
        /// file, and it may be null.
        /// </summary>
        private string profilingReportFileName;

        /// <summary>
        /// Built by InitHost and reused for every later compile; set back to null when
        /// initialization fails.
        /// </summary>
        private CompilerSettings compilerSettings;

        public QuasarHostExt() { }

        public override bool Dispose()
        {
            // The profiler is read before base.Dispose runs, so its report is produced after the
            // host's own teardown from the reference captured here.
            ProfilerBase profiler = this.interpreter.Profiler;            
            bool ret = base.Dispose();

            if (profiler != null)
            {
                // Each profiler type is tested on its own: the console profilers print, while
                // ExtendedProfiler and AccuracyProfiler write to the file name stored by
                // EnableProfiling.
                CmdLineProfiler clp = profiler as CmdLineProfiler;
                if(clp != null)
                    clp.PrintReport();

                ExtendedProfiler ep = profiler as ExtendedProfiler;
                if (ep != null)
                    ep.Save(this.profilingReportFileName);

                AccuracyProfiler ap = profiler as AccuracyProfiler;
                if (ap != null)
                    ap.Save(this.profilingReportFileName);

                MemLeakDetector memlkd = profiler as MemLeakDetector;
                if (memlkd != null)
                    memlkd.PrintReport();
            }


            return ret;
        }

        public override bool EnableProfiling(ProfilingModes profilingModes, string outputFileName = null)
        {
            bool ret = false;
            // Only one profiler can be installed; if one is already set nothing changes and false
            // is returned. The file name is stored before the mode is checked, so it is kept even
            // when Accuracy throws or the mode is not recognised.
            if (this.interpreter.Profiler == null)
            {
                this.profilingReportFileName = outputFileName;
                switch (profilingModes)
                {
                    case ProfilingModes.ExecutionTime:
                        // Without a file name execution times go to the console profiler; with one
                        // they go to ExtendedProfiler, which Dispose saves to that file.
                        if (outputFileName == null)
                        {
                            this.interpreter.Profiler = new CmdLineProfiler(this.ce);
                        }
                        else
                        {
                            this.interpreter.Profiler = new ExtendedProfiler(this.ce);
                        }
                        ret = true;
                        break;
                    case ProfilingModes.Accuracy:
                        // Accuracy results are only ever saved, so a file name is required.
                        if (outputFileName == null)
                        {
                            throw new InvalidOperationException("EnableProfiling (outputFileName==null): It is necessary to specify an output file!");
                        }
                        this.interpreter.Profiler = new AccuracyProfiler(this.interpreter);
                        ret = true;
                        break;
                    case ProfilingModes.MemLeaks:
                        // The memory leak detector ignores outputFileName; Dispose prints its
                        // report instead.
                        this.interpreter.Profiler = new MemLeakDetector(this.ce);
                        ret = true;
                        break;
                    // Unknown modes leave the interpreter without a profiler and report false.
                    default:
                        ret = false;
                        break;
                }
            }
            return ret;
        }

        protected override bool InitHost(string deviceName, ScalarTypes scalarType, bool enableConcurrentKernelExecution, out string errorMsg)
        {
            // interpreter doubles as the success flag: it is cleared here, set only once the steps
            // below succeed, and tested for the return value.
            this.interpreter = null;
            errorMsg = null;
            this.scalarType = scalarType;

            RuntimeSystem.ComputationPreference cp;
            string xmlConfigurationFile;

            // Splits deviceName into a computation preference and an optional XML configuration
            // file; a non-null file selects the Hyperion path below.
            ParseDeviceName(deviceName, out cp, out xmlConfigurationFile);

            try
            {
                Console.WriteLine("Initializing Quasar runtime system...");
                RuntimeSystem.Initialize();
                Console.WriteLine("Module dir: " + RuntimeSystem.ModuleDir);

                Console.WriteLine("Initializing Quasar compiler system...");
                CompilerSystem.Initialize();

                //setup the type environment
                TypeEnvironment te = new TypeEnvironment { ScalarType = scalarType };

                //setup the compiler
                this.compilerSettings = new CompilerSettings();
                this.compilerSettings.typeEnvironment = te;
                this.compilerSettings.computationPreference = cp;
                this.compilerSettings.ShowWarnings = false;
                this.compilerSettings.OutputOptimizedFile = false;
                this.compilerSettings.ReportMultipleErrors = false;

                // The runtime target is set before the file is loaded, so any settings read from
                // the file are applied after it.
                if (xmlConfigurationFile != null)
                {
                    this.compilerSettings.RuntimeTarget = QuasarRuntimeTarget.Quasar_1_1;
                    this.compilerSettings.LoadFromXmlConfigFile(xmlConfigurationFile);
                }

                //init a empty program to provide the core operators
                Compiler.Compiler compiler = new Compiler.Compiler(this.compilerSettings, Console.Out);
                // Compiling an empty string yields a program holding only the core operators; the
                // interpreter is created from this program.
                CompiledProgram cp_tmp = compiler.CompileString(String.Empty);
                compiler.Dispose();

                Quasar.Computations.Runtime.RuntimeSettings rs = QuasarHost.InitRuntimeSettings(te, enableConcurrentKernelExecution);

                Console.WriteLine("Initializing computation device...");
                // The Hyperion engine is used when an XML configuration file was given; otherwise
                // the engine follows the parsed computation preference.
                IComputationEngine ce = xmlConfigurationFile != null
                    ? QuasarHost.CreateHyperionComputationEngine(xmlConfigurationFile, rs)
                    : RuntimeSystem.CreateComputationEngine(cp, rs);

                //register quasar's internal core functions
                CoreLibrary.run(ce, ce.EvaluationStack);

                Console.WriteLine("Initializing interpreter...");
                // Core functions are already registered on the engine when the interpreter is
                // created from it and run.
                this.interpreter = new DirectInterpreter(cp_tmp, ce, true, true);
                this.interpreter.Run();

                if (xmlConfigurationFile != null)
                {
                    Console.WriteLine("Initializing hyperion engine...");

                    // The core library name depends on the scalar type: "compact_core", then
                    // ScalarLibrarySuffix, then ".qlib".
                    string innerCoreModuleName = "compact_core" + te.ScalarLibrarySuffix + ".qlib";
                    this.interpreter.ImportModule(innerCoreModuleName);
                }

                // The engine fields are assigned only after every step succeeded; on failure they
                // keep their previous values.
                this.ce = ce;
                this.es = ce.EvaluationStack;
                this.rre = ce.RuntimeReductionEngine; 
            }
            catch (Exception ex)
            {
                // On any exception the message and stack trace go to errorMsg and the console, and
                // clearing interpreter makes the method return false.
                errorMsg = ex.Message + "\nStacktrace:\n" + ex.StackTrace;
                Console.WriteLine(errorMsg);
                this.compilerSettings = null;
                this.interpreter = null;
            }

            return this.interpreter != null;
        }

        public override void LoadSourceModule(string moduleFileName)
        {
            // The path is resolved first, so both the debugging directory and the import below use
            // the resolved file.
            moduleFileName = RuntimeSystem.ResolveModule(null, moduleFileName, true);
            RuntimeSystem.DebuggingDirectory = System.IO.Path.GetDirectoryName(moduleFileName);

            CompiledProgram cp;

            // Compiles with the settings from InitHost and the interpreter's program pool; the
            // compiler is disposed as soon as compiling ends.
            using (Compiler.Compiler compiler = new Compiler.Compiler(this.compilerSettings, this.interpreter.Program.pool, Console.Out))
            {
                cp = compiler.CompileFile(moduleFileName);
            }

            // A global context is pushed and given a fresh function descriptor before the module
            // is imported by its resolved path.
            this.interpreter.PushGlobalContext();
            
            //now we have to create a new frame descriptor
            this.interpreter.LocalContext.fd = new FunctionDescriptor();

            this.interpreter.ImportModule(moduleFileName);
        }

        public override void LoadModuleFromSource(string moduleName, string sourceString)
        {
            CompiledProgram cp;
            using (Compiler.Compiler compiler = new Compiler.Compiler(this.compilerSettings, this.interpreter.Program.pool, Console.Out))
            {
                compiler.Program.module_name = moduleName;
                cp = compiler.CompileString(sourceString);

                // The result is stored under the bare name, while the import below asks for the
                // name plus ".q". For example, moduleName "foo" is stored as pool["foo"] and
                // imported as "foo.q".
                this.interpreter.Program.pool[moduleName] = cp;
            }

            this.interpreter.ImportModule(moduleName + ".q");
        }

    }
}
