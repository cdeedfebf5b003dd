/*
 * Shows GPU kernel profiling results as a GTK panel built from an embedded XML layout and an
 * embedded guidelines script. The constructor loads both resources and `Init` records the profiler
 * type and device limits. `InitGUI` compiles the script and runs it with the measured metric
 * values and occupancy figures as local variables, then builds or refreshes widgets. Each
 * value-showing widget is tied through a `GUIBinding` to a metric name, expression or script
 * function. On later calls with the same custom metrics, the existing bindings are re-evaluated
 * instead of rebuilding the widget tree.
 */
using System.IO;
using System;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using Gtk;
using Cairo;
using Gdk;
using CUPTI;

using Quasar.Computations;
using static Quasar.Computations.CoreUtils;
using Quasar.Spectroscope;
using Quasar.Profiler;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Interpreter;
using Quasar.Runtime.GUI.Widgets;
using static Quasar.Runtime.GUI.Plot;
using Quasar.Runtime.GUI.Drawing;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.Core;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;
using static Quasar.Profiler.ExtendedProfiler;

namespace Quasar.Redshift.GUI.Widgets
{

/// <summary>
/// Vertical box that holds the whole metrics report; its children are replaced or refreshed by
/// `InitGUI`.
/// </summary>
public class ProfilerKernelMetricsWidget : VBox
{
	/// <summary>
	/// Loads the XML layout and script text eagerly, so `Metrics` can be read before any
	/// measurement exists.
	/// </summary>
	public ProfilerKernelMetricsWidget() : base(false, 5)
	{
		this.BorderWidth = vboxBorderWidth;
		
		SetupProfiler("Quasar.Redshift.Resources.KernelMetrics.xml",
		              "Quasar.Redshift.Resources.ProfilingGuidelines.q");
	}
	
	/// <summary>
	/// Must run before `InitGUI`, because the flags and device values set here are copied into the
	/// script's local scope there. A device that is not CUDA keeps the default warp size and SM
	/// count of 32.
	/// </summary>
	public void Init(IKernelMetricProfiler profiler, DeviceInformation deviceInfo)
	{
		if (profiler is PerfWorksKernelMetricProfiler) {
			this.isPerfWorksProfiler = true;
			this.chipName = ((PerfWorksKernelMetricProfiler)profiler).ChipName;
		}
		else {
			this.isPerfWorksProfiler = false;
		}
		
		if (deviceInfo is CUDADeviceInformation) {
			var cudaDevInfo = (CUDADeviceInformation)deviceInfo;
				
			this.warpSize = cudaDevInfo.warpSize;
			this.numSM = cudaDevInfo.numStreamingProcessors;
		}
	}
	
	/// <summary>
	/// Tells the caller which counters to collect: the `v2name` list for a PerfWorks profiler,
	/// otherwise the `name` list from the layout.
	/// </summary>
	public string[] Metrics
	{
		get {
			return isPerfWorksProfiler ? v2metrics : metrics;
		}
	}
	
	/// <summary>
	/// Last set of measurements passed to `InitGUI`. Formula bindings read its count to decide
	/// whether anything was measured at all.
	/// </summary>
	public IDictionary<string, MetricValue> metricValues { get; private set; }

	/// <summary>
	/// Recomputes every displayed value from a new measurement set. It compiles the guidelines
	/// script, binds metrics, device and occupancy values into a fresh local context, runs the
	/// script, and then either rebuilds the widget tree or updates the existing bindings. It
	/// returns without changes when no computation engine is available.
	/// </summary>
	public void InitGUI(IDictionary<string, MetricValue> metricValues, CustomMetric[] customMetrics,
		ProfilerPad.OccupancyParameters occupancyParameters)
	{
		// Compared before the field is overwritten below. A different custom metric list changes
		// the XML table, so the widgets must be rebuilt rather than refreshed.
		bool recreateGUI = !this.customMetrics.SequenceEqual(customMetrics);
		
		this.metricValues = metricValues;
		this.customMetrics = customMetrics;

		// Prefers the engine of the current debugger session and otherwise falls back to the CPU
		// manager's engine.
		var debugger = RedshiftCore.Debugger.GetCurrentSession() as Debugger;
		
		// Get computation engine
		var engine = (debugger != null ? debugger.ComputationEngine : null) ??
			Computations.CPU.CpuMgr.Engine ?? null;

		if (engine == null)
			// No computation engine
			return;
		
		var stack = engine.EvaluationStack;
		int initialStackCount = stack.Count;
		
		var stringWriter = new StringWriter();
		
		// Phase 1: Compile metric profiling program
		CompiledProgram profilingGuidelinesScript;

		// Only the front phases of the compiler run. The result is interpreted directly, so later
		// compilation phases are skipped.
		var compilerPars = new CompilerSettings {
			typeEnvironment = new TypeEnvironment(),
			SkipPhaseII = true,
			SkipPhaseIIIandIV = true
		};
		
		using (var compiler = new Compiler.Compiler(compilerPars, stringWriter)) {
			profilingGuidelinesScript = compiler.CompileString(profilingGuidelinesFileContent);
		}
		
		// Phase 2: Create direct interpreter with a local scope filled in with
		//          previously collected metric measurement values
		using (var interpreter = new DirectInterpreter(profilingGuidelinesScript, engine,
				initCoreLibrary: true, hasPrivateEngine: false))
		{
			// Non-global scope that holds every measured value as a double under its raw metric
			// name, plus the device and occupancy inputs below. Expressions evaluated later in
			// this method resolve names here.
			var localContext = new DirectInterpreter.Context(interpreter, isGlobalContext: false);
			
			foreach (var pair in metricValues) {
				localContext[pair.Key] = Convert.ToDouble(pair.Value.value);
			}
			
			// Swaps in `stringWriter` as the `TextWriter` in slot 6 and empties it. The `finally`
			// block restores the saved writer, so the swap lasts only for this run. The
			// eval-function labels and script bindings read their text from `stringWriter`.
			var savedWriter = RuntimeSystem.GetThreadPoolObj<TextWriter>(6);
			RuntimeSystem.SetThreadPoolObj<TextWriter>(6, stringWriter);
			stringWriter.GetStringBuilder().Clear();
			
			localContext["warp_size"] = warpSize;
			localContext["num_sm"] = numSM;
			localContext["perf_works"] = isPerfWorksProfiler;
			localContext["chip_name"] = chipName;
			
			// Copies every occupancy figure under a fixed snake_case name. The guidelines script
			// and the layout formulas refer to these names, so renaming one breaks the expressions
			// that use it.
			localContext["shared_mem_bytes"] = occupancyParameters.sharedMemBytes;
			localContext["register_count"] = occupancyParameters.registerCount;
			localContext["num_threads_per_block"] = occupancyParameters.numThreads;
			localContext["num_warps_requested"] = occupancyParameters.numWarpsRequested;
			localContext["num_warps_assigned"] = occupancyParameters.numWarpsAssigned;
			localContext["mp_warp_limit"] = occupancyParameters.mpWarpLimit;
			localContext["register_warp_limit"] = occupancyParameters.registerWarpLimit;
			localContext["sharedmem_warp_limit"] = occupancyParameters.sharedMemWarpLimit;
			localContext["blocklimit_warps"] = occupancyParameters.blockLimitWarps;
			localContext["blocklimit_registers"] = occupancyParameters.blockLimitRegisters;
			localContext["max_blocks_per_sm"] = occupancyParameters.maxBlocksPerSM;
			localContext["max_blocks"] = occupancyParameters.maxBlocks;
			localContext["max_blocks_inf_datadims"] = occupancyParameters.maxBlocksInfDataDims;
			
			try {
				// The context is pushed before `Run` so the script sees the bound values. The
				// matching pop in `finally` runs even when the script throws.
				interpreter.PushContext(localContext);
				interpreter.Run();

				// PerfWorks counters arrive under their `v2name`. These are copied to the layout
				// `name` and multiplied by `v2scale`; for example, a raw 0.25 with `v2scale` 100
				// becomes 25. The copies are made after `Run`, so the GUI expressions below see
				// them but the script's top-level code does not.
				if (isPerfWorksProfiler) {
					foreach (XmlElement element in xmlDoc.SelectNodes("//metric[string(@v2name)]").OfType<XmlElement>()) {
						string name = element.GetAttribute("name");
						string v2name = element.GetAttribute("v2name");
						
						// Bind metric variable
						MetricValue value;
						if (metricValues.TryGetValue(v2name, out value)) {
							localContext[name] = Convert.ToDouble(value.value) * GetScaleV2(element);
						}
					}
					
					// Derived metrics: each `v2expr` is evaluated in the current context and
					// stored under the element's `name`. A failing expression leaves the name
					// unbound, and the control for it then shows N/A.
					foreach (XmlElement element in xmlDoc.SelectNodes("//metric[string(@v2expr)]").OfType<XmlElement>()) {
						string name = element.GetAttribute("name");
						string v2expr = element.GetAttribute("v2expr");
						
						var postFixExpr = ExpressionCompiler.CompileExpression(v2expr);
						
						try {
							interpreter.EvaluateExpression(postFixExpr);
							var val = interpreter.Engine.EvaluationStack.PopValue();
							localContext[name] = val.ToDouble() * GetScaleV2(element);
						}
						catch (Exception) {
						}
					}
				}
				
				// Custom metrics
				{
					// Removes any table left beside `custom_metrics` by an earlier call before
					// inserting a new one, so repeated calls never stack duplicate tables in the
					// shared `xmlDoc`.
					XmlElement customMetricsTag = (XmlElement)xmlDoc.SelectSingleNode("//custom_metrics");
					
					if (customMetricsTag != null && customMetricsTag.NextSibling is XmlElement && ((XmlElement)customMetricsTag.NextSibling).Name == "table")
						customMetricsTag.ParentNode.RemoveChild(customMetricsTag.NextSibling);
					
					// Builds one row per custom metric: a text cell with the original name and a
					// metric cell. The metric cell's variable name has dots replaced by
					// underscores, for example "a.b" becomes "a_b". Its `v2name` keeps the
					// original spelling used as the key in `metricValues`.
					if (customMetricsTag != null && customMetrics.Length > 0) {
						XmlElement table = xmlDoc.CreateElement("table");
						
						foreach (var customMetric in customMetrics) {
							string name = customMetric.name.Replace('.', '_');
							
							XmlElement row = xmlDoc.CreateElement("tr");
							table.AppendChild(row);
						
							XmlElement cell0 = xmlDoc.CreateElement("td");
							cell0.InnerText = customMetric.name;
							row.AppendChild(cell0);
						
							XmlElement cell1 = xmlDoc.CreateElement("td");
							row.AppendChild(cell1);
							
							XmlElement customMetricElem = xmlDoc.CreateElement("metric");
							cell1.AppendChild(customMetricElem);
							customMetricElem.SetAttribute("name", name);
							customMetricElem.SetAttribute("v2name", customMetric.name);
							customMetricElem.SetAttribute("type", customMetric.kind);
							
							MetricValue value;
							if (metricValues.TryGetValue(customMetric.name, out value)) {
								localContext[name] = Convert.ToDouble(value.value);
							}
						}
						
						customMetricsTag.ParentNode.InsertAfter(table, customMetricsTag);
					}
				}
			
				// A full rebuild happens on the first call, when no bindings exist yet, or when
				// the custom metrics changed. Otherwise each existing binding is re-evaluated in
				// place against the new context.
				if (guiBindings.Count == 0 || recreateGUI) {
					recreateGUI = false;
					GtkExtensions.Clear(this);
					InitGUI(this, (XmlElement)xmlDoc.SelectSingleNode("redshift/kernel-metrics"), interpreter, stringWriter);
				}
				else {
					foreach (var binding in guiBindings) {
						UpdateBinding(binding, interpreter, stringWriter);
					}
				}
			}
			finally {
				interpreter.PopContext();
				RuntimeSystem.SetThreadPoolObj<TextWriter>(6, savedWriter);
			}
		}

		// Shows the panel. The new child widgets were shown one by one as they were created.
		Show();
	}

	/// <summary>
	/// Parses the layout once. It collects each distinct `name` and each distinct non-empty
	/// `v2name` of every `&lt;metric&gt;` under `redshift/kernel-metrics`, and keeps the script as
	/// text so it is recompiled on every `InitGUI`.
	/// </summary>
	private void SetupProfiler(string kernelMetricsFile, string profilingGuidelinesFile)
	{
		xmlDoc = new XmlDocument();
		xmlDoc.LoadXml(ResourceManager.GetText(typeof(ResourceManager), kernelMetricsFile));
		
		metrics = xmlDoc.SelectNodes("redshift/kernel-metrics//metric").Cast<XmlElement>()
			.Select(el => el.GetAttribute("name")).Distinct().ToArray();
		
		v2metrics = xmlDoc.SelectNodes("redshift/kernel-metrics//metric").Cast<XmlElement>()
			.Select(el => el.GetAttribute("v2name")).Where(el => !string.IsNullOrEmpty(el))
			.Distinct().ToArray();
		
		profilingGuidelinesFileContent =  ResourceManager.GetText(typeof(ResourceManager), profilingGuidelinesFile);
	}

	/// <summary>
	/// Metric reads a variable from the local context, Formula evaluates an expression, and Script
	/// re-runs a named script function and shows its printed output.
	/// </summary>
	private enum BindingTypes
	{
		Metric,
		Formula,
		Script
	}
	
	/// <summary>
	/// Links one widget to its source and to the delegate that pushes a new value into it. The
	/// entries are kept in `guiBindings` and replayed by `UpdateBinding`.
	/// </summary>
	class GUIBinding
	{
		public Widget widget;
		public string metricName;
		public string formula;
		
		public BindingTypes bindingType;
		public UpdateControlDelegate updateControl;
		public UpdatScriptDelegate updateScript;
	}
	
	/// <summary>
	/// Per-image state shared by the draw and destroy handlers of one `img` element. The Cairo
	/// surface is made lazily from the bitmap on first draw.
	/// </summary>
	private sealed class ImagePackage
	{
		public Cairo.Surface imageSurf;
		public Gdk.Pixbuf bitmap;
		public PrintableDrawingArea drawingWidget;
		public XmlElement imgNode;
		public List<Widget[]> labels;
	}
	
	/// <summary>
	/// Walks the layout element by element and appends widgets to `container`. It recurses for
	/// `if`, `group` and `box`. Every bound control registers a binding as it is created, so the
	/// walk also fills `guiBindings` with initial values.
	/// </summary>
	void InitGUI(VBox container, XmlElement guiNode, DirectInterpreter interpreter, StringWriter interpreterOutput)
	{
		foreach (var group in guiNode.ChildNodes.OfType<XmlElement>()) {
			switch (group.Name) {
			// A true condition inlines its children into the same container. A false one, or an
			// expression that throws, adds nothing.
			case "if":
				string testExpr = group.GetAttribute("test");
				if (EvaluateCondition(interpreter, testExpr)) {
					InitGUI(container, group, interpreter, interpreterOutput);
				}
				break;
			case "group":
				// The separator goes only between groups, never above the first child of a
				// container.
				if (container.Children.Any()) {
					HSeparator separator = new HSeparator();
					separator.Show();
					container.Add(separator);
				}
				
				Expander expander = new Expander(string.Format("<span color=\"blue\">{0}</span>", group.GetAttribute("name")));
					expander.UseMarkup = true;
					expander.Expanded = true;
				VBox tableBox = new VBox { BorderWidth = vboxBorderWidth };
				expander.Add(tableBox);
				tableBox.Show();
				expander.Show();
				container.PackStart(expander, false, false, 2);
				InitGUI(tableBox, group, interpreter, interpreterOutput);
				break;
			case "header":
				Label header = new Label();
					header.Markup = string.Format("<b>{0}</b>", group.GetAttribute("name"));
					header.Xalign = 0;
					header.UseUnderline = false;
					header.Show();
				container.PackStart(header, false, false, 10);
				break;
			// The table gets one spare column beyond the widest row; for example, rows with 2 and
			// 3 cells give a table of 4 columns. Cells fill from the left, and shorter rows leave
			// the trailing slots empty.
			case "table":
				var rows = group.ChildNodes.OfType<XmlElement>().Where(el => el.Name == "tr").ToArray();
				int numCols = rows.Max(el => el.ChildNodes.OfType<XmlElement>().Where(el2 => el2.Name == "td").Count());
				
				Table table = new Table((uint)rows.Length, (uint)(numCols + 1), false);
					table.RowSpacing = 3;
					table.ColumnSpacing = 25;
					table.Show();
				
				// Ten horizontal size groups are created once and shared by every table. Column j
				// of every table joins group j, so the first ten columns line up across tables,
				// and columns beyond the tenth are not aligned.
				if (sizeGroup == null) {
					sizeGroup = new SizeGroup[10];
					for (int j = 0; j < sizeGroup.Length; j++) {
						sizeGroup[j] = new SizeGroup(SizeGroupMode.Horizontal);
					}
				}

				container.PackStart(table, false, false, 10);
				
				for (uint i = 0; i < rows.Length; i++)
				{
					var row = rows[i];
					var cols = row.ChildNodes.OfType<XmlElement>().Where(el => el.Name == "td").ToArray();
					
					for (uint j = 0; j < cols.Length; j++) {
						var col = cols[j];
						
						// Non-element cell
						if (col.ChildNodes.OfType<XmlElement>().Count() == 0) {
							Label cell = new Label();
							cell.Markup = col.InnerText;
							cell.Xalign = 0;
							cell.UseUnderline = false;
							cell.Show();
							table.Attach(cell, j, j + 1, i, i + 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 0);
							if (j < sizeGroup.Length) {
								sizeGroup[j].AddWidget(cell);
							}
						}
						// Element cell
						else if (col.ChildNodes.OfType<XmlNode>().Count() == 1 && col.ChildNodes.OfType<XmlNode>().First().NodeType == XmlNodeType.Element) {
							foreach (var controlElem in col.ChildNodes.OfType<XmlElement>()) {
								Widget widget = CreateControl(controlElem, false, false, interpreter, interpreterOutput);
								if (widget != null) {
									widget.Show();
									table.Attach(widget, j, j + 1, i, i + 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 0);
									if (j < sizeGroup.Length) {
										sizeGroup[j].AddWidget(widget);
									}
									break;
								}
							}
						}
						// Text and element cell
						else {
							HBox hbox = CreateHBoxForCell(col, false, false, interpreter, interpreterOutput);
							table.Attach(hbox, j, j + 1, i, i + 1, AttachOptions.Fill, AttachOptions.Shrink, 0, 0);
							if (j < sizeGroup.Length) {
								sizeGroup[j].AddWidget(hbox);
							}
						}
					}
				}
				break;
			case "plot":
				PlotWidget plotWidget = new PlotWidget(RendererTypes.Cairo);
				plotWidget.Plot.title = group.SelectSingleNode("title").InnerText;
				plotWidget.Plot.SetMargins(new Cairo.PointD(45, 30));
				
				plotWidget.WidthRequest = 540;
				plotWidget.HeightRequest = 320;
				plotWidget.Show();

				HBox plotHBox = new HBox(false, 0);
					plotHBox.Show();
					plotHBox.PackStart(plotWidget, false, false, 0);

				container.PackStart(plotHBox, false, false, 10);
				
				// Each series takes its points from `value` children and from `if` blocks whose
				// test passes. X positions are the indices 0..n-1, labelled with each point's `x`
				// text.
				foreach (XmlElement serie in group.SelectNodes("series/serie")) {
					var type = (PlotTypes)Enum.Parse(typeof(PlotTypes), serie.GetAttribute("type"), true);
					var values = serie.SelectNodes("*[self::value or self::if]");
					var validValues = values.OfType<XmlElement>().Where(item => item.Name == "value" ||
						(item.Name == "if" && EvaluateCondition(interpreter, item.GetAttribute("test")))).Select(item => item.Name == "if" ? (XmlElement)item.SelectSingleNode("value") : item).ToList();
					
					double[] xvals = new double[validValues.Count];
					double[] yvals = new double[validValues.Count];
					var xticklabel = new string[validValues.Count];
					
					for (int i = 0; i < validValues.Count; i++) {
						xticklabel[i] = validValues[i].SelectSingleNode("x").InnerText;
						xvals[i] = i;
						var yval = validValues[i].SelectSingleNode("y");
						
						// A `y` holding a `formula` or `metric` element gets its value through a
						// binding that writes into `yvals` at a copied index. Any other `y` is
						// parsed as a literal number, and a parse failure leaves 0.
						if (yval.ChildNodes.Count > 0 && yval.ChildNodes[0].Name == "formula") {
							string expr = ((XmlElement)yval.ChildNodes[0]).GetAttribute("expr");
							int index = i;
							BindTo(plotWidget, expr, interpreter, (_widget, _value) => {
								yvals[index] = _value.ToDouble();
							});
							continue;
						}
						
						if (yval.ChildNodes.Count > 0 && yval.ChildNodes[0].Name == "metric") {
							XmlElement metricElem = (XmlElement)yval.ChildNodes[0];
							string name = metricElem.GetAttribute("name");
							// Raw PerfWorks values were already scaled by `v2scale` when bound, so
							// only the older profiler applies `v1scale` here.
							double scale_factor = isPerfWorksProfiler ? 1.0 : GetScaleV1(metricElem);
							int index = i;
							BindTo(plotWidget, name, interpreter, (_widget, _value) => {
								yvals[index] = _value.ToDouble() * scale_factor;
							});
							continue;
						}

						double.TryParse(yval.InnerText, out yvals[i]);
					}

					plotWidget.Plot.Add(new Serie(new Computations.Math.Matrix(xvals, new int[] { 1, xvals.Length }), new Computations.Math.Matrix(yvals, new int[] { 1, yvals.Length })) { Type = type });
					plotWidget.Plot.xtick = new Computations.Math.Matrix(xvals, new int[] { 1, xvals.Length });
					plotWidget.Plot.xticklabel = new Computations.Math.Matrix(xticklabel, new int[] { 1, xticklabel.Length });
					plotWidget.Plot.xticklabelangle = 22;
					plotWidget.Plot.xaxis.label = string.Empty;
					plotWidget.Plot.yaxis.label = string.Empty;
				}
				break;
			case "img":
				var package = new ImagePackage {
					imageSurf = null,
					bitmap = RedshiftCore.Resources.GetBitmap(group.GetAttribute("src")),
					drawingWidget = new PrintableDrawingArea(),
					imgNode = group,
					labels = new System.Collections.Generic.List<Widget[]>()
				};
				
				// For each `label` element, the controls of its children are built now. The draw
				// handler later appends the text of the Label controls to the label's own `text`.
				foreach (XmlElement labelsElem in package.imgNode.SelectNodes("label")) {
					List<Widget> labels = new List<Widget>();
					
					foreach (XmlElement el in labelsElem.OfType<XmlElement>()) {
						Widget l = CreateControl(el, false, false, interpreter, interpreterOutput);
						if (l != null)
							labels.Add(l);
					}
					
					package.labels.Add(labels.ToArray());
				}

				package.drawingWidget.WidthRequest = package.bitmap.Width;
				package.drawingWidget.HeightRequest = package.bitmap.Height;
				package.drawingWidget.OnDraw += (o, _args) => {
					// On first draw the bitmap is turned into a Cairo surface, and the bitmap is
					// disposed once it has been copied.
					Cairo.Context ctx = _args.context;
					
					if (package.imageSurf == null) {
						package.imageSurf = CairoExtensions.CreateSurfaceForPixbuf(ctx, package.bitmap);
						package.bitmap.Dispose();  // we don't need the GDK data any more
					}
					
					// The image is drawn at 80 percent. The scale is also applied to the label
					// positions and font size painted afterwards.
					ctx.Scale(0.8, 0.8);
					ctx.SetSourceSurface(package.imageSurf, 0, 0);
					ctx.Rectangle(0, 0, package.drawingWidget.Allocation.Width, package.drawingWidget.Allocation.Height);
					ctx.Paint();
					
					ctx.SetFontSize(18);
					ctx.SetSourceRGB(0, 0, 0);
					TextExtents ext = ctx.TextExtents("M");
					
					int index = 0;
					foreach (XmlElement labelInfo in package.imgNode.SelectNodes("label")) {
						// `pos` is "x,y" in image coordinates. The text baseline is pushed down by
						// the height of "M" so that y marks the top of the text; for example,
						// "10,20" moves to (10, 20 + height).
						int[] xy = labelInfo.GetAttribute("pos")
							.Split(new char[]{','}).Map<string, int>(int.Parse);
						ctx.MoveTo((double)xy[0], xy[1] + ext.Height);
						
						System.Drawing.Color c = Plot.ParseColorString(labelInfo.GetAttribute("color"));
						ctx.SetSourceRGB((double)c.R / 255.0, (double)c.G / 255.0, (double)c.B / 255.0);
						
						StringBuilder sb = new StringBuilder(labelInfo.GetAttribute("text"));
						// The index matches the order of `SelectNodes("label")`, which is the same
						// order used when the controls were built.
						foreach (Label l in package.labels[index].OfType<Label>()) {
							sb.Append(l.Text);
						}
						
						ctx.ShowText(sb.ToString());
						index++;
					}
				};
				
				package.drawingWidget.Destroyed += delegate(object a, EventArgs b) {
					// The surface and the label controls are only reachable through this package,
					// so they are disposed together with the drawing area.
					if (package.imageSurf != null) package.imageSurf.Dispose();
					foreach (Widget l in package.labels.SelectMany(l => l)) {
						l.Dispose();
					}
				};
				
				package.drawingWidget.Show();
				container.PackStart(package.drawingWidget, false, false, 10);
				break;
			// Runs a script function and shows what it printed as Pango markup. Errors are
			// swallowed, so a failing call shows only the text written before it failed. A Script
			// binding re-runs the same function on later refreshes.
			case "eval-function":
				string functionName = group.GetAttribute("name");
				
				interpreterOutput.GetStringBuilder().Clear();
				try {
					interpreter.EvaluateFunctionCall(functionName);
				}
				catch {}
				
				Label scriptLabel = new Label(interpreterOutput.GetStringBuilder().ToString());
				scriptLabel.UseMarkup = true;
				scriptLabel.Xalign = 0;
				scriptLabel.Show();
				container.Add(scriptLabel);
				
				guiBindings.Add(new GUIBinding {
					bindingType = BindingTypes.Script,
					metricName = functionName,
					widget = scriptLabel,
					updateScript = delegate(Widget _widget, DirectInterpreter _interpreter, StringWriter _interpreterOutput, string scriptName)
					{
						_interpreterOutput.GetStringBuilder().Clear();
						try {
							_interpreter.EvaluateFunctionCall(scriptName);
						}
						catch {}
						
						((Label)_widget).Markup = _interpreterOutput.GetStringBuilder().ToString();
					}
				});
				break;
			// Any other element, such as a bare metric or formula, is turned into a control
			// directly. Unknown names yield null and add nothing.
			default:
				Widget widgetd = CreateControl(group, false, false, interpreter, interpreterOutput);
				if (widgetd != null) {
					widgetd.Show();
					container.Add(widgetd);
				}
				break;
			}
		}
	}
	
	/// <summary>
	/// Missing `v1scale` means a factor of 1. A present but non-numeric value throws from
	/// `double.Parse`.
	/// </summary>
	private static double GetScaleV1(XmlElement elem) {
		if (elem.HasAttribute("v1scale")) {
			return double.Parse(elem.GetAttribute("v1scale"));
		}
		return 1.0;
	}
	
	/// <summary>
	/// Same as `GetScaleV1`, but for the `v2scale` attribute applied to PerfWorks values.
	/// </summary>
	private static double GetScaleV2(XmlElement elem) {
		if (elem.HasAttribute("v2scale")) {
			return double.Parse(elem.GetAttribute("v2scale"));
		}
		return 1.0;
	}

	/// <summary>
	/// Evaluates a boolean test in the interpreter's current context. Any exception, such as an
	/// unbound variable, counts as false.
	/// </summary>
	private bool EvaluateCondition(DirectInterpreter interpreter, string testExpr)
	{
		var postfixExpr = ExpressionCompiler.CompileExpression(testExpr);
						
		try {
			interpreter.EvaluateExpression(postfixExpr);
			var result = interpreter.Engine.EvaluationStack.PopValue();
			if (result.ToBoolean()) {
				return true;
			}
		}
		catch (Exception) {
		}
			
		return false;
	}
	
	/// <summary>
	/// Lays out mixed cell content left to right: text nodes become markup labels and elements
	/// become controls. Node types other than text and element, such as whitespace or comments, are
	/// dropped.
	/// </summary>
	private HBox CreateHBoxForCell(XmlElement col, bool bold, bool italic, DirectInterpreter interpreter, StringWriter interpreterOutput)
	{
		HBox hbox = new HBox(false, 5);
		hbox.Show();
		
		// Cell with children
		foreach (var node in col.ChildNodes.OfType<XmlNode>()) {
			switch (node.NodeType) {
			case XmlNodeType.Text:
				Label cell = new Label();
					cell.Markup = node.InnerText;
					cell.Xalign = 0;
					cell.UseUnderline = false;
					cell.Show();
				hbox.Add(cell);
				break;
			case XmlNodeType.Element:
				var control = CreateControl((XmlElement)node, bold, false, interpreter, interpreterOutput);
				if (control != null) {
					control.Show();
					hbox.Add(control);
				}
				break;
			}
		}
		
		return hbox;
	}
	
	/// <summary>
	/// Evaluates the expression once right away to fill the widget, then stores the binding for
	/// later refreshes. No output writer is passed, which Formula bindings do not use.
	/// </summary>
	private void BindTo(Widget widget, string exprString, DirectInterpreter interpreter, UpdateControlDelegate updateControl)
	{
		var binding = new GUIBinding {
			widget = widget,
			formula = exprString,
			updateControl = updateControl,
			bindingType = BindingTypes.Formula
		};
		UpdateBinding(binding, interpreter, null);
		guiBindings.Add(binding);
	}
	
	
	/// <summary>
	/// Updates one widget from the interpreter's current context. Any failure turns it into the
	/// disabled or N/A state instead of throwing, so one broken expression cannot abort the refresh
	/// loop.
	/// </summary>
	private void UpdateBinding(GUIBinding binding, DirectInterpreter interpreter, StringWriter interpreterOutput)
	{
		switch (binding.bindingType) {
		case BindingTypes.Metric:
			QValue value;
			// A name missing from the local context means the value was not measured, so the
			// widget is disabled.
			if (interpreter == null || !interpreter.LocalContext.TryGetValue(binding.metricName, out value)) {
				DisableWidget(binding.widget);
			}
			else {
				binding.widget.Sensitive = true;
				binding.updateControl(binding.widget, value);
			}
			break;
		case BindingTypes.Formula:
			// With no measurements at all, formulas are not evaluated and every formula widget is
			// disabled.
			if (metricValues.Count == 0) {
				DisableWidget(binding.widget);
			}
			else {
				var postfixExpr = ExpressionCompiler.CompileExpression(binding.formula);
				
				try {
					interpreter.EvaluateExpression(postfixExpr);
					var result = interpreter.Engine.EvaluationStack.PopValue();
					binding.widget.Sensitive = true;
					binding.updateControl(binding.widget, result);
				}
				catch (DirectInterpreter.RuntimeError) {
					DisableWidget(binding.widget);
				}
				catch (Exception) {
					DisableWidget(binding.widget);
				}
			}
			break;
		case BindingTypes.Script:
			binding.updateScript(binding.widget, interpreter, interpreterOutput, binding.metricName);
			break;
		}
	}
	
	/// <summary>
	/// Labels show N/A with an explanatory tooltip. Other widgets, such as utilization sliders, are
	/// greyed out and lose their tooltip.
	/// </summary>
	void DisableWidget(Widget widget)
	{
		if (widget is Label) {
			DisplayError((Label)widget);
		}
		else {
			widget.Sensitive = false;
			widget.TooltipText = string.Empty;
		}
	}
	
	/// <summary>
	/// Builds the control for one layout element and registers its binding. It returns null for
	/// hidden metrics and for element names it does not handle, and every caller skips nulls.
	/// </summary>
	private Widget CreateControl(XmlElement node, bool bold, bool italic, DirectInterpreter interpreter, StringWriter interpreterOutput)
	{
		Widget widget = null;
		
		switch (node.Name)
		{
		case "metric":
			// A metric marked `visible="false"` still gets its variable bound in the script
			// context but produces no widget.
			if (node.GetAttribute("visible") == "false") {
				return null;
			}

			// Get variable name
			string name = node.GetAttribute("name");
			
			// Get scale factor
			double scale_factor = this.isPerfWorksProfiler ? 1.0 : GetScaleV1(node);

			// Check whether the variable was not initialized. If so, this may indicate
			// the value was not measured
			QValue metricValue;
			// An unbound name means the metric was not measured, so a fixed N/A label is returned
			// with no binding; later refreshes do not revive it.
			if (!interpreter.LocalContext.TryGetValue(name, out metricValue)) {
				var label = new Label();
				label.Xalign = 0;
				
				label.Text = "N/A";
				label.TooltipText = "The metric could not be collected during this profiling run possibly because" +
					" the hardware does not support the relevant counters.";
				
				widget = label;
				break;
			}
			
			MetricValue metric;
			
			// The display kind defaults to double. It is taken from the measurement when one
			// exists, and in PerfWorks mode it can be overridden by the layout `type` through
			// `AdjustKind`.
			CUptiMetricValueKind kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE;
			string longDescription;

			if (this.metricValues.TryGetValue(name, out metric)) {
				kind = metric.kind;
				longDescription = metric.longDescription;
			}
			else {
				longDescription = string.Empty;
			}

			kind = AdjustKind(kind, node.GetAttribute("type"));

			// Only the double, percent and utilization kinds apply the scale factor. Integer, byte
			// and throughput kinds show the raw value, and a kind not listed leaves no widget.
			switch (kind) {
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_DOUBLE:
				var labelD = new Label();
				labelD.Xalign = 0;
				BindTo(labelD, name, interpreter, (_widget, _value) => {
					((Label)_widget).Text = (_value.ToDouble() * scale_factor).ToString("0.0");
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = labelD;
				break;
			// `N0` adds group separators and no decimals; for example, 1234567 shows as
			// "1,234,567" in an English culture.
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_INT64:
				var label64 = new Label();
				label64.Xalign = 0;
				BindTo(label64, name, interpreter, (_widget, _value) => {
					((Label)_widget).Text = _value.ToInt64().ToString("N0");
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = label64;
				break;
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UINT64:
				var labelU = new Label();
				labelU.Xalign = 0;
				BindTo(labelU, name, interpreter, (_widget, _value) => {
					((Label)_widget).Text = _value.ToUInt64().ToString("N0");
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = labelU;
				break;
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_FORCE_INT:
				var labelFi = new Label();
				labelFi.Xalign = 0;
				BindTo(labelFi, name, interpreter, (_widget, _value) => {
					((Label)_widget).Text = Misc.FormatBytes(_value.ToInt64());
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = labelFi;
				break;
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_PERCENT:
				var percentage_metric_control = CreatePercentageControl();
				BindTo(percentage_metric_control, name, interpreter, (Widget _widget, QValue _value) => {
					(((Label)_widget)).Text = (_value.ToDouble() * scale_factor).ToString("0.0") + "%";
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = percentage_metric_control;
				break;
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_THROUGHPUT:
				var throughput_metric_control = CreateThroughputControl();
				BindTo(throughput_metric_control, name, interpreter, (Widget _widget, QValue _value) => {
					(((Label)_widget)).Text = Misc.FormatBytesPerSec(_value.ToInt64());
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = throughput_metric_control;
				break;
			case CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UTILIZATION_LEVEL:
				var utilization_metric_control = CreateUtilizationControl();
				BindTo(utilization_metric_control, name, interpreter, (Widget _widget, QValue _value) => {
					var value = _value.ToDouble() * scale_factor;
					// Store the value so the slider's change handler keeps it in place
					((HScale)_widget).Data["value"] = value;
					((HScale)_widget).Value = value;
				});
				widget = utilization_metric_control;
				break;
			}
			
			// Each formatter above clears the tooltip on every update, so the long description set
			// here shows only until the first refresh.
			if (widget != null) {
				widget.TooltipText = longDescription;
			}
			break;
		case "formula":
			string expr = node.GetAttribute("expr");
			string type = node.GetAttribute("type");
			switch (type) {
			// The expression yields a fraction, so 0.4237 shows as "42.4%". Percent metrics, by
			// contrast, are already in percent and are only scaled.
			case "percentage":
				var percentage_formula_control = CreatePercentageControl();
				BindTo(percentage_formula_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = (100.0 * _value.ToDouble()).ToString("0.0") + "%";
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = percentage_formula_control;
				break;
			// The slider value is truncated to an integer, so 7.8 sets the slider to 7.
			case "utilization":
				var utilization_control = CreateUtilizationControl();
				BindTo(utilization_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					// The control is insensitive when the expression yields no value
					((Widget)(HScale)_widget).Sensitive = _value.type != QValue.Types.QVT_VOID;
					((Widget)(HScale)_widget).Data["value"] = _value.ToInt32();
					((HScale)_widget).Value = _value.ToInt32();
				});
				widget = utilization_control;
				break;
			case "throughput":
				var throughput_control = CreateThroughputControl();
				BindTo(throughput_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = Misc.FormatBytesPerSec(_value.ToInt64());
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = throughput_control;
				break;
			case "flops":
				var tflops_control = CreateThroughputControl();
				BindTo(tflops_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = Misc.FormatFLOPs(_value.ToInt64(), "Flop/s");
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = tflops_control;
				break;
			case "integer":
				var integer_label_control = new Label();
				integer_label_control.Xalign = 0;
				BindTo(integer_label_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = _value.ToInt64().ToString("N0");
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = integer_label_control;
				break;
			case "bytes":
				var bytes_label_control = new Label();
				bytes_label_control.Xalign = 0;
				BindTo(bytes_label_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = Misc.FormatBytes(_value.ToInt64());
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = bytes_label_control;
				break;
			case "time":
				var time_label_control = new Label();
				time_label_control.Xalign = 0;
				// The expression is in seconds and is multiplied by 1000 before formatting; for
				// example, 0.0025 becomes 2.5.
				BindTo(time_label_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = Misc.FormatTimeMSecs(_value.ToDouble() * 1000);
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = time_label_control;
				break;
			// Uses the layout's .NET numeric `format` string and appends `unit` after a space; for
			// example, format "0.00" with unit "W" turns 3.14159 into "3.14 W".
			case "custom":
				var custom_control = new Label();
				custom_control.Xalign = 0;
				Label custom_control_final = custom_control;
				string format = node.GetAttribute("format");
				string unit = node.GetAttribute("unit");
				BindTo(custom_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = _value.ToDouble().ToString(format) + " " + unit;
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = custom_control_final;
				break;
			default:
				var default_control = new Label();
				default_control.Xalign = 0;
				Label default_control_final = default_control;
				BindTo(default_control, expr, interpreter, delegate(Widget _widget, QValue _value) {
					((Label)_widget).Text = _value.ToString();
					((Widget)(Label)_widget).TooltipText = string.Empty;
				});
				widget = default_control_final;
				break;
			}
			break;
		// `b` and `i` only pass their flags on to nested controls. Their content is laid out like
		// a mixed cell.
		case "b":
			widget = CreateHBoxForCell(node, true, italic, interpreter, interpreterOutput);
			break;
		case "i":
			widget = CreateHBoxForCell(node, bold, true, interpreter, interpreterOutput);
			break;
		// `box` nests a full layout walk inside a plain vertical box, so any layout element may
		// appear inside a table cell.
		case "box":
			widget = new VBox();
			InitGUI((VBox)widget, node, interpreter, interpreterOutput);
			break;
		}
		
		return widget;
	}
	
	/// <summary>
	/// Applies only in PerfWorks mode, where the layout `type` picks the display kind. Unknown or
	/// empty types, and all types for the older profiler, keep the kind passed in.
	/// </summary>
	private CUptiMetricValueKind AdjustKind(CUptiMetricValueKind kind, string type) {
		if (isPerfWorksProfiler) {
			switch (type) {
				case "utilization":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UTILIZATION_LEVEL;
					break;
				case "percentage":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_PERCENT;
					break;
				case "throughput":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_THROUGHPUT;
					break;
				case "integer":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_INT64;
					break;
				case "int64":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_INT64;
					break;
				case "uint64":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_UINT64;
					break;
				case "bytes":
					kind = CUptiMetricValueKind.CUPTI_METRIC_VALUE_KIND_FORCE_INT;
					break;
			}
		}
		return kind;
	}
	
	/// <summary>
	/// Sets the label's markup to N/A and its tooltip explains that evaluating this metric failed.
	/// </summary>
	private void DisplayError(Label label)
	{
		label.Markup = "N/A";
		label.TooltipText = "An error occurred during the evaluation of this metric (e.g., some metrics not" +
			" available for this GPU).";
	}
	
	private Label CreateThroughputControl()
	{
		return new Label() { Xalign = 0 };
	}
	
	private Label CreatePercentageControl()
	{
		return new Label() { Xalign = 0 };
	}
	
	/// <summary>
	/// The scale runs from 0 to 10 in steps of 1 with one decimal shown. The bound value is read
	/// back from `Data["value"]`, so the binding must store it there before setting `Value`.
	/// </summary>
	private HScale CreateUtilizationControl()
	{
		HScale control = new HScale(0, 10, 1);
		control.DrawValue = true;
		control.ValuePos = PositionType.Right;
		control.Digits = 1;
		control.WidthRequest = 270;
		
		// Keep the slider at the bound value so that the user cannot move it
		control.ValueChanged += delegate(object a, System.EventArgs b) {
			control.Value = Convert.ToDouble(control.Data["value"]);
		};
		
		return control;
	}
	
	/// <summary>
	/// Calls to this method are compiled only in builds that define DEBUG. It runs its own GTK main
	/// loop and quits the application when the window is closed.
	/// </summary>
	[System.Diagnostics.Conditional("DEBUG")]
	public static void Demo()
	{
		Gtk.Window window = new Gtk.Window("Kernel metrics");
		window.SetSizeRequest(1024, 768);
		window.WindowPosition = WindowPosition.CenterAlways;
		
		ScrolledWindow scrollingWindow = new ScrolledWindow();
		scrollingWindow.VscrollbarPolicy = PolicyType.Automatic;
		scrollingWindow.HscrollbarPolicy = PolicyType.Automatic;
		Viewport viewPort = new Viewport();
		viewPort.Add(new ProfilerKernelMetricsWidget());
		viewPort.Show();
		scrollingWindow.Add(viewPort);
		
		window.Add(scrollingWindow);
		window.ShowAll();
		window.DeleteEvent += delegate
		{
			Application.Quit();
		};
		
		Application.Run();
	}
	
	/// <summary>
	/// Layout metric names for the older profiler, filled once in `SetupProfiler`.
	/// </summary>
	protected string[] metrics;
	/// <summary>
	/// Distinct non-empty `v2name` values, returned by `Metrics` in PerfWorks mode.
	/// </summary>
	protected string[] v2metrics;
	
	/// <summary>
	/// Guidelines script source, recompiled on every `InitGUI` call.
	/// </summary>
	protected string profilingGuidelinesFileContent;
	
	/// <summary>
	/// Shared by all tables, and created lazily on the first table.
	/// </summary>
	protected SizeGroup[] sizeGroup;
	protected const int vboxBorderWidth = 8;
	/// <summary>
	/// Parsed layout. The custom-metrics step edits it in place between calls.
	/// </summary>
	protected XmlDocument xmlDoc;
	
	/// <summary>
	/// Defaults used when `Init` receives a device that is not CUDA.
	/// </summary>
	protected int warpSize = 32;
	protected int numSM = 32;
	
	protected string chipName = string.Empty;
	
	protected bool isPerfWorksProfiler = false;
	
	/// <summary>
	/// Starts empty so that the first `InitGUI` can compare against it without a null check.
	/// </summary>
	protected CustomMetric[] customMetrics = new CustomMetric[0];
	
	/// <summary>
	/// Every binding made while building the widgets. Refreshes replay them in creation order.
	/// </summary>
	private List<GUIBinding> guiBindings = new List<GUIBinding>();
	
	private delegate void UpdateControlDelegate(Widget widget, QValue metricValue);
	private delegate void UpdatScriptDelegate(Widget widget, DirectInterpreter interpreter, StringWriter interpreterOutput, string scriptName);
}

} // end namespace
