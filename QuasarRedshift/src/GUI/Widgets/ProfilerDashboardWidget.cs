/*
 * Fills a profiler summary dashboard from one SummaryInformation snapshot and passes its
 * detail-view button clicks on to subscribers as events. The constructor runs Build, which creates
 * every label and button, and then hooks each button's Clicked to raise the matching event.
 * Initialize writes formatted figures into the value labels and names as the bottleneck whichever
 * of nine time totals equals the largest. While doing so it collects advice text, then adds a bar
 * chart and a guidelines label into the two alignments that Build leaves empty. The summary tree
 * views and device labels are not filled here; callers reach them through the read-only accessors.
 */
using System;
using Gtk;
using static Quasar.Profiler.ExtendedProfiler;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI;
using System.Text;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.Widgets
{
    [System.ComponentModel.ToolboxItem (true)]
    public partial class ProfilerDashboardWidget : Bin
    {
        public ProfilerDashboardWidget ()
        {
            // Build creates the buttons that are subscribed below, so it has to run first, or the
            // handlers would be attached to null fields.
            this.Build ();

            // Each handler checks its event for null, so a click with no subscriber does nothing;
            // the sender passed on is the dashboard, not the button that was clicked.
            btFunctionDetails.Clicked += delegate {
                if(OnShowFunctionDetails != null) OnShowFunctionDetails(this, EventArgs.Empty);
            };

            btTimelineView.Clicked += delegate {
                if(OnShowTimelineView != null) OnShowTimelineView(this, EventArgs.Empty);
            };

            btMemoryProfiler.Clicked += delegate {
                if(OnShowMemoryProfiler != null) OnShowMemoryProfiler(this, EventArgs.Empty);
            };

            btKernelDetails.Clicked += delegate {
                if(OnShowKernelDetails != null) OnShowKernelDetails(this, EventArgs.Empty);
            };

            btMemTransferDetails.Clicked += delegate {
                if(OnShowMemTransferDetails != null) OnShowMemTransferDetails(this, EventArgs.Empty);
            };

            btGPUEventsView.Clicked += delegate {
                if(OnShowGPUEventView != null) OnShowGPUEventView(this, EventArgs.Empty);
            };
        }


        #region Accessors
        /// <summary>
        /// The summary tables are NodeView fields handed out as their TreeView base; nothing in
        /// this class fills them, so their model and columns come from the caller.
        /// </summary>
        public TreeView FunctionSummaryTreeView { get { return tvFunctionSummary; } }
        public TreeView KernelSummaryTreeView { get { return tvKernelSummary; } }
        public TreeView MemTransferSummaryTreeView { get { return tvMemTransferSummary; } }
        /// <summary>
        /// The device name and memory labels keep the markup Build gave them until a caller sets
        /// them through these accessors.
        /// </summary>
        public Label DeviceName { get { return lblDeviceName; } }
        public Label TotalMemory { get { return lblTotalMemory; } }
        #endregion


        #region Events
        /// <summary>
        /// Each event is raised with EventArgs.Empty by exactly one button handler in the
        /// constructor, the button whose name matches the event.
        /// </summary>
        public event EventHandler OnShowFunctionDetails;
        public event EventHandler OnShowTimelineView;
        public event EventHandler OnShowMemoryProfiler;
        public event EventHandler OnShowKernelDetails;
        public event EventHandler OnShowMemTransferDetails;
        public event EventHandler OnShowGPUEventView;
        #endregion


        /// <summary>
        /// averageGPUUtilization must be non-null, because its Length is read first; that length
        /// also serves as the device count that later decides whether peer-to-peer figures appear.
        /// Because each Alignment holds a single child, the chart and guidelines label added at the
        /// end expect alSummary and alGuidelines to still be empty.
        /// </summary>
        public void Initialize(Quasar.Profiler.ExtendedProfiler.SummaryInformation summary)
        {
            int numDevices = summary.averageGPUUtilization.Length;
            lblExecutionTime.Markup = string.Format("<b><span>{0}</span></b>", Quasar.Runtime.GUI.Misc.FormatTime(summary.totalExecutionTime));

            // A single device shows one red percentage. Otherwise the values are numbered from 1
            // and joined with commas: for example {0.5, 0.25} becomes [1] 50.0%, [2] 25.0%. An
            // empty array also takes the else branch and leaves the label empty.
            if (summary.averageGPUUtilization.Length == 1)
                lblGPUUtilization.Markup = string.Format("<b><span color=\"red\">{0:0.0}%</span></b>", summary.averageGPUUtilization[0] * 100.0);
            else
            {
                StringBuilder sb = new StringBuilder();
                
                for(int i=0; i<summary.averageGPUUtilization.Length; i++) {
                    if(i > 0) sb.Append(", ");
                    sb.AppendFormat("[{0}] <b><span color=\"red\">{1:0.0}%</span></b>", i + 1, summary.averageGPUUtilization[i] * 100.0);
                }

                lblGPUUtilization.Markup = sb.ToString();
            }


			// These nine totals are exactly the categories that the if-chain below tests, so a new
			// category has to be added both here and to that chain.
			long maxTime = Quasar.Computations.Math.Math2.Max (
				summary.totalCPUKernelCallTime,
				summary.totalGPUKernelCallTime,
				summary.totalCPUAllocationTime,
				summary.totalGPUAllocationTime,
				summary.totalTransferTimeCPU2GPU,
				summary.totalTransferTimeGPU2CPU,
				summary.totalTransferTimeGPU2GPU,
				summary.totalSyncTime,
				summary.totalCUDAAPICallTime);

			string bottleneckText = string.Empty;
			StringBuilder feedback = new StringBuilder();

			// Below this fixed threshold the warning goes into the feedback first, ahead of the
			// bottleneck advice, followed by a blank line.
			if (maxTime < 10000000L) {
				feedback.AppendLine ("Warning: program execution is possibly too short to obtain a meaningful analysis.");
				feedback.AppendLine ();
			}

            // The first total equal to maxTime wins, so ties resolve in this order: equal CPU and
            // GPU kernel times report CPU Kernels. If no total matches, bottleneckText stays empty
            // and the bottleneck label shows an empty red span.
            if (maxTime == summary.totalCPUKernelCallTime) {
				bottleneckText = "CPU Kernels";
				feedback.AppendLine ("Most of the time is spent in CPU kernels. Check the kernel detail view to find CPU kernels that are bottleneck.");
			}
			else if (maxTime == summary.totalGPUKernelCallTime) {
				bottleneckText = "GPU Kernels";
				feedback.AppendLine ("Most of the time is spent in GPU kernels. Check the kernel detail view to find GPU kernels that are bottleneck.");
			}
			else if (maxTime == summary.totalCPUAllocationTime) {
				bottleneckText = "CPU Allocations";
				feedback.AppendLine ("Most of the time is spent in CPU allocations. Check the memory profilers for finding individual allocations that took a lot of time.");
			}
			else if (maxTime == summary.totalGPUAllocationTime) {
				bottleneckText = "GPU Allocations";
				feedback.AppendLine ("Most of the time is spent in GPU allocations. This is usually the result of a large block of memory that is allocated in one time. Check the memory profilers for finding individual allocations that took a lot of time.");
			}
			else if (maxTime == summary.totalTransferTimeCPU2GPU) { 
				bottleneckText = "Transfer CPU->GPU";
				feedback.AppendLine ("Most of the time is spent in memory transfers from CPU->GPU. Check the memory transfer details for tracking down individual memory transfers that took a lot of time.");
			}
            else if (maxTime == summary.totalTransferTimeGPU2CPU) { 
				bottleneckText = "Transfer GPU->CPU";
				feedback.AppendLine ("Most of the time is spent in memory transfers from GPU->CPU. Check the memory transfer details for tracking down individual memory transfers that took a lot of time.");
			}
			else if (maxTime == summary.totalTransferTimeGPU2GPU) {
				bottleneckText = "Transfer GPU->GPU";
				feedback.AppendLine ("Most of the time is spent in memory transfers from GPU->GPU. Check the memory transfer details for tracking down individual memory transfers that took a lot of time.");
			}
            else if (maxTime == summary.totalSyncTime)
            {
				bottleneckText = "GPU Synchronizations";
				feedback.AppendLine ("Most of the time is spent in device/event synchronizations. These events occur when the CPU requires the result of a computation on the GPU or using syncthreads(host). Check the GPU event view for tracking down individual synchronization operations");
			}
			else if (maxTime == summary.totalCUDAAPICallTime) {
				bottleneckText = "CUDA API Calls";
				feedback.AppendLine ("Most of the time is spent in CUDA API calls. This typically indicates that the GPU workload is too light to keep the GPU busy. It is recommended to use higher workloads (e.g., by increasing the data dimensions) or by fusing multiple kernels into a single kernel.");
			}

            lblBottleneck.Markup = string.Format("<b><span color=\"red\">{0}</span></b>", bottleneckText);


            // Each name is demangled once and reused for both the label markup and the tooltip; a
            // null name stays null and is never passed to the demangler.
            string cpuBottleneckKernelDemangled = summary.cpuKernelBottleneckName == null ? null : CxxDemangler.CxxDemangler.Demangle(summary.cpuKernelBottleneckName, decodeParams: true);
            string gpuBottleneckKernelDemangled = summary.gpuKernelBottleneckName == null ? null : CxxDemangler.CxxDemangler.Demangle (summary.gpuKernelBottleneckName, decodeParams: true);


            // Memory
            lblTotalCPUMemory.Markup = string.Format ("<b>{0}</b>", Misc.FormatBytes (summary.maxCPUMemoryUsage));
            // The memory section pairs CPU and GPU figures line by line, matching the CPU and GPU
            // columns that Build lays out.
            lblTotalGPUMemory.Markup = string.Format ("<b>{0}</b>", Misc.FormatBytes (summary.maxGPUMemoryUsage));

            lblNumCPUAllocations.Markup = string.Format ("<b>{0}</b>", summary.numCPUMemoryAllocations);
            lblNumGPUAllocations.Markup = string.Format ("<b>{0}</b>", summary.numGPUMemoryAllocations);

            lblCPUAllocationTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalCPUAllocationTime));
            lblGPUAllocationTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalGPUAllocationTime));

            lblCPUAllocatedBytes.Markup = string.Format ("<b>{0}</b>", Misc.FormatBytes (summary.totalCPUMemoryAllocationBytes));
            lblGPUAllocatedBytes.Markup = string.Format ("<b>{0}</b>", Misc.FormatBytes (summary.totalGPUMemoryAllocationBytes));

            // The zero check avoids dividing by zero and shows 0 instead. For example, an
            // allocation time of 25 over a total of 200 passes 0.125 to FormatPercentage.
            lblPercentOfTimeCPUAlloc.Markup = string.Format ("<b>{0}</b>", Misc.FormatPercentage (summary.totalExecutionTime == 0 ? 0.0 : (1.0 * summary.totalCPUAllocationTime) / summary.totalExecutionTime, true));
            lblPercentOfTimeGPUAlloc.Markup = string.Format ("<b>{0}</b>", Misc.FormatPercentage (summary.totalExecutionTime == 0 ? 0.0 : (1.0 * summary.totalGPUAllocationTime) / summary.totalExecutionTime, true));


            // Kernels
            lblTotalCPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalCPUKernelCallTime));
            lblTotalGPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalGPUKernelCallTime));

            lblTotalCPUKernelCalls.Markup = string.Format ("<b>{0}</b>", summary.numCPUKernelCalls);
            lblTotalGPUKernelCalls.Markup = string.Format ("<b>{0}</b>", summary.numGPUKernelCalls);

            // Divide returns 0 when the call count is 0, so the average shows zero time instead of
            // throwing DivideByZeroException.
            lblAvgCPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalCPUKernelCallTime, summary.numCPUKernelCalls)));
            lblAvgGPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalGPUKernelCallTime, summary.numGPUKernelCalls)));

            lblMaxCPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxCPUKernelCallTime));
            lblMaxGPUKernelTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxGPUKernelCallTime));

            // Demangled C++ names can contain <, > and &, which Pango markup would parse, so the
            // shortened name is escaped before being wrapped in bold. The ?? keeps a null name
            // away from EscapeText. The tooltip is plain text and carries the full, unshortened
            // name.
            lblCPUBottleneckKernel.Markup = string.Format ("<b>{0}</b>", GLib.Markup.EscapeText (Misc.ShortenName (cpuBottleneckKernelDemangled, 40) ?? string.Empty));
            lblCPUBottleneckKernel.TooltipText = cpuBottleneckKernelDemangled;
            lblGPUBottleneckKernel.Markup = string.Format ("<b>{0}</b>", GLib.Markup.EscapeText (Misc.ShortenName (gpuBottleneckKernelDemangled, 40) ?? string.Empty));
            lblGPUBottleneckKernel.TooltipText = gpuBottleneckKernelDemangled;


            // Transfers
            lblCPU2GPUBytes.Markup = string.Format ("<b>{0}</b>", Quasar.Runtime.GUI.Misc.FormatBytes (summary.totalTransferBytesCPU2GPU));
            lblGPU2CPUBytes.Markup = string.Format ("<b>{0}</b>", Quasar.Runtime.GUI.Misc.FormatBytes (summary.totalTransferBytesGPU2CPU));
            lblGPU2GPUBytes.Markup = string.Format ("<b>{0}</b>", Quasar.Runtime.GUI.Misc.FormatBytes (summary.totalTransferBytesGPU2GPU));

            lblNumCPU2GPUTransfers.Markup = string.Format ("<b>{0}</b>", summary.numTransfersCPU2GPU);
            lblNumGPU2CPUTransfers.Markup = string.Format ("<b>{0}</b>", summary.numTransfersGPU2CPU);
            lblNumGPU2GPUTransfers.Markup = string.Format ("<b>{0}</b>", summary.numTransfersGPU2GPU);

            // Transfer averages are computed per direction here from total time and count, using
            // the same zero-safe Divide as the kernel averages.
            lblAvgCPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalTransferTimeCPU2GPU, summary.numTransfersCPU2GPU)));
            lblAvgGPU2CPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalTransferTimeGPU2CPU, summary.numTransfersGPU2CPU)));
            lblAvgGPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalTransferTimeGPU2GPU, summary.numTransfersGPU2GPU)));

            lblMaxCPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxCPU2GPUTransferTime));
            lblMaxGPU2CPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxGPU2CPUTransferTime));
            lblMaxGPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxGPU2GPUTransferTime));

            lblTotalCPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalTransferTimeCPU2GPU));
            lblTotalGPU2CPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalTransferTimeGPU2CPU));
            lblTotalGPU2GPUTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalTransferTimeGPU2GPU));

            // Peer-to-peer figures appear only when more than one device reported utilization;
            // with zero or one device the five labels show N/A and share one explanatory tooltip.
            if (numDevices > 1)
            {
                lblMaxPeer2PeerTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxPeer2PeerTransferTime));
                lblNumPeer2PeerTransfers.Markup = string.Format ("<b>{0}</b>", summary.numTransfersPeer2Peer);
                lblAvgPeer2PeerTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (Divide (summary.totalTransferTimePeer2Peer, summary.numTransfersPeer2Peer)));
                lblPeer2PeerBytes.Markup = string.Format ("<b>{0}</b>", Misc.FormatBytes (summary.totalTransferBytesPeer2Peer));
                lblTotalPeer2PeerTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalTransferTimePeer2Peer));
            }
            else
            {
                lblMaxPeer2PeerTime.Markup = "<b>N/A</b>";
                lblNumPeer2PeerTransfers.Markup = "<b>N/A</b>";
                lblAvgPeer2PeerTime.Markup = "<b>N/A</b>";
                lblPeer2PeerBytes.Markup = "<b>N/A</b>";
                lblTotalPeer2PeerTime.Markup = "<b>N/A</b>";
                string tooltip = "GPU peer->peer statistics are not available in single-GPU configurations";
                lblMaxPeer2PeerTime.TooltipText = tooltip;
                lblNumPeer2PeerTransfers.TooltipText = tooltip;
                lblAvgPeer2PeerTime.TooltipText = tooltip;
                lblPeer2PeerBytes.TooltipText = tooltip;
                lblTotalPeer2PeerTime.TooltipText = tooltip;
            }


            // Synchronizations/API calls
            lblTotalSynchronizationTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalSyncTime));
            lblTotalSynchronizations.Markup = string.Format ("<b>{0}</b>", summary.numSyncs);
            // Unlike kernel and transfer averages, the averages for synchronization and CUDA API
            // calls come precomputed in the summary and are not divided here.
            lblAvgSynchronizationTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.avgSyncTime));
            lblMaxSynchronizationTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxSyncTime));
            lblPercentOfTimeSync.Markup = string.Format ("<b>{0}</b>", Misc.FormatPercentage (summary.totalExecutionTime == 0 ? 0.0 : (1.0 * summary.totalSyncTime) / summary.totalExecutionTime, true));

            // CUDA API figures are filled only for the CUPTI backend; any other backend gets N/A
            // on all five labels, with a tooltip pointing to the profiling settings.
            if (summary.profilingBackend == ProfilingBackends.CUPTIProfiler)
            {
                lblTotalCUDAAPICallTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.totalCUDAAPICallTime));
                lblNumCUDAAPICalls.Markup = string.Format ("<b>{0}</b>", summary.numCUDAAPICalls);
                lblAvgCUDAAPICallTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.avgCUDAAPICallTime));
                lblMaxCUDAAPICallTime.Markup = string.Format ("<b>{0}</b>", Misc.FormatTime (summary.maxCUDAAPICallTime));
                lblPercentOfTimeCUDAAPI.Markup = string.Format ("<b>{0}</b>", Misc.FormatPercentage (summary.totalExecutionTime == 0 ? 0.0 : (1.0 * summary.totalCUDAAPICallTime) / summary.totalExecutionTime, true));
            }
            else
            {
                lblTotalCUDAAPICallTime.Markup = "<b>N/A</b>";
                lblNumCUDAAPICalls.Markup = "<b>N/A</b>";
                lblAvgCUDAAPICallTime.Markup = "<b>N/A</b>";
                lblMaxCUDAAPICallTime.Markup = "<b>N/A</b>";
                lblPercentOfTimeCUDAAPI.Markup = "<b>N/A</b>";
                string tooltip = "CUDA Profiling Tools are required to obtain these statistics. Go to Program Settings/Profiling to enable these tools";
                lblTotalCUDAAPICallTime.TooltipText = tooltip;
                lblNumCUDAAPICalls.TooltipText = tooltip;
                lblAvgCUDAAPICallTime.TooltipText = tooltip;
                lblMaxCUDAAPICallTime.TooltipText = tooltip;
                lblPercentOfTimeCUDAAPI.TooltipText = tooltip;
            }
            
            // Fill-in summary

            Plot plot = new Plot ();

            // Holds eleven bar heights in the same order as labelNames below. The last slot starts
            // as the total execution time and is turned into the time not covered by the other ten
            // categories.
            double[] data = new double[]{
                summary.totalCPUAllocationTime, summary.totalGPUAllocationTime,
                summary.totalCPUKernelCallTime, summary.totalGPUKernelCallTime,
                summary.totalSyncTime, summary.totalTransferTimeCPU2GPU, summary.totalTransferTimeGPU2CPU,
                summary.totalTransferTimeGPU2GPU, summary.totalTransferTimePeer2Peer, summary.totalCUDAAPICallTime, summary.totalExecutionTime};

            // Subtracts each of the ten measured categories from the last slot, clamping at zero
            // after every step. For example, a total of 100 with parts summing to 70 leaves 30,
            // while a total of 100 with parts 60 and then 50 goes to 40 and then 0.
            for (int i = 0; i < data.Length - 1; i++)
                data [data.Length - 1] = Math.Max (0.0, data [data.Length - 1] - data [i]);

            // The overhead note is added only when more than half of the execution time is
            // unaccounted for. In the first example above, 30 is not greater than 50, so no note
            // is added.
            if (data [data.Length - 1] > summary.totalExecutionTime / 2) {
				feedback.AppendLine();
				feedback.AppendLine ("A large portion of the time is taken by OS/Driver/Runtime overhead. This may be caused a low workload for the GPU, compared to a relatively large overhead in launching kernels/transferring memory/synchronization.");
			}

            // This array has to stay parallel to data: one legend entry per bar, in the same
            // order.
            string[] labelNames = new string[]{"CPU allocation", "GPU allocation", "CPU kernel call", "GPU kernel call", "Synchronization", "CPU->GPU transfer", "GPU->CPU transfer",
                "GPU->GPU transfer", "Peer->peer transfer", "CUDA API calls", "OS/runtime/interpreter"};

            for (int i = 0; i < data.Length; i++)
            {
                // Each category becomes its own series holding a single bar at x = i, so the
                // legend can give every bar its own label.
                plot.Series.Add(new Plot.Serie(new Matrix (new double[]{ i }, 1), new Matrix (new double[]{ data [i] }, 1)) {
                    Type = Plot.PlotTypes.Bar
                });
            }
				
            plot.bottom_margin = 0;
            plot.left_margin = 0;
            plot.top_margin = 0;
            plot.right_margin = 0;


            plot.SetLegend(labelNames);
            plot.legend_location = "TopRightOutside";
            // The created widget is cast to PlotWidget so that its size request can be set; 320 by
            // 200 is the minimum size it asks its parent for.
            Quasar.Runtime.GUI.Widgets.PlotWidget plotWidget = (Quasar.Runtime.GUI.Widgets.PlotWidget)plot.CreateWidget ();
            plotWidget.WidthRequest = 320;
            plotWidget.HeightRequest = 200;
            // This widget is added after Build's ShowAll has run, so it stays hidden unless Show
            // is called on it.
            alSummary.Add (plotWidget);
            plotWidget.Show ();

            // Fill-in guidelines
            Label guidelinesLabel = Label.New(feedback.ToString());
            // Word wrapping in multi-line mode lets the advice paragraphs flow inside the
            // guidelines frame. The text is set as plain text, not markup, so characters such as >
            // appear literally.
            guidelinesLabel.Wrap = true;
            guidelinesLabel.LineWrap = true;
            guidelinesLabel.LineWrapMode = Pango.WrapMode.Word;
            guidelinesLabel.SingleLineMode = false;
            // Alignments of 0.05 keep the text close to the top-left corner of the space it is
            // given.
            guidelinesLabel.Xalign = 0.05f;
            guidelinesLabel.Yalign = 0.05f;

            // Shown explicitly, like the plot widget above.
            alGuidelines.Add(guidelinesLabel);
            guidelinesLabel.Show ();
        }

        #region HelperFunctions
        /// <summary>
        /// Truncating integer division that returns 0 for a zero divisor: for example, Divide(10,
        /// 3) is 3 and Divide(10, 0) is 0.
        /// </summary>
        private long Divide(long p1, int p2)
        {
            return p2 == 0 ? 0 : p1 / p2;
        }
        #endregion



    }
}
