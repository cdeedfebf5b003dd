/*
 * Builds the dashboard's widget tree in code and stores every widget in a field that the other
 * part of the class reads. Build nests a scrolled viewport around a vertical box. That box holds a
 * three by three grid of framed statistic tables, a frame of detail buttons and three expandable
 * summary tables. Each statistic is a caption label stacked over a value label, and Initialize
 * later overwrites the value label's markup. The static factories at the end give every label,
 * box, table and frame the same naming, spacing and markup handling. Build runs from the
 * constructor before any field is used; it shows the whole child tree but leaves the dashboard
 * itself hidden.
 */
namespace Quasar.Redshift.GUI.Widgets
{
    public partial class ProfilerDashboardWidget
    {
        /// <summary>
        /// This is the dashboard's only direct child and supplies the only scrollbars, since the
        /// summary tables' own scrolled windows are set never to scroll.
        /// </summary>
        private global::Gtk.ScrolledWindow sw;
        /// <summary>
        /// Stacks, from top to bottom, the statistics grid, the detail buttons frame and the three
        /// summary expanders.
        /// </summary>
        private global::Gtk.VBox vbox5;
        /// <summary>
        /// Three by three grid. Row 0 holds the headline figures and device information, row 1 the
        /// memory, transfer and chart frames, and row 2 the synchronization, kernel and guidelines
        /// frames; the third cell of row 0 stays empty.
        /// </summary>
        private global::Gtk.Table table1;

        /// <summary>
        /// Memory overview frame; its table2 puts CPU figures in column 0 and GPU figures in column
        /// 1.
        /// </summary>
        private global::Gtk.Frame frame1;
        private global::Gtk.Alignment GtkAlignment;
        private global::Gtk.Table table2;
        private global::Gtk.VBox vbox2;
        /// <summary>
        /// Fields named labelN are captions with fixed text, and fields starting with lbl are the
        /// values Initialize rewrites. Each caption and value pair shares one vboxN.
        /// </summary>
        private global::Gtk.Label label54;
        private global::Gtk.Label lblPercentOfTimeCPUAlloc;
        private global::Gtk.VBox vbox20;
        private global::Gtk.Label label3;
        private global::Gtk.Label lblTotalCPUMemory;
        private global::Gtk.VBox vbox21;
        private global::Gtk.Label label19;
        private global::Gtk.Label lblNumGPUAllocations;
        private global::Gtk.VBox vbox31;
        private global::Gtk.Label label29;
        private global::Gtk.Label lblCPUAllocationTime;
        private global::Gtk.VBox vbox32;
        private global::Gtk.Label label30;
        private global::Gtk.Label lblGPUAllocationTime;
        private global::Gtk.VBox vbox33;
        private global::Gtk.Label label31;
        private global::Gtk.Label lblCPUAllocatedBytes;
        private global::Gtk.VBox vbox35;
        private global::Gtk.Label label33;
        private global::Gtk.Label lblGPUAllocatedBytes;
        private global::Gtk.VBox vbox36;
        private global::Gtk.Label label18;
        private global::Gtk.Label lblNumCPUAllocations;
        private global::Gtk.VBox vbox45;
        private global::Gtk.Label label55;
        private global::Gtk.Label lblPercentOfTimeGPUAlloc;
        private global::Gtk.VBox vbox6;
        private global::Gtk.Label label4;
        private global::Gtk.Label lblTotalGPUMemory;
        /// <summary>
        /// GtkLabelN fields are the bold titles attached as label widgets of frames and expanders.
        /// </summary>
        private global::Gtk.Label GtkLabel;

        /// <summary>
        /// Kernel overview frame; table3 follows the same layout as the memory table, with CPU in
        /// column 0 and GPU in column 1.
        /// </summary>
        private global::Gtk.Frame frame2;
        private global::Gtk.Alignment GtkAlignment1;
        private global::Gtk.Table table3;
        private global::Gtk.VBox vbox10;
        private global::Gtk.Label label8;
        private global::Gtk.Label lblTotalGPUKernelCalls;
        private global::Gtk.VBox vbox11;
        private global::Gtk.Label label9;
        private global::Gtk.Label lblAvgCPUKernelTime;
        private global::Gtk.VBox vbox12;
        private global::Gtk.Label label10;
        private global::Gtk.Label lblAvgGPUKernelTime;
        private global::Gtk.VBox vbox13;
        private global::Gtk.Label label11;
        private global::Gtk.Label lblMaxCPUKernelTime;
        private global::Gtk.VBox vbox14;
        private global::Gtk.Label label12;
        private global::Gtk.Label lblMaxGPUKernelTime;
        private global::Gtk.VBox vbox15;
        private global::Gtk.Label label13;
        /// <summary>
        /// The two bottleneck kernel labels start with no text, and they are the only values whose
        /// content is escaped before it is put into markup.
        /// </summary>
        private global::Gtk.Label lblCPUBottleneckKernel;
        private global::Gtk.VBox vbox16;
        private global::Gtk.Label label14;
        private global::Gtk.Label lblGPUBottleneckKernel;
        private global::Gtk.VBox vbox7;
        private global::Gtk.Label label5;
        private global::Gtk.Label lblTotalGPUKernelTime;
        private global::Gtk.VBox vbox8;
        private global::Gtk.Label label6;
        private global::Gtk.Label lblTotalCPUKernelTime;
        private global::Gtk.VBox vbox9;
        private global::Gtk.Label label7;
        private global::Gtk.Label lblTotalCPUKernelCalls;
        private global::Gtk.Label GtkLabel1;

        /// <summary>
        /// Synchronization and CUDA API frame; table6 puts synchronization in column 0 and CUDA API
        /// calls in column 1.
        /// </summary>
        private global::Gtk.Frame frame3;
        private global::Gtk.Alignment GtkAlignment2;
        private global::Gtk.Table table6;
        private global::Gtk.VBox vbox46;
        private global::Gtk.Label label44;
        private global::Gtk.Label lblTotalSynchronizationTime;
        private global::Gtk.VBox vbox47;
        private global::Gtk.Label label48;
        private global::Gtk.Label lblTotalCUDAAPICallTime;
        private global::Gtk.VBox vbox48;
        private global::Gtk.Label label45;
        private global::Gtk.Label lblTotalSynchronizations;
        private global::Gtk.VBox vbox49;
        private global::Gtk.Label label49;
        private global::Gtk.Label lblNumCUDAAPICalls;
        private global::Gtk.VBox vbox50;
        private global::Gtk.Label label46;
        private global::Gtk.Label lblAvgSynchronizationTime;
        private global::Gtk.VBox vbox51;
        private global::Gtk.Label label50;
        private global::Gtk.Label lblAvgCUDAAPICallTime;
        private global::Gtk.VBox vbox52;
        private global::Gtk.Label label47;
        private global::Gtk.Label lblMaxSynchronizationTime;
        private global::Gtk.VBox vbox53;
        private global::Gtk.Label label51;
        private global::Gtk.Label lblMaxCUDAAPICallTime;
        private global::Gtk.VBox vbox54;
        private global::Gtk.Label label52;
        private global::Gtk.Label lblPercentOfTimeSync;
        private global::Gtk.VBox vbox55;
        private global::Gtk.Label label53;
        private global::Gtk.Label lblPercentOfTimeCUDAAPI;
        private global::Gtk.Label GtkLabel13;

        /// <summary>
        /// Data transfer frame; table4 has one column per direction, in order CPU to GPU, GPU to
        /// CPU, GPU to GPU and peer to peer.
        /// </summary>
        private global::Gtk.Frame frame4;
        private global::Gtk.Alignment GtkAlignment3;
        private global::Gtk.Table table4;
        private global::Gtk.VBox vbox17;
        private global::Gtk.Label label15;
        private global::Gtk.Label lblNumCPU2GPUTransfers;
        private global::Gtk.VBox vbox18;
        private global::Gtk.Label label16;
        private global::Gtk.Label lblCPU2GPUBytes;
        private global::Gtk.VBox vbox19;
        private global::Gtk.Label label17;
        private global::Gtk.Label lblGPU2CPUBytes;
        private global::Gtk.VBox vbox22;
        private global::Gtk.Label label20;
        private global::Gtk.Label lblMaxGPU2CPUTime;
        private global::Gtk.VBox vbox23;
        private global::Gtk.Label label21;
        private global::Gtk.Label lblMaxCPU2GPUTime;
        private global::Gtk.VBox vbox24;
        private global::Gtk.Label label22;
        private global::Gtk.Label lblAvgGPU2CPUTime;
        private global::Gtk.VBox vbox25;
        private global::Gtk.Label label23;
        private global::Gtk.Label lblAvgCPU2GPUTime;
        private global::Gtk.VBox vbox26;
        private global::Gtk.Label label24;
        private global::Gtk.Label lblNumGPU2CPUTransfers;
        private global::Gtk.VBox vbox27;
        private global::Gtk.Label label25;
        private global::Gtk.Label lblGPU2GPUBytes;
        private global::Gtk.VBox vbox28;
        private global::Gtk.Label label26;
        private global::Gtk.Label lblNumGPU2GPUTransfers;
        private global::Gtk.VBox vbox29;
        private global::Gtk.Label label27;
        private global::Gtk.Label lblAvgGPU2GPUTime;
        private global::Gtk.VBox vbox30;
        private global::Gtk.Label label28;
        private global::Gtk.Label lblMaxGPU2GPUTime;
        private global::Gtk.VBox vbox37;
        private global::Gtk.Label label36;
        private global::Gtk.Label lblTotalCPU2GPUTime;
        private global::Gtk.VBox vbox38;
        private global::Gtk.Label label37;
        private global::Gtk.Label lblTotalGPU2CPUTime;
        private global::Gtk.VBox vbox39;
        private global::Gtk.Label label38;
        private global::Gtk.Label lblTotalGPU2GPUTime;
        /// <summary>
        /// The peer-to-peer value labels in column 3 show N/A and a tooltip when fewer than two
        /// devices reported utilization.
        /// </summary>
        private global::Gtk.VBox vbox40;
        private global::Gtk.Label label39;
        private global::Gtk.Label lblTotalPeer2PeerTime;
        private global::Gtk.VBox vbox41;
        private global::Gtk.Label label40;
        private global::Gtk.Label lblPeer2PeerBytes;
        private global::Gtk.VBox vbox42;
        private global::Gtk.Label label41;
        private global::Gtk.Label lblNumPeer2PeerTransfers;
        private global::Gtk.VBox vbox43;
        private global::Gtk.Label label42;
        private global::Gtk.Label lblAvgPeer2PeerTime;
        private global::Gtk.VBox vbox44;
        private global::Gtk.Label label43;
        private global::Gtk.Label lblMaxPeer2PeerTime;
        private global::Gtk.Label GtkLabel3;

        private global::Gtk.Frame frame5;
        /// <summary>
        /// Build leaves alSummary and alGuidelines empty; Initialize adds the bar chart to the
        /// first and the advice label to the second.
        /// </summary>
        private global::Gtk.Alignment alSummary;
        private global::Gtk.Label GtkLabel14;
        private global::Gtk.Frame frame6;
        private global::Gtk.Alignment alGuidelines;
        private global::Gtk.Label GtkLabel15;

        /// <summary>
        /// Headline row placing execution time, GPU utilization and bottleneck side by side in
        /// equal-width boxes.
        /// </summary>
        private global::Gtk.HBox hbox1;
        private global::Gtk.VBox vbox34;
        private global::Gtk.Label label32;
        private global::Gtk.Label lblExecutionTime;
        private global::Gtk.VBox vbox3;
        private global::Gtk.Label label1;
        private global::Gtk.Label lblGPUUtilization;
        private global::Gtk.VBox vbox4;
        private global::Gtk.Label label2;
        private global::Gtk.Label lblBottleneck;

        /// <summary>
        /// Two by two device table with captions in column 0 and, in column 1, value labels that
        /// callers set through the DeviceName and TotalMemory accessors.
        /// </summary>
        private global::Gtk.Table table5;
        private global::Gtk.Label label34;
        private global::Gtk.Label label35;
        private global::Gtk.Label lblDeviceName;
        private global::Gtk.Label lblTotalMemory;

        /// <summary>
        /// Frame around the six detail buttons; the constructor turns each button's click into its
        /// matching public event.
        /// </summary>
        private global::Gtk.Frame codeLineFrame1;
        private global::Gtk.HBox hbox2;
        private global::Gtk.Button btFunctionDetails;
        private global::Gtk.Button btKernelDetails;
        private global::Gtk.Button btMemTransferDetails;
        private global::Gtk.Button btGPUEventsView;
        private global::Gtk.Button btTimelineView;
        private global::Gtk.Button btMemoryProfiler;
        private global::Gtk.Label GtkLabel11;

        /// <summary>
        /// Each summary table is a NodeView inside a non-scrolling ScrolledWindow inside an
        /// expander that starts open.
        /// </summary>
        private global::Gtk.Expander expander1;
        private global::Gtk.ScrolledWindow GtkScrolledWindow1;
        private global::Gtk.NodeView tvKernelSummary;
        private global::Gtk.Label GtkLabel12;
        private global::Gtk.Expander expander2;
        private global::Gtk.ScrolledWindow GtkScrolledWindow;
        private global::Gtk.NodeView tvFunctionSummary;
        private global::Gtk.Label GtkLabel9;
        private global::Gtk.Expander expander3;
        private global::Gtk.ScrolledWindow GtkScrolledWindow2;
        private global::Gtk.NodeView tvMemTransferSummary;
        private global::Gtk.Label GtkLabel10;

        /// <summary>
        /// Creates, configures and nests every widget. Table placement is given by explicit row and
        /// column numbers, so the order in which cells are created within a section does not change
        /// the layout.
        /// </summary>
        protected virtual void Build ()
        {
            // The Stetic runtime calls are made before any child widget is created.
            global::Stetic.Gui.Initialize (this);
            global::Stetic.BinContainer.Attach (this);
            // Names given here and below identify widgets by name, which GTK style rules can match
            // against.
            this.Name = "Quasar.Redshift.GUI.Widgets.ProfilerDashboardWidget";

            this.sw = new global::Gtk.ScrolledWindow ();
            this.sw.CanFocus = true;
            this.sw.Name = "sw";
            // An inset shadow draws a sunken border around the scrolled area.
            this.sw.ShadowType = global::Gtk.ShadowType.In;
            // A Viewport gives the VBox the scrolling support that a ScrolledWindow needs from its
            // child, which a plain box does not provide itself.
            global::Gtk.Viewport viewport = new global::Gtk.Viewport ();
            viewport.ShadowType = global::Gtk.ShadowType.None;

            this.vbox5 = new global::Gtk.VBox ();
            this.vbox5.Name = "vbox5";
            this.vbox5.Spacing = 6;

            // The grid is not homogeneous, so each row and column sizes to its own contents;
            // 12-pixel spacing separates the frames and an 8-pixel border pads the whole grid.
            this.table1 = new global::Gtk.Table (3, 3, false);
            this.table1.Name = "table1";
            this.table1.RowSpacing = 12;
            this.table1.ColumnSpacing = 12;
            this.table1.BorderWidth = 8;

            // Memory overview
            this.table2 = CreateStatTable ("table2", 5, 2, true);

            // table2 is a homogeneous 5 by 2 table; its rows hold total memory, allocation count,
            // allocation time, allocated bytes and percent of time spent allocating.
            this.label54 = CreateLabel ("label54", "% of time CPU allocating:", false);
            // The initial markup is shown until Initialize replaces it with the computed
            // percentage.
            this.lblPercentOfTimeCPUAlloc = CreateLabel ("lblPercentOfTimeCPUAlloc", "<b>10%</b>", true);
            this.vbox2 = CreateStatBox ("vbox2", this.label54, this.lblPercentOfTimeCPUAlloc);
            // AttachCell takes the row first and then the column, so (4, 0) places this box in row
            // 4 on the CPU side.
            AttachCell (this.table2, this.vbox2, 4, 0);

            // Initialize writes the peak CPU memory usage here as formatted bytes.
            this.label3 = CreateLabel ("label3", "Total CPU Memory:", false);
            this.lblTotalCPUMemory = CreateLabel ("lblTotalCPUMemory", "<b>1 MB</b>", true);
            this.vbox20 = CreateStatBox ("vbox20", this.label3, this.lblTotalCPUMemory);
            AttachCell (this.table2, this.vbox20, 0, 0);

            // Initialize writes the raw count without formatting, wrapped in bold.
            this.label19 = CreateLabel ("label19", "Num GPU Allocations:", false);
            this.lblNumGPUAllocations = CreateLabel ("lblNumGPUAllocations", "<b>100</b>", true);
            this.vbox21 = CreateStatBox ("vbox21", this.label19, this.lblNumGPUAllocations);
            AttachCell (this.table2, this.vbox21, 1, 1);

            // Initialize writes the total CPU allocation time here, which is also one of the nine
            // totals competing for the bottleneck.
            this.label29 = CreateLabel ("label29", "CPU Allocation time:", false);
            this.lblCPUAllocationTime = CreateLabel ("lblCPUAllocationTime", "<b>100</b>", true);
            this.vbox31 = CreateStatBox ("vbox31", this.label29, this.lblCPUAllocationTime);
            AttachCell (this.table2, this.vbox31, 2, 0);

            this.label30 = CreateLabel ("label30", "GPU Allocation time:", false);
            this.lblGPUAllocationTime = CreateLabel ("lblGPUAllocationTime", "<b>100</b>", true);
            this.vbox32 = CreateStatBox ("vbox32", this.label30, this.lblGPUAllocationTime);
            AttachCell (this.table2, this.vbox32, 2, 1);

            // Row 3 shows the total bytes allocated, as opposed to row 0, which shows the peak
            // usage.
            this.label31 = CreateLabel ("label31", "Total CPU allocated:", false);
            this.lblCPUAllocatedBytes = CreateLabel ("lblCPUAllocatedBytes", "<b>100 MB</b>", true);
            this.vbox33 = CreateStatBox ("vbox33", this.label31, this.lblCPUAllocatedBytes);
            AttachCell (this.table2, this.vbox33, 3, 0);

            this.label33 = CreateLabel ("label33", "Total GPU allocated:", false);
            this.lblGPUAllocatedBytes = CreateLabel ("lblGPUAllocatedBytes", "<b>100 MB</b>", true);
            this.vbox35 = CreateStatBox ("vbox35", this.label33, this.lblGPUAllocatedBytes);
            AttachCell (this.table2, this.vbox35, 3, 1);

            this.label18 = CreateLabel ("label18", "Num CPU Allocations:", false);
            this.lblNumCPUAllocations = CreateLabel ("lblNumCPUAllocations", "<b>100</b>", true);
            this.vbox36 = CreateStatBox ("vbox36", this.label18, this.lblNumCPUAllocations);
            AttachCell (this.table2, this.vbox36, 1, 0);

            this.label55 = CreateLabel ("label55", "% of time GPU allocating:", false);
            this.lblPercentOfTimeGPUAlloc = CreateLabel ("lblPercentOfTimeGPUAlloc", "<b>10%</b>", true);
            this.vbox45 = CreateStatBox ("vbox45", this.label55, this.lblPercentOfTimeGPUAlloc);
            AttachCell (this.table2, this.vbox45, 4, 1);

            this.label4 = CreateLabel ("label4", "Total GPU Memory:", false);
            this.lblTotalGPUMemory = CreateLabel ("lblTotalGPUMemory", "<b>1 MB</b>", true);
            this.vbox6 = CreateStatBox ("vbox6", this.label4, this.lblTotalGPUMemory);
            AttachCell (this.table2, this.vbox6, 0, 1);

            // The alignment indents the table 12 pixels below the frame title while letting it
            // fill the rest of the space.
            this.GtkAlignment = CreateAlignment ("GtkAlignment");
            this.GtkAlignment.Add (this.table2);
            this.GtkLabel = CreateLabel ("GtkLabel", "<b>Memory overview</b>", true);
            this.frame1 = CreateFrame ("frame1", this.GtkAlignment, this.GtkLabel);
            // The memory frame goes in row 1, column 0 of the main grid.
            AttachCell (this.table1, this.frame1, 1, 0);

            // Kernel overview
            this.table3 = CreateStatTable ("table3", 5, 2, true);

            // table3 is homogeneous 5 by 2; its rows hold total time, call count, average time,
            // maximum time and bottleneck kernel name.
            this.label8 = CreateLabel ("label8", "GPU Kernel calls:", false);
            this.lblTotalGPUKernelCalls = CreateLabel ("lblTotalGPUKernelCalls", "<b>200</b>", true);
            this.vbox10 = CreateStatBox ("vbox10", this.label8, this.lblTotalGPUKernelCalls);
            AttachCell (this.table3, this.vbox10, 1, 1);

            // Initialize fills the averages as total time divided by call count, showing zero when
            // there are no calls.
            this.label9 = CreateLabel ("label9", "Avg CPU Kernel time:", false);
            this.lblAvgCPUKernelTime = CreateLabel ("lblAvgCPUKernelTime", "<b>1.2 s</b>", true);
            this.vbox11 = CreateStatBox ("vbox11", this.label9, this.lblAvgCPUKernelTime);
            AttachCell (this.table3, this.vbox11, 2, 0);

            this.label10 = CreateLabel ("label10", "Avg GPU Kernel time:", false);
            this.lblAvgGPUKernelTime = CreateLabel ("lblAvgGPUKernelTime", "<b>1.2 s</b>", true);
            this.vbox12 = CreateStatBox ("vbox12", this.label10, this.lblAvgGPUKernelTime);
            AttachCell (this.table3, this.vbox12, 2, 1);

            this.label11 = CreateLabel ("label11", "Max CPU Kernel time:", false);
            this.lblMaxCPUKernelTime = CreateLabel ("lblMaxCPUKernelTime", "<b>1.2 s</b>", true);
            this.vbox13 = CreateStatBox ("vbox13", this.label11, this.lblMaxCPUKernelTime);
            AttachCell (this.table3, this.vbox13, 3, 0);

            this.label12 = CreateLabel ("label12", "Max GPU Kernel time:", false);
            this.lblMaxGPUKernelTime = CreateLabel ("lblMaxGPUKernelTime", "<b>1.2 s</b>", true);
            this.vbox14 = CreateStatBox ("vbox14", this.label12, this.lblMaxGPUKernelTime);
            AttachCell (this.table3, this.vbox14, 3, 1);

            this.label13 = CreateLabel ("label13", "CPU bottleneck kernel:", false);
            // Null text skips setting LabelProp, so the label shows nothing until Initialize
            // writes the escaped kernel name and a tooltip with the full name.
            this.lblCPUBottleneckKernel = CreateLabel ("lblCPUBottleneckKernel", null, true);
            this.vbox15 = CreateStatBox ("vbox15", this.label13, this.lblCPUBottleneckKernel);
            AttachCell (this.table3, this.vbox15, 4, 0);

            this.label14 = CreateLabel ("label14", "GPU bottleneck kernel:", false);
            this.lblGPUBottleneckKernel = CreateLabel ("lblGPUBottleneckKernel", null, true);
            this.vbox16 = CreateStatBox ("vbox16", this.label14, this.lblGPUBottleneckKernel);
            AttachCell (this.table3, this.vbox16, 4, 1);

            this.label5 = CreateLabel ("label5", "Total GPU Kernel time:", false);
            this.lblTotalGPUKernelTime = CreateLabel ("lblTotalGPUKernelTime", "<b>1.5 s</b>", true);
            this.vbox7 = CreateStatBox ("vbox7", this.label5, this.lblTotalGPUKernelTime);
            AttachCell (this.table3, this.vbox7, 0, 1);

            this.label6 = CreateLabel ("label6", "Total CPU Kernel time:", false);
            this.lblTotalCPUKernelTime = CreateLabel ("lblTotalCPUKernelTime", "<b>1.2 s</b>", true);
            this.vbox8 = CreateStatBox ("vbox8", this.label6, this.lblTotalCPUKernelTime);
            AttachCell (this.table3, this.vbox8, 0, 0);

            this.label7 = CreateLabel ("label7", "CPU Kernel calls:", false);
            this.lblTotalCPUKernelCalls = CreateLabel ("lblTotalCPUKernelCalls", "<b>100</b>", true);
            this.vbox9 = CreateStatBox ("vbox9", this.label7, this.lblTotalCPUKernelCalls);
            AttachCell (this.table3, this.vbox9, 1, 0);

            this.GtkAlignment1 = CreateAlignment ("GtkAlignment1");
            this.GtkAlignment1.Add (this.table3);
            this.GtkLabel1 = CreateLabel ("GtkLabel1", "<b>Kernel overview</b>", true);
            this.frame2 = CreateFrame ("frame2", this.GtkAlignment1, this.GtkLabel1);
            // The kernel frame goes in row 2, column 1 of the main grid, under the transfer frame.
            AttachCell (this.table1, this.frame2, 2, 1);

            // Synchronization/API call overview
            this.table6 = CreateStatTable ("table6", 5, 2, false);

            // table6 is not homogeneous, so the synchronization and API columns may differ in
            // width; its rows run total time, count, average, maximum and percent of time.
            this.label44 = CreateLabel ("label44", "Total synchronization time:", false);
            this.lblTotalSynchronizationTime = CreateLabel ("lblTotalSynchronizationTime", "<b>1.2 s</b>", true);
            this.vbox46 = CreateStatBox ("vbox46", this.label44, this.lblTotalSynchronizationTime);
            AttachCell (this.table6, this.vbox46, 0, 0);

            // The CUDA API column is filled only for the CUPTI backend; otherwise all five of its
            // values show N/A with a tooltip.
            this.label48 = CreateLabel ("label48", "CUDA API call time:", false);
            this.lblTotalCUDAAPICallTime = CreateLabel ("lblTotalCUDAAPICallTime", "<b>1.2 s</b>", true);
            this.vbox47 = CreateStatBox ("vbox47", this.label48, this.lblTotalCUDAAPICallTime);
            AttachCell (this.table6, this.vbox47, 0, 1);

            this.label45 = CreateLabel ("label45", "Num synchronizations:", false);
            this.lblTotalSynchronizations = CreateLabel ("lblTotalSynchronizations", "<b>200</b>", true);
            this.vbox48 = CreateStatBox ("vbox48", this.label45, this.lblTotalSynchronizations);
            AttachCell (this.table6, this.vbox48, 1, 0);

            this.label49 = CreateLabel ("label49", "Num CUDA API calls:", false);
            this.lblNumCUDAAPICalls = CreateLabel ("lblNumCUDAAPICalls", "<b>200</b>", true);
            this.vbox49 = CreateStatBox ("vbox49", this.label49, this.lblNumCUDAAPICalls);
            AttachCell (this.table6, this.vbox49, 1, 1);

            // Initialize copies the average from the summary as given and does not divide it here.
            this.label46 = CreateLabel ("label46", "Avg synchronization time:", false);
            this.lblAvgSynchronizationTime = CreateLabel ("lblAvgSynchronizationTime", "<b>0.2 s</b>", true);
            this.vbox50 = CreateStatBox ("vbox50", this.label46, this.lblAvgSynchronizationTime);
            AttachCell (this.table6, this.vbox50, 2, 0);

            this.label50 = CreateLabel ("label50", "Avg CUDA API call time:", false);
            this.lblAvgCUDAAPICallTime = CreateLabel ("lblAvgCUDAAPICallTime", "<b>0.2 s</b>", true);
            this.vbox51 = CreateStatBox ("vbox51", this.label50, this.lblAvgCUDAAPICallTime);
            AttachCell (this.table6, this.vbox51, 2, 1);

            this.label47 = CreateLabel ("label47", "Max synchronization time:", false);
            this.lblMaxSynchronizationTime = CreateLabel ("lblMaxSynchronizationTime", "<b>0.4 s</b>", true);
            this.vbox52 = CreateStatBox ("vbox52", this.label47, this.lblMaxSynchronizationTime);
            AttachCell (this.table6, this.vbox52, 3, 0);

            this.label51 = CreateLabel ("label51", "Max CUDA API call time:", false);
            this.lblMaxCUDAAPICallTime = CreateLabel ("lblMaxCUDAAPICallTime", "<b>0.2 s</b>", true);
            this.vbox53 = CreateStatBox ("vbox53", this.label51, this.lblMaxCUDAAPICallTime);
            AttachCell (this.table6, this.vbox53, 3, 1);

            // Initialize sets zero percent when the total execution time is zero.
            this.label52 = CreateLabel ("label52", "% of time synchronizing:", false);
            this.lblPercentOfTimeSync = CreateLabel ("lblPercentOfTimeSync", "<b>10%</b>", true);
            this.vbox54 = CreateStatBox ("vbox54", this.label52, this.lblPercentOfTimeSync);
            AttachCell (this.table6, this.vbox54, 4, 0);

            this.label53 = CreateLabel ("label53", "% of time CUDA API:", false);
            this.lblPercentOfTimeCUDAAPI = CreateLabel ("lblPercentOfTimeCUDAAPI", "<b>10%</b>", true);
            this.vbox55 = CreateStatBox ("vbox55", this.label53, this.lblPercentOfTimeCUDAAPI);
            AttachCell (this.table6, this.vbox55, 4, 1);

            this.GtkAlignment2 = CreateAlignment ("GtkAlignment2");
            this.GtkAlignment2.Add (this.table6);
            this.GtkLabel13 = CreateLabel ("GtkLabel13", "<b>Synchronization/API call overview</b>", true);
            this.frame3 = CreateFrame ("frame3", this.GtkAlignment2, this.GtkLabel13);
            // The synchronization frame goes in row 2, column 0, under the memory frame.
            AttachCell (this.table1, this.frame3, 2, 0);

            // Data transfer overview
            this.table4 = CreateStatTable ("table4", 5, 4, true);

            // table4 is homogeneous 5 by 4; its rows hold total time, bytes, transfer count,
            // average time and maximum time.
            this.label15 = CreateLabel ("label15", "CPU->GPU transfers:", false);
            this.lblNumCPU2GPUTransfers = CreateLabel ("lblNumCPU2GPUTransfers", "<b>100</b>", true);
            this.vbox17 = CreateStatBox ("vbox17", this.label15, this.lblNumCPU2GPUTransfers);
            AttachCell (this.table4, this.vbox17, 2, 0);

            // Byte totals go in row 1 for each direction, with the formatting done by Initialize.
            this.label16 = CreateLabel ("label16", "CPU->GPU bytes:", false);
            this.lblCPU2GPUBytes = CreateLabel ("lblCPU2GPUBytes", "<b>10 MB</b>", true);
            this.vbox18 = CreateStatBox ("vbox18", this.label16, this.lblCPU2GPUBytes);
            AttachCell (this.table4, this.vbox18, 1, 0);

            this.label17 = CreateLabel ("label17", "GPU->CPU bytes:", false);
            this.lblGPU2CPUBytes = CreateLabel ("lblGPU2CPUBytes", "<b>15 MB</b>", true);
            this.vbox19 = CreateStatBox ("vbox19", this.label17, this.lblGPU2CPUBytes);
            AttachCell (this.table4, this.vbox19, 1, 1);

            // Maximum times sit in row 4; Initialize takes them straight from the summary's
            // per-direction maximum fields.
            this.label20 = CreateLabel ("label20", "Max GPU->CPU Time:", false);
            this.lblMaxGPU2CPUTime = CreateLabel ("lblMaxGPU2CPUTime", "<b>1.2 s</b>", true);
            this.vbox22 = CreateStatBox ("vbox22", this.label20, this.lblMaxGPU2CPUTime);
            AttachCell (this.table4, this.vbox22, 4, 1);

            this.label21 = CreateLabel ("label21", "Max CPU->GPU time:", false);
            this.lblMaxCPU2GPUTime = CreateLabel ("lblMaxCPU2GPUTime", "<b>1.2 s</b>", true);
            this.vbox23 = CreateStatBox ("vbox23", this.label21, this.lblMaxCPU2GPUTime);
            AttachCell (this.table4, this.vbox23, 4, 0);

            this.label22 = CreateLabel ("label22", "Avg GPU->CPU time:", false);
            this.lblAvgGPU2CPUTime = CreateLabel ("lblAvgGPU2CPUTime", "<b>1.2 s</b>", true);
            this.vbox24 = CreateStatBox ("vbox24", this.label22, this.lblAvgGPU2CPUTime);
            AttachCell (this.table4, this.vbox24, 3, 1);

            this.label23 = CreateLabel ("label23", "Avg CPU->GPU time:", false);
            this.lblAvgCPU2GPUTime = CreateLabel ("lblAvgCPU2GPUTime", "<b>1.2 s</b>", true);
            this.vbox25 = CreateStatBox ("vbox25", this.label23, this.lblAvgCPU2GPUTime);
            AttachCell (this.table4, this.vbox25, 3, 0);

            this.label24 = CreateLabel ("label24", "GPU->CPU transfers:", false);
            this.lblNumGPU2CPUTransfers = CreateLabel ("lblNumGPU2CPUTransfers", "<b>200</b>", true);
            this.vbox26 = CreateStatBox ("vbox26", this.label24, this.lblNumGPU2CPUTransfers);
            AttachCell (this.table4, this.vbox26, 2, 1);

            this.label25 = CreateLabel ("label25", "GPU->GPU bytes:", false);
            this.lblGPU2GPUBytes = CreateLabel ("lblGPU2GPUBytes", "<b>5 MB</b>", true);
            this.vbox27 = CreateStatBox ("vbox27", this.label25, this.lblGPU2GPUBytes);
            AttachCell (this.table4, this.vbox27, 1, 2);

            // GPU to GPU figures form column 2 and are always filled, unlike the peer column
            // beside them.
            this.label26 = CreateLabel ("label26", "GPU->GPU transfers:", false);
            this.lblNumGPU2GPUTransfers = CreateLabel ("lblNumGPU2GPUTransfers", "<b>200</b>", true);
            this.vbox28 = CreateStatBox ("vbox28", this.label26, this.lblNumGPU2GPUTransfers);
            AttachCell (this.table4, this.vbox28, 2, 2);

            this.label27 = CreateLabel ("label27", "Avg GPU->GPU time:", false);
            this.lblAvgGPU2GPUTime = CreateLabel ("lblAvgGPU2GPUTime", "<b>1.2 s</b>", true);
            this.vbox29 = CreateStatBox ("vbox29", this.label27, this.lblAvgGPU2GPUTime);
            AttachCell (this.table4, this.vbox29, 3, 2);

            this.label28 = CreateLabel ("label28", "Max GPU->GPU Time:", false);
            this.lblMaxGPU2GPUTime = CreateLabel ("lblMaxGPU2GPUTime", "<b>1.2 s</b>", true);
            this.vbox30 = CreateStatBox ("vbox30", this.label28, this.lblMaxGPU2GPUTime);
            AttachCell (this.table4, this.vbox30, 4, 2);

            // Total transfer times sit in row 0; the CPU to GPU, GPU to CPU and GPU to GPU totals
            // also take part in the bottleneck comparison.
            this.label36 = CreateLabel ("label36", "Tot CPU->GPU time:", false);
            this.lblTotalCPU2GPUTime = CreateLabel ("lblTotalCPU2GPUTime", "<b>5.5 s</b>", true);
            this.vbox37 = CreateStatBox ("vbox37", this.label36, this.lblTotalCPU2GPUTime);
            AttachCell (this.table4, this.vbox37, 0, 0);

            this.label37 = CreateLabel ("label37", "Tot GPU->CPU time:", false);
            this.lblTotalGPU2CPUTime = CreateLabel ("lblTotalGPU2CPUTime", "<b>8.1 s</b>", true);
            this.vbox38 = CreateStatBox ("vbox38", this.label37, this.lblTotalGPU2CPUTime);
            AttachCell (this.table4, this.vbox38, 0, 1);

            this.label38 = CreateLabel ("label38", "Tot GPU->GPU time:", false);
            this.lblTotalGPU2GPUTime = CreateLabel ("lblTotalGPU2GPUTime", "<b>2.2 s</b>", true);
            this.vbox39 = CreateStatBox ("vbox39", this.label38, this.lblTotalGPU2GPUTime);
            AttachCell (this.table4, this.vbox39, 0, 2);

            // The peer-to-peer column 3 depends on the device count; its total time also feeds the
            // chart but not the bottleneck comparison.
            this.label39 = CreateLabel ("label39", "Tot GPU peer->peer time:", false);
            this.lblTotalPeer2PeerTime = CreateLabel ("lblTotalPeer2PeerTime", "<b>2.2 s</b>", true);
            this.vbox40 = CreateStatBox ("vbox40", this.label39, this.lblTotalPeer2PeerTime);
            AttachCell (this.table4, this.vbox40, 0, 3);

            this.label40 = CreateLabel ("label40", "GPU peer->peer bytes:", false);
            this.lblPeer2PeerBytes = CreateLabel ("lblPeer2PeerBytes", "<b>5 MB</b>", true);
            this.vbox41 = CreateStatBox ("vbox41", this.label40, this.lblPeer2PeerBytes);
            AttachCell (this.table4, this.vbox41, 1, 3);

            this.label41 = CreateLabel ("label41", "GPU peer->peer transfers:", false);
            this.lblNumPeer2PeerTransfers = CreateLabel ("lblNumPeer2PeerTransfers", "<b>200</b>", true);
            this.vbox42 = CreateStatBox ("vbox42", this.label41, this.lblNumPeer2PeerTransfers);
            AttachCell (this.table4, this.vbox42, 2, 3);

            this.label42 = CreateLabel ("label42", "Avg GPU peer->peer time:", false);
            this.lblAvgPeer2PeerTime = CreateLabel ("lblAvgPeer2PeerTime", "<b>1.2 s</b>", true);
            this.vbox43 = CreateStatBox ("vbox43", this.label42, this.lblAvgPeer2PeerTime);
            AttachCell (this.table4, this.vbox43, 3, 3);

            this.label43 = CreateLabel ("label43", "Max GPU peer->peer Time:", false);
            this.lblMaxPeer2PeerTime = CreateLabel ("lblMaxPeer2PeerTime", "<b>1.2 s</b>", true);
            this.vbox44 = CreateStatBox ("vbox44", this.label43, this.lblMaxPeer2PeerTime);
            AttachCell (this.table4, this.vbox44, 4, 3);

            this.GtkAlignment3 = CreateAlignment ("GtkAlignment3");
            this.GtkAlignment3.Add (this.table4);
            this.GtkLabel3 = CreateLabel ("GtkLabel3", "<b>Data transfer overview</b>", true);
            this.frame4 = CreateFrame ("frame4", this.GtkAlignment3, this.GtkLabel3);
            // The transfer frame goes in row 1, column 1 of the main grid.
            AttachCell (this.table1, this.frame4, 1, 1);

            // Summary
            this.alSummary = CreateAlignment ("alSummary");
            this.GtkLabel14 = CreateLabel ("GtkLabel14", "<b>Summary</b>", true);
            this.frame5 = CreateFrame ("frame5", this.alSummary, this.GtkLabel14);
            // The chart frame goes in row 1, column 2, with the guidelines frame below it in row
            // 2, column 2.
            AttachCell (this.table1, this.frame5, 1, 2);

            // Guidelines
            this.alGuidelines = CreateAlignment ("alGuidelines");
            this.GtkLabel15 = CreateLabel ("GtkLabel15", "<b>Guidelines</b>", true);
            this.frame6 = CreateFrame ("frame6", this.alGuidelines, this.GtkLabel15);
            AttachCell (this.table1, this.frame6, 2, 2);

            // Headline figures
            this.hbox1 = new global::Gtk.HBox ();
            this.hbox1.Name = "hbox1";
            // A homogeneous box gives the three headline boxes equal widths, spaced 16 pixels
            // apart.
            this.hbox1.Homogeneous = true;
            this.hbox1.Spacing = 16;

            this.label32 = CreateLabel ("label32", "Execution time:", false);
            // This initial markup carries its own span with a font size; Initialize replaces it
            // completely with markup that has no font size.
            this.lblExecutionTime = CreateLabel ("lblExecutionTime", "<b><span font_size=\"32\">2.5 s</span></b>", true);
            this.vbox34 = CreateStatBox ("vbox34", this.label32, this.lblExecutionTime);
            this.hbox1.PackStart (this.vbox34, false, false, 0);

            this.label1 = CreateLabel ("label1", "GPU Utilization:", false);
            this.lblGPUUtilization = CreateLabel ("lblGPUUtilization", "<b><span font_size=\"32\">100%</span></b>", true);
            this.vbox3 = CreateStatBox ("vbox3", this.label1, this.lblGPUUtilization);
            this.hbox1.PackStart (this.vbox3, false, false, 0);

            // Initialize replaces this with the name of the category whose total is largest, in
            // red.
            this.label2 = CreateLabel ("label2", "Bottleneck:", false);
            this.lblBottleneck = CreateLabel ("lblBottleneck", "<b>GPU Kernel</b>", true);
            this.vbox4 = CreateStatBox ("vbox4", this.label2, this.lblBottleneck);
            this.hbox1.PackStart (this.vbox4, false, false, 0);

            // The headline row goes in row 0, column 0 of the main grid.
            AttachCell (this.table1, this.hbox1, 0, 0);

            // Device information
            this.table5 = new global::Gtk.Table (2, 2, false);
            // Device table without homogeneous sizing and with smaller 6-pixel spacing than the
            // main grid.
            this.table5.Name = "table5";
            this.table5.RowSpacing = 6;
            this.table5.ColumnSpacing = 6;

            this.label34 = CreateLabel ("label34", "Computation device:", false);
            // Fill stretches the label across its column, so Xalign 0 is what keeps the text
            // aligned to the left.
            this.label34.Xalign = 0f;
            AttachCell (this.table5, this.label34, 0, 0);

            this.label35 = CreateLabel ("label35", "Total memory:", false);
            this.label35.Xalign = 0f;
            AttachCell (this.table5, this.label35, 0, 1);

            this.lblDeviceName = CreateLabel ("lblDeviceName", "<b>Device</b>", true);
            this.lblDeviceName.Xalign = 0f;
            AttachCell (this.table5, this.lblDeviceName, 1, 0);

            // The DeviceName and TotalMemory accessors expose these two labels so that callers can
            // set them.
            this.lblTotalMemory = CreateLabel ("lblTotalMemory", "<b>1 GB</b>", true);
            this.lblTotalMemory.Xalign = 0f;
            AttachCell (this.table5, this.lblTotalMemory, 1, 1);

            // Device information goes in row 0, column 1, next to the headline figures.
            AttachCell (this.table1, this.table5, 0, 1);

            // The grid is packed without expand or fill, so it keeps its natural height and the
            // expanders below receive the extra space.
            this.vbox5.PackStart (this.table1, false, false, 0);

            // Detail view buttons
            this.codeLineFrame1 = new global::Gtk.Frame ();
            this.codeLineFrame1.Name = "codeLineFrame1";
            // The frame border, together with the box border below, leaves 5 pixels of padding on
            // each side of the buttons.
            this.codeLineFrame1.BorderWidth = 5;

            this.hbox2 = new global::Gtk.HBox ();
            this.hbox2.Name = "hbox2";
            this.hbox2.Spacing = 6;
            this.hbox2.BorderWidth = 5;

            // Packing order sets the order of the buttons from left to right. Each tooltip is
            // passed as markup, and each label goes through the translation catalog.
            this.btFunctionDetails = CreateButton ("btFunctionDetails", "Gives a detail view of the computationally intensive code lines", "Function details");
            this.hbox2.PackStart (this.btFunctionDetails, false, false, 0);
            this.btKernelDetails = CreateButton ("btKernelDetails", "Shows details about all the kernel function launches", "Kernel details");
            this.hbox2.PackStart (this.btKernelDetails, false, false, 0);
            this.btMemTransferDetails = CreateButton ("btMemTransferDetails", "Shows details on all memory transfers", "Memory transfer details");
            this.hbox2.PackStart (this.btMemTransferDetails, false, false, 0);
            this.btGPUEventsView = CreateButton ("btGPUEventsView", "Shows a detail of the GPU events", "GPU events");
            this.hbox2.PackStart (this.btGPUEventsView, false, false, 0);
            this.btTimelineView = CreateButton ("btTimelineView", "Shows a timeline view of the program execution", "Timeline view");
            this.hbox2.PackStart (this.btTimelineView, false, false, 0);
            this.btMemoryProfiler = CreateButton ("btMemoryProfiler", "Shows a memory view of the program on a particular moment in time", "Memory profiler");
            this.hbox2.PackStart (this.btMemoryProfiler, false, false, 0);

            // A frame holds one child, so the six buttons are placed in hbox2, and the frame then
            // holds that box.
            this.codeLineFrame1.Add (this.hbox2);
            this.GtkLabel11 = CreateLabel ("GtkLabel11", "<b>Details</b>", true);
            this.codeLineFrame1.LabelWidget = this.GtkLabel11;
            this.vbox5.PackStart (this.codeLineFrame1, false, false, 0);

            // Summary tables
            this.tvKernelSummary = CreateNodeView ("tvKernelSummary");
            // Both scrollbar policies are Never, so this window asks for the table's full size and
            // the outer sw does the scrolling instead.
            this.GtkScrolledWindow1 = CreateScrolledWindow ("GtkScrolledWindow1", this.tvKernelSummary);
            this.GtkLabel12 = CreateLabel ("GtkLabel12", "<b>Kernel summary</b>", true);
            // UseUnderline makes an underscore in the title a mnemonic; none of these titles
            // contain one.
            this.GtkLabel12.UseUnderline = true;
            this.expander1 = CreateExpander ("expander1", this.GtkScrolledWindow1, this.GtkLabel12);
            // Each expander is packed with expand and fill, so the three tables share whatever
            // height is left below the buttons.
            this.vbox5.PackStart (this.expander1, true, true, 0);

            this.tvFunctionSummary = CreateNodeView ("tvFunctionSummary");
            this.GtkScrolledWindow = CreateScrolledWindow ("GtkScrolledWindow", this.tvFunctionSummary);
            this.GtkLabel9 = CreateLabel ("GtkLabel9", "<b>Function summary</b>", true);
            this.GtkLabel9.UseUnderline = true;
            this.expander2 = CreateExpander ("expander2", this.GtkScrolledWindow, this.GtkLabel9);
            this.vbox5.PackStart (this.expander2, true, true, 0);

            this.tvMemTransferSummary = CreateNodeView ("tvMemTransferSummary");
            this.GtkScrolledWindow2 = CreateScrolledWindow ("GtkScrolledWindow2", this.tvMemTransferSummary);
            this.GtkLabel10 = CreateLabel ("GtkLabel10", "<b>Memory transfer summary</b>", true);
            this.GtkLabel10.UseUnderline = true;
            this.expander3 = CreateExpander ("expander3", this.GtkScrolledWindow2, this.GtkLabel10);
            this.vbox5.PackStart (this.expander3, true, true, 0);

            // Nesting runs from vbox5 into the viewport, from the viewport into sw, and from sw
            // into the dashboard, a Bin that holds sw as its single child.
            viewport.Add (this.vbox5);
            this.sw.Add (viewport);
            this.Add (this.sw);
            // ShowAll makes every widget created so far visible; widgets added later, such as the
            // chart and the guidelines label, need their own Show call.
            if (this.Child != null) {
                this.Child.ShowAll ();
            }
            // The dashboard itself stays hidden until its owner shows it, even though its whole
            // child tree is already marked visible.
            this.Hide ();
        }

        /// <summary>
        /// Creates a named label whose text is looked up in the gettext catalog through
        /// Mono.Unix.Catalog before display; markup strings are looked up with their tags included.
        /// Null text leaves the label empty. UseMarkup is set only when requested, so with false
        /// any tags would appear as literal text.
        /// </summary>
        private static global::Gtk.Label CreateLabel (string name, string text, bool useMarkup)
        {
            global::Gtk.Label label = new global::Gtk.Label ();
            label.Name = name;
            if (text != null)
                label.LabelProp = global::Mono.Unix.Catalog.GetString (text);
            if (useMarkup)
                label.UseMarkup = true;
            return label;
        }

        /// <summary>
        /// Stacks the caption above the value with 6 pixels between them; neither label expands, so
        /// the pair keeps its natural height inside its table cell.
        /// </summary>
        private static global::Gtk.VBox CreateStatBox (string name, global::Gtk.Label caption, global::Gtk.Label value)
        {
            global::Gtk.VBox box = new global::Gtk.VBox ();
            box.Name = name;
            box.Spacing = 6;
            box.PackStart (caption, false, false, 0);
            box.PackStart (value, false, false, 0);
            return box;
        }

        /// <summary>
        /// Creates a table with uniform 6-pixel row and column spacing and a 4-pixel border;
        /// homogeneous makes every cell as large as the largest one.
        /// </summary>
        private static global::Gtk.Table CreateStatTable (string name, uint rows, uint columns, bool homogeneous)
        {
            global::Gtk.Table table = new global::Gtk.Table (rows, columns, homogeneous);
            table.Name = name;
            table.RowSpacing = 6;
            table.ColumnSpacing = 6;
            table.BorderWidth = 4;
            return table;
        }

        /// <summary>
        /// Attaches a child to exactly one cell. Arguments come as row then column, while
        /// Table.Attach expects left, right, top and bottom, so AttachCell(t, w, 2, 1) spans
        /// columns 1 to 2 and rows 2 to 3. Fill on both axes stretches the child over the cell with
        /// no padding.
        /// </summary>
        private static void AttachCell (global::Gtk.Table table, global::Gtk.Widget child, uint top, uint left)
        {
            table.Attach (child, left, left + 1, top, top + 1,
                global::Gtk.AttachOptions.Fill, global::Gtk.AttachOptions.Fill, 0, 0);
        }

        /// <summary>
        /// An alignment of 0 with scale 1 on both axes lets the child fill all the space it is
        /// given; only the 12-pixel left padding indents it.
        /// </summary>
        private static global::Gtk.Alignment CreateAlignment (string name)
        {
            global::Gtk.Alignment alignment = new global::Gtk.Alignment (0f, 0f, 1f, 1f);
            alignment.Name = name;
            alignment.LeftPadding = 12;
            return alignment;
        }

        /// <summary>
        /// Wraps the content in a frame and uses the given label widget as its title, which is what
        /// allows bold markup in frame titles.
        /// </summary>
        private static global::Gtk.Frame CreateFrame (string name, global::Gtk.Alignment content, global::Gtk.Label title)
        {
            global::Gtk.Frame frame = new global::Gtk.Frame ();
            frame.Name = name;
            frame.Add (content);
            frame.LabelWidget = title;
            return frame;
        }

        /// <summary>
        /// TooltipMarkup parses the tooltip as Pango markup, so any tooltip containing &lt; or
        /// &amp; would need escaping first. UseUnderline turns an underscore in the translated
        /// button text into a keyboard mnemonic.
        /// </summary>
        private static global::Gtk.Button CreateButton (string name, string tooltip, string text)
        {
            global::Gtk.Button button = new global::Gtk.Button ();
            button.TooltipMarkup = tooltip;
            button.CanFocus = true;
            button.Name = name;
            button.UseUnderline = true;
            button.Label = global::Mono.Unix.Catalog.GetString (text);
            return button;
        }

        /// <summary>
        /// The view is made focusable so that it can receive keyboard input once a caller has
        /// filled it.
        /// </summary>
        private static global::Gtk.NodeView CreateNodeView (string name)
        {
            global::Gtk.NodeView view = new global::Gtk.NodeView ();
            view.CanFocus = true;
            view.Name = name;
            return view;
        }

        /// <summary>
        /// Never on both axes means this window shows no scrollbars and requests its child's full
        /// size; the 5-pixel border and inset shadow draw a frame around the table.
        /// </summary>
        private static global::Gtk.ScrolledWindow CreateScrolledWindow (string name, global::Gtk.Widget content)
        {
            global::Gtk.ScrolledWindow scrolled = new global::Gtk.ScrolledWindow ();
            scrolled.Name = name;
            scrolled.VscrollbarPolicy = global::Gtk.PolicyType.Never;
            scrolled.HscrollbarPolicy = global::Gtk.PolicyType.Never;
            scrolled.ShadowType = global::Gtk.ShadowType.In;
            scrolled.BorderWidth = 5;
            scrolled.Add (content);
            return scrolled;
        }

        /// <summary>
        /// Created with no text, because the title comes from the label widget set afterwards;
        /// Expanded makes each summary table visible from the start.
        /// </summary>
        private static global::Gtk.Expander CreateExpander (string name, global::Gtk.Widget content, global::Gtk.Label title)
        {
            global::Gtk.Expander expander = new global::Gtk.Expander (null);
            expander.CanFocus = true;
            expander.Name = name;
            expander.Expanded = true;
            expander.Add (content);
            expander.LabelWidget = title;
            return expander;
        }
    }
}
