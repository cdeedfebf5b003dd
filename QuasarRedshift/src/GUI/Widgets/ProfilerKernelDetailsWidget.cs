/*
 * Shows a scrollable report for one profiled kernel node. Launches are grouped by launch
 * dimensions and shared memory into configurations, sorted by total duration, and listed next to a
 * duration plot, a caller list, a buffer parameter list and, for GPU nodes, four occupancy curves.
 * The constructor calls Build, fills and numbers the configuration store, then calls
 * UpdateDashboard. Selecting a row, directly or through OnSelectPoint, runs Selection_Changed,
 * which sets activeEntry and refreshes every part. Kernel analysis subscribes begin and end
 * profile handlers and starts a run; the end handler stores metrics in the matching entries and
 * unsubscribes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using Gtk;
using Mono.Unix;
using Cairo;
using CxxDemangler;
using Quasar.Profiler;
using static Quasar.Profiler.ExtendedProfiler;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.GUI.Actions;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Redshift.QuasarLink;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;
using Quasar.Runtime.GUI.Drawing;
using static Quasar.Runtime.GUI.Plot;
using Quasar.Spectroscope;
using Quasar.Computations;
using Matrix = Quasar.Computations.Math.Matrix;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// Implements the kernel details interface in the profiler. The user can e.g. select various
    /// kernel launch configurations and then see how they affect occupancy.
	/// </summary>
	public class ProfilerKernelDetailsWidget : Bin
	{
	    /// <summary>
	    /// The profiled kernel node this panel reports on. Its gpuMode flag decides, all through
	    /// the class, whether the GPU or the CPU event list and bottleneck event are read. The GPU
	    /// and CPU branches of the constructor, UpdateDashboard, Selection_Changed and
	    /// UpdateLoopOptimizerWidget all switch on it.
	    /// </summary>
	    readonly ProfilerPad.KernelNode node;
	    /// <summary>
	    /// The profiler page that opened this widget. Its profilerPad, moduleName and FileName are
	    /// passed on when a parameter row is activated, so the pad can show where that object is
	    /// referenced.
	    /// </summary>
	    readonly ProfilerPad.ProfilerPage srcProfilerPage;

        /// <summary>
        /// These are the values the sliders snap back to. UpdateDashboard assigns them inside the
        /// Adjustment constructors, and the three ValueChanged handlers write them back into the
        /// sliders. nBlocks is a double while the other two are ints.
        /// </summary>
        int nWarps;
        int nThreads;
        double nBlocks;

        /// <summary>
        /// Source of the shared profiling data. TimelineData maps a launch's hostEventId to its
        /// host event, and GpuTimelineData supplies allocation sizes. The class also reads the
        /// Hyperion flag, the device information and the per-kernel function info through it.
        /// </summary>
        readonly ExtendedProfiler profiler;
        /// <summary>
        /// The distinct launch configurations, sorted by total duration with the largest first.
        /// This array order is also the table row order, the order of the 1-based index values and
        /// the x order of the configuration plot. The metric profiler's parallel arrays are built
        /// from the array in this same order.
        /// </summary>
        readonly KernelConfigurationEntry[] kernelConfigurations;
        /// <summary>
        /// The configuration whose details are on screen. It starts as the first entry, the one
        /// with the largest total duration, and then follows the selected row. UpdateDashboard
        /// reads it for the red marker, UpdateAchievedOccupancyValue for the labels, and
        /// KernelAnalysis_OnBeginProfile for a single-configuration run.
        /// </summary>
        KernelConfigurationEntry activeEntry;

	    /// <summary>
	    /// The field is static, so every instance of this widget and every later analysis run share
	    /// the same extra metric selection. It starts as an empty array. Until the dialog is
	    /// confirmed, only the metrics widget's standard set is requested.
	    /// </summary>
	    private static CustomMetric[] customMetrics = new CustomMetric[0];

        /// <summary>
        /// Null until the first PerformKernelAnalysis call creates it and adds it to
        /// kernelAnalysisVBox. Selection_Changed tests it for null before it pushes metric values.
        /// The end-profile handler uses it without a test, because that handler is only attached
        /// after the widget exists.
        /// </summary>
        private ProfilerKernelMetricsWidget kernelMetricsWidget;
	    /// <summary>
	    /// Set by the button that started the analysis and read later in
	    /// KernelAnalysis_OnBeginProfile. It carries the button choice from the click to the
	    /// profiler callback, which runs only once the profiling run begins.
	    /// </summary>
	    private bool collectMetricsForAllLaunchConfigurations;

        /// <summary>
        /// Maps an oid to its index in profiler.GpuTimelineData. It stays null until the first
        /// selection whose GPU event lists dependencies calls BuildOidLookup. After that it is
        /// reused for every later selection.
        /// </summary>
        private Dictionary<int, int> oidLookup;

        /// <summary>
        /// Widget references assigned in Build. sw is the outer scroller whose viewport child
        /// ExportPdf renders. The lbl* labels are filled by the constructor and UpdateDashboard.
        /// boxOccup* and boxConfigurations are the Alignments the constructor puts the plot widgets
        /// into.
        /// </summary>
        private global::Gtk.ScrolledWindow sw;
        private global::Gtk.VBox mainVBox;
        private global::Gtk.Frame frameKernelConfigurations;
        private global::Gtk.Alignment GtkAlignment1;
        private global::Gtk.HBox hbox5;
        private global::Gtk.Frame frame3;
        private global::Gtk.Alignment GtkAlignment2;
        private global::Gtk.ScrolledWindow scrolledWindow2;
        private global::Gtk.TreeView lvKernelConfigurations;
        private global::Gtk.Label GtkLabel5;
        private global::Gtk.Frame frame4;
        private global::Gtk.Alignment boxConfigurations;
        private global::Gtk.Label GtkLabel6;
        private global::Gtk.Label GtkLabel4;
        private global::Gtk.Frame frameKernelInformation;
        private global::Gtk.Alignment GtkAlignment;
        private global::Gtk.VBox vbox2;
        private global::Gtk.HBox hbox2;
        private global::Gtk.Table table4;
        private global::Gtk.EventBox ebFilename;
        private global::Gtk.Label lblFilename;
        private global::Gtk.HBox hbox3;
        private global::Gtk.HScale slBlocks;
        private global::Gtk.HBox hbox4;
        private global::Gtk.HScale slWarps;
        private global::Gtk.Label lblMaxWarps;
        private global::Gtk.HBox hbox6;
        private global::Gtk.HScale slThreads;
        private global::Gtk.Label lblMaxThreads;
        private global::Gtk.Label label10;
        private global::Gtk.Label label12;
        private global::Gtk.Label label13;
        private global::Gtk.Label label14;
        private global::Gtk.Label label15;
        private global::Gtk.Label label16;
        private global::Gtk.Label label17;
        private global::Gtk.Label label18;
        private global::Gtk.Label label19;
        private global::Gtk.Label label20;
        private global::Gtk.Label label21;
        private global::Gtk.Label label22;
        private global::Gtk.Label label23;
        private global::Gtk.Label label24;
        private global::Gtk.Label label25;
        private global::Gtk.Label label3;
        private global::Gtk.Label label4;
        private global::Gtk.Label label5;
        private global::Gtk.Label label6;
        private global::Gtk.Label label7;
        private global::Gtk.Label label8;
        private global::Gtk.Label label9;
        private global::Gtk.Label lblBlockDim;
        private global::Gtk.Label lblBlockLimit;
        private global::Gtk.Label lblConstantMemSize;
        private global::Gtk.Label lblDataDim;
        private global::Gtk.Label lblDevice;
        private global::Gtk.Label lblGridDim;
        private global::Gtk.Label lblKernelName;
        private global::Gtk.Label lblLocalMemSize;
        private global::Gtk.Label lblMaxDuration;
        private global::Gtk.Label lblMaxTheorThreads;
        private global::Gtk.Label lblModuleName;
        private global::Gtk.Label lblNumLaunches;
        private global::Gtk.Label lblNumRegisters;
        private global::Gtk.Label lblOccupancy;
        private global::Gtk.Label lblSharedMemSize;
        private global::Gtk.Label lblSMEfficiency;
        private global::Gtk.Label lblTotalTime;
        private global::Gtk.Label lblWarpLimit;
        private global::Gtk.Frame frame6;
        private global::Gtk.Alignment GtkAlignment5;
        private global::Gtk.ScrolledWindow GtkScrolledWindow;
        private global::Gtk.NodeView lvKernelParameters;
        private global::Gtk.Label GtkLabel11;
        private global::Gtk.Frame frame5;
        private global::Gtk.Alignment GtkAlignment3;
        private global::Gtk.ScrolledWindow scrolledWindow3;
        private global::Gtk.TreeView lvKernelCallers;
        private global::Gtk.Label GtkLabel7;
        private global::Gtk.Label label11;
        private global::Gtk.Label GtkLabel;
        private global::Gtk.HBox hbox1;
        private global::Gtk.Frame frameOccupThreads;
        private global::Gtk.Alignment boxOccupThreads;
        private global::Gtk.Label GtkLabel1;
        private global::Gtk.Frame frameOccupRegisters;
        private global::Gtk.Alignment boxOccupRegisters;
        private global::Gtk.Label GtkLabel2;
        private global::Gtk.Frame frameOccupSharedMem;
        private global::Gtk.Alignment boxOccupSharedMem;
        private global::Gtk.Label GtkLabel3;
        private global::Gtk.Frame frameOccupBlocks;
        private global::Gtk.Alignment boxOccupBlocks;
        private global::Gtk.Label GtkLabel14;
        private global::Gtk.Frame frameKernelAnalysis;
        private global::Gtk.Alignment GtkAlignment4;
        private global::Gtk.VBox kernelAnalysisVBox;
        private global::Gtk.HBox hbox7;
        private global::Gtk.Label label1;
        private global::Gtk.Button btPerformKernelAnalysis;
        private global::Gtk.Button btPerformKernelAnalysisAllLaunchConfig;
        private global::Gtk.Button btViewSASSAssemblyCode;
        private global::Gtk.Button btSelectKernelMetrics;
        private global::Gtk.Label GtkLabel13;

        /// <summary>
        /// The five plots are built by field initializers, so they exist before the constructor
        /// body runs Build. The constructor adds each one to its Alignment box. Each is created
        /// with the OpenGL renderer type.
        /// </summary>
        readonly Quasar.Runtime.GUI.Widgets.PlotWidget occupThreads = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.OpenGL);
        readonly Quasar.Runtime.GUI.Widgets.PlotWidget occupRegisters = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.OpenGL);
        readonly Quasar.Runtime.GUI.Widgets.PlotWidget occupSharedMem = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.OpenGL);
        readonly Quasar.Runtime.GUI.Widgets.PlotWidget occupBlocks = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.OpenGL);
        readonly Quasar.Runtime.GUI.Widgets.PlotWidget kernelConfigurationPlot = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.OpenGL);

		/// <summary>
		/// The order of steps matters here. Build must run first, because every handler hookup
		/// below uses widgets it creates. kernelConfigurations must also be filled and numbered
		/// before UpdateDashboard runs, because the configuration plot places every entry by its
		/// index.
		/// </summary>
		internal ProfilerKernelDetailsWidget(ProfilerPad.ProfilerPage srcProfilerPage, ProfilerPad.KernelNode node, ExtendedProfiler profiler)
		{
		    this.srcProfilerPage = srcProfilerPage;
		    this.profiler = profiler;
			this.node = node;
			
			this.Build();

            // Each slider is tied to a handler that resets it to a stored value, so the sliders
            // act as indicators rather than inputs.
            slBlocks.ValueChanged += slBlocks_ValueChanged;
            slWarps.ValueChanged += slWarps_ValueChanged;
            slThreads.ValueChanged += slThreads_ValueChanged;

            // The two analysis buttons differ only in the flag passed to PerformKernelAnalysis.
            // The SASS button needs an earlier analysis, and the metrics button edits the static
            // customMetrics.
            btPerformKernelAnalysis.Clicked += btPerformKernelAnalysis_Clicked;
            btPerformKernelAnalysisAllLaunchConfig.Clicked += btPerformKernelAnalysisAllLaunchConfig_Clicked;            
            btViewSASSAssemblyCode.Clicked += btViewSASSAssemblyCode_Clicked;
            btSelectKernelMetrics.Clicked += btSelectKernelMetrics_Clicked;

            // Labels have no window of their own, so clicks on the file name are caught by this
            // EventBox. The mask adds button presses to the events it delivers to
            // EbFilename_ButtonPressEvent.
            ebFilename.Events |= Gdk.EventMask.ButtonPressMask;
            ebFilename.ButtonPressEvent += EbFilename_ButtonPressEvent;

            // For GPU nodes the mangled kernel name is demangled in full. CPU names are used as
            // recorded. The full text is kept apart from the shortened one so it can go into the
            // tooltip.
            string kernelNameText = node.gpuMode ? CxxDemangler.CxxDemangler.Demangle(node.gpuBottleneckEvent.kernelName, full: true) : node.cpuBottleneckEvent.kernelName;
		    // ShortenName is given 80 as the length limit. The comparison below uses its result: a
		    // tooltip is set only when the result differs from the full name.
		    string displayKernelNameText = Misc.ShortenName(kernelNameText, 80);
		    
            // The name is escaped before it is wrapped in <b>. Demangled C++ names can contain
            // '<', '>' and '&', for example from template arguments, and Pango would otherwise
            // read those as markup.
            lblKernelName.Markup = string.Format("<b>{0}</b>", GLib.Markup.EscapeText(displayKernelNameText));
		    if (kernelNameText != displayKernelNameText)
		        lblKernelName.TooltipText = kernelNameText;

		    // The module name goes through the same escape-then-bold path as the kernel name, and
		    // it is taken from the bottleneck event of the node's mode.
		    lblModuleName.Markup = string.Format("<b>{0}</b>", GLib.Markup.EscapeText(node.gpuMode ? node.gpuBottleneckEvent.moduleName : node.cpuBottleneckEvent.moduleName));
			lblNumLaunches.Text = node.numLaunches.ToString();
		    // File information is shown only when kernelInfo exists and names a source file.
		    // Otherwise the label reads "(unknown)" and a click on it does nothing, because the
		    // click handler tests the same two conditions.
		    if (node.kernelInfo != null && !string.IsNullOrEmpty(node.kernelInfo.sourceFilename))
		    {
		        // A line number of 1 is taken to mean the kernel was generated, not written in a
		        // source file. Such kernels get no line reference.
		        bool isAutogenerated = node.kernelInfo.lineNumber == 1;
                lblFilename.Markup = string.Format(@"<span underline=""single"" color=""darkred"">{0}{1}</span>", System.IO.Path.GetFileName(node.kernelInfo.sourceFilename),
		            (!isAutogenerated ? " Line " + node.kernelInfo.lineNumber : " (autogenerated)"));
		    }
		    else
		    {
                // Catalog.GetString looks up a translation of the text. The result is set as
                // Markup, so the <b> tags render as bold.
                lblFilename.Markup = Catalog.GetString("<b>(unknown)</b>");
		    }

			((Container)this.boxOccupThreads).Add(occupThreads);
			// Show is needed on each plot because they are added after Build has run ShowAll on
			// the tree. Without it they would stay invisible inside their boxes.
			occupThreads.Show();

			((Container)this.boxOccupRegisters).Add(occupRegisters);
			occupRegisters.Show();

			((Container)this.boxOccupSharedMem).Add(occupSharedMem);
			occupSharedMem.Show();

			((Container)this.boxOccupBlocks).Add(occupBlocks);
            occupBlocks.Show();

            // Both branches build the same kind of KernelConfigurationEntry array. Only the GPU
            // branch computes an occupancy estimate per configuration; CPU entries keep a default
            // OccupancyParameters.
            if (node.gpuMode)
		    {
		        // The device information is fetched once and reused for the occupancy estimate of
		        // every group below.
		        CUDADeviceInformation cudaDev = GetCUDADeviceInfo(node, profiler);
                // Groups the GPU launches by launch dimensions and shared memory size, so one row
                // stands for one distinct launch configuration. Rows are sorted by total duration,
                // largest first, and the row numbers, the configuration plot and the initially
                // active entry all depend on that order.
                kernelConfigurations = node.gpuEvents.GroupBy(GetLaunchDims, e => e)
                    .Select(g => new {g, sumDuration = g.Sum(t => t.duration)}).Select(a => new {a, count = a.g.Count()})
                    .Select(a =>
                    {
                        // For a Hyperion profile, each group's device name comes from the stream
                        // of its first launch. Otherwise every group is labelled "GPU", the same
                        // as lblDevice shows in UpdateDashboard.
                        string device;
                        if (!profiler.IsHyperionProfile)
                            device = "GPU";
                        else 
                            device = Quasar.Redshift.GUI.ProfilerPad.GetHyperionDeviceNameForStream(profiler, a.a.g.FirstOrDefault().streamId);

		                long totalDuration = a.a.sumDuration;
		                // Integer division, so the average is truncated. Every group has at least
		                // one launch, so count is never zero here.
		                long avgDuration = a.a.sumDuration / a.count;
		                // Min and max are taken over the group's launch durations. For example,
		                // launches of 30, 10 and 20 give total 60, average 20, min 10, max 30 and
		                // count 3.
		                long minDuration = a.a.g.Min(t => t.duration);
		                long maxDuration = a.a.g.Max(t => t.duration);
		                int count = a.count;

		                // The anonymous wrapper keeps configEntry next to its grouping data so the
		                // sort can read configEntry.totalDuration; the final Select then drops the
		                // wrapper. The representative gpuEvent is the group's first launch. The
		                // occupancy estimate uses the key's shared memory, NumThreads and
		                // MaxBlockLaunchDims, and assumes 20 registers when kernelInfo is null.
		                return new
                        {
                            a, configEntry = new KernelConfigurationEntry(
                            a.a.g.Key ,
		                    device, 
                            totalDuration, 
                            avgDuration, 
                            minDuration, 
                            maxDuration, 
                            count, 
                            a.a.g.First(), 
                            default(ProfilerCPUEvent),
		                    Quasar.Redshift.GUI.ProfilerPad.RecalculateOccupancy(a.a.g.Key.sharedMemBytes, node.kernelInfo?.numRegisters ?? 20,
                                a.a.g.Key.NumThreads, a.a.g.Key.MaxBlockLaunchDims,
		                            cudaDev, node.kernelInfo))
		                };
                    }).OrderByDescending(a => a.configEntry.totalDuration).Select(a => a.configEntry).ToArray();
            }
            else
		    {
		        // CPU launches carry no shared memory, so 0 is used in the key, the same as
		        // GetLaunchDims(ProfilerCPUEvent). Occupancy is left at its default because it
		        // only applies to GPU code.
		        kernelConfigurations = node.cpuEvents.GroupBy(e => new LaunchDims(e.moduleName, e.kernelName, e.launchDims, 0), e => e)
                    .Select(g => new { g, sumDuration = g.Sum(t => t.duration) }).Select(a => new { a, count = a.g.Count() })
		            .Select(a => new {a, configEntry = new KernelConfigurationEntry(a.a.g.Key, "CPU", a.a.sumDuration,
		                a.a.sumDuration / a.count, a.a.g.Min(t => t.duration), a.a.g.Max(t => t.duration), a.count, default(ProfilerGPUEvent), a.a.g.First(), default(ProfilerPad.OccupancyParameters))})
		            .OrderByDescending(a => a.configEntry.totalDuration).Select(a => a.configEntry).ToArray();
            }

			// columnNames drives the loop below. There are 14 names, and
			// KernelConfigurationEntry.GetColumnText has one case for each index from 0 to 13, in
			// the same order.
			string[] columnNames = new[] { Catalog.GetString("Number"), Catalog.GetString("Module"), Catalog.GetString("Kernel"), Catalog.GetString("Device"),
                Catalog.GetString("Launches"), Catalog.GetString("Total duration"), Catalog.GetString("Avg duration"), Catalog.GetString("Min duration"), Catalog.GetString("Max duration"), 
                Catalog.GetString("Threads/block"), Catalog.GetString("Data size"),  Catalog.GetString("Grid size"), Catalog.GetString("Block size"), Catalog.GetString("Occupancy") };

            // Widths are read by position for each column name, so only the first
            // columnNames.Length values are used.
            int[] columnWidths = new[] { 60, 150, 150, 60, 60, 90, 90, 90, 90, 90, 90, 70, 70, 75, 90, 90, 90, 60, 80 };
			for (int i = 0; i < columnNames.Length; i++)
			{
				// The index is copied into a local so each lambda captures its own column number.
				// The for-loop variable i is one variable for the whole loop, so capturing it
				// directly would give every column the final value.
				int columnIndex = i;
				var treeColumn = GtkExtensions.NewColumn(columnNames[i], columnWidths[i]);
				var cellText = new CellRendererText();
				treeColumn.PackStart(cellText, true);
			    // The cell data function builds each cell's text when it is drawn, from the
			    // KernelConfigurationEntry in model column 0. No per-column text is stored in the
			    // TreeStore.
			    treeColumn.SetCellDataFunc(cellText, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
				{
                    var configEntry = (KernelConfigurationEntry)model.GetValue(iter, 0);
					var cellText_ = cell as CellRendererText;
					if (cellText_ != null)
					{
						string str = configEntry.GetColumnText(columnIndex);

						// Only the last column (Occupancy) returns Pango markup, with a red span
						// for low values, so it is passed through as is. Every other column is
						// plain text and has to be escaped, or names containing '<' or '&' would
						// break the markup.
						cellText_.Markup = columnIndex < columnNames.Length - 1 ? GLib.Markup.EscapeText(str) : str;
					}
					else
					{
                        cellText_.Text = string.Empty;
					}
				});
                
				// Columns are appended in name order, so column position in the view equals the
				// captured columnIndex.
				this.lvKernelConfigurations.AppendColumn(treeColumn);
			}

            // The first entry is the configuration with the largest total duration. It is null
            // when there are no launches.
            this.activeEntry = kernelConfigurations.FirstOrDefault();

			// The store has a single column of KernelConfigurationEntry objects. All visible text
			// comes from the cell data functions above.
			TreeStore store = new TreeStore(typeof(KernelConfigurationEntry));
		    // Button presses are enabled so lvKernelConfigurations_ButtonPressEvent, which is
		    // connected before the default handling, receives clicks.
		    this.lvKernelConfigurations.Events |= Gdk.EventMask.ButtonPressMask;
            lvKernelConfigurations.Model = store;
			// A row can be selected by a click, by the keyboard, or by OnSelectPoint from the
			// plot. Every one of these ends in Selection_Changed.
			lvKernelConfigurations.Selection.Changed += Selection_Changed;
		    this.lvKernelConfigurations.ButtonPressEvent += lvKernelConfigurations_ButtonPressEvent;

		    // The counter starts at 0 and is pre-incremented, so the first and largest
		    // configuration gets index 1.
		    int index = 0;
		    foreach (var cfg in kernelConfigurations)
            {
                // Indices are 1-based and follow the sorted order. UpdateDashboard uses them as x
                // positions in the configuration plot, and OnSelectPoint subtracts 1 to turn them
                // back into a tree path.
                cfg.index = ++index;
                store.AppendValues(cfg);
            }

			((Container)this.boxConfigurations).Add(kernelConfigurationPlot);
			// The configuration plot is shown here. Its series are filled by UpdateDashboard,
			// which runs at the end of the constructor and again on each selection.
			kernelConfigurationPlot.Show();

            // --- callers ---
            columnNames = new[] { Catalog.GetString("Module"), Catalog.GetString("Line"), Catalog.GetString("Calls"), Catalog.GetString("Execution time share"), Catalog.GetString("Duration") };
            // Five caller columns, matching cases 0 to 4 of KernelCallerEntry.GetColumnText.
            columnWidths = new[] { 200, 60, 40, 80, 80 };
            for (int i = 0; i < columnNames.Length; i++)
            {
                // This is the same per-iteration copy of the loop index as in the configuration
                // columns, for the same reason.
                int columnIndex = i;
                var treeColumn = GtkExtensions.NewColumn(columnNames[i], columnWidths[i]);
                var renderer = new CellRendererText();
                treeColumn.PackStart(renderer, true);
                // Each caller cell is built from the KernelCallerEntry in model column 0, the only
                // column of the caller store.
                treeColumn.SetCellDataFunc(renderer, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                {
                    var entry = (KernelCallerEntry)model.GetValue(iter, 0);
                    var cellText = cell as CellRendererText;

                    if (cellText != null)
                    {
                        // Caller text is set as markup without escaping, unlike the configuration
                        // columns.
                        cellText.Markup = entry.GetColumnText(columnIndex);
                    }
                    else
                    {
                        cellText.Text = string.Empty;
                    }

                    // Ellipsizing at the end keeps long module names inside the 200-pixel column
                    // rather than widening the view.
                    cellText.Ellipsize = Pango.EllipsizeMode.End;
                });

                this.lvKernelCallers.AppendColumn(treeColumn);
            }

            // The caller store starts empty. Selection_Changed clears it and fills it again for
            // each selected configuration.
            store = new TreeStore(typeof(KernelCallerEntry));
            this.lvKernelCallers.Model = store;
            // Button presses are enabled so the double-click handler on the caller list is called.
            this.lvKernelCallers.Events |= Gdk.EventMask.ButtonPressMask;
            this.lvKernelCallers.ButtonPressEvent += lvKernelCallers_ButtonPressEvent;

            // --- kernel parameters ---
            lvKernelParameters.EnableGridLines = TreeViewGridLines.Both;
            lvKernelParameters.EnableTreeLines = true;
            // Unlike the other two views, these columns are bound to model columns by the "text"
            // attribute. Columns 0, 1 and 2 take their text straight from the DependencyNode
            // fields.
            TreeViewColumn oidClm = GtkExtensions.NewColumn("Oid", 80);
            CellRendererText txtCell1 = new CellRendererText();
            oidClm.PackStart(txtCell1, true);
            oidClm.AddAttribute(txtCell1, "text", 0);
            TreeViewColumn modeClm = GtkExtensions.NewColumn("Mode", 120);
            CellRendererText txtCell3 = new CellRendererText();
            modeClm.PackStart(txtCell3, true);
            modeClm.AddAttribute(txtCell3, "text", 1);
            TreeViewColumn sizeClm = GtkExtensions.NewColumn("Memory size", 120);
            CellRendererText txtCell4 = new CellRendererText();
            sizeClm.PackStart(txtCell4, true);
            sizeClm.AddAttribute(txtCell4, "text", 2);

            lvKernelParameters.AppendColumn(oidClm);
            lvKernelParameters.AppendColumn(modeClm);
            lvKernelParameters.AppendColumn(sizeClm);
                        
            // The parameter view holds DependencyNode rows. Its columns 0 to 2 match the
            // TreeNodeValue columns of that class.
            GtkWorkarounds.SetNodeViewStore(lvKernelParameters, typeof(DependencyNode));

            // Row activation, for example a double click or Enter, sends the row's oid to the
            // profiler pad. The pad is given this page's module and file name together with the
            // oid.
            lvKernelParameters.RowActivated += (object sender, RowActivatedArgs args) =>
            {
                TreeIter iter;
                // GetIter fails for a path that no longer exists, and then nothing is done.
                if (lvKernelParameters.Model.GetIter(out iter, args.Path))
                {
                    // Column 0 of the parameter store is the integer oid of the DependencyNode.
                    int oid = (int)lvKernelParameters.Model.GetValue(iter, 0);
                    // Get the information about the object in the timeline
                    srcProfilerPage.profilerPad.ViewObjectReferences(srcProfilerPage.moduleName, srcProfilerPage.FileName, new int[] { oid }, srcProfilerPage);
                }
            };

            // Fills the dashboard from the node's bottleneck event before any row is selected.
            UpdateDashboard(node, node.gpuBottleneckEvent, node.cpuBottleneckEvent);

            // Frames can only be hidden after the widget has been mapped. Otherwise a ShowAll from
            // the parent would make them visible again.
            Mapped += ProfilerKernelDetailsWidget_Mapped;
        }

        /// <summary>
        /// Runs on every map, so the CPU-only hiding is applied again whenever the widget is
        /// unmapped and mapped.
        /// </summary>
        private void ProfilerKernelDetailsWidget_Mapped(object sender, EventArgs e)
		{
            // Hide GPU bound frames that are not applicable for CPU code
		    if (!node.gpuMode)
		    {
		        frameKernelAnalysis.Hide();
		        frameOccupRegisters.Hide();
		        frameOccupSharedMem.Hide();
		        frameOccupBlocks.Hide();
		        frameOccupThreads.Hide();
            }
		}

        /// <summary>
        /// Handles clicks on the file name label inside ebFilename.
        /// </summary>
        private void EbFilename_ButtonPressEvent(object o, ButtonPressEventArgs args)
		{
		    // Only a left click opens the source. Generated kernels have no real line, so they are
		    // shown in the loop optimizer instead.
		    if (args.Event.Button == 1 && node.kernelInfo != null && !string.IsNullOrEmpty(node.kernelInfo.sourceFilename))
		    {
                // This is the same line-1 test as in the constructor, so the label text and the
                // click behaviour agree.
                bool isAutogenerated = node.kernelInfo.lineNumber == 1;

                // Only open kernels with existing line number
                if (!isAutogenerated)
                    RedshiftCore.Workspace.OpenDocument(node.kernelInfo.sourceFilename, node.kernelInfo.lineNumber, true);
                else if (RedshiftCore.Debugger.GetCurrentSession() != null) UpdateLoopOptimizerWidget();
            }
        }

        /// <summary>
        /// Returns the node's device information cast to CUDADeviceInformation, or null when it is
        /// another type. For Hyperion profiles it is replaced by the device of the first GPU
        /// event's stream. UpdateDashboard only builds an occupancy estimate when the result is not
        /// null.
        /// </summary>
        private static CUDADeviceInformation GetCUDADeviceInfo(ProfilerPad.KernelNode node,
		    ExtendedProfiler profiler)
		{
		    // The as cast yields null for a non-CUDA device rather than throwing.
		    CUDADeviceInformation cudaDev = node.deviceInfo as CUDADeviceInformation;
		    if (profiler.IsHyperionProfile)
		    {
		        // For Hyperion profiles the device is chosen from the stream of the first GPU
		        // event. This assumes all events of the node ran on the same device, and that
		        // gpuEvents is not empty.
		        var streamId = node.gpuEvents[0].streamId;
		        cudaDev = ProfilerPad.GetHyperionCUDAInfoForStream(profiler, streamId);
		    }

		    return cudaDev;
		}

		/// <summary>
		/// ConnectBefore makes this run before the tree view's own button handling. A double left
		/// click then opens the selected caller's line.
		/// </summary>
		[GLib.ConnectBefore]
        private void lvKernelCallers_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            // Button 1 is the left mouse button.
            if (args.Event.Button == 1)
            {
                // GDK reports a double click as two single presses followed by a TwoButtonPress.
                // By the time this event arrives, the first press has already selected the row, so
                // the selected value below is the clicked caller.
                if (args.Event.Type == Gdk.EventType.TwoButtonPress)
                {
                    // Column 0 of the caller store holds the KernelCallerEntry. The result is null
                    // when no row is selected.
                    var callerEntry = lvKernelCallers.GetSelectedValue<KernelCallerEntry>(column: 0);
                    if (callerEntry != null)
                    {
                        // Opens the caller program's source file at the grouped line and focuses
                        // it.
                        RedshiftCore.Workspace.OpenDocument(callerEntry.program.source_filename, callerEntry.lineNumber, true);
                    }
                }
            }
        }

        /// <summary>
        /// The key includes the shared memory size. Launches with the same grid and block but
        /// different shared memory count as separate configurations.
        /// </summary>
        private static LaunchDims GetLaunchDims(ProfilerGPUEvent e)
        {
            return new LaunchDims(e.moduleName, e.kernelName, e.launchDims, e.sharedMemBytes);
        }

        /// <summary>
        /// The CPU key uses 0 for shared memory, like the key built inline in the constructor.
        /// FindLaunchConfiguration and the caller filter therefore compare keys built the same way.
        /// </summary>
        private static LaunchDims GetLaunchDims(ProfilerCPUEvent e)
        {
            return new LaunchDims(e.moduleName, e.kernelName, e.launchDims, 0);
        }

        /// <summary>
        /// This is the central refresh for a newly selected configuration. It updates, in order,
        /// the dashboard, the caller list, the metrics widget, the occupancy label and the
        /// parameter list.
        /// </summary>
        private void Selection_Changed(object sender, EventArgs args)
        {
            KernelConfigurationEntry entry = lvKernelConfigurations.GetSelectedValue<KernelConfigurationEntry>(column: 0);
            // Selection can become empty, for example while the store is being cleared. There is
            // nothing to show then.
            if (entry == null)
                return;

            // activeEntry is set before UpdateDashboard so the red marker in the configuration
            // plot moves to this row, and before UpdateAchievedOccupancyValue so the labels show
            // this row.
            activeEntry = entry;
            UpdateDashboard(node, entry.gpuEvent, entry.cpuEvent);            

            // kernelCallers holds a deferred LINQ query. It is only evaluated in the foreach
            // below, after the caller store has been cleared.
            IEnumerable<KernelCallerEntry> kernelCallers;

            if (node.gpuMode)
            {
                // The selected row's key is rebuilt from its representative event, and launches
                // are kept when their key is equal to it. Each kept launch is joined to its host
                // event in TimelineData and grouped by that event's program and line. Each line
                // gives one KernelCallerEntry with its call count and summed duration, measured
                // against entry.totalDuration. For example, launches of 40 and 20 from one line,
                // in a configuration totalling 100, give 2 calls, duration 60 and 60.0%.
                LaunchDims launchDims = GetLaunchDims(entry.gpuEvent);
                // Only launches of the selected configuration whose host event index lies inside
                // TimelineData are used. Any other index would make the lookup throw.
                kernelCallers = node.gpuEvents.Where(evt => GetLaunchDims(evt).Equals(launchDims) && evt.hostEventId < profiler.TimelineData.Count)
                    .Select(evt => new {e = evt, cpuEvt = profiler.TimelineData[(int)evt.hostEventId]})
                    .Select(e => new { e.e.duration, e.cpuEvt })
                    .GroupBy(e => new {program = e.cpuEvt.program, lineNumber = e.cpuEvt.lineNumber}, e => e)
                    .Select(f => new { f, callers = new KernelCallerEntry(f.Key.program, (LineNumberRange)f.Key.lineNumber, f.Count(), f.Sum(t => t.duration), entry.totalDuration) })
                    .OrderByDescending(a => a.callers.duration)
                    .Select(a => a.callers);                
            }
            else
            {
                // The CPU branch runs the same query over cpuEvents, with the CPU form of the key.
                LaunchDims launchDims = GetLaunchDims(entry.cpuEvent);
                kernelCallers = node.cpuEvents.Where(evt => GetLaunchDims(evt).Equals(launchDims) && evt.hostEventId < profiler.TimelineData.Count)
                    .Select(evt => new { e = evt, cpuEvt = profiler.TimelineData[(int)evt.hostEventId] })
                    .Select(e => new { e.e.duration, e.cpuEvt })
                    .GroupBy(e => new { program = e.cpuEvt.program, lineNumber = e.cpuEvt.lineNumber }, e => e)
                    .Select(f => new { f, callers = new KernelCallerEntry(f.Key.program, (LineNumberRange)f.Key.lineNumber, f.Count(), f.Sum(t => t.duration), entry.totalDuration) })
                    .OrderByDescending(a => a.callers.duration)
                    .Select(a => a.callers);
            }

            // Update kernel callers tree view
            ((TreeStore)lvKernelCallers.Model).Clear();
            // Rows arrive ordered by summed duration, with the largest first, and are appended in
            // that order.
            foreach (var c in kernelCallers)
            {
                ((TreeStore) lvKernelCallers.Model).AppendValues(c);
            }

            // Update metric values
            if (kernelMetricsWidget != null)
            {
                // Metric values exist only after a kernel analysis run has created the metrics
                // widget.
                kernelMetricsWidget.InitGUI(activeEntry.metricValues, customMetrics, entry.occupancy);
                // Show is called each time in case the metrics widget was hidden.
                kernelMetricsWidget.Show();
            }            

            // Shows the estimated occupancy of the active entry again, with the measured value
            // added if it was collected.
            UpdateAchievedOccupancyValue();

            // Update kernel parameters tree view
            var store = lvKernelParameters.NodeStore;
			// The parameter list is rebuilt from scratch for each selection, so rows from the
			// previous configuration never remain.
			store.Clear();
		    if (node.gpuMode)
		    {
		        // Only GPU launches record buffer dependencies. CPU configurations leave the
		        // parameter list empty.
		        if (!Compiler.Utils.IsNullOrEmpty(entry.gpuEvent.dependencies))
		        {
		            // The lookup is built once, on first use, and reused for all later selections.
		            if (oidLookup == null)
		                BuildOidLookup();
		            // One row is added per dependency of the configuration's representative GPU
		            // event, in the order they are stored.
		            foreach (DependencyInfo d in entry.gpuEvent.dependencies)
		            {
		                // The size is nullable so that a missing allocation can be told apart from
		                // a size of 0.
		                long? memSize = null;
		                int timelineIndex;

		                // The size is known only when an allocation for this oid was found in the
		                // GPU timeline. Otherwise it is shown as "(unknown)".
		                if (oidLookup.TryGetValue(d.oid, out timelineIndex))
		                    memSize = profiler.GpuTimelineData[timelineIndex].memTransferBytes;
		                // Each row shows the oid, the read/write mode as the enum's name, and
		                // either the formatted byte count or "(unknown)".
		                store.AddNode(new DependencyNode(d.oid, d.readWriteMode.ToString(), memSize.HasValue ? Misc.FormatBytes(memSize.Value) : "(unknown)"));
		            }
		        }
		    }
		}

	    /// <summary>
	    /// Red marks an occupancy of 50% or less. The measured "achieved_occupancy" metric is a
	    /// fraction and is scaled to percent: 0.625 becomes 62.5%.
	    /// </summary>
	    private void UpdateAchievedOccupancyValue()
	    {
            // Starts with the estimated occupancy of activeEntry, in a red span at 50% or below.
            // For example, 37.5 renders as a red "37.5%", and 75 renders as plain "75.0%".
            StringBuilder sb = new StringBuilder();
	        sb.AppendFormat(activeEntry.occupancy.occupancy <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", activeEntry.occupancy.occupancy);

	        MetricValue achievedOccupancy;
            // metricValues starts as an empty dictionary, so before any analysis the lookup fails
            // and only the estimate is shown.
            if (activeEntry.metricValues.TryGetValue("achieved_occupancy", out achievedOccupancy))
            {
                double achOccup = Convert.ToDouble(achievedOccupancy.value) * 100;
                sb.Append(" (achieved: ");
                sb.AppendFormat(achOccup <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", achOccup);
                sb.Append(")");
            }

            // Set as Markup because the text may contain span tags.
            lblOccupancy.Markup = sb.ToString();
	    }

	    /// <summary>
	    /// Maps each oid to the index of the first memory allocation enqueued for it in the GPU
	    /// timeline. This is used to show parameter sizes.
	    /// </summary>
	    private void BuildOidLookup()
		{
		    // The lookup is rebuilt completely in one pass over the GPU timeline, so an index
		    // always refers to the current GpuTimelineData.
		    oidLookup = new Dictionary<int, int>();
		    for (int i = 0; i < profiler.GpuTimelineData.Count; ++i)
		    {
		        // The code masks commandType to its low 8 bits and compares the result with
		        // GPUCommandTypes.MemoryMgr. An event is kept when its low byte equals that value,
		        // whatever its higher bits hold.
		        ProfilerGPUEvent evt = profiler.GpuTimelineData[i];
		        // Only the low byte of commandType is compared with Enqueue. The higher bits are
		        // ignored here.
		        if (((int)evt.commandType & 0xFF) != (int) GPUCommandTypes.MemoryMgr) continue;
		        // Only allocations tied to exactly one object are used, so the oid that owns the
		        // memory is clear.
		        if (!ExtendedProfiler.IsMemoryAllocation(evt) || evt.dependencies == null || (evt.dependencies.Length != 1)) continue;

		        // The oid of the allocation's only dependency becomes the key.
		        int oid = evt.dependencies[0].oid;
		        // When an oid was allocated more than once, the first allocation wins.
		        if (!oidLookup.ContainsKey(oid))
		            oidLookup[oid] = i;
		    }
		}

        /// <summary>
        /// A left click on a row also loads this node's kernel into the loop optimizer. The row's
        /// entry is only tested for being non-null; UpdateLoopOptimizerWidget reads the node's
        /// first event, not the clicked row.
        /// </summary>
        [GLib.ConnectBefore]
        private void lvKernelConfigurations_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            if (args.Event.Button == 1)
            {
                TreePath path;
                TreeIter iter;
                // The row is looked up from the click position, because with ConnectBefore the
                // selection has not been updated yet for this click.
                if (lvKernelConfigurations.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path) &&
                    lvKernelConfigurations.Model.GetIter(out iter, path))
                {
                    KernelConfigurationEntry entry;
                    if ((entry = lvKernelConfigurations.GetValueForIter<KernelConfigurationEntry>(iter, column: 0)) != null)
                    {
                        // The loop optimizer needs a running debugger session, because the
                        // compiled module is looked up there.
                        if (RedshiftCore.Debugger.GetCurrentSession() != null)
                            UpdateLoopOptimizerWidget();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the module and kernel name of the node's first launch. This needs a current
        /// debugger session and at least one event. The loop optimizer is updated only while it is
        /// mapped and the module has a CUDA C file.
        /// </summary>
        private void UpdateLoopOptimizerWidget(ListingTypes? listingType = null)
        {
            // Index 0 needs at least one event in the active list. The names of the first event
            // are used for the whole node.
            string kernelName = node.gpuMode ? node.gpuEvents[0].kernelName : node.cpuEvents[0].kernelName;
            string moduleName = node.gpuMode ? node.gpuEvents[0].moduleName : node.cpuEvents[0].moduleName;

            // The module is looked up by name in the current debugger session. The as cast gives
            // null when the module is not a CompiledProgram, ?. then leaves cudaFilename null, and
            // the update below is skipped.
            var module = RedshiftCore.Debugger.GetCurrentSession()[moduleName] as CompiledProgram;
            string cudaFilename = module?.GetFileName(CompiledProgram.FileTypes.CudaSourceFile);

            LoopOptimizerWidget loopOptimizerWidget = RedshiftCore.LoopOptimizerPad.Widget;
            // Nothing happens unless the loop optimizer pad is mapped, the module has a CUDA
            // source file and a kernel name is present.
            if (loopOptimizerWidget.IsMapped && cudaFilename != null && kernelName != null)
            {
                loopOptimizerWidget.Load(cudaFilename);
                loopOptimizerWidget.SelectFunction(null, kernelName, LoopOptimizerWidget.SelectFunctionModes.ByKernelName);
                // Only the SASS button passes a listing type. Other callers keep the optimizer's
                // current view.
                if (listingType != null) loopOptimizerWidget.ShowView(listingType.Value);
                // The pad is raised and given focus after loading, so the user sees the selected
                // function.
                RedshiftCore.LoopOptimizerPad.Present(focus: true);
            }
        }

        /// <summary>
        /// Refreshes every label, slider and plot for one launch. Passing gpuEvent or cpuEvent
        /// decides which half is used, based on node.gpuMode.
        /// </summary>
        void UpdateDashboard(ProfilerPad.KernelNode node, ProfilerGPUEvent gpuEvent, ProfilerCPUEvent cpuEvent)
		{
		    // maxDataItems2D is assigned on every path before the occupancy code reads it.
		    int maxDataItems2D;

		    if (node.gpuMode)
		    {
                // launchDims holds six values: grid x, y and z at indices 0 to 2 and block x, y
                // and z at indices 3 to 5, as the format strings show.
                if (gpuEvent.launchDims != null)
                {
                    lblGridDim.Text = string.Format("{0}x{1}x{2}", gpuEvent.launchDims[0], gpuEvent.launchDims[1], gpuEvent.launchDims[2]);
                    lblBlockDim.Text = string.Format("{0}x{1}x{2}", gpuEvent.launchDims[3], gpuEvent.launchDims[4], gpuEvent.launchDims[5]);
                    // Data size per axis is grid times block. For example, a 4x4x1 grid of 16x16x1
                    // blocks gives 64x64x1.
                    lblDataDim.Text = string.Format("{0}x{1}x{2}", gpuEvent.launchDims[0] * gpuEvent.launchDims[3], gpuEvent.launchDims[1] * gpuEvent.launchDims[4], gpuEvent.launchDims[2] * gpuEvent.launchDims[5]);
                    // The product of the grid dimensions is the total number of blocks. The
                    // occupancy estimate uses it as the data dimension limit.
                    maxDataItems2D = gpuEvent.launchDims[0] * gpuEvent.launchDims[1] * gpuEvent.launchDims[2];
                }
                else
                {
                    lblBlockDim.Text = Catalog.GetString("<i>Unknown</i>");
                    lblGridDim.Text = Catalog.GetString("<i>Unknown</i>");
                    lblDataDim.Text = Catalog.GetString("<i>Unknown</i>");
                    // When dimensions are unknown, the block count is set to int.MaxValue so it
                    // never limits the estimate.
                    maxDataItems2D = int.MaxValue;
                }
                // Shows the duration of the event passed in. At construction that is the
                // bottleneck event, and after a selection it is the first launch of the selected
                // configuration.
                lblMaxDuration.Text = Misc.FormatTime(gpuEvent.duration);
                lblTotalTime.Text = Misc.FormatTime(node.totalTime);

                // Assigning nThreads here also sets the value the read-only slider snaps back to.
                slThreads.Adjustment = new Gtk.Adjustment(nThreads = gpuEvent.nThreads, 0, node.kernelInfo?.maxThreadsPerBlock ?? gpuEvent.nThreads, 1, 1, 1);
                // Shows the recorded occupancy first. It is replaced below when the device and
                // kernel information allow a new estimate.
                lblOccupancy.Markup = string.Format(gpuEvent.occupancy <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", gpuEvent.occupancy);

                // This follows the same device naming rule as the configuration rows: "GPU", or
                // the Hyperion stream's device name.
                if (!profiler.IsHyperionProfile)
                    lblDevice.Text = "GPU";
                else
                    lblDevice.Text = Quasar.Redshift.GUI.ProfilerPad.GetHyperionDeviceNameForStream(profiler, gpuEvent.streamId);

                // Compute occupancy information etc for the selected configuration 
                CUDADeviceInformation cudaDev = GetCUDADeviceInfo(node, profiler);                
                // Without both device and kernel information, only the recorded occupancy set
                // above changes. The limit labels, kernel properties, sliders and occupancy plots
                // keep whatever they showed before.
                if (cudaDev != null && node.kernelInfo != null)
		        {
                    // The estimate for the launch itself uses the event's shared memory, its
                    // thread count, the kernel's register count and the total block count computed
                    // above.
                    ProfilerPad.OccupancyParameters occup = ProfilerPad.RecalculateOccupancy(
                        gpuEvent.sharedMemBytes, node.kernelInfo.numRegisters, gpuEvent.nThreads, maxDataItems2D, cudaDev, node.kernelInfo);

                    lblOccupancy.Markup = string.Format(occup.occupancy <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", occup.occupancy);
                    // SM efficiency uses the same red-at-50%-or-below rule as occupancy.
                    lblSMEfficiency.Markup = string.Format(occup.smEfficiency <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", occup.smEfficiency);

                    // Check for various forms of limiting factors of the occupancy
                    if (occup.occupancy < 100)
                    {
                        List<string> warpLimit = new List<string>();
                        // A factor counts as limiting when the assigned warps come within 2 of its
                        // limit. For example, with a register limit of 32 warps and 30 assigned,
                        // "Registers" is listed.
                        if (occup.numWarpsAssigned >= occup.mpWarpLimit - 2)
                            warpLimit.Add(Catalog.GetString("Max warps"));
                        
                        // This is the same within-2 test, against the number of warps the block
                        // requests. For example, 8 requested and 7 assigned lists "Block size".
                        if (occup.numWarpsAssigned >= occup.numWarpsRequested - 2)
                            warpLimit.Add(Catalog.GetString("Block size"));

                        if (occup.numWarpsAssigned >= occup.registerWarpLimit - 2)
                            warpLimit.Add(Catalog.GetString("Registers"));

                        // The shared memory limit is listed only when the kernel actually uses
                        // shared memory.
                        if (occup.numWarpsAssigned >= occup.sharedMemWarpLimit - 2)
                            if (occup.sharedMemBytes > 0)
                                warpLimit.Add(Catalog.GetString("Shared mem"));

                        // "None" is shown when occupancy is below 100 but no factor passed its
                        // test.
                        if (warpLimit.Count == 0)
                            warpLimit.Add(Catalog.GetString("None"));

			            lblWarpLimit.Text = string.Join(", ", warpLimit);
                    }
                    else lblWarpLimit.Text = "None";

                    if (occup.occupancy < 100)
                    {
                        // Block limits use a plain >= test with no margin of 2, unlike the warp
                        // limits. For example, maxBlocksPerSM 4 and blockLimitRegisters 4 lists
                        // "Registers".
                        List<string> blockLimit = new List<string>();
		                if (occup.maxBlocksPerSM >= occup.blockLimitRegisters)
		                    blockLimit.Add(Catalog.GetString("Registers"));

		                if (occup.maxBlocksPerSM >= occup.blockLimitShared)
                            if (occup.sharedMemBytes > 0)
                                blockLimit.Add(Catalog.GetString("Shared mem"));

		                if (occup.maxBlocksPerSM >= occup.blockLimitWarps)
		                    blockLimit.Add(Catalog.GetString("Block size"));

		                // The data dimensions are listed when the grid has no more blocks than fit
		                // on one SM, or when fewer blocks per SM fit than the device maximum.
		                if (occup.maxBlocksPerSM >= maxDataItems2D || occup.maxBlocksPerSM < cudaDev.maxBlocksPerStreamingProcessor)
		                    blockLimit.Add(Catalog.GetString("Data dimensions"));

		                if (blockLimit.Count == 0)
		                    blockLimit.Add(Catalog.GetString("None"));

			            lblBlockLimit.Text = string.Join(", ", blockLimit);
                    }
                    else lblBlockLimit.Text = "None";

                    // Kernel properties
                    lblNumRegisters.Markup = string.Format("<b>{0}</b> (max: {1})", node.kernelInfo.numRegisters, cudaDev.maxRegistersPerBlock / Math.Max(1, occup.numThreads));
                    // Constant memory is shown next to the device's limit, and local memory is
                    // shown alone.
                    lblConstantMemSize.Markup = string.Format("<b>{0}</b> (max: {1})", Misc.FormatBytes(node.kernelInfo.constSizeBytes), Misc.FormatBytes(cudaDev.maxConstMemory));
		            lblLocalMemSize.Markup = string.Format("<b>{0}</b>", Misc.FormatBytes(node.kernelInfo.localSizeBytes));
                    // Shared memory is shown against both the per-block and the per-SM device
                    // limit.
                    lblSharedMemSize.Markup = string.Format("<b>{0}</b> (max: {1} (block), {2} (SM))", Misc.FormatBytes(gpuEvent.sharedMemBytes), Misc.FormatBytes(cudaDev.maxSharedMemoryPerBlock), Misc.FormatBytes(cudaDev.maxSharedMemoryPerStreamingProcessor));

		            // Various adjustment sliders
                    slWarps.Adjustment = new Gtk.Adjustment(
                        nWarps = occup.numWarpsAssigned, 0,
                        cudaDev.maxWarpsPerStreamingProcessor, 1, 1, 1);
                    // The upper bound is at least 16, so a small block count still leaves room on
                    // the slider.
                    slBlocks.Adjustment = new Gtk.Adjustment(
                        nBlocks = occup.maxBlocksPerSM,
                        0, Math.Max(occup.maxBlocksPerSM, 16), 1, 1, 1);
		            // Theoretical resident threads = warps per SM × warp size × SM count. For
		            // example, 32 × 32 × 20 = 20480.
		            lblMaxTheorThreads.Text = (occup.numWarpsAssigned * cudaDev.warpSize * cudaDev.numStreamingProcessors).ToString();
                    // lblMaxWarps and lblMaxThreads show the upper bounds next to their sliders.
                    lblMaxWarps.Text = string.Format("/ {0}", cudaDev.maxWarpsPerStreamingProcessor);
                    lblMaxThreads.Text = string.Format("/ {0}", node.kernelInfo.maxThreadsPerBlock);
                    slBlocks.Sensitive = true;
                    slWarps.Sensitive = true;
                    slBlocks.Sensitive = true;                    
                    
                    // Refresh occupancy scatter plots
                    this.occupThreads.WidthRequest = 320;
                    this.occupThreads.HeightRequest = 240;
                    this.occupThreads.Plot.title = string.Empty;
                    this.occupThreads.Plot.SetMargins(new PointD(45, 30));
                    this.occupThreads.Plot.xaxis.label = Catalog.GetString("Threads");
                    this.occupThreads.Plot.yaxis.label = Catalog.GetString("Occupancy (%)");
                    this.occupThreads.Plot.xaxis.range.min = 0;
                    // The x axis spans twice the device's per-block thread maximum, the same range
                    // the curve is sampled over.
                    this.occupThreads.Plot.xaxis.range.max = cudaDev.maxThreadsPerBlock * 2;
                    this.occupThreads.Plot.xaxis.range.step = 128;
                    this.occupThreads.Plot.yaxis.range.min = 0;
                    this.occupThreads.Plot.yaxis.range.max = 100;
                    this.occupThreads.Plot.yaxis.range.step = 25;
                    // Occupancy is sampled for every thread count from 1 to twice the device's
                    // per-block maximum. The red dot marks the launch's actual value.
                    Matrix M = Matrix.Seq(typeof(double), 1d, (double)(cudaDev.maxThreadsPerBlock * 2), 1d);
                    // One estimate is computed per sample. With a 1024-thread maximum, this is
                    // 2048 calls to RecalculateOccupancy on each refresh.
                    double[] occupM = new double[M.numel];
                    for (int i = 0; i < M.numel; ++i)
                        occupM[i] = ProfilerPad.RecalculateOccupancy(
                            gpuEvent.sharedMemBytes,
                            node.kernelInfo.numRegisters, (int)M[i],
                            maxDataItems2D,
                            cudaDev, node.kernelInfo).occupancy;                    
                    // The series are cleared first so repeated refreshes do not stack curves. The
                    // first series is the curve, and the second is the red dot at the launch's
                    // thread count and occupancy.
                    this.occupThreads.Plot.Series.Clear();
                    // The y values are shaped 1×N so they line up with the sequence matrix M.
                    this.occupThreads.Plot.Series.Add(new Serie(M, new Matrix(occupM, new int[] { 1, occupM.Length })));
                    this.occupThreads.Plot.Series.Add(new Serie(new Matrix(new double[] { gpuEvent.nThreads }, new int[] { 1 }), new Matrix(new double[] { occup.occupancy }, new int[] { 1 }), new QValue("red")) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });
                    this.occupThreads.QueueDraw();

                    this.occupRegisters.WidthRequest = 320;
                    this.occupRegisters.HeightRequest = 240;
                    this.occupRegisters.Plot.title = string.Empty;
                    this.occupRegisters.Plot.SetMargins(new PointD(45, 30));
                    this.occupRegisters.Plot.xaxis.label = Catalog.GetString("Registers");
                    this.occupRegisters.Plot.yaxis.label = Catalog.GetString("Occupancy (%)");
                    this.occupRegisters.Plot.xaxis.range.min = 0;
                    this.occupRegisters.Plot.xaxis.range.max = cudaDev.maxRegistersPerBlock / gpuEvent.nThreads;
                    // The step is the register range divided by 5, but never less than 16. For
                    // example, 256 / 5 = 51 gives a step of 51, while 64 / 5 = 12 gives 16.
                    this.occupRegisters.Plot.xaxis.range.step = Math.Max(16, cudaDev.maxRegistersPerBlock / gpuEvent.nThreads / 5);
                    this.occupRegisters.Plot.yaxis.range.min = 0;
                    this.occupRegisters.Plot.yaxis.range.max = 100;
                    this.occupRegisters.Plot.yaxis.range.step = 25;
                    // Register counts are sampled from 1 up to the per-thread maximum at the
                    // current block size, for example 65536 / 256 = 256.
                    Matrix M2 = Matrix.Seq(typeof(double), 1d, (double)(cudaDev.maxRegistersPerBlock / gpuEvent.nThreads), 1d);
                    double[] occupM2 = new double[M2.numel];
                    for (int i = 0; i < M2.numel; ++i)
                        occupM2[i] = ProfilerPad.RecalculateOccupancy(
                            gpuEvent.sharedMemBytes,
                            (int)M2[i], gpuEvent.nThreads, maxDataItems2D,
                            cudaDev, node.kernelInfo).occupancy;
                    this.occupRegisters.Plot.Series.Clear();
                    this.occupRegisters.Plot.Series.Add(new Serie(M2, new Matrix(occupM2, new int[] { 1, occupM2.Length })));
                    // The dot sits at the kernel's actual register count.
                    this.occupRegisters.Plot.Series.Add(new Serie(new Matrix(new double[] { node.kernelInfo.numRegisters }, new int[] { 1 }), new Matrix(new double[] { occup.occupancy }, new int[] { 1 }), new QValue("red")) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });
                    this.occupRegisters.QueueDraw();

                    this.occupSharedMem.WidthRequest = 320;
                    this.occupSharedMem.HeightRequest = 240;
                    this.occupSharedMem.Plot.title = string.Empty;
                    this.occupSharedMem.Plot.SetMargins(new PointD(45, 30));
                    this.occupSharedMem.Plot.xaxis.label = Catalog.GetString("Shared memory (KB)");
                    this.occupSharedMem.Plot.yaxis.label = Catalog.GetString("Occupancy (%)");
                    this.occupSharedMem.Plot.xaxis.range.min = 0;
                    // Bytes are converted to KB with integer division. For example, 49152 bytes
                    // gives 48.
                    this.occupSharedMem.Plot.xaxis.range.max = cudaDev.maxSharedMemoryPerBlock / 1024;
                    this.occupSharedMem.Plot.xaxis.range.step = 8;
                    this.occupSharedMem.Plot.yaxis.range.min = 0;
                    this.occupSharedMem.Plot.yaxis.range.max = 100;
                    this.occupSharedMem.Plot.yaxis.range.step = 25;
                    // Shared memory is sampled in 1 KB steps up to the per-block maximum. Each
                    // sample is converted back to bytes for the estimate.
                    Matrix M3 = Matrix.Seq(typeof(double), 1d, (double)(cudaDev.maxSharedMemoryPerBlock / 1024), 1d);
                    double[] occupM3 = new double[M3.numel];
                    // Each KB sample is multiplied back by 1024, so RecalculateOccupancy receives
                    // bytes, as in every other call.
                    for (int i = 0; i < M3.numel; ++i)
                        occupM3[i] = ProfilerPad.RecalculateOccupancy(
                            (int)(M3[i] * 1024), node.kernelInfo.numRegisters,
                            gpuEvent.nThreads, maxDataItems2D,
                            cudaDev, node.kernelInfo).occupancy;

                    this.occupSharedMem.Plot.Series.Clear();
                    this.occupSharedMem.Plot.Series.Add(new Serie(M3, new Matrix(occupM3, new int[] { 1, occupM3.Length })));
                    // Integer division, so the marker's x position is truncated to whole KB.
                    this.occupSharedMem.Plot.Series.Add(new Serie(new Matrix(new double[] { gpuEvent.sharedMemBytes / 1024 }, new int[] { 1 }), new Matrix(new double[] { occup.occupancy }, new int[] { 1 }), new QValue("red")) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });
                    this.occupSharedMem.QueueDraw();
                    
                    this.occupBlocks.WidthRequest = 320;
                    this.occupBlocks.HeightRequest = 240;
                    this.occupBlocks.Plot.title = string.Empty;
                    this.occupBlocks.Plot.SetMargins(new PointD(45, 30));
                    this.occupBlocks.Plot.xaxis.label = Catalog.GetString("Blocks");
                    this.occupBlocks.Plot.yaxis.label = Catalog.GetString("Occupancy (%)");
                    this.occupBlocks.Plot.xaxis.range.min = 0;
                    // The block axis is fixed at 0 to 512 whatever the device, matching the sample
                    // range below.
                    this.occupBlocks.Plot.xaxis.range.max = 512;
                    this.occupBlocks.Plot.xaxis.range.step = 128;
                    this.occupBlocks.Plot.yaxis.range.min = 0;
                    this.occupBlocks.Plot.yaxis.range.max = 100;
                    this.occupBlocks.Plot.yaxis.range.step = 25;

                    // Block counts from 1 to 512 are passed in place of the grid's total block
                    // count. This shows how a smaller or larger grid would change occupancy.
                    Matrix M4 = Matrix.Seq(typeof(double), 1d, 512d, 1d);
                    double[] occupM4 = new double[M4.numel];
                    for (int i = 0; i < M4.numel; ++i)
                        occupM4[i] = ProfilerPad.RecalculateOccupancy(
                            gpuEvent.sharedMemBytes, node.kernelInfo.numRegisters,
                            gpuEvent.nThreads, (int)M4[i],
                            cudaDev, node.kernelInfo).occupancy;

                    this.occupBlocks.Plot.Series.Clear();
                    this.occupBlocks.Plot.Series.Add(new Serie(M4, new Matrix(occupM4, new int[] { 1, occupM4.Length })));
                    // The dot sits at the launch's real total block count. With unknown dimensions
                    // that count is int.MaxValue, outside the 512-wide axis.
                    this.occupBlocks.Plot.Series.Add(new Serie(new Matrix(new double[] { maxDataItems2D }, new int[] { 1 }), new Matrix(new double[] { occup.occupancy }, new int[] { 1 }), new QValue("red")) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });
                    this.occupBlocks.QueueDraw();
		        }
		    }
		    else
		    {
                // CPU bound kernel
                lblMaxDuration.Text = Misc.FormatTime(cpuEvent.duration);
                lblTotalTime.Text = Misc.FormatTime(node.totalTime);
		        // CPU launches are always labelled "CPU", with no per-stream lookup.
		        lblDevice.Text = "CPU";
                // For CPU kernels, the thread slider runs up to the number of logical processors.
                slThreads.Adjustment = new Gtk.Adjustment(nThreads = cpuEvent.nThreads, 0, Environment.ProcessorCount, 1, 1, 1);

                // Block and warp sliders have no meaning for CPU kernels, so they are disabled.
                slBlocks.Sensitive = false;
                slWarps.Sensitive = false;
                slBlocks.Sensitive = false;

                // CPU launch dimensions are read with the same six-slot grid and block layout as
                // GPU ones.
                lblGridDim.Text = string.Format("{0}x{1}x{2}", cpuEvent.launchDims[0], cpuEvent.launchDims[1], cpuEvent.launchDims[2]);
                lblBlockDim.Text = string.Format("{0}x{1}x{2}", cpuEvent.launchDims[3], cpuEvent.launchDims[4], cpuEvent.launchDims[5]);
                lblDataDim.Text = string.Format("{0}x{1}x{2}", cpuEvent.launchDims[0] * cpuEvent.launchDims[3], cpuEvent.launchDims[1] * cpuEvent.launchDims[4], cpuEvent.launchDims[2] * cpuEvent.launchDims[5]);
                maxDataItems2D = cpuEvent.launchDims[0] * cpuEvent.launchDims[1] * cpuEvent.launchDims[2];

                // The occupancy-related labels get fixed texts, because the GPU estimate does not
                // apply to CPU launches.
                this.lblBlockLimit.Text = "None";
                this.lblWarpLimit.Text = "None";
                lblMaxTheorThreads.Text = "N/A";
                lblOccupancy.Text = "N/A";
                lblSMEfficiency.Text = "N/A";
                lblMaxWarps.Text = string.Empty;
                lblNumRegisters.Text = "N/A";
            }            

            // Kernel execution time vs config index           
            this.kernelConfigurationPlot.WidthRequest = 320;
            this.kernelConfigurationPlot.HeightRequest = 150;
            this.kernelConfigurationPlot.Plot.title = string.Empty;
            this.kernelConfigurationPlot.Plot.SetMargins(new PointD(45, 30));
            this.kernelConfigurationPlot.Plot.xaxis.label = Catalog.GetString("Configuration number");
            this.kernelConfigurationPlot.Plot.yaxis.label = Catalog.GetString("Total duration (s)");
            this.kernelConfigurationPlot.Plot.xaxis.range.step = 1;
            this.kernelConfigurationPlot.Plot.yaxis.range.step = 0.1;
            // One point per configuration, placed at its 1-based index.
            Matrix confIdx = Matrix.Seq(typeof(double), 1d, (double)this.kernelConfigurations.Length, 1d);
            double[] totalDurations = new double[confIdx.numel];
            foreach (var cfg in this.kernelConfigurations)
                totalDurations[cfg.index - 1] = cfg.totalDuration * 1e-7;

            this.kernelConfigurationPlot.Plot.Series.Clear();
            this.kernelConfigurationPlot.Plot.Series.Add(new Serie(confIdx, new Matrix(totalDurations, new int[] { 1, totalDurations.Length })) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });

            // The red dot marks the active configuration. It is found by its position in the
            // array, which matches its 1-based index.
            if (this.activeEntry != null)
                this.kernelConfigurationPlot.Plot.Series.Add(new Serie(new Matrix(new double[] { 1 + Array.IndexOf(this.kernelConfigurations, this.activeEntry) }, new int[] { 1 }), new Matrix(new double[] { this.activeEntry.totalDuration * 1e-7 }, new int[] { 1 }), new QValue("red")) { Marker = MarkerTypes.Circle, marker_size = 5, Type = PlotTypes.Scatter });
            
            this.kernelConfigurationPlot.QueueDraw();
            // Clicking a point selects the matching table row through OnSelectPoint.
            this.kernelConfigurationPlot.Plot.on_select_point.add(new QLambdaExpression(new QLambdaDelegate(OnSelectPoint)));
		}

        /// <summary>
        /// The sliders only display values. Any change is reset right away to the value stored by
        /// UpdateDashboard.
        /// </summary>
        void slThreads_ValueChanged(object sender, EventArgs e)
        {
            // Setting Value raises ValueChanged again, but the second call writes the same value.
            this.slThreads.Value = this.nThreads;
        }

        /// <summary>
        /// ConnectBefore lets the reset run before other handlers see the changed value.
        /// </summary>
        [GLib.ConnectBefore]
        void slWarps_ValueChanged(object sender, EventArgs e)
        {
            // Writes the stored warp count back, so the thumb returns to where UpdateDashboard put
            // it.
            this.slWarps.Value = this.nWarps;
        }

        [GLib.ConnectBefore]
        void slBlocks_ValueChanged(object sender, EventArgs e)
        {
            // nBlocks is a double, so it is assigned to the slider's double Value without
            // conversion.
            this.slBlocks.Value = this.nBlocks;
        }

        /// <summary>
        /// Collects metrics for the active configuration only.
        /// </summary>
        void btPerformKernelAnalysis_Clicked(object sender, EventArgs e)
        {
            PerformKernelAnalysis(allLaunchConfigurations:false);
        }

        void btPerformKernelAnalysisAllLaunchConfig_Clicked(object sender, EventArgs e)
        {
            // Collects metrics for every configuration in kernelConfigurations.
            PerformKernelAnalysis(allLaunchConfigurations: true);                        
        }

        /// <summary>
        /// SASS listings exist only after a kernel analysis has produced PC-level information. The
        /// lookup uses the bottleneck event's module and kernel name.
        /// </summary>
        void btViewSASSAssemblyCode_Clicked(object sender, EventArgs e)
        {
            // The lookup uses the bottleneck event's module and kernel name. When the function
            // info or its pcLevelInfo is missing, an info message is shown instead.
            var kernelInfo = profiler.GetKernelFunctionInfo(new KernelFunctionName(node.gpuBottleneckEvent.moduleName, node.gpuBottleneckEvent.kernelName));
            if (kernelInfo == null || kernelInfo.pcLevelInfo == null)
            {
                RedshiftCore.System.ShowInfoMsg(Catalog.GetString("View SASS assembly"), Catalog.GetString("Please perform a kernel analysis first"));
            }
            else
            {
                // The NVSASS listing opens only when UpdateLoopOptimizerWidget's own conditions
                // hold: the optimizer pad is mapped and the module has a CUDA file.
                UpdateLoopOptimizerWidget(ListingTypes.NVSASS);
            }
        }

        void btSelectKernelMetrics_Clicked(object sender, EventArgs e)
        {
            // The metric selection is static, so it is shared by every kernel details widget. It
            // changes only when the dialog is confirmed with OK.
            KernelMetricSelectionDialog dlg = new KernelMetricSelectionDialog {MetricNames = customMetrics};
            dlg.Show();

            // Run blocks in its own loop until the dialog responds. The dialog is destroyed on
            // both paths, and only OK replaces customMetrics.
            int resp = dlg.Run();
            if (resp == (int)ResponseType.Ok)
            {
                customMetrics = dlg.MetricNames;
                dlg.Destroy();
            }
            else
            {
                dlg.Destroy();
            }
        }

        /// <summary>
        /// Starts a profiling run that collects hardware metrics. The begin and end handlers are
        /// attached for this run only and are removed again in KernelAnalysis_OnEndProfile. The
        /// metrics widget is created on first use.
        /// </summary>
        public void PerformKernelAnalysis(bool allLaunchConfigurations)
        {
            // The flag is stored before the handlers are attached, because
            // KernelAnalysis_OnBeginProfile reads it later, once the run starts.
            collectMetricsForAllLaunchConfigurations = allLaunchConfigurations;

            // Both handlers are added on each call. KernelAnalysis_OnEndProfile removes both, so a
            // run that completes leaves no handler attached.
            RedshiftCore.Debugger.OnBeginProfile += KernelAnalysis_OnBeginProfile;
            RedshiftCore.Debugger.OnEndProfile += KernelAnalysis_OnEndProfile;

            // The metrics widget is created only once and then reused by later runs.
            if (this.kernelMetricsWidget == null)
            {
                this.kernelMetricsWidget = new ProfilerKernelMetricsWidget();
                this.kernelAnalysisVBox.Add(this.kernelMetricsWidget);
            }

            // ProfileStartAction.Run receives a callback with the document to profile, and the
            // command is built from that document's file name.
            ProfileStartAction.Run(delegate(Document doc)
            {
                try
                {
                    // The kernel name comes from the bottleneck event. The file name is quoted so
                    // paths with spaces stay one argument.
                    string command = $@"run_prof_kernel ""{doc.Filename}"" {this.node.gpuBottleneckEvent.kernelName}";
                    // PrintErrorsToConsoleModes.None is passed as the error mode. Exceptions
                    // thrown while sending are shown in an error box.
                    RedshiftCore.CommandWindow.SendCmd(command, CommandWindowPad.PrintErrorsToConsoleModes.None);
                }
                catch (Exception e)
                {
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Starting kernel analysis"), e.Message);
                }
            });
        }

        /// <summary>
        /// Sets up the metric profiler before the run: which metrics to collect and which launch
        /// configurations to watch. Profilers that do not implement IKernelMetricProfiler are
        /// ignored.
        /// </summary>
        private void KernelAnalysis_OnBeginProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase _metricProfiler)
        {
            // The cast yields null for a profiler without the interface, and the handler then
            // returns without setting anything.
            IKernelMetricProfiler metricProfiler = _metricProfiler as IKernelMetricProfiler;
            if (metricProfiler == null) return;            
                
            try
            {                
                // Init runs first, so kernelMetricsWidget.Metrics is read below only after the
                // widget has been given this profiler and the device information.
                this.kernelMetricsWidget.Init(metricProfiler, this.profiler.DeviceInfo);

                // Define metrics to be collected
                if (metricProfiler.SupportsCustomMetrics)
                {
                    // Custom metrics are added to the widget's standard set only when the profiler
                    // supports them.
                    metricProfiler.MetricNames = this.kernelMetricsWidget.Metrics.Concat(customMetrics.Select(metric => metric.name)).ToArray();
                }
                else
                {
                    // Without custom metric support, only the widget's standard metric list is
                    // requested.
                    metricProfiler.MetricNames = this.kernelMetricsWidget.Metrics;
                }

                // Only collect metrics for this particular launch
                if (!collectMetricsForAllLaunchConfigurations)
                {
                    // With no active entry, no launch restriction is set for the
                    // single-configuration run.
                    if (this.activeEntry != null)
                    {
                        // The three single-element arrays describe only the active configuration:
                        // its key, its scaled average duration and its launch count.
                        metricProfiler.KernelLaunchDims = new LaunchDims[] { this.activeEntry.launchDims };
                        // The average duration is scaled by 100 before it is passed on. The same
                        // scaling is used in the all-configurations branch.
                        metricProfiler.KernelDurationPerLaunchDim = new long[] { this.activeEntry.avgDuration * 100 };
                        metricProfiler.KernelCalls = new long[] { this.activeEntry.count };
                    }
                }
                // Kernel metrics have to be collected for all launch configurations
                else
                {
                    // The three arrays are parallel. Entry i of each belongs to the same
                    // configuration.
                    metricProfiler.KernelLaunchDims = kernelConfigurations.Map(cfg => cfg.launchDims);
                    metricProfiler.KernelDurationPerLaunchDim = kernelConfigurations.Map(cfg => cfg.avgDuration * 100);
                    // Map is given explicit type arguments here so each int count becomes a long
                    // element.
                    metricProfiler.KernelCalls = kernelConfigurations.Map<KernelConfigurationEntry, long>(cfg => cfg.count);
                }                                
            }
            catch (Exception e)
            {
                // Any failure is rethrown as an ApplicationException that carries only the
                // original message.
                throw new ApplicationException($"An unexpected error occurred while starting kernel analysis profiling: '{e.Message}'");
            }
        }

        /// <summary>
        /// Detaches the handlers, closes the profiler, copies the measured metrics into the
        /// matching configurations and refreshes the display.
        /// </summary>
        private void KernelAnalysis_OnEndProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase _profiler)
        {
            // Remove event handlers to reset the handling of profiler
            RedshiftCore.Debugger.OnBeginProfile -= KernelAnalysis_OnBeginProfile;
            RedshiftCore.Debugger.OnEndProfile -= KernelAnalysis_OnEndProfile;

            // A direct cast. This assumes OnBeginProfile was given a profiler of this type.
            IKernelMetricProfiler metricProfiler = (IKernelMetricProfiler)_profiler;

            // Close is called before GetMetricValues reads the results below.
            metricProfiler.Close();

            // Starts as a default OccupancyParameters and stays that way when no launch dims match
            // an entry.
            ProfilerPad.OccupancyParameters profilerDashboardOccupParams = new ProfilerPad.OccupancyParameters();

            // The loop walks the launch dims the profiler was given in OnBeginProfile, so a
            // single-configuration run updates at most one entry.
            foreach (var launchDim in metricProfiler.KernelLaunchDims)
            {                
                // Find the kernel configuration entry in the kernel configurations table
                KernelConfigurationEntry cfg = FindLaunchConfiguration(launchDim);
                if (cfg != null)
                {
                    // When the profiler returns no values for a configuration, the earlier metrics
                    // are kept.
                    cfg.metricValues = metricProfiler.GetMetricValues(launchDim) ?? cfg.metricValues;                    
                    // With several configurations, the occupancy of the last one matched is shown.
                    profilerDashboardOccupParams = cfg.occupancy;
                }                
            }

            // Update the line level information in the (qks) profile
            metricProfiler.UpdateLineLevelProgramProfilingInformation(profiler);

            // Shows the active entry's metrics. In all-configurations mode, the occupancy passed
            // alongside belongs to the last matched entry.
            kernelMetricsWidget.InitGUI(activeEntry.metricValues, customMetrics, profilerDashboardOccupParams);
            kernelMetricsWidget.Show();
            UpdateAchievedOccupancyValue();
        }

        /// <summary>
        /// Returns the first entry with an equal key, or null when none matches.
        /// </summary>
        KernelConfigurationEntry FindLaunchConfiguration(LaunchDims launchDims)
        {
            // Matches by value equality of LaunchDims: module, kernel, dimensions and shared
            // memory.
            return kernelConfigurations.FirstOrDefault(entry => entry.launchDims.Equals(launchDims));
        }

        /// <summary>
        /// args[0] is read as the 1-based configuration index. For example, a point with value 3
        /// selects tree path 2, the third row, and the selection change then runs
        /// Selection_Changed.
        /// </summary>
        void OnSelectPoint(QValue[] args)
        {            
            // Plot points use 1-based indices. Tree paths are 0-based.
            int index = args[0].ToInt32();
            this.lvKernelConfigurations.Selection.SelectPath(new TreePath(new int[] { index - 1 }));
        }

        /// <summary>
        /// sw.Child is cast to Viewport, the type Build puts there, and its child, mainVBox, is
        /// rendered into a portrait PDF titled with the kernel label's text.
        /// </summary>
        public void ExportPdf(string fileName)
        {                        
            // Exports the content inside the scrolled window's viewport, so the whole report is
            // rendered, not only the visible part.
            CairoPdfExporter pdfExporter = new CairoPdfExporter((Container)((Viewport)sw.Child).Child, $"Kernel profiling report for {lblKernelName.Text}", useLandscape: false);            
            pdfExporter.GeneratePdf(fileName);
        }

        /// <summary>
        /// Creates the whole widget tree in code. An outer ScrolledWindow holds a Viewport, and the
        /// Viewport holds mainVBox. mainVBox stacks, at positions 0 to 3, the configuration frame,
        /// the kernel information frame, a row of four occupancy frames and the kernel analysis
        /// frame.
        /// </summary>
        protected virtual void Build()
        {
            // The Stetic helpers are called before any child is created.
            global::Stetic.Gui.Initialize(this);
            // Widget Quasar.Redshift.GUI.Widgets.ProfilerKernelDetailsWidget
            global::Stetic.BinContainer.Attach(this);
            this.Name = "Quasar.Redshift.GUI.Widgets.ProfilerKernelDetailsWidget";
            // Container child Quasar.Redshift.GUI.Widgets.ProfilerKernelDetailsWidget.Gtk.Container+ContainerChild
            this.sw = new global::Gtk.ScrolledWindow();
            this.sw.CanFocus = true;
            this.sw.Name = "sw";
            this.sw.ShadowType = global::Gtk.ShadowType.In;
            // Container child sw.Gtk.Container+ContainerChild
            global::Gtk.Viewport w1 = new global::Gtk.Viewport();
            w1.ShadowType = global::Gtk.ShadowType.None;
            // Container child GtkViewport.Gtk.Container+ContainerChild
            this.mainVBox = new global::Gtk.VBox();
            this.mainVBox.Name = "mainVBox";
            this.mainVBox.Spacing = 10;
            // Container child mainVBox.Gtk.Box+BoxChild
            this.frameKernelConfigurations = new global::Gtk.Frame();
            this.frameKernelConfigurations.Name = "frameKernelConfigurations";
            // Container child frameKernelConfigurations.Gtk.Container+ContainerChild
            this.GtkAlignment1 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment1.Name = "GtkAlignment1";
            this.GtkAlignment1.LeftPadding = ((uint)(12));
            this.GtkAlignment1.TopPadding = ((uint)(4));
            this.GtkAlignment1.BottomPadding = ((uint)(4));
            // Container child GtkAlignment1.Gtk.Container+ContainerChild
            this.hbox5 = new global::Gtk.HBox();
            this.hbox5.Name = "hbox5";
            this.hbox5.Spacing = 6;
            // Container child hbox5.Gtk.Box+BoxChild
            this.frame3 = new global::Gtk.Frame();
            this.frame3.Name = "frame3";
            this.frame3.ShadowType = global::Gtk.ShadowType.None;
            // Container child frame3.Gtk.Container+ContainerChild
            this.GtkAlignment2 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment2.Name = "GtkAlignment2";
            this.GtkAlignment2.LeftPadding = ((uint)(12));
            // Container child GtkAlignment2.Gtk.Container+ContainerChild
            this.scrolledWindow2 = new global::Gtk.ScrolledWindow();
            this.scrolledWindow2.Name = "scrolledWindow2";
            this.scrolledWindow2.ShadowType = global::Gtk.ShadowType.In;
            // Container child scrolledWindow2.Gtk.Container+ContainerChild
            this.lvKernelConfigurations = new global::Gtk.TreeView();
            this.lvKernelConfigurations.CanFocus = true;
            this.lvKernelConfigurations.Name = "lvKernelConfigurations";
            this.scrolledWindow2.Add(this.lvKernelConfigurations);
            this.GtkAlignment2.Add(this.scrolledWindow2);
            this.frame3.Add(this.GtkAlignment2);
            this.GtkLabel5 = new global::Gtk.Label();
            this.GtkLabel5.Name = "GtkLabel5";
            this.GtkLabel5.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Overview of the kernel launch configurations</b>");
            this.GtkLabel5.UseMarkup = true;
            this.frame3.LabelWidget = this.GtkLabel5;
            this.hbox5.Add(this.frame3);
            // Packing properties are set through the BoxChild obtained by indexing the box with
            // the child widget.
            global::Gtk.Box.BoxChild w4 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.frame3]));
            w4.Position = 0;
            // Container child hbox5.Gtk.Box+BoxChild
            this.frame4 = new global::Gtk.Frame();
            this.frame4.Name = "frame4";
            this.frame4.ShadowType = global::Gtk.ShadowType.None;
            // Container child frame4.Gtk.Container+ContainerChild
            this.boxConfigurations = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.boxConfigurations.Name = "boxConfigurations";
            this.boxConfigurations.LeftPadding = ((uint)(12));
            this.frame4.Add(this.boxConfigurations);
            this.GtkLabel6 = new global::Gtk.Label();
            this.GtkLabel6.Name = "GtkLabel6";
            this.GtkLabel6.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Kernel execution time vs configuration</b>");
            this.GtkLabel6.UseMarkup = true;
            this.frame4.LabelWidget = this.GtkLabel6;
            this.hbox5.Add(this.frame4);
            global::Gtk.Box.BoxChild w6 = ((global::Gtk.Box.BoxChild)(this.hbox5[this.frame4]));
            w6.Position = 1;
            // Expand and Fill are false, so the plot keeps its requested 320-pixel width while the
            // table takes the rest.
            w6.Expand = false;
            w6.Fill = false;
            this.GtkAlignment1.Add(this.hbox5);
            this.frameKernelConfigurations.Add(this.GtkAlignment1);
            this.GtkLabel4 = new global::Gtk.Label();
            this.GtkLabel4.Name = "GtkLabel4";
            this.GtkLabel4.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Kernel configurations</b>");
            this.GtkLabel4.UseMarkup = true;
            this.frameKernelConfigurations.LabelWidget = this.GtkLabel4;
            this.mainVBox.Add(this.frameKernelConfigurations);
            global::Gtk.Box.BoxChild w9 = ((global::Gtk.Box.BoxChild)(this.mainVBox[this.frameKernelConfigurations]));
            w9.Position = 0;
            // Container child mainVBox.Gtk.Box+BoxChild
            this.frameKernelInformation = new global::Gtk.Frame();
            this.frameKernelInformation.Name = "frameKernelInformation";
            // Container child frameKernelInformation.Gtk.Container+ContainerChild
            this.GtkAlignment = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment.Name = "GtkAlignment";
            this.GtkAlignment.LeftPadding = ((uint)(12));
            this.GtkAlignment.TopPadding = ((uint)(4));
            this.GtkAlignment.BottomPadding = ((uint)(4));
            // Container child GtkAlignment.Gtk.Container+ContainerChild
            this.vbox2 = new global::Gtk.VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;
            // Container child vbox2.Gtk.Box+BoxChild
            this.hbox2 = new global::Gtk.HBox();
            this.hbox2.Name = "hbox2";
            this.hbox2.Spacing = 6;
            // Container child hbox2.Gtk.Box+BoxChild
            this.table4 = new global::Gtk.Table(((uint)(10)), ((uint)(6)), false);
            this.table4.Name = "table4";
            this.table4.RowSpacing = ((uint)(3));
            this.table4.ColumnSpacing = ((uint)(12));
            this.table4.BorderWidth = ((uint)(5));
            // Container child table4.Gtk.Table+TableChild
            this.ebFilename = new global::Gtk.EventBox();
            this.ebFilename.Name = "ebFilename";
            // Container child ebFilename.Gtk.Container+ContainerChild
            this.lblFilename = new global::Gtk.Label();
            this.lblFilename.Name = "lblFilename";
            this.lblFilename.LabelProp = global::Mono.Unix.Catalog.GetString("myfile.q line 123");
            this.ebFilename.Add(this.lblFilename);
            this.table4.Add(this.ebFilename);
            global::Gtk.Table.TableChild w11 = ((global::Gtk.Table.TableChild)(this.table4[this.ebFilename]));
            w11.TopAttach = ((uint)(1));
            w11.BottomAttach = ((uint)(2));
            w11.LeftAttach = ((uint)(3));
            w11.RightAttach = ((uint)(4));
            w11.XOptions = ((global::Gtk.AttachOptions)(4));
            w11.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.hbox3 = new global::Gtk.HBox();
            this.hbox3.Name = "hbox3";
            this.hbox3.Spacing = 6;
            // Container child hbox3.Gtk.Box+BoxChild
            this.slBlocks = new global::Gtk.HScale(null);
            this.slBlocks.TooltipMarkup = "Indicates the maximum number of blocks that can be executed per streaming processor";
            this.slBlocks.WidthRequest = 100;
            this.slBlocks.Name = "slBlocks";
            this.slBlocks.Adjustment.Upper = 100D;
            this.slBlocks.Adjustment.PageIncrement = 10D;
            this.slBlocks.Adjustment.StepIncrement = 1D;
            this.slBlocks.Adjustment.Value = 10D;
            this.slBlocks.DrawValue = true;
            this.slBlocks.Digits = 2;
            this.slBlocks.ValuePos = global::Gtk.PositionType.Right;
            this.hbox3.Add(this.slBlocks);
            global::Gtk.Box.BoxChild w12 = ((global::Gtk.Box.BoxChild)(this.hbox3[this.slBlocks]));
            w12.Position = 0;
            this.table4.Add(this.hbox3);
            global::Gtk.Table.TableChild w13 = ((global::Gtk.Table.TableChild)(this.table4[this.hbox3]));
            w13.TopAttach = ((uint)(8));
            w13.BottomAttach = ((uint)(9));
            w13.LeftAttach = ((uint)(3));
            w13.RightAttach = ((uint)(4));
            w13.XOptions = ((global::Gtk.AttachOptions)(4));
            w13.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.hbox4 = new global::Gtk.HBox();
            this.hbox4.Name = "hbox4";
            this.hbox4.Spacing = 6;
            // Container child hbox4.Gtk.Box+BoxChild
            this.slWarps = new global::Gtk.HScale(null);
            this.slWarps.TooltipMarkup = "Indicates the maximum number of warps that is executed";
            this.slWarps.WidthRequest = 100;
            this.slWarps.Name = "slWarps";
            this.slWarps.Adjustment.Upper = 48D;
            this.slWarps.Adjustment.PageIncrement = 10D;
            this.slWarps.Adjustment.StepIncrement = 1D;
            this.slWarps.Adjustment.Value = 32D;
            this.slWarps.DrawValue = true;
            this.slWarps.Digits = 0;
            this.slWarps.ValuePos = global::Gtk.PositionType.Right;
            this.hbox4.Add(this.slWarps);
            global::Gtk.Box.BoxChild w14 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.slWarps]));
            w14.Position = 0;
            // Container child hbox4.Gtk.Box+BoxChild
            this.lblMaxWarps = new global::Gtk.Label();
            this.lblMaxWarps.Name = "lblMaxWarps";
            this.lblMaxWarps.Xalign = 1F;
            this.lblMaxWarps.LabelProp = global::Mono.Unix.Catalog.GetString("/ 48");
            this.hbox4.Add(this.lblMaxWarps);
            global::Gtk.Box.BoxChild w15 = ((global::Gtk.Box.BoxChild)(this.hbox4[this.lblMaxWarps]));
            w15.Position = 1;
            w15.Expand = false;
            w15.Fill = false;
            this.table4.Add(this.hbox4);
            global::Gtk.Table.TableChild w16 = ((global::Gtk.Table.TableChild)(this.table4[this.hbox4]));
            w16.TopAttach = ((uint)(6));
            w16.BottomAttach = ((uint)(7));
            w16.LeftAttach = ((uint)(3));
            w16.RightAttach = ((uint)(4));
            w16.XOptions = ((global::Gtk.AttachOptions)(4));
            w16.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.hbox6 = new global::Gtk.HBox();
            this.hbox6.Name = "hbox6";
            this.hbox6.Spacing = 6;
            // Container child hbox6.Gtk.Box+BoxChild
            this.slThreads = new global::Gtk.HScale(null);
            this.slThreads.TooltipMarkup = "Indicates the maximum number of warps that is executed";
            this.slThreads.WidthRequest = 100;
            this.slThreads.Name = "slThreads";
            this.slThreads.Adjustment.Upper = 1024D;
            this.slThreads.Adjustment.PageIncrement = 10D;
            this.slThreads.Adjustment.StepIncrement = 1D;
            this.slThreads.Adjustment.Value = 512D;
            this.slThreads.DrawValue = true;
            this.slThreads.Digits = 0;
            this.slThreads.ValuePos = global::Gtk.PositionType.Right;
            this.hbox6.Add(this.slThreads);
            global::Gtk.Box.BoxChild w17 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.slThreads]));
            w17.Position = 0;
            // Container child hbox6.Gtk.Box+BoxChild
            this.lblMaxThreads = new global::Gtk.Label();
            this.lblMaxThreads.Name = "lblMaxThreads";
            this.lblMaxThreads.Xalign = 1F;
            this.lblMaxThreads.LabelProp = global::Mono.Unix.Catalog.GetString("/ 1024");
            this.hbox6.Add(this.lblMaxThreads);
            global::Gtk.Box.BoxChild w18 = ((global::Gtk.Box.BoxChild)(this.hbox6[this.lblMaxThreads]));
            w18.Position = 1;
            w18.Expand = false;
            w18.Fill = false;
            this.table4.Add(this.hbox6);
            global::Gtk.Table.TableChild w19 = ((global::Gtk.Table.TableChild)(this.table4[this.hbox6]));
            w19.TopAttach = ((uint)(7));
            w19.BottomAttach = ((uint)(8));
            w19.LeftAttach = ((uint)(1));
            w19.RightAttach = ((uint)(2));
            w19.XOptions = ((global::Gtk.AttachOptions)(4));
            w19.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label10 = new global::Gtk.Label();
            this.label10.Name = "label10";
            this.label10.Xalign = 1F;
            this.label10.LabelProp = global::Mono.Unix.Catalog.GetString("Threads <small>(*)</small>:");
            this.label10.UseMarkup = true;
            this.table4.Add(this.label10);
            global::Gtk.Table.TableChild w20 = ((global::Gtk.Table.TableChild)(this.table4[this.label10]));
            w20.TopAttach = ((uint)(7));
            w20.BottomAttach = ((uint)(8));
            w20.XOptions = ((global::Gtk.AttachOptions)(4));
            w20.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label12 = new global::Gtk.Label();
            this.label12.Name = "label12";
            this.label12.Xalign = 1F;
            // The (*) and (**) markers refer to the footnotes in label11 below the table.
            this.label12.LabelProp = global::Mono.Unix.Catalog.GetString("Occupancy <small>(**)</small>:");
            this.label12.UseMarkup = true;
            this.table4.Add(this.label12);
            global::Gtk.Table.TableChild w21 = ((global::Gtk.Table.TableChild)(this.table4[this.label12]));
            w21.TopAttach = ((uint)(8));
            w21.BottomAttach = ((uint)(9));
            w21.XOptions = ((global::Gtk.AttachOptions)(4));
            w21.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label13 = new global::Gtk.Label();
            this.label13.Name = "label13";
            this.label13.Xalign = 1F;
            this.label13.LabelProp = global::Mono.Unix.Catalog.GetString("Registers:");
            this.table4.Add(this.label13);
            global::Gtk.Table.TableChild w22 = ((global::Gtk.Table.TableChild)(this.table4[this.label13]));
            w22.TopAttach = ((uint)(2));
            w22.BottomAttach = ((uint)(3));
            w22.LeftAttach = ((uint)(2));
            w22.RightAttach = ((uint)(3));
            w22.XOptions = ((global::Gtk.AttachOptions)(4));
            w22.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label14 = new global::Gtk.Label();
            this.label14.Name = "label14";
            this.label14.Xalign = 1F;
            this.label14.LabelProp = global::Mono.Unix.Catalog.GetString("Shared memory:");
            this.table4.Add(this.label14);
            global::Gtk.Table.TableChild w23 = ((global::Gtk.Table.TableChild)(this.table4[this.label14]));
            w23.TopAttach = ((uint)(5));
            w23.BottomAttach = ((uint)(6));
            w23.LeftAttach = ((uint)(2));
            w23.RightAttach = ((uint)(3));
            w23.XOptions = ((global::Gtk.AttachOptions)(4));
            w23.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label15 = new global::Gtk.Label();
            this.label15.Name = "label15";
            this.label15.Xalign = 1F;
            this.label15.LabelProp = global::Mono.Unix.Catalog.GetString("Warps per SM:");
            this.table4.Add(this.label15);
            global::Gtk.Table.TableChild w24 = ((global::Gtk.Table.TableChild)(this.table4[this.label15]));
            w24.TopAttach = ((uint)(6));
            w24.BottomAttach = ((uint)(7));
            w24.LeftAttach = ((uint)(2));
            w24.RightAttach = ((uint)(3));
            w24.XOptions = ((global::Gtk.AttachOptions)(4));
            w24.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label16 = new global::Gtk.Label();
            this.label16.Name = "label16";
            this.label16.Xalign = 1F;
            this.label16.LabelProp = global::Mono.Unix.Catalog.GetString("Avg Blocks/SM:");
            this.table4.Add(this.label16);
            global::Gtk.Table.TableChild w25 = ((global::Gtk.Table.TableChild)(this.table4[this.label16]));
            w25.TopAttach = ((uint)(8));
            w25.BottomAttach = ((uint)(9));
            w25.LeftAttach = ((uint)(2));
            w25.RightAttach = ((uint)(3));
            w25.XOptions = ((global::Gtk.AttachOptions)(4));
            w25.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label17 = new global::Gtk.Label();
            this.label17.Name = "label17";
            this.label17.Xalign = 1F;
            this.label17.LabelProp = global::Mono.Unix.Catalog.GetString("Limit:");
            this.table4.Add(this.label17);
            global::Gtk.Table.TableChild w26 = ((global::Gtk.Table.TableChild)(this.table4[this.label17]));
            w26.TopAttach = ((uint)(6));
            w26.BottomAttach = ((uint)(7));
            w26.LeftAttach = ((uint)(4));
            w26.RightAttach = ((uint)(5));
            w26.XOptions = ((global::Gtk.AttachOptions)(4));
            w26.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label18 = new global::Gtk.Label();
            this.label18.Name = "label18";
            this.label18.Xalign = 1F;
            this.label18.LabelProp = global::Mono.Unix.Catalog.GetString("Limit:");
            this.table4.Add(this.label18);
            global::Gtk.Table.TableChild w27 = ((global::Gtk.Table.TableChild)(this.table4[this.label18]));
            w27.TopAttach = ((uint)(8));
            w27.BottomAttach = ((uint)(9));
            w27.LeftAttach = ((uint)(4));
            w27.RightAttach = ((uint)(5));
            w27.XOptions = ((global::Gtk.AttachOptions)(4));
            w27.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label19 = new global::Gtk.Label();
            this.label19.Name = "label19";
            this.label19.Xalign = 1F;
            this.label19.LabelProp = global::Mono.Unix.Catalog.GetString("Max theor. threads:");
            this.table4.Add(this.label19);
            global::Gtk.Table.TableChild w28 = ((global::Gtk.Table.TableChild)(this.table4[this.label19]));
            w28.TopAttach = ((uint)(9));
            w28.BottomAttach = ((uint)(10));
            w28.LeftAttach = ((uint)(2));
            w28.RightAttach = ((uint)(3));
            w28.XOptions = ((global::Gtk.AttachOptions)(4));
            w28.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label20 = new global::Gtk.Label();
            this.label20.Name = "label20";
            this.label20.Xalign = 1F;
            this.label20.LabelProp = global::Mono.Unix.Catalog.GetString("Block dim:");
            this.label20.UseMarkup = true;
            this.table4.Add(this.label20);
            global::Gtk.Table.TableChild w29 = ((global::Gtk.Table.TableChild)(this.table4[this.label20]));
            w29.TopAttach = ((uint)(5));
            w29.BottomAttach = ((uint)(6));
            w29.XOptions = ((global::Gtk.AttachOptions)(4));
            w29.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label21 = new global::Gtk.Label();
            this.label21.Name = "label21";
            this.label21.Xalign = 1F;
            this.label21.LabelProp = global::Mono.Unix.Catalog.GetString("Grid dim:");
            this.label21.UseMarkup = true;
            this.table4.Add(this.label21);
            global::Gtk.Table.TableChild w30 = ((global::Gtk.Table.TableChild)(this.table4[this.label21]));
            w30.TopAttach = ((uint)(7));
            w30.BottomAttach = ((uint)(8));
            w30.LeftAttach = ((uint)(2));
            w30.RightAttach = ((uint)(3));
            w30.XOptions = ((global::Gtk.AttachOptions)(4));
            w30.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label22 = new global::Gtk.Label();
            this.label22.Name = "label22";
            this.label22.Xalign = 1F;
            this.label22.LabelProp = global::Mono.Unix.Catalog.GetString("Data dim:");
            this.label22.UseMarkup = true;
            this.table4.Add(this.label22);
            global::Gtk.Table.TableChild w31 = ((global::Gtk.Table.TableChild)(this.table4[this.label22]));
            w31.TopAttach = ((uint)(6));
            w31.BottomAttach = ((uint)(7));
            w31.XOptions = ((global::Gtk.AttachOptions)(4));
            w31.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label23 = new global::Gtk.Label();
            this.label23.Name = "label23";
            this.label23.Xalign = 1F;
            this.label23.LabelProp = global::Mono.Unix.Catalog.GetString("Local memory:");
            this.table4.Add(this.label23);
            global::Gtk.Table.TableChild w32 = ((global::Gtk.Table.TableChild)(this.table4[this.label23]));
            w32.TopAttach = ((uint)(3));
            w32.BottomAttach = ((uint)(4));
            w32.LeftAttach = ((uint)(2));
            w32.RightAttach = ((uint)(3));
            w32.XOptions = ((global::Gtk.AttachOptions)(4));
            w32.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label24 = new global::Gtk.Label();
            this.label24.Name = "label24";
            this.label24.Xalign = 1F;
            this.label24.LabelProp = global::Mono.Unix.Catalog.GetString("Constant memory:");
            this.table4.Add(this.label24);
            global::Gtk.Table.TableChild w33 = ((global::Gtk.Table.TableChild)(this.table4[this.label24]));
            w33.TopAttach = ((uint)(4));
            w33.BottomAttach = ((uint)(5));
            w33.LeftAttach = ((uint)(2));
            w33.RightAttach = ((uint)(3));
            w33.XOptions = ((global::Gtk.AttachOptions)(4));
            w33.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label25 = new global::Gtk.Label();
            this.label25.Name = "label25";
            this.label25.Xalign = 1F;
            this.label25.LabelProp = global::Mono.Unix.Catalog.GetString("SM efficiency:");
            this.label25.UseMarkup = true;
            this.table4.Add(this.label25);
            global::Gtk.Table.TableChild w34 = ((global::Gtk.Table.TableChild)(this.table4[this.label25]));
            w34.TopAttach = ((uint)(9));
            w34.BottomAttach = ((uint)(10));
            w34.XOptions = ((global::Gtk.AttachOptions)(4));
            w34.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label3 = new global::Gtk.Label();
            this.label3.Name = "label3";
            this.label3.Xalign = 1F;
            this.label3.LabelProp = global::Mono.Unix.Catalog.GetString("Name:");
            this.table4.Add(this.label3);
            global::Gtk.Table.TableChild w35 = ((global::Gtk.Table.TableChild)(this.table4[this.label3]));
            w35.XOptions = ((global::Gtk.AttachOptions)(4));
            w35.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label4 = new global::Gtk.Label();
            this.label4.Name = "label4";
            this.label4.Xalign = 1F;
            this.label4.LabelProp = global::Mono.Unix.Catalog.GetString("Module:");
            this.table4.Add(this.label4);
            global::Gtk.Table.TableChild w36 = ((global::Gtk.Table.TableChild)(this.table4[this.label4]));
            w36.LeftAttach = ((uint)(2));
            w36.RightAttach = ((uint)(3));
            w36.XOptions = ((global::Gtk.AttachOptions)(4));
            w36.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label5 = new global::Gtk.Label();
            this.label5.Name = "label5";
            this.label5.Xalign = 1F;
            this.label5.LabelProp = global::Mono.Unix.Catalog.GetString("File:");
            this.table4.Add(this.label5);
            global::Gtk.Table.TableChild w37 = ((global::Gtk.Table.TableChild)(this.table4[this.label5]));
            w37.TopAttach = ((uint)(1));
            w37.BottomAttach = ((uint)(2));
            w37.LeftAttach = ((uint)(2));
            w37.RightAttach = ((uint)(3));
            w37.XOptions = ((global::Gtk.AttachOptions)(4));
            w37.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label6 = new global::Gtk.Label();
            this.label6.Name = "label6";
            this.label6.Xalign = 1F;
            this.label6.LabelProp = global::Mono.Unix.Catalog.GetString("Launches:");
            this.table4.Add(this.label6);
            global::Gtk.Table.TableChild w38 = ((global::Gtk.Table.TableChild)(this.table4[this.label6]));
            w38.TopAttach = ((uint)(2));
            w38.BottomAttach = ((uint)(3));
            w38.XOptions = ((global::Gtk.AttachOptions)(4));
            w38.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label7 = new global::Gtk.Label();
            this.label7.Name = "label7";
            this.label7.Xalign = 1F;
            this.label7.LabelProp = global::Mono.Unix.Catalog.GetString("Device:");
            this.table4.Add(this.label7);
            global::Gtk.Table.TableChild w39 = ((global::Gtk.Table.TableChild)(this.table4[this.label7]));
            w39.TopAttach = ((uint)(1));
            w39.BottomAttach = ((uint)(2));
            w39.XOptions = ((global::Gtk.AttachOptions)(4));
            w39.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label8 = new global::Gtk.Label();
            this.label8.Name = "label8";
            this.label8.Xalign = 1F;
            this.label8.LabelProp = global::Mono.Unix.Catalog.GetString("Total time:");
            this.table4.Add(this.label8);
            global::Gtk.Table.TableChild w40 = ((global::Gtk.Table.TableChild)(this.table4[this.label8]));
            w40.TopAttach = ((uint)(3));
            w40.BottomAttach = ((uint)(4));
            w40.XOptions = ((global::Gtk.AttachOptions)(4));
            w40.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.label9 = new global::Gtk.Label();
            this.label9.Name = "label9";
            this.label9.Xalign = 1F;
            this.label9.LabelProp = global::Mono.Unix.Catalog.GetString("Max duration:");
            this.table4.Add(this.label9);
            global::Gtk.Table.TableChild w41 = ((global::Gtk.Table.TableChild)(this.table4[this.label9]));
            w41.TopAttach = ((uint)(4));
            w41.BottomAttach = ((uint)(5));
            w41.XOptions = ((global::Gtk.AttachOptions)(4));
            w41.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblBlockDim = new global::Gtk.Label();
            this.lblBlockDim.Name = "lblBlockDim";
            this.lblBlockDim.Xalign = 0F;
            this.lblBlockDim.LabelProp = global::Mono.Unix.Catalog.GetString("16x16x16");
            this.table4.Add(this.lblBlockDim);
            global::Gtk.Table.TableChild w42 = ((global::Gtk.Table.TableChild)(this.table4[this.lblBlockDim]));
            w42.TopAttach = ((uint)(5));
            w42.BottomAttach = ((uint)(6));
            w42.LeftAttach = ((uint)(1));
            w42.RightAttach = ((uint)(2));
            w42.XOptions = ((global::Gtk.AttachOptions)(4));
            w42.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblBlockLimit = new global::Gtk.Label();
            this.lblBlockLimit.Name = "lblBlockLimit";
            this.lblBlockLimit.Xalign = 0F;
            this.lblBlockLimit.LabelProp = global::Mono.Unix.Catalog.GetString("Shared memory");
            this.table4.Add(this.lblBlockLimit);
            global::Gtk.Table.TableChild w43 = ((global::Gtk.Table.TableChild)(this.table4[this.lblBlockLimit]));
            w43.TopAttach = ((uint)(8));
            w43.BottomAttach = ((uint)(9));
            w43.LeftAttach = ((uint)(5));
            w43.RightAttach = ((uint)(6));
            w43.XOptions = ((global::Gtk.AttachOptions)(4));
            w43.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblConstantMemSize = new global::Gtk.Label();
            this.lblConstantMemSize.Name = "lblConstantMemSize";
            this.lblConstantMemSize.Xalign = 0F;
            this.lblConstantMemSize.LabelProp = global::Mono.Unix.Catalog.GetString("0K");
            this.table4.Add(this.lblConstantMemSize);
            global::Gtk.Table.TableChild w44 = ((global::Gtk.Table.TableChild)(this.table4[this.lblConstantMemSize]));
            w44.TopAttach = ((uint)(4));
            w44.BottomAttach = ((uint)(5));
            w44.LeftAttach = ((uint)(3));
            w44.RightAttach = ((uint)(4));
            w44.XOptions = ((global::Gtk.AttachOptions)(4));
            w44.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblDataDim = new global::Gtk.Label();
            this.lblDataDim.Name = "lblDataDim";
            this.lblDataDim.Xalign = 0F;
            this.lblDataDim.LabelProp = global::Mono.Unix.Catalog.GetString("16x16x16");
            this.table4.Add(this.lblDataDim);
            global::Gtk.Table.TableChild w45 = ((global::Gtk.Table.TableChild)(this.table4[this.lblDataDim]));
            w45.TopAttach = ((uint)(6));
            w45.BottomAttach = ((uint)(7));
            w45.LeftAttach = ((uint)(1));
            w45.RightAttach = ((uint)(2));
            w45.XOptions = ((global::Gtk.AttachOptions)(4));
            w45.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblDevice = new global::Gtk.Label();
            this.lblDevice.Name = "lblDevice";
            this.lblDevice.Xalign = 0F;
            this.lblDevice.LabelProp = global::Mono.Unix.Catalog.GetString("GPU");
            this.table4.Add(this.lblDevice);
            global::Gtk.Table.TableChild w46 = ((global::Gtk.Table.TableChild)(this.table4[this.lblDevice]));
            w46.TopAttach = ((uint)(1));
            w46.BottomAttach = ((uint)(2));
            w46.LeftAttach = ((uint)(1));
            w46.RightAttach = ((uint)(2));
            w46.XOptions = ((global::Gtk.AttachOptions)(4));
            w46.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblGridDim = new global::Gtk.Label();
            this.lblGridDim.Name = "lblGridDim";
            this.lblGridDim.Xalign = 0F;
            this.lblGridDim.LabelProp = global::Mono.Unix.Catalog.GetString("4x4x4");
            this.table4.Add(this.lblGridDim);
            global::Gtk.Table.TableChild w47 = ((global::Gtk.Table.TableChild)(this.table4[this.lblGridDim]));
            w47.TopAttach = ((uint)(7));
            w47.BottomAttach = ((uint)(8));
            w47.LeftAttach = ((uint)(3));
            w47.RightAttach = ((uint)(4));
            w47.XOptions = ((global::Gtk.AttachOptions)(4));
            w47.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblKernelName = new global::Gtk.Label();
            this.lblKernelName.Name = "lblKernelName";
            this.lblKernelName.Xalign = 0F;
            this.lblKernelName.LabelProp = global::Mono.Unix.Catalog.GetString("my_kernel");
            this.table4.Add(this.lblKernelName);
            global::Gtk.Table.TableChild w48 = ((global::Gtk.Table.TableChild)(this.table4[this.lblKernelName]));
            w48.LeftAttach = ((uint)(1));
            w48.RightAttach = ((uint)(2));
            w48.XOptions = ((global::Gtk.AttachOptions)(4));
            w48.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblLocalMemSize = new global::Gtk.Label();
            this.lblLocalMemSize.Name = "lblLocalMemSize";
            this.lblLocalMemSize.Xalign = 0F;
            this.lblLocalMemSize.LabelProp = global::Mono.Unix.Catalog.GetString("0K");
            this.table4.Add(this.lblLocalMemSize);
            global::Gtk.Table.TableChild w49 = ((global::Gtk.Table.TableChild)(this.table4[this.lblLocalMemSize]));
            w49.TopAttach = ((uint)(3));
            w49.BottomAttach = ((uint)(4));
            w49.LeftAttach = ((uint)(3));
            w49.RightAttach = ((uint)(4));
            w49.XOptions = ((global::Gtk.AttachOptions)(4));
            w49.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblMaxDuration = new global::Gtk.Label();
            this.lblMaxDuration.Name = "lblMaxDuration";
            this.lblMaxDuration.Xalign = 0F;
            this.lblMaxDuration.LabelProp = global::Mono.Unix.Catalog.GetString("100ms");
            this.table4.Add(this.lblMaxDuration);
            global::Gtk.Table.TableChild w50 = ((global::Gtk.Table.TableChild)(this.table4[this.lblMaxDuration]));
            w50.TopAttach = ((uint)(4));
            w50.BottomAttach = ((uint)(5));
            w50.LeftAttach = ((uint)(1));
            w50.RightAttach = ((uint)(2));
            w50.XOptions = ((global::Gtk.AttachOptions)(4));
            w50.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblMaxTheorThreads = new global::Gtk.Label();
            this.lblMaxTheorThreads.Name = "lblMaxTheorThreads";
            this.lblMaxTheorThreads.Xalign = 0F;
            this.lblMaxTheorThreads.LabelProp = global::Mono.Unix.Catalog.GetString("2048");
            this.table4.Add(this.lblMaxTheorThreads);
            global::Gtk.Table.TableChild w51 = ((global::Gtk.Table.TableChild)(this.table4[this.lblMaxTheorThreads]));
            w51.TopAttach = ((uint)(9));
            w51.BottomAttach = ((uint)(10));
            w51.LeftAttach = ((uint)(3));
            w51.RightAttach = ((uint)(4));
            w51.XOptions = ((global::Gtk.AttachOptions)(4));
            w51.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblModuleName = new global::Gtk.Label();
            this.lblModuleName.Name = "lblModuleName";
            this.lblModuleName.Xalign = 0F;
            this.lblModuleName.LabelProp = global::Mono.Unix.Catalog.GetString("my_kernel");
            this.table4.Add(this.lblModuleName);
            global::Gtk.Table.TableChild w52 = ((global::Gtk.Table.TableChild)(this.table4[this.lblModuleName]));
            w52.LeftAttach = ((uint)(3));
            w52.RightAttach = ((uint)(4));
            w52.XOptions = ((global::Gtk.AttachOptions)(4));
            w52.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblNumLaunches = new global::Gtk.Label();
            this.lblNumLaunches.Name = "lblNumLaunches";
            this.lblNumLaunches.Xalign = 0F;
            this.lblNumLaunches.LabelProp = global::Mono.Unix.Catalog.GetString("1");
            this.table4.Add(this.lblNumLaunches);
            global::Gtk.Table.TableChild w53 = ((global::Gtk.Table.TableChild)(this.table4[this.lblNumLaunches]));
            w53.TopAttach = ((uint)(2));
            w53.BottomAttach = ((uint)(3));
            w53.LeftAttach = ((uint)(1));
            w53.RightAttach = ((uint)(2));
            w53.XOptions = ((global::Gtk.AttachOptions)(4));
            w53.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblNumRegisters = new global::Gtk.Label();
            this.lblNumRegisters.Name = "lblNumRegisters";
            this.lblNumRegisters.Xalign = 0F;
            this.lblNumRegisters.LabelProp = global::Mono.Unix.Catalog.GetString("32");
            this.table4.Add(this.lblNumRegisters);
            global::Gtk.Table.TableChild w54 = ((global::Gtk.Table.TableChild)(this.table4[this.lblNumRegisters]));
            w54.TopAttach = ((uint)(2));
            w54.BottomAttach = ((uint)(3));
            w54.LeftAttach = ((uint)(3));
            w54.RightAttach = ((uint)(4));
            w54.XOptions = ((global::Gtk.AttachOptions)(4));
            w54.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblOccupancy = new global::Gtk.Label();
            this.lblOccupancy.Name = "lblOccupancy";
            this.lblOccupancy.Xalign = 0F;
            this.lblOccupancy.LabelProp = global::Mono.Unix.Catalog.GetString("50%");
            this.table4.Add(this.lblOccupancy);
            global::Gtk.Table.TableChild w55 = ((global::Gtk.Table.TableChild)(this.table4[this.lblOccupancy]));
            w55.TopAttach = ((uint)(8));
            w55.BottomAttach = ((uint)(9));
            w55.LeftAttach = ((uint)(1));
            w55.RightAttach = ((uint)(2));
            w55.XOptions = ((global::Gtk.AttachOptions)(4));
            w55.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblSharedMemSize = new global::Gtk.Label();
            this.lblSharedMemSize.Name = "lblSharedMemSize";
            this.lblSharedMemSize.Xalign = 0F;
            this.lblSharedMemSize.LabelProp = global::Mono.Unix.Catalog.GetString("16K");
            this.table4.Add(this.lblSharedMemSize);
            global::Gtk.Table.TableChild w56 = ((global::Gtk.Table.TableChild)(this.table4[this.lblSharedMemSize]));
            w56.TopAttach = ((uint)(5));
            w56.BottomAttach = ((uint)(6));
            w56.LeftAttach = ((uint)(3));
            w56.RightAttach = ((uint)(4));
            w56.XOptions = ((global::Gtk.AttachOptions)(4));
            w56.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblSMEfficiency = new global::Gtk.Label();
            this.lblSMEfficiency.Name = "lblSMEfficiency";
            this.lblSMEfficiency.Xalign = 0F;
            this.lblSMEfficiency.LabelProp = global::Mono.Unix.Catalog.GetString("50%");
            this.table4.Add(this.lblSMEfficiency);
            global::Gtk.Table.TableChild w57 = ((global::Gtk.Table.TableChild)(this.table4[this.lblSMEfficiency]));
            w57.TopAttach = ((uint)(9));
            w57.BottomAttach = ((uint)(10));
            w57.LeftAttach = ((uint)(1));
            w57.RightAttach = ((uint)(2));
            w57.XOptions = ((global::Gtk.AttachOptions)(4));
            w57.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblTotalTime = new global::Gtk.Label();
            this.lblTotalTime.Name = "lblTotalTime";
            this.lblTotalTime.Xalign = 0F;
            this.lblTotalTime.LabelProp = global::Mono.Unix.Catalog.GetString("10s");
            this.table4.Add(this.lblTotalTime);
            global::Gtk.Table.TableChild w58 = ((global::Gtk.Table.TableChild)(this.table4[this.lblTotalTime]));
            w58.TopAttach = ((uint)(3));
            w58.BottomAttach = ((uint)(4));
            w58.LeftAttach = ((uint)(1));
            w58.RightAttach = ((uint)(2));
            w58.XOptions = ((global::Gtk.AttachOptions)(4));
            w58.YOptions = ((global::Gtk.AttachOptions)(4));
            // Container child table4.Gtk.Table+TableChild
            this.lblWarpLimit = new global::Gtk.Label();
            this.lblWarpLimit.Name = "lblWarpLimit";
            this.lblWarpLimit.Xalign = 0F;
            this.lblWarpLimit.LabelProp = global::Mono.Unix.Catalog.GetString("Registers");
            this.table4.Add(this.lblWarpLimit);
            global::Gtk.Table.TableChild w59 = ((global::Gtk.Table.TableChild)(this.table4[this.lblWarpLimit]));
            w59.TopAttach = ((uint)(6));
            w59.BottomAttach = ((uint)(7));
            w59.LeftAttach = ((uint)(5));
            w59.RightAttach = ((uint)(6));
            w59.XOptions = ((global::Gtk.AttachOptions)(4));
            w59.YOptions = ((global::Gtk.AttachOptions)(4));
            // The table is packed first in hbox2 without expanding, so the parameter and caller
            // frames share the remaining width.
            this.hbox2.Add(this.table4);
            global::Gtk.Box.BoxChild w60 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.table4]));
            w60.Position = 0;
            w60.Expand = false;
            w60.Fill = false;
            // Container child hbox2.Gtk.Box+BoxChild
            this.frame6 = new global::Gtk.Frame();
            this.frame6.Name = "frame6";
            this.frame6.ShadowType = global::Gtk.ShadowType.None;
            // Container child frame6.Gtk.Container+ContainerChild
            this.GtkAlignment5 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment5.Name = "GtkAlignment5";
            this.GtkAlignment5.LeftPadding = ((uint)(12));
            // Container child GtkAlignment5.Gtk.Container+ContainerChild
            this.GtkScrolledWindow = new global::Gtk.ScrolledWindow();
            this.GtkScrolledWindow.Name = "GtkScrolledWindow";
            this.GtkScrolledWindow.ShadowType = global::Gtk.ShadowType.In;
            // Container child GtkScrolledWindow.Gtk.Container+ContainerChild
            this.lvKernelParameters = new global::Gtk.NodeView();
            this.lvKernelParameters.CanFocus = true;
            this.lvKernelParameters.Name = "lvKernelParameters";
            this.GtkScrolledWindow.Add(this.lvKernelParameters);
            this.GtkAlignment5.Add(this.GtkScrolledWindow);
            this.frame6.Add(this.GtkAlignment5);
            this.GtkLabel11 = new global::Gtk.Label();
            this.GtkLabel11.Name = "GtkLabel11";
            this.GtkLabel11.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Overview of the parameters</b>");
            this.GtkLabel11.UseMarkup = true;
            this.frame6.LabelWidget = this.GtkLabel11;
            this.hbox2.Add(this.frame6);
            global::Gtk.Box.BoxChild w64 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.frame6]));
            // The parameter frame and the caller frame are both packed from the end of hbox2, so
            // they line up to the right of the table.
            w64.PackType = global::Gtk.PackType.End;
            w64.Position = 1;
            // Container child hbox2.Gtk.Box+BoxChild
            this.frame5 = new global::Gtk.Frame();
            // A width request of 0 lets the caller frame shrink as far as its contents allow.
            this.frame5.WidthRequest = 0;
            this.frame5.Name = "frame5";
            this.frame5.ShadowType = global::Gtk.ShadowType.None;
            // Container child frame5.Gtk.Container+ContainerChild
            this.GtkAlignment3 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment3.Name = "GtkAlignment3";
            this.GtkAlignment3.LeftPadding = ((uint)(12));
            // Container child GtkAlignment3.Gtk.Container+ContainerChild
            this.scrolledWindow3 = new global::Gtk.ScrolledWindow();
            this.scrolledWindow3.Name = "scrolledWindow3";
            this.scrolledWindow3.ShadowType = global::Gtk.ShadowType.In;
            // Container child scrolledWindow3.Gtk.Container+ContainerChild
            this.lvKernelCallers = new global::Gtk.TreeView();
            this.lvKernelCallers.CanFocus = true;
            this.lvKernelCallers.Name = "lvKernelCallers";
            this.scrolledWindow3.Add(this.lvKernelCallers);
            this.GtkAlignment3.Add(this.scrolledWindow3);
            this.frame5.Add(this.GtkAlignment3);
            this.GtkLabel7 = new global::Gtk.Label();
            this.GtkLabel7.Name = "GtkLabel7";
            this.GtkLabel7.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Overview of the callers</b>");
            this.GtkLabel7.UseMarkup = true;
            this.frame5.LabelWidget = this.GtkLabel7;
            this.hbox2.Add(this.frame5);
            global::Gtk.Box.BoxChild w68 = ((global::Gtk.Box.BoxChild)(this.hbox2[this.frame5]));
            w68.PackType = global::Gtk.PackType.End;
            w68.Position = 2;
            this.vbox2.Add(this.hbox2);
            global::Gtk.Box.BoxChild w69 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.hbox2]));
            w69.Position = 0;
            w69.Expand = false;
            w69.Fill = false;
            // Container child vbox2.Gtk.Box+BoxChild
            this.label11 = new global::Gtk.Label();
            this.label11.Name = "label11";
            this.label11.Xalign = 0F;
            this.label11.LabelProp = global::Mono.Unix.Catalog.GetString("<small>(*) corresponds to the most critical configuration in which the kernel was launched</small>\n\n<small>(**) Note that the occupancy calculation also takes the number of blocks and SMs into account. The values may therefore differ from NVIDIA Compute Profiler.</small>");
            this.label11.UseMarkup = true;
            this.vbox2.Add(this.label11);
            global::Gtk.Box.BoxChild w70 = ((global::Gtk.Box.BoxChild)(this.vbox2[this.label11]));
            w70.Position = 1;
            w70.Expand = false;
            w70.Fill = false;
            this.GtkAlignment.Add(this.vbox2);
            this.frameKernelInformation.Add(this.GtkAlignment);
            this.GtkLabel = new global::Gtk.Label();
            this.GtkLabel.Name = "GtkLabel";
            this.GtkLabel.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Kernel information</b>");
            this.GtkLabel.UseMarkup = true;
            this.frameKernelInformation.LabelWidget = this.GtkLabel;
            this.mainVBox.Add(this.frameKernelInformation);
            global::Gtk.Box.BoxChild w73 = ((global::Gtk.Box.BoxChild)(this.mainVBox[this.frameKernelInformation]));
            w73.Position = 1;
            w73.Expand = false;
            w73.Fill = false;
            // Container child mainVBox.Gtk.Box+BoxChild
            this.hbox1 = new global::Gtk.HBox();
            this.hbox1.Name = "hbox1";
            this.hbox1.Spacing = 6;
            // Container child hbox1.Gtk.Box+BoxChild
            this.frameOccupThreads = new global::Gtk.Frame();
            this.frameOccupThreads.Name = "frameOccupThreads";
            this.frameOccupThreads.BorderWidth = ((uint)(5));
            // Container child frameOccupThreads.Gtk.Container+ContainerChild
            this.boxOccupThreads = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.boxOccupThreads.Name = "boxOccupThreads";
            this.boxOccupThreads.LeftPadding = ((uint)(12));
            this.frameOccupThreads.Add(this.boxOccupThreads);
            this.GtkLabel1 = new global::Gtk.Label();
            this.GtkLabel1.Name = "GtkLabel1";
            this.GtkLabel1.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Occupancy as function of # threads</b>");
            this.GtkLabel1.UseMarkup = true;
            this.frameOccupThreads.LabelWidget = this.GtkLabel1;
            this.hbox1.Add(this.frameOccupThreads);
            global::Gtk.Box.BoxChild w75 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.frameOccupThreads]));
            w75.Position = 0;
            w75.Expand = false;
            w75.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            this.frameOccupRegisters = new global::Gtk.Frame();
            this.frameOccupRegisters.Name = "frameOccupRegisters";
            this.frameOccupRegisters.BorderWidth = ((uint)(5));
            // Container child frameOccupRegisters.Gtk.Container+ContainerChild
            this.boxOccupRegisters = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.boxOccupRegisters.Name = "boxOccupRegisters";
            this.boxOccupRegisters.LeftPadding = ((uint)(12));
            this.frameOccupRegisters.Add(this.boxOccupRegisters);
            this.GtkLabel2 = new global::Gtk.Label();
            this.GtkLabel2.Name = "GtkLabel2";
            this.GtkLabel2.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Occupancy as function of # registers</b>");
            this.GtkLabel2.UseMarkup = true;
            this.frameOccupRegisters.LabelWidget = this.GtkLabel2;
            this.hbox1.Add(this.frameOccupRegisters);
            global::Gtk.Box.BoxChild w77 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.frameOccupRegisters]));
            w77.Position = 1;
            w77.Expand = false;
            w77.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            this.frameOccupSharedMem = new global::Gtk.Frame();
            this.frameOccupSharedMem.Name = "frameOccupSharedMem";
            this.frameOccupSharedMem.BorderWidth = ((uint)(5));
            // Container child frameOccupSharedMem.Gtk.Container+ContainerChild
            this.boxOccupSharedMem = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.boxOccupSharedMem.Name = "boxOccupSharedMem";
            this.boxOccupSharedMem.LeftPadding = ((uint)(12));
            this.frameOccupSharedMem.Add(this.boxOccupSharedMem);
            this.GtkLabel3 = new global::Gtk.Label();
            this.GtkLabel3.Name = "GtkLabel3";
            this.GtkLabel3.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Occupancy as function of shared memory</b>");
            this.GtkLabel3.UseMarkup = true;
            this.frameOccupSharedMem.LabelWidget = this.GtkLabel3;
            this.hbox1.Add(this.frameOccupSharedMem);
            global::Gtk.Box.BoxChild w79 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.frameOccupSharedMem]));
            w79.Position = 2;
            w79.Expand = false;
            w79.Fill = false;
            // Container child hbox1.Gtk.Box+BoxChild
            this.frameOccupBlocks = new global::Gtk.Frame();
            this.frameOccupBlocks.Name = "frameOccupBlocks";
            this.frameOccupBlocks.BorderWidth = ((uint)(5));
            // Container child frameOccupBlocks.Gtk.Container+ContainerChild
            this.boxOccupBlocks = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.boxOccupBlocks.Name = "boxOccupBlocks";
            this.boxOccupBlocks.LeftPadding = ((uint)(12));
            this.frameOccupBlocks.Add(this.boxOccupBlocks);
            this.GtkLabel14 = new global::Gtk.Label();
            this.GtkLabel14.Name = "GtkLabel14";
            this.GtkLabel14.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Occupancy as function of # blocks</b>");
            this.GtkLabel14.UseMarkup = true;
            this.frameOccupBlocks.LabelWidget = this.GtkLabel14;
            this.hbox1.Add(this.frameOccupBlocks);
            global::Gtk.Box.BoxChild w81 = ((global::Gtk.Box.BoxChild)(this.hbox1[this.frameOccupBlocks]));
            w81.Position = 3;
            w81.Expand = false;
            w81.Fill = false;
            this.mainVBox.Add(this.hbox1);
            global::Gtk.Box.BoxChild w82 = ((global::Gtk.Box.BoxChild)(this.mainVBox[this.hbox1]));
            w82.Position = 2;
            // Container child mainVBox.Gtk.Box+BoxChild
            this.frameKernelAnalysis = new global::Gtk.Frame();
            this.frameKernelAnalysis.Name = "frameKernelAnalysis";
            // Container child frameKernelAnalysis.Gtk.Container+ContainerChild
            this.GtkAlignment4 = new global::Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment4.Name = "GtkAlignment4";
            this.GtkAlignment4.LeftPadding = ((uint)(12));
            // Container child GtkAlignment4.Gtk.Container+ContainerChild
            this.kernelAnalysisVBox = new global::Gtk.VBox();
            this.kernelAnalysisVBox.Name = "kernelAnalysisVBox";
            this.kernelAnalysisVBox.Spacing = 6;
            // Container child kernelAnalysisVBox.Gtk.Box+BoxChild
            this.hbox7 = new global::Gtk.HBox();
            this.hbox7.Name = "hbox7";
            this.hbox7.Spacing = 6;
            this.hbox7.BorderWidth = ((uint)(6));
            // Container child hbox7.Gtk.Box+BoxChild
            this.label1 = new global::Gtk.Label();
            this.label1.Name = "label1";
            this.label1.LabelProp = global::Mono.Unix.Catalog.GetString("Perform detailed kernel analysis:");
            this.hbox7.Add(this.label1);
            global::Gtk.Box.BoxChild w83 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.label1]));
            w83.Position = 0;
            w83.Expand = false;
            w83.Fill = false;
            // Container child hbox7.Gtk.Box+BoxChild
            this.btPerformKernelAnalysis = new global::Gtk.Button();
            this.btPerformKernelAnalysis.TooltipMarkup = "Performs detailed kernel analysis for the selected launch configuration of this kernel. This involves executing the program once, with the profiler attached the selected kernel launch. Hardware metrics will be collected using the kernel run. Note that may cause the program to slowdown, this is normal.";
            this.btPerformKernelAnalysis.CanFocus = true;
            this.btPerformKernelAnalysis.Name = "btPerformKernelAnalysis";
            this.btPerformKernelAnalysis.UseUnderline = true;
            this.btPerformKernelAnalysis.Label = global::Mono.Unix.Catalog.GetString("Single launch configuration");
            this.hbox7.Add(this.btPerformKernelAnalysis);
            global::Gtk.Box.BoxChild w84 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.btPerformKernelAnalysis]));
            w84.Position = 1;
            w84.Expand = false;
            w84.Fill = false;
            // Container child hbox7.Gtk.Box+BoxChild
            this.btPerformKernelAnalysisAllLaunchConfig = new global::Gtk.Button();
            this.btPerformKernelAnalysisAllLaunchConfig.TooltipMarkup = "Performs detailed kernel analysis for all launch configuration of this kernel. This involves executing the program once, with the profiler attached the selected kernel launch. Hardware metrics will be collected using the kernel run. Note that may cause the program to slowdown, this is normal.";
            this.btPerformKernelAnalysisAllLaunchConfig.CanFocus = true;
            this.btPerformKernelAnalysisAllLaunchConfig.Name = "btPerformKernelAnalysisAllLaunchConfig";
            this.btPerformKernelAnalysisAllLaunchConfig.UseUnderline = true;
            this.btPerformKernelAnalysisAllLaunchConfig.Label = global::Mono.Unix.Catalog.GetString("All launch configurations");
            this.hbox7.Add(this.btPerformKernelAnalysisAllLaunchConfig);
            global::Gtk.Box.BoxChild w85 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.btPerformKernelAnalysisAllLaunchConfig]));
            w85.Position = 2;
            w85.Expand = false;
            w85.Fill = false;
            // Container child hbox7.Gtk.Box+BoxChild
            this.btViewSASSAssemblyCode = new global::Gtk.Button();
            this.btViewSASSAssemblyCode.TooltipMarkup = "Performs detailed kernel analysis for all launch configuration of this kernel. This involves executing the program once, with the profiler attached the selected kernel launch. Hardware metrics will be collected using the kernel run. Note that may cause the program to slowdown, this is normal.";
            this.btViewSASSAssemblyCode.CanFocus = true;
            this.btViewSASSAssemblyCode.Name = "btViewSASSAssemblyCode";
            this.btViewSASSAssemblyCode.UseUnderline = true;
            this.btViewSASSAssemblyCode.Label = global::Mono.Unix.Catalog.GetString("View SASS assembly code");
            this.hbox7.Add(this.btViewSASSAssemblyCode);
            global::Gtk.Box.BoxChild w86 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.btViewSASSAssemblyCode]));
            w86.Position = 3;
            w86.Expand = false;
            w86.Fill = false;
            // Container child hbox7.Gtk.Box+BoxChild
            this.btSelectKernelMetrics = new global::Gtk.Button();
            this.btSelectKernelMetrics.TooltipMarkup = "Performs detailed kernel analysis for all launch configuration of this kernel. This involves executing the program once, with the profiler attached the selected kernel launch. Hardware metrics will be collected using the kernel run. Note that may cause the program to slowdown, this is normal.";
            this.btSelectKernelMetrics.CanFocus = true;
            this.btSelectKernelMetrics.Name = "btSelectKernelMetrics";
            this.btSelectKernelMetrics.UseUnderline = true;
            this.btSelectKernelMetrics.Label = global::Mono.Unix.Catalog.GetString("Select additional kernel metrics");
            this.hbox7.Add(this.btSelectKernelMetrics);
            global::Gtk.Box.BoxChild w87 = ((global::Gtk.Box.BoxChild)(this.hbox7[this.btSelectKernelMetrics]));
            w87.Position = 4;
            w87.Expand = false;
            w87.Fill = false;
            this.kernelAnalysisVBox.Add(this.hbox7);
            global::Gtk.Box.BoxChild w88 = ((global::Gtk.Box.BoxChild)(this.kernelAnalysisVBox[this.hbox7]));
            w88.Position = 0;
            w88.Expand = false;
            w88.Fill = false;
            this.GtkAlignment4.Add(this.kernelAnalysisVBox);
            this.frameKernelAnalysis.Add(this.GtkAlignment4);
            this.GtkLabel13 = new global::Gtk.Label();
            this.GtkLabel13.Name = "GtkLabel13";
            this.GtkLabel13.LabelProp = global::Mono.Unix.Catalog.GetString("<b>Kernel analysis</b>");
            this.GtkLabel13.UseMarkup = true;
            this.frameKernelAnalysis.LabelWidget = this.GtkLabel13;
            this.mainVBox.Add(this.frameKernelAnalysis);
            global::Gtk.Box.BoxChild w91 = ((global::Gtk.Box.BoxChild)(this.mainVBox[this.frameKernelAnalysis]));
            w91.Position = 3;
            w91.Expand = false;
            w91.Fill = false;
            w1.Add(this.mainVBox);
            this.sw.Add(w1);
            this.Add(this.sw);
            // ShowAll makes every child visible once. The Hide calls below then hide the occupancy
            // and analysis frames again.
            if ((this.Child != null))
            {
                this.Child.ShowAll();
            }
            // These frames are hidden after ShowAll. They become visible only when GPU data is
            // available.
            this.frameOccupThreads.Hide();
            this.frameOccupRegisters.Hide();
            this.frameOccupSharedMem.Hide();
            this.frameOccupBlocks.Hide();
            this.frameKernelAnalysis.Hide();
            // The widget itself is left hidden, so whatever adds it has to show it.
            this.Hide();
        }

        /// <summary>
        /// One table row for one launch configuration, with its aggregated timings and occupancy
        /// estimate. metricValues is filled after a kernel analysis.
        /// </summary>
        public class KernelConfigurationEntry : TreeNode, IColumnText
        {
            /// <summary>
            /// launchDims is the grouping key. FindLaunchConfiguration uses it to match profiler
            /// results back to rows.
            /// </summary>
            public readonly LaunchDims launchDims;
            /// <summary>
            /// All durations use the unit of the events' duration fields. They are formatted with
            /// Misc.FormatTime for display and multiplied by 1e-7 for the plot.
            /// </summary>
            public readonly long totalDuration;
            public readonly long avgDuration;
            public readonly long minDuration;
            public readonly long maxDuration;
            public readonly int count;
            public readonly string device;
            /// <summary>
            /// For CPU rows this is a default OccupancyParameters, because the constructor passes
            /// default for it.
            /// </summary>
            public readonly ProfilerPad.OccupancyParameters occupancy;
            /// <summary>
            /// These are the representative events. Only the one matching node.gpuMode is filled,
            /// with the group's first launch, and the other is left default.
            /// </summary>
            public readonly ProfilerGPUEvent gpuEvent;
            public readonly ProfilerCPUEvent cpuEvent;
            /// <summary>
            /// 1-based position in the sorted configuration list. It is set by the constructor of
            /// the widget, not by this class.
            /// </summary>
            public int index;
            /// <summary>
            /// Replaced in KernelAnalysis_OnEndProfile when the profiler returns values for this
            /// configuration. It starts empty, so lookups fail before any analysis.
            /// </summary>
            public IDictionary<string, MetricValue> metricValues = new Dictionary<string, MetricValue>();
            
            /// <summary>
            /// The constructor does not set index. The widget constructor assigns it after sorting.
            /// </summary>
            public KernelConfigurationEntry(LaunchDims launchDims, 
                                            string device, 
                                            long totalDuration, 
                                            long avgDuration, 
                                            long minDuration,
                                            long maxDuration,
                                            int count,
                                            ProfilerGPUEvent gpuEvent,
                                            ProfilerCPUEvent cpuEvent,
                                            ProfilerPad.OccupancyParameters occupancy)
            {
                this.launchDims = launchDims;
                this.device = device;
                this.totalDuration = totalDuration;
                this.minDuration = minDuration;
                this.maxDuration = maxDuration;
                this.avgDuration = avgDuration;
                this.count = count;                
                this.occupancy = occupancy;
                this.gpuEvent = gpuEvent;
                this.cpuEvent = cpuEvent;
            }            

            /// <summary>
            /// Returns plain text for columns 0 to 12 and Pango markup for column 13. Any other
            /// index gives an empty string.
            /// </summary>
            public string GetColumnText(int columnIndex)
            {
                string columnText = string.Empty;
                switch (columnIndex)
                {
                    case 0:
                        columnText = this.index.ToString();
                        break;
                    case 1:
                        columnText = launchDims.moduleName;
                        break;
                    case 2:
                        // The kernel name is demangled in full each time the cell is drawn.
                        columnText = CxxDemangler.CxxDemangler.Demangle(launchDims.kernelName, full: true);
                        break;
                    case 3:
                        columnText = device;
                        break;
                    case 4:
                        columnText = count.ToString();
                        break;
                    case 5:
                        columnText = Misc.FormatTime(totalDuration);
                        break;
                    case 6:
                        columnText = Misc.FormatTime(avgDuration);
                        break;
                    case 7:
                        columnText = Misc.FormatTime(minDuration);
                        break;
                    case 8:
                        columnText = Misc.FormatTime(maxDuration);
                        break;
                    case 9:
                        columnText = launchDims.NumThreads.ToString();
                        break;
                    case 10:
                        columnText = launchDims.DataSizeString;
                        break;
                    case 11:
                        columnText = launchDims.GridSizeString;
                        break;
                    case 12:
                        columnText = launchDims.BlockSizeString;
                        break;
                    case 13:
                        // Returns Pango markup. The cell renderer leaves this column unescaped.
                        columnText = string.Format(occupancy.occupancy <= 50 ? @"<span color=""red"">{0:0.0}%</span>" : "{0:0.0}%", occupancy.occupancy);
                        break;
                }

                return columnText;
            }
        }

        /// <summary>
        /// A flat list row for one kernel buffer dependency, shown in the parameter NodeView.
        /// </summary>
        [TreeNode(ListOnly = true)]
        class DependencyNode : TreeNode, IColumnText
        {
            /// <summary>
            /// The TreeNodeValue column numbers are what the NodeView attribute bindings in the
            /// constructor read. Column 0 holds an int, which is why RowActivated can cast it to
            /// int.
            /// </summary>
            [TreeNodeValue(Column = 0)]
            public int oid;

            [TreeNodeValue(Column = 1)]
            public string readWriteMode;

            [TreeNodeValue(Column = 2)]
            public string memSize;

            public DependencyNode(int oid, string readWriteMode, string memSize)
            {
                this.oid = oid;
                this.readWriteMode = readWriteMode;
                this.memSize = memSize;
            }

            /// <summary>
            /// Mirrors the three TreeNodeValue columns as text. Any other column gives an empty
            /// string.
            /// </summary>
            public string GetColumnText (int col)
            {
                switch (col)
                {
                     // Oid column
                    case 0:
                        return oid.ToString();
                    // Mode column
                    case 1:
                        return readWriteMode;
                    // Memory size column
                    case 2:
                        return memSize;
                    default:
                        return string.Empty;
                }
            } 
        }

        /// <summary>
        /// One caller row: a program line that launched the selected configuration, with its call
        /// count and time.
        /// </summary>
        public class KernelCallerEntry : TreeNode, IColumnText
        {
            /// <summary>
            /// program and lineNumber together are the grouping key. A double click on the row
            /// opens program.source_filename at lineNumber.
            /// </summary>
            public readonly CompiledProgram program;
            public readonly LineNumberRange lineNumber;
            public readonly int numCalls;
            /// <summary>
            /// The share is duration divided by the configuration's total duration, computed once
            /// in the constructor.
            /// </summary>
            public readonly double executionTimeShare;
            public readonly long duration;

            public KernelCallerEntry(CompiledProgram program, LineNumberRange lineNumber, int numCalls, long duration, long totalDuration)
            {
                this.program = program;
                this.lineNumber = lineNumber;
                this.numCalls = numCalls;
                this.duration = duration;
                // The share is a fraction of the configuration total. Column 3 shows it as a
                // percentage, for example 0.25 becomes 25.0%.
                this.executionTimeShare = (double) duration/(double) totalDuration;
            }

            /// <summary>
            /// Column 3 turns the share into a percentage with one decimal, and column 4 formats
            /// the summed duration.
            /// </summary>
            public string GetColumnText(int index)
            {
                string columnText = string.Empty;
                switch (index)
                {
                    case 0:
                        // Column 0 shows the program's module name rather than its file name.
                        columnText = program.module_name;
                        break;
                    case 1:
                        columnText = lineNumber.ToString();
                        break;
                    case 2:
                        columnText = numCalls.ToString();
                        break;
                    case 3:
                        columnText = string.Format("{0:0.0}%", 100*executionTimeShare);
                        break;
                    case 4:
                        columnText = Misc.FormatTime(duration);
                        break;
                }

                return columnText;
            }
        }
	}
}
