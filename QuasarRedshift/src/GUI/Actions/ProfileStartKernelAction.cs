/*
 * Starts one of four CUDA kernel profiling modes from the source editor, chosen by the mode given
 * to the constructor. Activated checks configuration flags and the current editor state. It
 * resolves the compiled program and, for single-kernel modes, the kernel's symbol name. It then
 * requires a full-program profile already attached to the editor margin. The kernel report mode
 * opens a detail page directly and starts its analysis. The other modes hook
 * KernelAnalysis_OnBeginProfile and KernelAnalysis_OnEndProfile and send a run_prof_* command. The
 * begin handler seeds the new profiler with kernel durations taken from the earlier profile. The
 * end handler unhooks both handlers and merges results into the editor margin or the
 * speed-of-light dashboard.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;

using Quasar.Profiler;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.Reflection;
using Quasar.Spectroscope;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI.CodeEditors;

namespace Quasar.Redshift.GUI.Actions
{
    class ProfileStartKernelAction : IActionHandler
    {
        // The modes of operation: line information for one or all kernels, a kernel report or a speed of light analysis.
        public enum Modes
        {
            CollectLineInformationSingle,
            CollectLineInformationAllKernels,
            GenerateKernelReport,
            SpeedOfLightAnalysis,
        }

        // The mode of operation.
        ProfileStartKernelAction.Modes mode;

        /// <summary>
        /// Constructs a new ProfileStartKernelAction object.
        /// </summary>
        /// <param name="mode">The mode of operation (this determines which kind of kernel profiling is performed).</param>
        public ProfileStartKernelAction(ProfileStartKernelAction.Modes mode)
        {
            // The mode is set only here, so Initialize and Uninitialize always act on the same
            // menu action for a given instance.
            this.mode = mode;
        }

        /// <summary>
        /// Initializes the action handler.
        /// </summary>
        public void Initialize()
        {
            // Each mode is bound to its own menu action; a mode with no case here would subscribe
            // to nothing.
            switch (mode)
            {
                case ProfileStartKernelAction.Modes.CollectLineInformationSingle:
                    RedshiftCore.Actions.Profile.StartKernelLineInfo.Activated += this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.CollectLineInformationAllKernels:
                    RedshiftCore.Actions.Profile.StartLineInfo.Activated += this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.GenerateKernelReport:
                    RedshiftCore.Actions.Profile.StartKernelDetailedReport.Activated += this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.SpeedOfLightAnalysis:
                    RedshiftCore.Actions.Profile.StartSpeedOfLightAnalysis.Activated += this.Activated;
                    break;
            }
        }

        /// <summary>
        /// Uninitializes the action handler.
        /// </summary>
        public void Uninitialize()
        {
            switch (mode)
            {
                case ProfileStartKernelAction.Modes.CollectLineInformationSingle:
                    RedshiftCore.Actions.Profile.StartKernelLineInfo.Activated -= this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.CollectLineInformationAllKernels:
                    RedshiftCore.Actions.Profile.StartLineInfo.Activated -= this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.GenerateKernelReport:
                    RedshiftCore.Actions.Profile.StartKernelDetailedReport.Activated -= this.Activated;
                    break;

                case ProfileStartKernelAction.Modes.SpeedOfLightAnalysis:
                    RedshiftCore.Actions.Profile.StartSpeedOfLightAnalysis.Activated -= this.Activated;
                    break;
            }
        }

        /// <summary>
        /// Called when the action is activated from the Gtk environment.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        void Activated(object sender, EventArgs e)
        {
            // Check if the profiler is enabled.
            if (((bool)ConfigurationSystem.Compiler["PROFILER_ENABLE_CUDAPROFILINGTOOLS"]) == false)
            {
                // This check applies to every mode and runs before any editor or program lookup.
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                    Catalog.GetString("CUDA profiling tools are currently disabled. To use this feature ") +
                    Catalog.GetString("you need to enable the CUDA profiling tools in Program Settings."));
                return;
            }

            // Check whether we need the line info collection mode.
            if (mode == Modes.CollectLineInformationSingle ||
                mode == Modes.CollectLineInformationAllKernels)
            {
                // First check whether the line info setting is turned on.
                if ((bool)ConfigurationSystem.Compiler["COMPILER_BACKEND_OUTPUTLINEINFO"] == false)
                {
                    // Line-number output is only required for the two line-information modes; the
                    // report and speed-of-light modes skip this check.
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("Line number output is currently disabled in the back-end code generation. ") +
                        Catalog.GetString("Go to Program Settings and enable line number output for this function."));
                    return;
                }
            }

            FunctionStructure func;
            CompiledProgram program;
            string symbolName = null; // Symbol name of the function
            SourceCodeEditor editor;

            // CollectLineInformationSingle and GenerateKernelReport need one specific kernel, so a
            // kernel function must be under the cursor. The other two modes work on the whole
            // module and only need a compiled program.
            if (mode != Modes.CollectLineInformationAllKernels && mode != Modes.SpeedOfLightAnalysis)
            {
                // Check if we can get the kernel function's body, i.e., the source filename and line number.
                if (RedshiftCore.Workspace.GetEditor(out editor) == false || editor.GetCurrentCodeStructure(out func) == false ||
                    func.Descriptor.functionType != TypeSystem.FunctionTypes.KernelFunction)
                {
                    // Fails if there is no editor, the cursor is not inside a code structure, or
                    // that structure is not a kernel function.
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("Please select the kernel function to be profiled in the source code editor."));
                    return;
                }

                // Check if the source knows which program it belongs to.
                program = func.Program.CompiledProgram as CompiledProgram;
                // A program that is not a local CompiledProgram is treated as a remote session and
                // rejected.
                if (program == null)
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("CUDA profiling tools are currently not supported for remote sessions."));
                    return;
                }

                // Now figure out the symbol name of the kernel.
                symbolName = (from kf in program.kernelFunctions where kf.Value.name == func.Name select kf.Value.symbol_name).FirstOrDefault();
                // The lookup matches on the kernel's source name and takes the first match. Null
                // means the compiled program has no kernel with that name, for example when the
                // source changed since the last compile.
                if (symbolName == null)
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("Could not find a suitable implementation of this kernel for profiling. Please recompile this file."));
                    return;
                }
            }
            else
            {
                // Check if kernels have been compiled.
                ICodeStructure str;

                // Fails if there is no editor, no current code structure, or the structure has no
                // program attached yet.
                if (RedshiftCore.Workspace.GetEditor(out editor) == false ||
                    editor.GetCurrentCodeStructure(out str) == false ||
                    str.Program == null)
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("Please compile the code or wait until the background compilation has been completed."));
                    return;
                }

                // Check if the source knows which program it belongs to.
                program = str.Program.CompiledProgram as CompiledProgram;
                // Same remote-session rejection as in the single-kernel branch.
                if (program == null)
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("CUDA profiling tools are currently not supported for remote sessions."));
                    return;
                }
            }

            SourceCodeEditor.IProfilingMargin margin;
            ExtendedProfiler profiler;

            // Check if the source knows which profiler data it uses.
            if (RedshiftCore.Workspace.GetEditor(out editor) == false || editor.GetMargin(out margin) == false || (profiler = margin.Profiler) == null)
            {
                // A full-program profile attached to the editor margin is required, because the
                // begin handler reads kernel timings from it. Confirming starts that profile, but
                // this action still returns, so the user has to trigger it again afterwards.
                if (RedshiftCore.System.ConfirmWithDialog(Catalog.GetString("This function requires the kernel execution times obtained from a full program profile.\nWould you like to profile the full program first?")))
                {
                    RedshiftCore.Actions.Profile.Start.Activate();
                }
                return;
            }

            // If we just need to produce a CUDA bottleneck analysis then do so.
            if (mode == Modes.GenerateKernelReport)
            {
                // The profiler page is looked up by module name and source filename of the
                // resolved program, and may be null.
                ProfilerPad.ProfilerPage page = RedshiftCore.Profiler.Pad.FindPage<ProfilerPad.ProfilerPage>(program.module_name, program.source_filename);
                
                // When page is null, result becomes null without querying. Otherwise it takes the
                // first summary entry whose bottleneck event matches both the module and the
                // kernel's symbol name.
                ExtendedProfiler.KernelSummaryEntry? result = page == null ? (ExtendedProfiler.KernelSummaryEntry?)null : page.Profiler.CollectKernelSummary().Where((entry)
                        => entry.gpuBottleneckEvent.moduleName == program.module_name &&
                           entry.gpuBottleneckEvent.kernelName == symbolName).FirstOrDefault();
                var res = result.HasValue ? result.Value : default(ExtendedProfiler.KernelSummaryEntry);
                
                // A missing page or an unmatched kernel both end up as the default entry and stop
                // here. This guarantees page is non-null in the call below.
                if (res.Equals(default(ExtendedProfiler.KernelSummaryEntry)))
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Profile kernel"),
                        Catalog.GetString("Could not find a suitable implementation of this kernel for profiling. Please recompile this file."));
                    return;
                }

                // Opens the kernel detail page for the matched entry, using the same page's
                // profiler.
                ProfilerPad.ProfileKernelDetailPage kernelDetailPage = RedshiftCore.Profiler.Pad.ShowKernelDetails(page,
                    ProfilerPad.KernelNode.ForKernelSummaryEntry(res, page.Profiler));

                // Start the profiling itself here.
                kernelDetailPage.Widget.PerformKernelAnalysis(true);

                // The report mode never sends a run_prof_* command or hooks the debugger events.
                return;
            }

            // Hook to the profiler's event handler.
            RedshiftCore.Debugger.OnBeginProfile += KernelAnalysis_OnBeginProfile;
            // Both handlers are hooked before the command is sent so the begin event is not
            // missed; they are removed again in KernelAnalysis_OnEndProfile.
            RedshiftCore.Debugger.OnEndProfile += KernelAnalysis_OnEndProfile;

            // Hook to the event handler for when the profile has started.
            ProfileStartAction.Run( (doc) =>
            {
                // Start the kernel line info profiler
                string cmd;

                // Start the required command to start the profiler.
                switch (mode)
                {
                    case Modes.CollectLineInformationSingle:
                        // The single-kernel command passes the kernel symbol name. Speed-of-light
                        // and the all-kernels default pass the module name instead.
                        cmd = string.Format("run_prof_kernel \"{0}\" {1}", program.source_filename, symbolName);
                        break;

                    case Modes.SpeedOfLightAnalysis:
                        cmd = string.Format("run_prof_sol \"{0}\" {1}", program.source_filename, program.module_name);
                        break;

                    default:
                        cmd = string.Format("run_prof_mod \"{0}\" {1}", program.source_filename, program.module_name);
                        break;
                }

                // The command is sent from inside the callback given to ProfileStartAction.Run,
                // after it supplies the document.
                RedshiftCore.CommandWindow.SendCmd(cmd);
            });
        }

        /// <summary>
        /// Seeds the new kernel profiler with per-kernel durations taken from the full-program
        /// profile on the editor margin. If no editor, margin or reference profile is found, no
        /// durations are set.
        /// </summary>
        void KernelAnalysis_OnBeginProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase _profiler)
        {
            var profiler = (IKernelMetricProfiler)_profiler;
            SourceCodeEditor editor;
            SourceCodeEditor.IProfilingMargin margin;

            // Check if the source knows which profiler data it uses.
            if (RedshiftCore.Workspace.GetEditor(out editor) && editor.GetMargin(out margin))
            {
                ExtendedProfiler reference;
                
                if ((reference = margin.Profiler) != null)
                {
                    // Find the GPU time that we just consumed.
                    switch (profiler.ProfilingMode)
                    {
                        // Sums the durations of every kernel-call GPU event with the profiled
                        // kernel's name and scales the total by 100. For example, two events of
                        // duration 3 and 5 give a single entry with value 800.
                        case KernelMetricProfilingModes.ProfileKernelByName:

                            // Now perform the profiling and pass the result to our new profiler.
                            profiler.KernelDurationPerKernelName = new Dictionary<string, long>()
                            {
                                {
                                    profiler.KernelName,
                                    reference.GpuTimelineData.Where((ExtendedProfiler.ProfilerGPUEvent evt) => ExtendedProfiler.IsKernelCall(evt) && evt.kernelName == profiler.KernelName).Sum((ExtendedProfiler.ProfilerGPUEvent evt) => evt.duration) * 100
                                }
                            };

                            break;
                            
                        // Both module-wide modes build one entry per kernel name in the current
                        // module.
                        case KernelMetricProfilingModes.ProfileKernelsInModule:
                        case KernelMetricProfilingModes.ProfileSpeedOfLight:

                            ICodeStructure str;

                            if (editor.GetCurrentCodeStructure(out str) == false || str.Program == null)
                            {
                                // Without a current code structure and program, the handler
                                // returns before setting any durations.
                                return;
                            }

                            // Find all kernels...
                            program = str.Program.CompiledProgram;
                            // Filters summary entries to this module, groups them by kernel name
                            // and sums totalDuration times 100. For example, entries 2 and 4 for
                            // kernel K give K mapped to 600.
                            profiler.KernelDurationPerKernelName = reference.CollectKernelSummary()
                                .Where((entry) => entry.gpuBottleneckEvent.moduleName == program.module_name)
                                .GroupBy((entry) => entry.gpuBottleneckEvent.kernelName)
                                .Select((g) => new KeyValuePair<string, long>(g.Key, g.Sum((v) => v.totalDuration * 100)))
                                .ToDictionary((pair) => pair.Key, (pair) => pair.Value);

                            break;
                    }
                }
            }
        }

        void KernelAnalysis_OnEndProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase _profiler)
        {
            // Unhook from the event handlers.
            RedshiftCore.Debugger.OnBeginProfile -= KernelAnalysis_OnBeginProfile;
            // Unhooking first makes each start one-shot, so a later run in another mode does not
            // fire these handlers again.
            RedshiftCore.Debugger.OnEndProfile -= KernelAnalysis_OnEndProfile;
            
            var profiler = (IKernelMetricProfiler)_profiler;

            // The profiler is closed before its results are merged into the editor or the
            // dashboard.
            profiler.Close();

            switch (profiler.ProfilingMode)
            {
                // For these modes, line-level results are merged into the reference profile on the
                // editor margin, and the margin is then queued for redraw. Without an editor,
                // margin or reference profile, the merge is skipped.
                case KernelMetricProfilingModes.ProfileKernelsByLaunchDims:
                case KernelMetricProfilingModes.ProfileKernelByName:
                case KernelMetricProfilingModes.ProfileKernelsInModule:
                {
                    // Merge the profiling results with the current result.
                    SourceCodeEditor editor;
                    SourceCodeEditor.IProfilingMargin margin;
                    ExtendedProfiler reference;

                    // Check if the source knows which profiler data it uses.
                    if (RedshiftCore.Workspace.GetEditor(out editor) && editor.GetMargin(out margin) && (reference = margin.Profiler) != null)
                    {
                        profiler.UpdateLineLevelProgramProfilingInformation(reference);
                        margin.QueueDraw();
                    }
                    break;
                }

                case KernelMetricProfilingModes.ProfileSpeedOfLight:
                {
                    // Unlike the report mode, this looks up a dashboard page, using the program
                    // passed in by the debugger.
                    var page = RedshiftCore.Profiler.Pad.FindPage<ProfilerPad.ProfileDashboardPage>(program.module_name, program.source_filename);
                    if (page != null && page.Profiler != null)
                    {
                        // Speed-of-light results go to the dashboard page's profiler. If no such
                        // page or profiler exists, the results are dropped and the pad is not
                        // shown.
                        profiler.UpdateSpeedOfLightData(page.Profiler);

                        // Build the the dashboard data.
                        page.ShowSpeedOfLightData();

                        // Present the user with the profiler page.
                        RedshiftCore.Profiler.Pad.Present(true);
                    }
                    break;
                }
            }
        }
    }
}
