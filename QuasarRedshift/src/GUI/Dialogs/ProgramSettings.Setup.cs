/*
 * Builds the program settings dialog by reading the Redshift, Compiler and Runtime settings groups
 * and loading each value into a check box, spin button, combo box, radio button or list.
 * Enum-valued settings are stored as names; they are parsed and turned into row indices, either
 * directly from the enum's numeric value, through the pair table in Decode, or by name lookup in
 * FillEnumCombo. Backend compiler lists are built from enum values, filtered by operating system,
 * by environment variables and by whether LLVM is installed, and then filled by FillBackendCombo.
 * Toolbar-style button handlers edit the module search path list that is seeded from
 * RuntimeSystem.ModuleDir. On Windows, compilers are detected first and a compiler diagnosis runs
 * after the dialog is shown.
 */
#region Namespace Directives
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Mono.Unix;
using System.IO;
using Quasar;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Computations.Runtime;
using Gdk;
using Gtk;
using Pango;
using OpenTK.Graphics;
using GLib;
using static Quasar.Redshift.GUI.GtkExtensions;
using Quasar.Hardware;
#endregion

namespace Quasar.Redshift.GUI.Dialogs
{
    /// <summary>
    /// Program settings dialog for the Redshift.
    /// Provides control over elements in the global
    /// configuration.
    /// </summary>
    public partial class ProgramSettings : Gtk.Dialog
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ProgramSettings()
        {
            // Build runs before anything else in the constructor touches the widget fields such as
            // the labels, check boxes and combos.
            this.Build();

            WindowPosition = Gtk.WindowPosition.CenterAlways;

            Title = "Program settings";
            IconName = "Icon.Preferences.png";

            // Each horizontal size group makes its members share one width, so labels and check
            // boxes in the same section line up in a column.
            sizeGroup = new SizeGroup(SizeGroupMode.Horizontal);
            sizeGroup.AddWidget(label15);
            sizeGroup.AddWidget(label16);
            sizeGroup.AddWidget(label17);
            sizeGroup.AddWidget(label19);
            sizeGroup.AddWidget(label20);
            sizeGroup.AddWidget(label21);
            sizeGroup.AddWidget(label22);
            sizeGroup.AddWidget(label23);
            sizeGroup.AddWidget(label24);
            sizeGroup.AddWidget(label25);
            sizeGroup.AddWidget(label26);
            sizeGroup.AddWidget(label30);

            sizeGroup2 = new SizeGroup(SizeGroupMode.Horizontal);
            sizeGroup2.AddWidget(label6);
            sizeGroup2.AddWidget(label7);
            sizeGroup2.AddWidget(label27);
            sizeGroup2.AddWidget(chkCUDAConcurrency);
            sizeGroup2.AddWidget(chkCUDAStreaming);
            sizeGroup2.AddWidget(chkCUDA16bitFloatTextures);
            sizeGroup2.AddWidget(label12);
            sizeGroup2.AddWidget(label29);
            sizeGroup2.AddWidget(chkOpenGLEnabled);

            sizeGroup3 = new SizeGroup(SizeGroupMode.Horizontal);
            sizeGroup3.AddWidget(label3);
            sizeGroup3.AddWidget(label10);
            sizeGroup3.AddWidget(label11);
            sizeGroup3.AddWidget(chkBackgroundCompilation);
            sizeGroup3.AddWidget(chkIncrementalCompilation);
            sizeGroup3.AddWidget(chkNaNChecks);
            sizeGroup3.AddWidget(chkNanOrInfChecks);
            sizeGroup3.AddWidget(chkOutOfBoundsChecks);
            sizeGroup3.AddWidget(chkTuningSuggestions);

            // Every value below is unboxed with a direct cast, so the stored type must match
            // exactly (bool, int, double or string), otherwise the cast throws
            // InvalidCastException.
            ConfigurationSystem.SettingsGroup redshiftConfig = ConfigurationSystem.Redshift;
            ConfigurationSystem.SettingsGroup compilerConfig = ConfigurationSystem.Compiler;
            ConfigurationSystem.SettingsGroup runtimeConfig  = ConfigurationSystem.Runtime;
            this.chkOutOfBoundsChecks   .Active = (bool)compilerConfig   ["COMPILER_PERFORM_BOUNDSCHECKS"];
            this.chkNaNChecks           .Active = (bool)compilerConfig   ["COMPILER_PERFORM_NAN_CHECKS"];
            this.chkNanOrInfChecks       .Active = (bool)compilerConfig   ["COMPILER_PERFORM_NAN_INF_CHECKS"];
            this.chkTuningSuggestions   .Active = (bool)compilerConfig   ["COMPILER_TUNING_SUGGESTIONS"];
            this.chkBackgroundCompilation.Active = (bool)redshiftConfig  ["COMPILER_BACKGROUND_COMPILATION"];
            this.chkIncrementalCompilation.Active = (bool)redshiftConfig ["COMPILER_INCREMENTAL_COMPILATION"];
            this.chkParallelBackEndCompilation.Active = (bool)compilerConfig ["COMPILER_BACKEND_PARALLELCOMPILATION"];
            // The parsed enum's numeric value is used as the combo row index, so the combo rows
            // have to follow the enum's values in order; parsing ignores case, and an unknown name
            // throws.
            this.cmdReductionSafety.Active = (int)((ReductionSafetyLevels)Enum.Parse(typeof(ReductionSafetyLevels), (string)compilerConfig["COMPILER_REDUCTION_SAFETYLEVEL"],true));
            this.cmdLambdaExpressionInlining.Active = (int)((LambdaExpressionInlining)Enum.Parse(typeof(LambdaExpressionInlining), (string)compilerConfig["COMPILER_LAMBDAEXPRESSION_INLINING"],true));
            this.cmdUseFunctionPointers.Active = (int)((UseFunctionPointers)Enum.Parse(typeof(UseFunctionPointers), (string)compilerConfig["COMPILER_USEFUNCTIONPOINTERS"],true));
            // The setting is stored as int and widened to the spin button's double Value.
            this.spAutoKernelGeneratorThreshold.Value = (int)compilerConfig["COMPILER_AUTOKERNELGEN_THRESHOLD"];
            this.cmdCodeWorkbenchVerbosityLevel.Active = (int)((TransformLogVerbosityLevel)Enum.Parse(typeof(TransformLogVerbosityLevel), (string)compilerConfig["TRANSFORM_LOG_VERBOSITY_LEVEL"],true));

            this.chkCUDAConcurrency.Active  = (bool)redshiftConfig ["RUNTIME_CUDA_ENABLECONCURRENTKERNELS"];
            this.chkOpenGLEnabled.Active    = (bool)redshiftConfig ["RUNTIME_ENABLE_OPENGL"];
            this.chkCUDAStreaming.Active    = (bool)runtimeConfig  ["RUNTIME_CUDA_ENABLEPINNEDHOSTMEM"];
            this.chkCUDA16bitFloatTextures.Active = (bool)runtimeConfig ["RUNTIME_GPU_USEHW16BITFLOATTEXTURES"];
            this.chkOpenMPEnabled.Active    = (bool)runtimeConfig  ["RUNTIME_OPENMP_ENABLE"];
            // This unboxes to double, so the setting must be stored as a double; a boxed int here
            // would throw.
            this.spinCUDAConcurrentKernels.Value = (double)runtimeConfig ["RUNTIME_CUDA_MAXCONCURRENTKERNELS"];
            // The stored integer is used directly as the row index of the JIT level combo.
            cmbCUDAJITOptimizationLevel.Active = (int)runtimeConfig ["RUNTIME_CUDA_JITOPTIMIZATIONLEVEL"];
            // Upper is raised to the processor count before Value is assigned, because the
            // adjustment clamps Value to its range; a stored thread count above the core count
            // ends up clamped to it.
            spinOpenMPMaxThreads.Adjustment.Upper = Environment.ProcessorCount;
            spinOpenMPMaxThreads.Value      = (double)runtimeConfig["RUNTIME_OPENMP_MAXCPUTHREADS"];
            cmbGPUMemoryModel.Active        = (int)Enum.Parse(typeof(GPUMemoryModel), (string)runtimeConfig["RUNTIME_GPU_MEMORYMODEL"],true);
            // Unlike the parses above, this one is case-sensitive, so the stored name must match
            // the enum member exactly.
            cmbGPUSchedulingMode.Active     = (int)Enum.Parse(typeof(GPUSchedulingMode), (string)runtimeConfig["RUNTIME_GPU_SCHEDULINGMODE"]);
            cmbImageCodecProvider.Active    = (int)Enum.Parse(typeof(DefaultImageCodecProvider), (string)redshiftConfig["RUNTIME_DEFAULT_IMAGECODEC_PROVIDER"]);
            this.spinGPUSystemReserve .Value = (int)runtimeConfig ["RUNTIME_GPU_RESERVEDMEM"];
            this.spinKernelDynamicMemoryReserve.Value = (double)runtimeConfig ["RUNTIME_KERNEL_DYNAMICMEMORY"];
            // Decode maps the stored block size to a row index through value/index pairs: 128
            // gives row 3, 16 gives row 0, and an unlisted size such as 1024 also falls back to
            // row 0.
            this.cmbKernelDynamicMemoryMaxBlockSize.Active = Decode((int)runtimeConfig["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"],
                                                          16, 0,
                                                          32, 1,
                                                          64, 2,
                                                          128,3,
                                                          256,4,
                                                          512,5);

            // The antialiasing mode name is parsed to its numeric value and then mapped through
            // Decode, so a mode with value 8 selects row 3 and any value outside 0, 2, 4, 8 and 16
            // selects row 0.
            this.cmbOpenGLAntiAliasing.Active = Decode((int)Enum.Parse(typeof(GLAntialiasingModes), (string)runtimeConfig["RUNTIME_OPENGL_ANTIALIASINGMODE"]),
                                                          0, 0,
                                                          2, 1,
                                                          4, 2,
                                                          8, 3,
                                                          16,4);

            this.chkDebugStepOverAutoGenCode.Active = (bool)redshiftConfig  ["DEBUGGER_STEPOVERAUTOGENCODE"];
            this.chkDebugIntermediateCode.Active    = (bool)redshiftConfig  ["DEBUGGER_ENABLE_INTERMEDIATECODE"];
            this.chkDebugKernelFunctionBreak.Active = (bool)redshiftConfig  ["DEBUGGER_ENABLE_KERNELFUNCTIONBREAK"];
            this.chkDebugEditAndContinue.Active     = (bool)redshiftConfig  ["DEBUGGER_ENABLE_EDITANDCONTINUE"];
            this.chkDebugBreakonError.Active        = (bool)redshiftConfig  ["DEBUGGER_BREAKONERROR"];
            this.chkDebugBreakonHandledError.Active = (bool)redshiftConfig  ["DEBUGGER_BREAKONHANDLEDERROR"];
            this.chkWarningSwitchingDevices.Active  = (bool)redshiftConfig  ["DEBUGGER_SHOWWARNINGSWITCHINGDEVICES"];
            this.chkCloseDisplayWindows.Active      = (bool)redshiftConfig  ["DEBUGGER_CLOSEDISPLAYWINDOWS"];
            this.chkLoadPTXBackground.Active        = (bool)redshiftConfig  ["DEBUGGER_LOADPTXMODULESINBACKGROUND"];
            this.chkRDBUseLocalFileSystem.Active    = (bool)redshiftConfig  ["DEBUGGER_REMOTEDBGUSELOCALFILESYSTEM"];
            this.chkEnableCUPTI.Active              = (bool)compilerConfig  ["PROFILER_ENABLE_CUDAPROFILINGTOOLS"];

            // The node view gets its store before columns and nodes are added, since the loop
            // below adds through NodeStore.
            GtkWorkarounds.SetNodeViewStore(nvModuleSearchPath,typeof(ModuleDirNode));
            // The single text column shows field 0 of each ModuleDirNode.
            nvModuleSearchPath.AppendColumn("Directory", new Gtk.CellRendererText(), "text", 0);
            // ModuleDir is split on semicolons without removing empty entries, so "a;;b" yields
            // three nodes, one of them holding an empty string.
            foreach (string moduleDir in RuntimeSystem.ModuleDir.Split(new char[] { ';' })) 
            {
                this.nvModuleSearchPath.NodeStore.AddNode(new ModuleDirNode(moduleDir));
            }
            nvModuleSearchPath.ShowAll();

            // The handlers are attached once here, so each click runs exactly one handler for the
            // dialog's lifetime.
            this.btAddModule.Clicked              += this.btAddModule_Activated;
            this.btAddModuleInclSubdirs.Clicked   += this.btAddModuleInclSubdirs_Activated;
            this.btRemoveModule.Clicked           += this.btRemoveModule_Activated;
            this.btModuleOneDown.Clicked          += this.btModuleOneDown_Activated;
            this.btModuleOneUp.Clicked            += this.btModuleOneUp_Activated;

            // The two checks are kept mutually exclusive: if one is turned on while the other is
            // already on, the one just turned on is switched back off; that second Toggled sees
            // the condition false and stops.
            this.chkNanOrInfChecks.Toggled += (a,b) => { if (chkNanOrInfChecks.Active && chkNaNChecks.Active) { chkNanOrInfChecks.Active = false; } };
            this.chkNaNChecks .Toggled += (a,b) => { if (chkNanOrInfChecks.Active && chkNaNChecks.Active) { chkNaNChecks.Active = false; } };


            // One renderer instance is packed into all three backend combos, and CellLayoutFunc
            // sets its text for each row.
            CellRendererText comboCell = new CellRendererText { Xalign = 0.0F, Alignment = Pango.Alignment.Left };

            // Each backend combo stores CompilerNode objects in column 0, which CellLayoutFunc
            // reads to render the description.
            cmbCPUBackends.Model = new ListStore(typeof(CompilerNode));
            cmbCUDABackends.Model = new ListStore(typeof(CompilerNode));
            cmbOpenCLBackends.Model = new ListStore(typeof(CompilerNode));

            cmbCPUBackends.PackStart(comboCell, true);
            cmbCUDABackends.PackStart(comboCell, true);
            cmbOpenCLBackends.PackStart(comboCell, true);
            cmbCPUBackends.SetCellDataFunc(comboCell, CellLayoutFunc);
            cmbCUDABackends.SetCellDataFunc(comboCell, CellLayoutFunc);
            cmbOpenCLBackends.SetCellDataFunc(comboCell, CellLayoutFunc);
            var compilerNodesCPU = new List<CompilerNode>();
            foreach (CPUBackEndCompiler compiler in Enum.GetValues(typeof(CPUBackEndCompiler))) 
            {
                // The OS requirement stays null unless the description matches
                // IsMicrosoftCompiler, in which case FillBackendCombo drops the entry on other
                // systems.
                OS? requiredOS = null;
                // The description doubles as the display label and as the input to
                // IsMicrosoftCompiler.
                var compilerName = Utils_II.GetDescription(compiler);
                var category = Utils_II.GetCategory(compiler);

                if (IsMicrosoftCompiler(compilerName))
                    requiredOS = OS.Windows;
                
                // LLVM is left out of the enum pass. It is appended later only when it
                // is installed, which also places it last in the list.
                if (compiler == CPUBackEndCompiler.LLVM)
                    continue;
                
                // The enum value is kept as the node's Value, which FillBackendCombo compares
                // against the configured backend to pick the active row.
                compilerNodesCPU.Add (new CompilerNode(compilerName,
                                                        (int)compiler,
                                                        category,
                                                        requiredOS
                                                      ));
            }

            // CUDA backend entries carry no category and no OS requirement, so only the
            // environment-variable check in FillBackendCombo can filter them.
            var compilerNodesCUDA = new List<CompilerNode>();
            foreach (CUDABackEndCompiler compiler in Enum.GetValues(typeof(CUDABackEndCompiler))) 
            {
                var compilerName = Utils_II.GetDescription(compiler);
                
                // LLVM is left out here for the same reason as in the CPU loop: it is appended
                // later only when installed.
                if (compiler == CUDABackEndCompiler.LLVM)
                    continue;

                compilerNodesCUDA.Add (new CompilerNode(compilerName,
                                                        (int)compiler,
                                                        null,
                                                        null
                                                    ));
            }

            // The OpenCL list is built by hand instead of from the enum, starting with the driver
            // entry whose Value is 0.
            var compilerNodesOpenCL = new List<CompilerNode>();
            compilerNodesOpenCL.Add (new CompilerNode("OpenCL driver",0,null,null));

            // LLVM is appended to all three lists only when installed, which also makes it the
            // last row in each.
            if (CompilerSystem.HasLLVMInstalled) {
                compilerNodesCPU.Add(new CompilerNode("LLVM compiler",(int)CPUBackEndCompiler.LLVM, null, null));
                compilerNodesCUDA.Add(new CompilerNode("LLVM compiler",(int)CUDABackEndCompiler.LLVM, null, null));

                compilerNodesOpenCL.Add (new CompilerNode("LLVM compiler",(int)OpenCLBackEndCompiler.LLVM, null, null));
            }

            // This handler is attached before FillBackendCombo sets the CUDA combo's Active, so
            // that first selection already sets the PTX combo's sensitivity and tooltip.
            cmbCUDABackends.Changed += (a,b) => { 
                // The PTX version combo is editable only when LLVM is installed and the selected
                // CUDA backend is LLVM.
                cmbCUDAPTXVersion.Sensitive = 
                        CompilerSystem.HasLLVMInstalled &&
                        cmbCUDABackends.GetSelectedValue<CompilerNode>(0).Value == (int)CUDABackEndCompiler.LLVM;

                if (!cmbCUDAPTXVersion.Sensitive)
                    cmbCUDAPTXVersion.TooltipText = "The PTX version depends on your CUDA installation and cannot be set";
                else
                    cmbCUDAPTXVersion.TooltipText = string.Empty;
            };

            // The dictionary is filled by DetectCompilers only on Windows; elsewhere it stays
            // empty, and FillBackendCombo skips the environment check on other systems anyway.
            Dictionary<string,string> envVars = new Dictionary<string, string>();

            if (Quasar.RuntimeSystem.Platform == Quasar.RuntimeSystem.Platforms.Windows)
                DetectCompilers("-silent", envVars);

            // Each configured backend name is parsed, ignoring case, to its numeric value, which
            // FillBackendCombo matches against CompilerNode.Value.
            FillBackendCombo(cmbCPUBackends,    compilerNodesCPU,    (int)Enum.Parse(typeof(CPUBackEndCompiler),    (string)compilerConfig["COMPILER_BACKEND_CPU"],true), envVars);
            FillBackendCombo(cmbCUDABackends,   compilerNodesCUDA,   (int)Enum.Parse(typeof(CUDABackEndCompiler),   (string)compilerConfig["COMPILER_BACKEND_CUDA"],true), envVars);
            FillBackendCombo(cmbOpenCLBackends, compilerNodesOpenCL, (int)Enum.Parse(typeof(OpenCLBackEndCompiler), (string)compilerConfig["COMPILER_BACKEND_OPENCL"],true), envVars);


            ConfigurationSystem.SettingsGroup compilerCfg = ConfigurationSystem.Compiler;

            // FillEnumCombo builds these combos from the enum names and selects by exact,
            // case-sensitive name match, falling back to the first row.
            FillEnumCombo(cmbCPUTargetArchitecture, typeof(BackEndCPUTunings),           (string)compilerCfg ["CPU_BACKEND_TUNING"]);
            FillEnumCombo(cmbCPUFloatingPointModel, typeof(BackEndFloatingPointModels),  (string)compilerCfg ["CPU_BACKEND_FLOATINGPOINTMODEL"]);
            FillEnumCombo(cmbCPUOptimizationMode,   typeof(BackEndOptimizationModes),     (string)compilerCfg ["CPU_BACKEND_OPTIMIZATIONMODE"]);

            // The architecture name is parsed case-sensitively; at most one of the seven radio
            // buttons is set active, the one matching the parsed value.
            BackEndCPUArchitectures vectorExtension = (BackEndCPUArchitectures)Enum.Parse(typeof(BackEndCPUArchitectures),(string)compilerCfg ["CPU_BACKEND_ARCHITECTURE"]);
            rbVectorExtNone.Active = vectorExtension == BackEndCPUArchitectures.IA32;
            rbVectorExtSSE .Active = vectorExtension == BackEndCPUArchitectures.SSE;
            rbVectorExtSSE2.Active = vectorExtension == BackEndCPUArchitectures.SSE2;
            rbVectorExtSSE3.Active = vectorExtension == BackEndCPUArchitectures.SSE3;
            rbVectorExtSSE4.Active = vectorExtension == BackEndCPUArchitectures.SSE4;
            rbVectorExtAVX .Active = vectorExtension == BackEndCPUArchitectures.AVX;
            rbVectorExtAVX2.Active = vectorExtension == BackEndCPUArchitectures.AVX2;

            FillEnumCombo(cmbCUDATargetArch, typeof(BackEndCUDATargetGPUArchitectures),  (string)compilerCfg["CUDA_BACKEND_TARGETGPUARCHITECTURE"]);
            FillEnumCombo(cmbCUDAPTXVersion, typeof(BackEndCUDAPTXVersion),              (string)compilerCfg["CUDA_BACKEND_PTXVERSION"]);
            FillEnumCombo(cmbCUDAOptimizationMode, typeof(BackEndOptimizationModes),     (string)compilerCfg["CUDA_BACKEND_OPTIMIZATIONMODE"]);
            
            this.cbCUDAftz     .Active = (bool)compilerCfg ["CUDA_BACKEND_FLUSHTOZERO"];
            this.cbCUDAFastMath.Active = (bool)compilerCfg ["CUDA_BACKEND_FASTMATH"];
            this.cbCUDAPrecDiv .Active = (bool)compilerCfg ["CUDA_BACKEND_PRECISIONDIVISION"];
            this.cbCUDAPreciseSqrt.Active = (bool)compilerCfg ["CUDA_BACKEND_PRECISIONSQRT"];
            this.cbCUDADynParallelism.Active = (bool)compilerCfg ["CUDA_BACKEND_DYNAMICPARALLELISM"];
            this.cbCUDAWarpShuffling.Active = (bool)compilerCfg ["CUDA_BACKEND_WARPSHUFFLING"];
            this.cbCUDACooperativeGroups.Active = (bool)compilerCfg ["CUDA_BACKEND_COOPERATIVEGROUPS"];
            this.cbCUDATccDriverSupport.Active = (bool)compilerCfg ["CUDA_BACKEND_COOPERATIVEGROUPS_TCCDRIVER"];
            this.cbCUDAGenerateLineNumberInfo.Active = (bool)compilerCfg ["COMPILER_BACKEND_OUTPUTLINEINFO"];
            // The event box only receives button presses after this mask is added, which lets the
            // profiling warning act as a clickable link.
            eventboxProfilingWarning.Events |= Gdk.EventMask.ButtonPressMask;
            eventboxProfilingWarning.ButtonPressEvent += (o, args) =>
            {
                // A click opens the web page through TryLaunchProcess, which shows an error
                // message if the launch fails.
                TryLaunchProcess("https://developer.nvidia.com/nvidia-development-tools-solutions-ERR_NVGPUCTRPERM-permission-issue-performance-counters", "link");
            };

            // The first profiling column has an empty title and holds the per-metric check box.
            var col = GtkExtensions.NewColumn(
                Catalog.GetString(""),
                40);

            CellRendererToggle modeCell = new CellRendererToggle();
            modeCell.Width = 36;
            col.PackStart(modeCell, false);
            // The check box state is read from the ProfilingMetricNode in column 0 of each row.
            col.SetCellDataFunc(modeCell, delegate(TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter)
            {
                var actionNode = (ProfilingMetricNode)(model)?.GetValue(iter, 0);
                var toggleCell = cell as CellRendererToggle;

                if (toggleCell != null)
                    toggleCell.Active = actionNode.Active;
            });
            // A toggle resolves the clicked row from its path string and flips the node's active
            // field; nothing else is updated here.
            modeCell.Toggled += (object source, ToggledArgs args) =>
            {
                var mode = treeview1.Model;
                TreeIter iter;
                if (mode.GetIter(out iter, new TreePath(args.Path)))
                {
                    var model = (ProfilingMetricNode)mode.GetValue(iter, 0);
                    model.active = !model.active;
                }
            };
            // The toggle column is appended first, so it sits left of the metric description.
            treeview1.AppendColumn(col);

            col = GtkExtensions.NewColumn(
                Catalog.GetString("Metric"),
                200);
            treeview1.AppendColumn(col);
            CellRendererText text_cell = new CellRendererText();
            col.PackStart(text_cell, true);
            // The description is escaped before being assigned as markup, so characters such as
            // '<' or '&' show literally.
            col.SetCellDataFunc(text_cell, delegate(TreeViewColumn c, CellRenderer cell, TreeModel model, TreeIter iter)
            {
                var actionNode = (ProfilingMetricNode)(model)?.GetValue(iter, 0);
                var textCell = cell as CellRendererText;

                if (textCell != null)
                    textCell.Markup = Markup.EscapeText(actionNode.Description);
            });
            // The store is attached after both columns exist; column 0 holds ProfilingMetricNode
            // objects.
            treeview1.Model = new TreeStore(typeof(ProfilingMetricNode));
            
            var metricStore = (TreeStore)treeview1.Model;
            // The enabled metric list may be separated by commas or semicolons; for example
            // "Global;Cache" puts Global and Cache into the set, and matching against enum names
            // is case-sensitive.
            HashSet<string> enabledMetrics = new HashSet<string>(((string)compilerCfg["PROFILER_GLOBALDEVICEMETRICS"]).Split(new [] { ',', ';' }));

            // Only these four categories get a row, in this order.
            var cats = new [] { ResourceCategory.Global, ResourceCategory.DeviceLimit, ResourceCategory.WarpDivergence,
                                ResourceCategory.Cache
                               };

            chkProfileDeviceMetrics.Active = (bool)compilerCfg["PROFILER_ENABLE_GLOBALDEVICEMETRICS"];
            foreach (ResourceCategory entity in cats)
            {
                // A row starts checked when its category's enum name appears in the enabled set.
                metricStore.AppendValues(new ProfilingMetricNode(enabledMetrics.Contains(entity.ToString()),
                                                    entity,
                                                    Utils_II.GetDescription(entity)
                                                    ));
            }

            // On Windows the dialog is shown first, then the diagnosis runs with the environment
            // variables gathered by DetectCompilers; any exception is logged so the constructor
            // still completes.
            if (Quasar.RuntimeSystem.Platform == Quasar.RuntimeSystem.Platforms.Windows) {
                Show ();

                try {
                    PerformCompilerDiagnosis (envVars);
                } catch (Exception ex) {
                    RedshiftCore.System.LogException (ex);
                }
            }
        }

        /// <summary>
        /// The check is a case-sensitive substring test on the compiler's description.
        /// </summary>
        private static bool IsMicrosoftCompiler(string name)
        {
            return name.Contains("Visual C/C++");
        }

        /// <summary>
        /// Any exception from starting the process is turned into an error message that names the
        /// label and repeats the target text.
        /// </summary>
        private static void TryLaunchProcess(string process, string label)
        {
            try
            {
                System.Diagnostics.Process.Start(process);
            }
            catch (Exception ex)
            {
                RedshiftCore.System.ShowErrorMsg(string.Format("An error occurred while opening the {0}:", (object)label), string.Format("{0}. Link: {1}", (object)ex.Message, (object)process));
            }
        }

        /// <summary>
        /// The parameters are read as (value, index) pairs; the first pair whose value equals val
        /// gives the result, and no match returns 0, so Decode(64, 16,0, 32,1, 64,2) returns 2.
        /// </summary>
        private static int Decode(int val, params int[] p)
        {
            for (int i = 0; i < p.Length; i += 2)
            {
                if (val == p [i])
                    return p [i + 1];
            }
            return 0;
        }

        /// <summary>
        /// Renders a backend combo row by copying the CompilerNode's description into the text
        /// renderer; a null node leaves the text unchanged.
        /// </summary>
        private void CellLayoutFunc(CellLayout cell_layout, 
                                    CellRenderer cell, 
                                    TreeModel model, 
                                    TreeIter iter)
        {

            CompilerNode node = (CompilerNode)model.GetValue(iter, 0);

            if (node != null) {
                ((CellRendererText)cell).Text = node.Description;
                return;
            }
        }
        /// <summary>
        /// The same rendering for EnumNode rows, used by the combos that FillEnumCombo builds.
        /// </summary>
        private void CellLayoutFunc2(CellLayout cell_layout, 
                                    CellRenderer cell, 
                                    TreeModel model, 
                                    TreeIter iter)
        {

            EnumNode node = (EnumNode)model.GetValue(iter, 0);

            if (node != null) {
                ((CellRendererText)cell).Text = node.Description;
                return;
            }
        }

        /// <summary>
        /// Rows are appended only for compilers that pass the filters, and the active index counts
        /// appended rows only; for nodes with Values 0, 1 (Windows-only) and 2 on Linux with
        /// selected id 2, node 1 is skipped and row 1 becomes active.
        /// </summary>
        private void FillBackendCombo (ComboBox cmb, IEnumerable<CompilerNode> compilerNodes, int selectedCompilerId, Dictionary<string, string> envVars)
        {
            OS os = SystemManager.GetOperatingSystem();
            int activeNode = 0;
            int curModel   = 0;

            foreach (var compiler in compilerNodes) 
            {
                // On Windows, a node naming an environment variable is kept only when
                // HasEnvironmentVarSet finds that variable set to "true" in the detected values.
                if (os == OS.Windows && compiler.EnvironmentVar != null && !HasEnvironmentVarSet(envVars, compiler.EnvironmentVar, "true"))
                    continue;

                if (compiler.RequiredOS.HasValue && compiler.RequiredOS.Value != os)
                    continue;

                ((ListStore)cmb.Model).AppendValues (compiler);

                // If several rows carry the selected id, the last one wins; if none does, the
                // first row stays selected.
                if (compiler.Value == selectedCompilerId)
                    activeNode = curModel;

                curModel++;
            }
            
            cmb.Active = activeNode;
        }

        /// <summary>
        /// Each call installs a fresh ListStore and text renderer on the combo, then adds one
        /// EnumNode per enum name in the order Enum.GetNames returns.
        /// </summary>
        private void FillEnumCombo (ComboBox cmb ,Type type, string value)
        {
            int actValue = 0;
            int i = 0;

            CellRendererText cell = new CellRendererText { Xalign = 0.0F, Alignment = Pango.Alignment.Left };

            cmb.Model = new ListStore(typeof(EnumNode));
            cmb.PackStart(cell, true);
            cmb.SetCellDataFunc(cell, CellLayoutFunc2);

            foreach (string n in Enum.GetNames(type)) {
                // The numeric value is stored beside the name in each EnumNode.
                int val = (int)Enum.Parse(type, n);
                ((ListStore)cmb.Model).AppendValues(new EnumNode(n,val));

                // Selection goes by exact name, not by numeric value, so a stored name differing
                // only in case leaves row 0 selected.
                if (n == value) {
                    actValue = i;
                }
                i += 1;
            }

            cmb.Active = actValue;
        }
        /// <summary>
        /// Invoked when the one up button of the
        /// module search path has been clicked.
        /// </summary>
        private void btModuleOneUp_Activated (object sender, EventArgs e)
        {
            // Moves the selected module directory one position earlier in the search order.
            nvModuleSearchPath.MoveSelectedNodeOneUp();
        }   

        /// <summary>
        /// Invoked when the one down button of the
        /// module search path has been clicked.
        /// </summary>
        private void btModuleOneDown_Activated (object sender, EventArgs e)
        {
            // Moves the selected module directory one position later in the search order.
            nvModuleSearchPath.MoveSelectedNodeOneDown();
        }   

        /// <summary>
        /// Invoked when the remove button of the
        /// module search path has been clicked.
        /// </summary>
        private void btRemoveModule_Activated (object sender, EventArgs e)
        {
            // Every selected node is removed, so a multi-row selection clears all of those rows at
            // once.
            foreach (ITreeNode node in nvModuleSearchPath.NodeSelection.SelectedNodes)
                nvModuleSearchPath.NodeStore.RemoveNode(node);
        }

        /// <summary>
        /// Invoked when the add button of the
        /// module search path has been clicked.
        /// </summary>
        private void btAddModule_Activated (object sender, EventArgs e)
        {
            string dir = null;
            // dir starts null and is filled through the ref argument; a node is added only when
            // the folder dialog returns true.
            if (RedshiftCore.System.ShowBrowseFolderDialog (Catalog.GetString("Add module directory"), ref dir, this)) 
            {
                this.nvModuleSearchPath.NodeStore.AddNode(new ModuleDirNode(dir));
            }
        }   

        /// <summary>
        /// Invoked when the add button (incl subdir) of the
        /// module search path has been clicked.
        /// </summary>
        private void btAddModuleInclSubdirs_Activated (object sender, EventArgs e)
        {
            string dir = null;
            if (RedshiftCore.System.ShowBrowseFolderDialog (Catalog.GetString("Add module directory (including subdirectories)"), ref dir, this)) 
            {
                this.nvModuleSearchPath.NodeStore.AddNode(new ModuleDirNode(System.IO.Path.Combine(dir,"*")));
            }
        }   
    }
}
