/*
 * Applies the settings dialog and checks the host's compilers. Commit reads every control and
 * rejects a CUDA back-end the host cannot run. It then compares the new values with the stored
 * ones to decide whether compiled programs must be dropped or the debugging session ended, and
 * only then writes the Redshift, Runtime and Compiler stores, saves them and raises the
 * configuration-changed event. DetectCompilers runs the configured detection script through cmd
 * and fills a dictionary with the environment it leaves behind. PerformCompilerDiagnosis reads
 * that dictionary, through HasEnvironmentVarSet, together with the list of computation devices,
 * and shows one message listing any missing compiler or toolkit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gtk;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Computations.CUDA;
using Quasar.Computations.Runtime;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;
using Utils = Quasar.Compiler.Utils_II;

namespace Quasar.Redshift.GUI.Dialogs
{
	// Dialog window that supplies configuration settings to the user
    public partial class ProgramSettings : Dialog
    {

        /// <summary>
        /// Commits all realtime-changable settings
        /// </summary>
        public bool Commit()
        {
			// Three separate stores are written: general keys such as background compilation go to
			// the Redshift store, even where their names start with COMPILER_. Each store is saved
			// on its own near the end.
			var settings = ConfigurationSystem.Redshift;
			var settingsRuntime = ConfigurationSystem.Runtime;
			var settingsCompiler = ConfigurationSystem.Compiler;

            // Each combo index is cast straight to its enum, so the combo items must stay in the
            // enum's declaration order. Item 2 becomes the enum member with value 2, and its name
            // is what gets compared and stored.
            string reductionSafety = ((ReductionSafetyLevels)this.cmdReductionSafety.Active).ToString();
            string inlinLambdaExpression = ((LambdaExpressionInlining)this.cmdLambdaExpressionInlining.Active).ToString();
            string useFunctionPointers = ((UseFunctionPointers)this.cmdUseFunctionPointers.Active).ToString();
            double autoKernelGenThreshold = this.spAutoKernelGeneratorThreshold.Value;
            // GetSelectedValue reads column 0 of the selected row, a CompilerNode whose Value
            // holds the back-end enum. It is stored by name, the same way as the other enum
            // choices.
            string selectedCPUBackend = ((CPUBackEndCompiler)this.cmbCPUBackends.GetSelectedValue<CompilerNode>(0).Value).ToString();
            string selectedCUDABackend = ((CUDABackEndCompiler)this.cmbCUDABackends.GetSelectedValue<CompilerNode>(0).Value).ToString();
            string selectedOpenCLBackend = ((OpenCLBackEndCompiler)this.cmbOpenCLBackends.GetSelectedValue<CompilerNode>(0).Value).ToString();
            // Only the first space-separated word of the shown text is parsed, so "1024 xyz" gives
            // 1024. Text whose first word is not an integer makes Int32.Parse throw before
            // anything is saved.
            int dynamicMemoryMaxBlockSize = Int32.Parse(this.cmbKernelDynamicMemoryMaxBlockSize.ActiveText.Split(' ')[0]);
            string logVerbosityLevel = ((TransformLogVerbosityLevel)this.cmdCodeWorkbenchVerbosityLevel.Active).ToString();

            // Note: the NVidia runtime compiler requires CUDA 7.5 or higher and a 64-bit host system
            System.Version cudaVers = CuMgr.CUDAVersion;
            // This is the same selection as selectedCUDABackend, kept as an enum for the two
            // checks below.
            CUDABackEndCompiler cudaBackEnd = (CUDABackEndCompiler)this.cmbCUDABackends.GetSelectedValue<CompilerNode>(0).Value;
            // The version is packed as Major*100 + Minor*10. Version 7.0 gives 700 and is
            // rejected, 7.5 gives 750 and passes, and 10.1 gives 1010. When no CUDA version is
            // known (null), this check is skipped.
            if (cudaBackEnd == CUDABackEndCompiler.NVidiaRTC &&
                cudaVers != null && cudaVers.Major*100 + cudaVers.Minor*10 < 750)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("NVidia Runtime Compiler CUDA back-end"), Catalog.GetString("The NVidia Runtime Compiler is only available for 64-bit CUDA version 7.5 or higher. You may solve this problem by installing CUDA 7.5 or setting the back-end compiler to NVCC."), this);
                // Returning here, as with the other early returns, happens before any store is
                // written, so a rejected commit leaves every saved setting unchanged.
                return false;
            }
            // IntPtr.Size is 8 only in a 64-bit process, so this rejects the NVidiaRTC back-end in
            // any 32-bit build, whatever CUDA version is installed.
            if (cudaBackEnd == CUDABackEndCompiler.NVidiaRTC &&
                IntPtr.Size != 8)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("NVidia Runtime Compiler CUDA back-end"), Catalog.GetString("The NVidia Runtime Compiler is only available for 64-bit versions of CUDA. You may solve this problem by running a 64-bit version of Quasar Redshift."), this);
                return false;
            }

            // Check if we require the debugging session to be reset
            if ((bool)settingsCompiler["COMPILER_PERFORM_BOUNDSCHECKS"] != chkOutOfBoundsChecks.Active ||
				(bool)settingsCompiler["COMPILER_PERFORM_NAN_CHECKS"] != chkNaNChecks.Active ||
				(bool)settingsCompiler["COMPILER_PERFORM_NAN_INF_CHECKS"] != chkNanOrInfChecks.Active ||
				(string)settingsCompiler["COMPILER_REDUCTION_SAFETYLEVEL"] != reductionSafety ||
				(string)settingsCompiler["COMPILER_LAMBDAEXPRESSION_INLINING"] != inlinLambdaExpression ||
				(string)settingsCompiler["COMPILER_USEFUNCTIONPOINTERS"] != useFunctionPointers ||
				(double)settingsCompiler["COMPILER_AUTOKERNELGEN_THRESHOLD"] != autoKernelGenThreshold ||
                (bool)settingsCompiler["CUDA_BACKEND_DYNAMICPARALLELISM"] != cbCUDADynParallelism.Active ||
                (bool)settingsCompiler["CUDA_BACKEND_WARPSHUFFLING"] != cbCUDAWarpShuffling.Active ||
                (bool)settingsCompiler["CUDA_BACKEND_COOPERATIVEGROUPS"] != cbCUDACooperativeGroups.Active ||
                (bool)settingsCompiler["CUDA_BACKEND_COOPERATIVEGROUPS_TCCDRIVER"] != cbCUDATccDriverSupport.Active ||
                (string)settingsCompiler["CUDA_BACKEND_TARGETGPUARCHITECTURE"] != this.cmbCUDATargetArch.GetSelectedValue<EnumNode>(0).Description ||
				(string)settingsCompiler["COMPILER_BACKEND_CPU"] != selectedCPUBackend ||
				(string)settingsCompiler["COMPILER_BACKEND_CUDA"] != selectedCUDABackend ||
				(string)settingsCompiler["COMPILER_BACKEND_OPENCL"] != selectedOpenCLBackend ||
				(int)settingsRuntime["RUNTIME_KERNEL_DYNAMICMEMORY"] != this.spinKernelDynamicMemoryReserve.ValueAsInt ||
                (int)settingsRuntime["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"] != dynamicMemoryMaxBlockSize ||
                (bool)settings["COMPILER_BACKGROUND_COMPILATION"] != chkBackgroundCompilation.Active ||
                (bool)settings["COMPILER_INCREMENTAL_COMPILATION"] != chkIncrementalCompilation.Active ||
                (bool)settingsCompiler["COMPILER_BACKEND_PARALLELCOMPILATION"] != chkParallelBackEndCompilation.Active ||
                (bool)settingsCompiler["COMPILER_BACKEND_OUTPUTLINEINFO"] != cbCUDAGenerateLineNumberInfo.Active ||
                (string)settingsCompiler["TRANSFORM_LOG_VERBOSITY_LEVEL"] != logVerbosityLevel)
            {
                // Reset debugging session, so the new compiler takes effect
				if (RedshiftCore.Debugger.GetCurrentSession() != null)
				{
					// Clearing the program pool keeps the session running but drops programs
					// compiled under the old compiler options, so the next run recompiles with the
					// new ones.
					IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();
					debugger?.ClearProgramPool();
				}
            }
            
            // Check if we require the debugging session and workspace to be changed
            if ((bool)settingsRuntime["RUNTIME_CUDA_ENABLEPINNEDHOSTMEM"] != chkCUDAStreaming.Active ||
                (bool)settingsRuntime["RUNTIME_GPU_USEHW16BITFLOATTEXTURES"] != chkCUDA16bitFloatTextures.Active ||
                (bool)settingsRuntime["RUNTIME_OPENMP_ENABLE"] != chkOpenMPEnabled.Active ||
                (int)settingsRuntime["RUNTIME_CUDA_MAXCONCURRENTKERNELS"] != spinCUDAConcurrentKernels.ValueAsInt ||
                (int)settingsRuntime["RUNTIME_OPENMP_MAXCPUTHREADS"] != spinOpenMPMaxThreads.ValueAsInt ||
                (int)Enum.Parse(typeof(GPUMemoryModel), (string)settingsRuntime["RUNTIME_GPU_MEMORYMODEL"], true) != cmbGPUMemoryModel.Active ||
                (int)Enum.Parse(typeof(GPUSchedulingMode), (string)settingsRuntime["RUNTIME_GPU_SCHEDULINGMODE"], true) != cmbGPUSchedulingMode.Active ||
                (int)settingsRuntime["RUNTIME_GPU_RESERVEDMEM"] != spinGPUSystemReserve.ValueAsInt)
            {
                // If there is an active editing session, ask if all programs may be terminated and the session may be cleared
                if (ActionManager.QueryFinishDebuggingSession(Catalog.GetString("Changing these settings will terminate the debugging session!"), this))
                {
                    // The session is ended only after the user agrees. If they decline, the else
                    // branch aborts the commit before any value is stored.
                    RedshiftCore.Debugger.EndSession(global::Quasar.Redshift.QuasarLink.DebuggerManager.EndDebuggingSessionReason.UserRequest);
                }
                else return false;
            }

            // Redshift Enviroment settings
            settings["COMPILER_BACKGROUND_COMPILATION"] = chkBackgroundCompilation.Active;
            // From here on every value is written unconditionally, whether or not it changed,
            // because all checks that can cancel the commit have already passed.
            settings["COMPILER_INCREMENTAL_COMPILATION"] = chkIncrementalCompilation.Active;
            settingsCompiler["COMPILER_BACKEND_PARALLELCOMPILATION"] = chkParallelBackEndCompilation.Active;
            // This recomputes the same string as logVerbosityLevel from the same combo.
            settingsCompiler["TRANSFORM_LOG_VERBOSITY_LEVEL"] = ((TransformLogVerbosityLevel)this.cmdCodeWorkbenchVerbosityLevel.Active).ToString();

            // Enable concurrency flag
            settings["RUNTIME_CUDA_ENABLECONCURRENTKERNELS"] = chkCUDAConcurrency.Active;

            // Runtime settings
            settingsRuntime["RUNTIME_CUDA_ENABLEPINNEDHOSTMEM"] = chkCUDAStreaming.Active;
            settingsRuntime["RUNTIME_OPENMP_ENABLE"] = chkOpenMPEnabled.Active;
            settingsRuntime["RUNTIME_GPU_USEHW16BITFLOATTEXTURES"] = chkCUDA16bitFloatTextures.Active;
            settingsRuntime["RUNTIME_CUDA_MAXCONCURRENTKERNELS"] = spinCUDAConcurrentKernels.ValueAsInt;
            settingsRuntime["RUNTIME_OPENMP_MAXCPUTHREADS"] = spinOpenMPMaxThreads.ValueAsInt;
            // The memory model and scheduling mode are stored as combo indexes here. The change
            // check above instead parses the stored value as an enum name.
            settingsRuntime["RUNTIME_GPU_MEMORYMODEL"] = cmbGPUMemoryModel.Active;
            settingsRuntime["RUNTIME_GPU_SCHEDULINGMODE"] = cmbGPUSchedulingMode.Active;
            settingsRuntime["RUNTIME_GPU_RESERVEDMEM"] = spinGPUSystemReserve.Value;
            settingsRuntime["RUNTIME_KERNEL_DYNAMICMEMORY"] = spinKernelDynamicMemoryReserve.ValueAsInt;
            settingsRuntime["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"] = dynamicMemoryMaxBlockSize;

            // Enable JIT optimization
            settingsRuntime["RUNTIME_CUDA_JITOPTIMIZATIONLEVEL"] = cmbCUDAJITOptimizationLevel.Active;

            // OpenGL renderer
            settingsRuntime["RUNTIME_OPENGL_ANTIALIASINGMODE"] = new[] { 0, 2, 4, 8, 16 }[this.cmbOpenGLAntiAliasing.Active];
            // The anti-aliasing line above maps combo index 0..4 to 0, 2, 4, 8 or 16 samples, so
            // index 3 stores 8. Any index outside that range throws.
            settings["RUNTIME_ENABLE_OPENGL"] = this.chkOpenGLEnabled.Active;
            
            // Visualizer
            settings["RUNTIME_DEFAULT_IMAGECODEC_PROVIDER"] = this.cmbImageCodecProvider.Active;

            // Debugger settings
            settings["DEBUGGER_STEPOVERAUTOGENCODE"] = chkDebugStepOverAutoGenCode.Active;
            // Debugger switches are copied one-to-one from their checkboxes into the Redshift
            // store.
            settings["DEBUGGER_ENABLE_INTERMEDIATECODE"] = chkDebugIntermediateCode.Active;
            settings["DEBUGGER_ENABLE_KERNELFUNCTIONBREAK"] = chkDebugKernelFunctionBreak.Active;
            settings["DEBUGGER_ENABLE_EDITANDCONTINUE"] = chkDebugEditAndContinue.Active;
            settings["DEBUGGER_BREAKONERROR"] = chkDebugBreakonError.Active;
            settings["DEBUGGER_BREAKONHANDLEDERROR"] = chkDebugBreakonHandledError.Active;
            settings["DEBUGGER_SHOWWARNINGSWITCHINGDEVICES"] = chkWarningSwitchingDevices.Active;
            settings["DEBUGGER_CLOSEDISPLAYWINDOWS"] = chkCloseDisplayWindows.Active;
            settings["DEBUGGER_LOADPTXMODULESINBACKGROUND"] = chkLoadPTXBackground.Active;
            settings["DEBUGGER_REMOTEDBGUSELOCALFILESYSTEM"] = chkRDBUseLocalFileSystem.Active;

            // Add module search path
            StringBuilder path = new StringBuilder();
            // The rows are joined with ';' in list order, so paths "A" and "B" give "A;B". An
            // empty list gives an empty string.
            foreach (ModuleDirNode nodeSearchPath in this.nvModuleSearchPath.NodeStore)
            {
                if (path.Length > 0) path.Append(";");
                path.Append(nodeSearchPath.path);
            }
            RuntimeSystem.ModuleDir = path.ToString();
            // The Runtime store is saved right after the module path is set. It is saved again
            // further down once the remaining runtime keys are written.
            Quasar.ConfigurationSystem.Runtime.Save();
            
            // Core compiler settings
            settingsCompiler["COMPILER_PERFORM_BOUNDSCHECKS"] = chkOutOfBoundsChecks.Active;
            settingsCompiler["COMPILER_PERFORM_NAN_CHECKS"] = chkNaNChecks.Active;
            settingsCompiler["COMPILER_PERFORM_NAN_INF_CHECKS"] = chkNanOrInfChecks.Active;
            settingsCompiler["COMPILER_TUNING_SUGGESTIONS"] = chkTuningSuggestions.Active;
            // These are the same strings used in the change check above, so the next commit
            // compares like with like.
            settingsCompiler["COMPILER_REDUCTION_SAFETYLEVEL"] = reductionSafety;
            settingsCompiler["COMPILER_LAMBDAEXPRESSION_INLINING"] = inlinLambdaExpression;
            settingsCompiler["COMPILER_USEFUNCTIONPOINTERS"] = useFunctionPointers;
            settingsCompiler["COMPILER_AUTOKERNELGEN_THRESHOLD"] = autoKernelGenThreshold;

            settingsCompiler["COMPILER_BACKEND_CPU"] = selectedCPUBackend;
            settingsCompiler["COMPILER_BACKEND_CUDA"] = selectedCUDABackend;
            settingsCompiler["COMPILER_BACKEND_OPENCL"] = selectedOpenCLBackend;

            // Intel C Compiler
            settingsCompiler["CPU_BACKEND_TUNING"] = this.cmbCPUTargetArchitecture.GetSelectedValue<EnumNode>(0).Description;
            // CPU tuning options are stored by the Description of the selected EnumNode, not by
            // index.
            settingsCompiler["CPU_BACKEND_FLOATINGPOINTMODEL"] = this.cmbCPUFloatingPointModel.GetSelectedValue<EnumNode>(0).Description;
            settingsCompiler["CPU_BACKEND_OPTIMIZATIONMODE"] = this.cmbCPUOptimizationMode.GetSelectedValue<EnumNode>(0).Description;

            // The first active radio button wins, tested in this order. If none of the listed
            // buttons is active, the result falls through to AVX2.
            BackEndCPUArchitectures instrSetExt =
            this.rbVectorExtNone.Active ? BackEndCPUArchitectures.IA32 :
            this.rbVectorExtSSE.Active ? BackEndCPUArchitectures.SSE :
            this.rbVectorExtSSE2.Active ? BackEndCPUArchitectures.SSE2 :
            this.rbVectorExtSSE3.Active ? BackEndCPUArchitectures.SSE3 :
            this.rbVectorExtSSE4.Active ? BackEndCPUArchitectures.SSE4 :
            this.rbVectorExtAVX.Active ? BackEndCPUArchitectures.AVX :
            BackEndCPUArchitectures.AVX2;
                         
            // The architecture is stored by enum name, for example "SSE3".
            settingsCompiler["CPU_BACKEND_ARCHITECTURE"] = instrSetExt.ToString();

            // NVidia NVRTC compiler
            settingsCompiler["CUDA_BACKEND_TARGETGPUARCHITECTURE"] = this.cmbCUDATargetArch.GetSelectedValue<EnumNode>(0).Description;
            // Like the target architecture, the PTX version and optimisation mode are stored as
            // the Description text of their rows.
            settingsCompiler["CUDA_BACKEND_PTXVERSION"] = this.cmbCUDAPTXVersion.GetSelectedValue<EnumNode>(0).Description;
            settingsCompiler["CUDA_BACKEND_OPTIMIZATIONMODE"] = this.cmbCUDAOptimizationMode.GetSelectedValue<EnumNode>(0).Description;

            // The four math-precision flags are written here but are not part of either change
            // check. Changing only these does not clear the program pool.
            settingsCompiler["CUDA_BACKEND_FLUSHTOZERO"] = cbCUDAftz.Active;
            settingsCompiler["CUDA_BACKEND_FASTMATH"] = cbCUDAFastMath.Active;
            settingsCompiler["CUDA_BACKEND_PRECISIONDIVISION"] = cbCUDAPrecDiv.Active;            
            settingsCompiler["CUDA_BACKEND_PRECISIONSQRT"] = cbCUDAPreciseSqrt.Active;            

            // These flags also appear in the first change check, so changing any of them clears
            // compiled programs before they are written.
            settingsCompiler["CUDA_BACKEND_DYNAMICPARALLELISM"] = cbCUDADynParallelism.Active;
            settingsCompiler["CUDA_BACKEND_WARPSHUFFLING"] = cbCUDAWarpShuffling.Active;
            settingsCompiler["CUDA_BACKEND_COOPERATIVEGROUPS"] = cbCUDACooperativeGroups.Active;
            settingsCompiler["CUDA_BACKEND_COOPERATIVEGROUPS_TCCDRIVER"] = cbCUDATccDriverSupport.Active;
            settingsCompiler["COMPILER_BACKEND_OUTPUTLINEINFO"] = cbCUDAGenerateLineNumberInfo.Active;
                        
            // Profiler
            settingsCompiler["PROFILER_ENABLE_CUDAPROFILINGTOOLS"] = chkEnableCUPTI.Active;
            // A HashSet is used so that two active rows with the same resource category add only
            // one entry.
            HashSet<string> metrics = new HashSet<string>();
            // Only the top level of the metric tree is visited, and only rows marked active
            // contribute their category name.
            this.treeview1.Model.Visit<ProfilingMetricNode>(GtkExtensions.VisitorStrategy.OneLevel, (iter, node) =>
            {
                if (node.active)
                {
                    string metric = node.resourceCategory.ToString();
                    metrics.Add(metric);
                }
                return false;
            });
            // The categories are joined with commas, for example "A,B". When no row is active, an
            // empty string is stored.
            settingsCompiler["PROFILER_GLOBALDEVICEMETRICS"] = String.Join(",", metrics);
            settingsCompiler["PROFILER_ENABLE_GLOBALDEVICEMETRICS"] = chkProfileDeviceMetrics.Active;

            // Save configuration
            settings.Save();
            // Each store is saved separately, so all three hold the new values before the
            // configuration-changed event fires.
            settingsRuntime.Save();
			settingsCompiler.Save();

            // Raise configuration event
            RedshiftCore.Workspace.RaiseOnConfigurationChanged();

            // True tells the caller that every setting was validated, written and saved.
            return true;
        }

        /// <summary>
        /// The caller supplies the envVars dictionary. Keys already present are overwritten by the
        /// script's output, and others are kept.
        /// </summary>
        private static void DetectCompilers(string flags, Dictionary<string, string> envVars)
        {
            // Prepare command line arguments
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            // A relative CC_DETECT path is resolved against the runtime base directory, so
            // "tools\x.bat" becomes BaseDirectory\tools\x.bat.
            string toolPath = (string)ConfigurationSystem.Compiler["CC_DETECT"];
            if (!System.IO.Path.IsPathRooted(toolPath)) toolPath = System.IO.Path.Combine(RuntimeSystem.BaseDirectory, toolPath);
            startInfo.FileName = "cmd.exe";
            // The outer quotes after /c let cmd keep the quoted tool path intact. The && chain
            // means the marker and the "set" dump are printed only if the tool exits with success.
            startInfo.Arguments = $"/c \"\"{toolPath}\" {flags} && echo --VARS-- && set\"";

            // Create process output redirector
            StringBuilder output = new StringBuilder();
            // The writer collects all process output in the output buffer, which is parsed once
            // the process has exited.
            StringWriter writer = new StringWriter(output);

            try
            {
                // Execute the script 
                var proc = Quasar.Compiler.Utils_II.InvokeProcess(startInfo, writer, waitForExit: true);
                // A non-zero exit code only logs a warning. Parsing still runs, but because of the
                // && chain no marker follows, so no variables are read.
                if (proc.ExitCode != 0)
                { 
                    Console.WriteLine("Warning: The 'cc_detect.bat' script (which detects installed compilers) returned an error. Run the script manually to obtain more information.");
                }

                // Parse output results
                StringReader sr = new StringReader(output.ToString());

                // Read until we hit the delimiter string
                string dataleft;
                // Everything the tool prints before the marker is skipped. TrimEnd is needed
                // because cmd's echo keeps the space before "&&" on the marker line. If the marker
                // never appears, the loop ends at null and the next loop reads nothing.
                do
                {
                    dataleft = sr.ReadLine();
                } while (dataleft != null && dataleft.TrimEnd() != "--VARS--");

                // Read environment variables
                while ((dataleft = sr.ReadLine()) != null)
                {
                    // Lines are split at the first '=' only, so "A=b=c" gives key "A" and value
                    // "b=c".
                    int index = dataleft.IndexOf('=');
                    if (index < 0) continue; // skip malformed lines
                    string key = dataleft.Substring(0, index);
                    string value = dataleft.Substring(index + 1);
                    // Later lines overwrite earlier ones with the same key.
                    envVars[key] = value;
                }
            }
            catch(Exception ex)
            {
                // Any failure, such as the process not starting, is only logged. envVars keeps
                // whatever was parsed before the exception.
                RedshiftCore.System.LogException(ex);
            }
        }

        private static bool HasEnvironmentVarSet(Dictionary<string, string> envVars, string envVarName, string valueSet = null)
        {
            string value;
            // With valueSet null, only the key's presence counts. Otherwise the value must match
            // exactly and case-sensitively, so "TRUE" does not match "true".
            return envVars.TryGetValue(envVarName, out value) && (valueSet == null || value == valueSet);
        }

        /// <summary>
        /// Expects envVars filled in the form DetectCompilers produces: variable name to value.
        /// </summary>
        private void PerformCompilerDiagnosis(Dictionary<string, string> envVars)
        {
            // Check if a GPU is available, so we can evaluate if the user needs the CUDA computing toolkit
            var gpuAvailable = RedshiftCore.Debugger.ComputationDevices.Any(dev => dev.target == ModuleTargets.CUDA);

            // Check if the CUDA computing toolkit is available
            bool isNvccInstalled = HasEnvironmentVarSet(envVars, "NVCC_PATH");

            // Check if C/C++ compiler has been found
            bool foundCCompiler = false;
            bool foundCorrectMSVCVersion = false;
            // CUDA_VER is used only in the message text and falls back to "unknown" when absent.
            string cudaVersion = envVars.ContainsKey("CUDA_VER") ? envVars["CUDA_VER"] : "unknown";
            // Every CPU back-end enum value is checked. Its category attribute names the
            // environment variable that reports it, and values without a category are skipped.
            foreach (Quasar.Compiler.CPUBackEndCompiler beCpu in Enum.GetValues(typeof(Quasar.Compiler.CPUBackEndCompiler)))
            {
                string name = Utils_II.GetDescription(beCpu);
                string envVarName = Utils_II.GetCategory(beCpu);
                // A compiler counts as found only when its variable is exactly "true".
                if (envVarName != null && HasEnvironmentVarSet(envVars, envVarName, "true"))
                {
                    foundCCompiler = true;
                    if (IsMicrosoftCompiler(name))
                    {
                        // For a Microsoft compiler, the support flag is read from the same
                        // variable name with _PRESENT replaced by _SUPPORTED, so "X_PRESENT"
                        // becomes "X_SUPPORTED".
                        envVarName = envVarName.Replace("_PRESENT", "_SUPPORTED");
                        if (HasEnvironmentVarSet(envVars, envVarName, "true"))
                        {
                            // This is set only when a present compiler also has its support flag
                            // set to "true".
                            foundCorrectMSVCVersion = true;
                        }
                    }
                }
            }

            // Issue summary issues to the user
            StringBuilder sb = new StringBuilder();
            // This counts reported issues. The dialog is shown only when it is above zero.
            int fuckups = 0;
            // The header is always added but is only shown when at least one issue follows it.
            sb.AppendLine("The compiler diagnostics tool detected the following potential issues:");

            // The listed supported compilers exclude the auto-detect entry, LLVM and ICC, so the
            // message names only the choices the detection script can report.
            if (!foundCCompiler)
            {
                // The excluded range relies on IntelC_11 through IntelC_15 being contiguous in the
                // enum's value order. Each remaining value is listed by its description.
                sb.AppendFormat("� Could not detect a suitable C++ compiler. Supported compilers are {0}.",
                    String.Join(", ", ((Quasar.Compiler.CPUBackEndCompiler[])Enum.GetValues(typeof(Quasar.Compiler.CPUBackEndCompiler)))
                            .Where(v => v != Quasar.Compiler.CPUBackEndCompiler.Default &&
                                        v != Quasar.Compiler.CPUBackEndCompiler.LLVM &&
                                        !(v >= Quasar.Compiler.CPUBackEndCompiler.IntelC_11 && v <= Quasar.Compiler.CPUBackEndCompiler.IntelC_15))
                            .Select(Utils_II.GetDescription<Quasar.Compiler.CPUBackEndCompiler>)));
                // The first AppendLine ends the formatted line, and the second leaves a blank line
                // before the next issue.
                sb.AppendLine();
                sb.AppendLine();
                fuckups++;
            }

            // CUDA advice is given only when a CUDA computation device exists, so hosts without
            // one never see it.
            if (gpuAvailable)
            {
                // The else-if makes the two CUDA issues exclusive: a missing toolkit hides the
                // compiler-compatibility issue.
                if (!isNvccInstalled)
                {
                    sb.AppendLine("� A CUDA compatible GPU was found but the CUDA computing toolkit appears not to be installed. Download and install the CUDA computing toolkit from https://developer.nvidia.com/cuda-downloads.");
                    sb.AppendLine();
                    fuckups++;
                }
                else if (!foundCorrectMSVCVersion)
                {
                    // cudaVersion comes from CUDA_VER, or is "unknown" when the script did not set
                    // it.
                    sb.AppendFormat("� The CUDA computing toolkit was installed (version {0}), but no compatible version of Visual C/C++ was found. Check the compatibility chart: https://docs.example/files/doc/cuda-msvc-compatibility.html", cudaVersion);
                    sb.AppendLine();
                    fuckups++;
                }
            }

            // Nothing is shown when no issue was found, so a clean diagnosis stays silent.
            if (fuckups > 0)
            {
                RedshiftCore.System.ShowInfoMsg(Catalog.GetString("Compiler diagnostics"), sb.ToString(), this);    
            }
        }
    }
}
