/*
 * Builds the profiler's memory-transfer summary table and the GPU events page, and routes clicks
 * and hovers on these tables to source listings, kernel details or other profiler pages. Each
 * table's ProfilerPage is stored in treeView.Data["src"] so that handlers can reach the profiler
 * and its pad. The tooltip handler also keeps the hovered row in "tooltipNode" and rebuilds its
 * popup only when that row changes. GPU event rows are GPUEventNode objects that hold only an
 * index. Each time a cell is drawn or compared, the node reads its event again from the profiler's
 * timeline and formats it as Pango markup. ProfileGPUEventView fills its store the first time it
 * is realized. It refills the store whenever a command-type filter toggle changes.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using Gtk;
using Mono.Unix;
using Gdk;

using Quasar.Runtime.GUI.Widgets;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Widgets;

using Quasar.Runtime;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Profiler;

using CxxDemangler;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI
{
	public sealed partial
	class ProfilerPad : IDockPad
	{
		/// <summary>
		/// Adds sixteen text columns whose cells render the matching entry of
		/// MemTransferNode.values as markup. It then wires the hover, double-click and sort
		/// behaviour.
		/// </summary>
		private
		void
		SetupMemTransferSummaryTreeView(TreeView treeView, ProfilerPage src)
		{
			var titles = new[] {
				Catalog.GetString("Priority"),
				Catalog.GetString("Module"),
				Catalog.GetString("Line number"),
				Catalog.GetString("Type"),
				Catalog.GetString("Count"),
				Catalog.GetString("Total Bytes"),
				Catalog.GetString("Transfer Bytes"),
				Catalog.GetString("Total Duration"),
				Catalog.GetString("Avg throughput"),
				Catalog.GetString("From device"),
				Catalog.GetString("To device"),
				Catalog.GetString("Avg duration"),
				Catalog.GetString("Min duration"),
				Catalog.GetString("Max duration"),
				Catalog.GetString("Dependencies"),
				Catalog.GetString("Code"),
			};
			// Widths pair with titles by position, so both arrays must keep the same length and
			// order.
			var widths = new int[] { 60, 150, 60, 120, 60, 90, 90, 90, 100, 70, 70, 90, 90, 90, 90, 480 };

			for (int i = 0; i < titles.Length; i++) {
				// The copy gives each cell-data delegate its own column number. Capturing i
				// directly would make every delegate read the final value of i, which equals
				// titles.Length and is out of range.
				var columnIndex = i;
				var column = GtkExtensions.NewColumn(titles[i], widths[i]);
				var renderer = new Gtk.CellRendererText();
				column.PackStart(renderer, true);
				column.SetCellDataFunc(renderer,
									   delegate (Gtk.TreeViewColumn column1, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
						// Model column 0 holds the whole node. Each visible column picks its text
						// by position, so values needs at least as many entries as titles.
						var node = (MemTransferNode) model.GetValue(iter, 0);

                        // The value is assigned as Markup, so any '&' or '<' in the node's strings
                        // must already be escaped when values is built.
                        var rendererText = cell as Gtk.CellRendererText;
                        if (rendererText != null)
                            rendererText.Markup = node.values[columnIndex];
                        else
                            ((Gtk.CellRendererText)cell).Text = string.Empty;
					});
				treeView.AppendColumn(column);
			}

			// The tooltip handler reads this to find the page's profiler and pad.
			treeView.Data["src"] = src;
			treeView.Events |= EventMask.PointerMotionMask | EventMask.ButtonPressMask | EventMask.LeaveNotifyMask | EventMask.FocusChangeMask;
			// Without HasTooltip, GTK never raises QueryTooltip, and the custom popup below would
			// not appear.
			treeView.HasTooltip = true;
			treeView.ButtonPressEvent += MemTransferSummaryTreeView_ButtonPressEvent;
			treeView.MotionNotifyEvent += MemTransferSummaryTreeView_MotionNotifyEvent;
			treeView.QueryTooltip += TreeView_QueryTooltip;
			// Clicking a header sorts through MemTransferNode.CompareNodes.
			treeView.MakeAutoSortable<MemTransferNode>(MemTransferNode.CompareNodes);
		}

		/// <summary>
		/// This handler shows a popup window with action buttons instead of returning tooltip text.
		/// The window is rebuilt only when there is none yet or the pointer has moved to a
		/// different row, so hovering inside one row keeps the same popup. Leaving all rows
		/// destroys it.
		/// </summary>
		[GLib.ConnectBefore]
		void
		TreeView_QueryTooltip (object o, Gtk.QueryTooltipArgs args)
		{
			TreeView treeView = (TreeView)o;
			var point	= new Gdk.Point(args.X, args.Y);

			var src		= (ProfilerPage) treeView.Data["src"];
			Gtk.TreePath		path;
			Gtk.TreeIter		iter;
			Gtk.TreeViewColumn	column;
			if (treeView.GetPathAtPos(args.X, args.Y, out path, out column) && treeView.Model.GetIter(out iter, path)) {
				var node = (MemTransferNode) treeView.Model.GetValue(iter, 0);

				// A missing "tooltipNode" casts to null, so the first hover always counts as a new
				// row. The comparison is by reference.
				if (treeView.TooltipWindow == null || (MemTransferNode) treeView.Data["tooltipNode"] != node) {
					// Create new window
					treeView.Data["tooltipNode"] = node;
					var wnd1 = SetupTooltipWindow(treeView, point);
					// Index 3 is the "Type" column in the titles order above.
					wnd1.Text = string.Format("Memory transfer {0}", node.values[3]);
					wnd1.Clear();
					wnd1.AddButton(Catalog.GetString("Goto source"), true, (a, b) => {
						PreviewMemTransferNode(node);
						wnd1.Destroy();
					});
					// This button is enabled only for Hyperion profiles whose node carries at
					// least one object id. It opens or reuses the module's GPU event page and
					// filters it by those ids.
					wnd1.AddButton(Catalog.GetString("View object references"), src.Profiler.IsHyperionProfile && !Compiler.Utils.IsNullOrEmpty(node.oids), (a, b) => {
						var pad = src.profilerPad;
						var page = pad.FindPage<ProfilerPad.ProfileGPUEventView>(src.moduleName, src.FileName);
						if (page == null) {
							page = new ProfileGPUEventView(src);
							pad.AddPage(page, string.Format("GPU events for {0}", src.moduleName));
						}
						pad.CurrentPage = page;
						// At most the first 32 ids are used, joined with commas. For example, ids
						// 5, 9 and 12 give "5,9,12".
						page.FilterString = string.Join(",", string.Join(",", node.oids.Take(32)));
						wnd1.Destroy();
					});
					// Jumps to the first GPU event recorded for this transfer, creating the
					// module's GPU event page if FindPage finds none for this module and file.
					wnd1.AddButton(Catalog.GetString("Lookup in GPU event view"), true, (a, b) => {
						var pad = src.profilerPad;
						var page = pad.FindPage<ProfilerPad.ProfileGPUEventView>(src.moduleName, src.FileName);
						if (page == null) {
							page = new ProfileGPUEventView(src);
							pad.AddPage(page, string.Format("GPU events for {0}", src.moduleName));
						}
						pad.CurrentPage = page;
						page.SelectEventByIndex(node.firstGPUEventIndex);
						wnd1.Destroy();
					});
				}
			} else if (treeView.TooltipWindow != null) {
				treeView.TooltipWindow.Destroy();
				treeView.TooltipWindow = null;
			}
		}

		void
		MemTransferSummaryTreeView_MotionNotifyEvent (object o, Gtk.MotionNotifyEventArgs args)
		{
		}

		/// <summary>
		/// ConnectBefore lets this run before the tree view's default handling of the press. A
		/// double-click previews the selected row's source. PreviewMemTransferNode ignores a null
		/// selection.
		/// </summary>
		[GLib.ConnectBefore]
		void
		MemTransferSummaryTreeView_ButtonPressEvent (object o, Gtk.ButtonPressEventArgs args)
		{
			TreeView treeView = (TreeView)o;
			if (args.Event.Type == Gdk.EventType.TwoButtonPress) {
				var memTransferNode	= treeView.GetSelectedValue<MemTransferNode>(0);
				PreviewMemTransferNode(memTransferNode);
			}
		}

		/// <summary>
		/// Opens the node's source file at its line, then points the loop optimizer's intermediate
		/// code listing at the node's program and instruction pointer. The loop optimizer pad is
		/// presented only when its widget is not already mapped. Nothing happens for a null node or
		/// a node without a source file.
		/// </summary>
		private static
		void
		PreviewMemTransferNode(MemTransferNode node)
		{
			if (node != null && node.sourceFileName != null) {
				RedshiftCore.Workspace.OpenDocument(node.sourceFileName, node.lineNumber, true);
				RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.UpdateIntermediateDebugCode(
						node.program, new ProfilerSourceContext(node.program, node.ip), true, false);
				if (!RedshiftCore.LoopOptimizerPad.Widget.IsMapped)
					RedshiftCore.LoopOptimizerPad.Present(true);
			}
		}

		/// <summary>
		/// A double-click opens a kernel detail page. A single press, while a debugger session
		/// exists, loads the kernel into the loop optimizer, but only when that widget is already
		/// visible.
		/// </summary>
		[GLib.ConnectBefore]
		void
		KernelSummaryTreeView_ButtonPressEvent (object o, Gtk.ButtonPressEventArgs args)
		{
			TreeView treeView = (TreeView) o;
			var src	= (ProfilerPage) treeView.Data["src"];

			if (args.Event.Type == Gdk.EventType.TwoButtonPress) {
				var	node = treeView.GetSelectedValue<KernelNode>(0);
				if (node != null) {
					// gpuMode decides which bottleneck event is checked. Details open only when
					// that event has launch dimensions whose Prod64 is positive.
					if ((node.gpuMode && node.gpuBottleneckEvent.launchDims != null && node.gpuBottleneckEvent.launchDims.Prod64() > 0) ||
						(!node.gpuMode && node.cpuBottleneckEvent.launchDims != null && node.cpuBottleneckEvent.launchDims.Prod64() > 0)) {
							ShowKernelDetails(src, node);
					}
				}
			} else {
				Gtk.TreePath		path;
				Gtk.TreeIter		iter;
				if (args.Event.Type == Gdk.EventType.ButtonPress && treeView.GetPathAtPos((int) args.Event.X, (int) args.Event.Y, out path) && treeView.Model.GetIter(out iter, path)) {
					var node = treeView.GetValueForIter<KernelNode>(iter, 0);
					if (node != null && RedshiftCore.Debugger.GetCurrentSession() != null) {
                        // The kernel and module names come from the first event in the list that
                        // gpuMode selects, so that list is expected to hold at least one event.
                        var kernelName = node.gpuMode ? node.gpuEvents[0].kernelName : node.cpuEvents[0].kernelName;
                        var moduleName = node.gpuMode ? node.gpuEvents[0].moduleName : node.cpuEvents[0].moduleName;

                        // If the session entry is not a CompiledProgram, cprogram is null. The
                        // '?.' then yields a null file name, and the load below is skipped.
                        var cprogram = RedshiftCore.Debugger.GetCurrentSession()[moduleName] as CompiledProgram;
                        var intermediateDebugCodeFileName = cprogram?.GetFileName(CompiledProgram.FileTypes.OptimizedProgramDump);

                        var loopOptimizer = RedshiftCore.LoopOptimizerPad.Widget;
						if (loopOptimizer.IsMapped && intermediateDebugCodeFileName != null && kernelName != null) {
							loopOptimizer.Load(intermediateDebugCodeFileName, true);
							loopOptimizer.SelectFunction(null, kernelName, LoopOptimizerWidget.SelectFunctionModes.ByKernelName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Unlike the GPU event view, a new detail page is created on every call. The tab title
		/// uses the node's values[2] shortened to 40 characters.
		/// </summary>
		internal
		ProfileKernelDetailPage
		ShowKernelDetails(ProfilerPage src, KernelNode node)
		{
			var page = new ProfileKernelDetailPage(this, node, src.Profiler);
			page.Profiler		= src.Profiler;
			page.profilerPad	= this;
			page.moduleName	= node.values[1];
			AddPage(page, string.Format("Details for {0}", node.values[2].ShortenName(40)));
			return page;
		}

		/// <summary>
		/// Reuses the GPU event page found for this module and file, or adds one, then makes it
		/// current and filters it by every given id. For example, ids 3 and 7 give the filter
		/// "3,7".
		/// </summary>
		internal
		void
		ViewObjectReferences(string moduleName, string fileName, IEnumerable<int> oids, ProfilerPage src)
		{
			var page = FindPage<ProfileGPUEventView>(moduleName, fileName);
			if (page == null) {
				page = new ProfileGPUEventView(src);
				AddPage(page, string.Format("GPU events for {0}", moduleName));
			}
			CurrentPage			= page;
			page.FilterString	= string.Join(",", oids);
		}

		/// <summary>
		/// Uses the same find-or-create page lookup as ViewObjectReferences, but moves to one event
		/// by its index instead of filtering.
		/// </summary>
		internal
		void
		BrowseToGPUEvent(string moduleName, string fileName, int gpuEventIndex, ProfilerPage src)
		{
			var page = FindPage<ProfileGPUEventView>(moduleName, fileName);
			if (page == null) {
				page = new ProfileGPUEventView(src);
				AddPage(page, string.Format("GPU events for {0}", moduleName));
			}
			CurrentPage = page;
			page.GoToEventByIndex(gpuEventIndex);
		}

		private static
		string
		FormatProgramLineNumber(string programName, int lineNumber)
		{
			if (lineNumber == 0)
				return string.Format("{0} - Autogenerated code", programName);
			return string.Format("{0}.q - Line {1}", programName, lineNumber);
		}

		/// <summary>
		/// Prefers the text of the PostFixExpression attached to the instruction at ip. When that
		/// instruction holds no such expression, it falls back to the program's source line. It
		/// returns an empty string when there is no program.
		/// </summary>
		private static
		string
		GetCodeLineText(CompiledProgram program, int lineNumber, int ip)
		{
			if (program == null)
				return string.Empty;
			var expression = program.instructions[ip].data as Quasar.Compiler.Expressions.PostFixExpression;
			var text = (expression != null) ? expression.ToString() : null;
			if (text == null)
				text = CompiledProgramExtensions.GetCodeLine(program, (LineNumberRange) lineNumber);
			return text;
		}

		/// <summary>
		/// A row of the GPU event table. It stores only the profiler and the event index, so every
		/// access reads GpuTimelineData again. The ID_ constants are the column numbers accepted by
		/// GetColumnText and CompareNodes.
		/// </summary>
		internal
		class GPUEventNode : TreeNode, IColumnText
		{
			public readonly ExtendedProfiler		profiler;
			public readonly int					index;

			public const int ID_INDEX				= 0;
			public const int ID_TIMESTAMP			= 1;
			public const int ID_COMMANDTYPE			= 2;
			public const int ID_MODULENAME			= 3;
			public const int ID_KERNELNAME			= 4;
			public const int ID_DEVICENAME			= 5;
			public const int ID_DURATION			= 6;
			public const int ID_MEMTRANSFERBYTES	= 7;
			public const int ID_SHAREDMEM			= 8;
			public const int ID_GRIDSIZE			= 9;
			public const int ID_BLOCKSIZE			= 10;
			public const int ID_DATASIZE			= 11;
			public const int ID_OCCUPANCY			= 12;
			public const int ID_DEPENDENCIES		= 13;
			public const int ID_LINETEXT			= 14;
			/// <summary>
			/// ID_COUNT is the number of columns, not a column. GetColumnText throws
			/// NotSupportedException for it.
			/// </summary>
			public const int ID_COUNT				= 15;

			public
			GPUEventNode(ExtendedProfiler profiler, int index)
			{
				this.profiler	= profiler;
				this.index		= index;
			}

			/// <summary>
			/// Returns Pango markup for one cell. Names taken from the event are escaped, while
			/// formatting spans and &lt;tt&gt; tags are added deliberately.
			/// </summary>
			public
			string
			GetColumnText(int column)
			{
				string retval;
				ExtendedProfiler.ProfilerGPUEvent evt = profiler.GpuTimelineData[index];
				switch (column) {
				  case ID_INDEX:
						retval = index.ToString();
						break;
				  case ID_TIMESTAMP:
						retval = Misc.FormatTime(evt.timeStamp);
						break;
				  case ID_COMMANDTYPE:
						var buf = new StringBuilder();
						var type = profiler.GetMemTransferType(evt);
						// GetCmdDescription writes the description into buf. The trailing line end
						// is trimmed before the text is wrapped in monospace.
						ProfilerPad.GetCmdDescription(buf, evt.commandType, evt.kernelName, evt.moduleName, type, evt.memTransferBytes, false, false);
						retval = string.Format("<tt>{0}</tt>", buf.ToString().TrimTrailingEOL());
						break;
				  case ID_MODULENAME:
						retval = GLib.Markup.EscapeText(evt.moduleName);
						break;
				  case ID_KERNELNAME:
						// Allocation and free events leave the kernel column blank. Other events
						// show the demangled kernel name, or blank when the name is null.
						if (ExtendedProfiler.IsMemoryAllocation(evt) ||
							ExtendedProfiler.IsMemoryFree(evt)) {
							retval = string.Empty;
						} else {
							retval = (evt.kernelName != null) ? GLib.Markup.EscapeText(CxxDemangler.CxxDemangler.Demangle(evt.kernelName, true)) : string.Empty;
						}
						break;
				  case ID_DEVICENAME:
						// Profiles that are not Hyperion profiles have no device data, so every
						// row says "GPU".
						if (!profiler.IsHyperionProfile) {
							retval = "GPU";
						} else if (ExtendedProfiler.IsMemoryAllocation(evt) || ExtendedProfiler.IsMemoryFree(evt)) {
							// Allocations and frees name their target device. Transfers and
							// synchronizations show "from -> to", with the arrow escaped for
							// markup. All other events are named by their stream.
							retval = profiler.GetDeviceTo(evt).units[0].name;
						} else if (ExtendedProfiler.IsMemoryTransfer(evt) || ExtendedProfiler.IsDeviceSynchronization(evt)) {
							retval = string.Format("{0} <tt>-&gt;</tt> {1}", profiler.GetDeviceFrom(evt).units[0].name, profiler.GetDeviceTo(evt).units[0].name);
						} else {
							retval = ProfilerPad.GetHyperionDeviceNameForStream(profiler, evt.streamId);
						}
						break;
				  case ID_DURATION:
						retval = Misc.FormatTime(evt.duration);
						break;
				  case ID_MEMTRANSFERBYTES:
						retval = (ExtendedProfiler.IsMemoryTransfer(evt) ||
								  ExtendedProfiler.IsMemoryAllocation(evt) ||
								  ExtendedProfiler.IsMemoryFree(evt) ||
								  ExtendedProfiler.IsZeroMemory(evt))
								? Misc.FormatBytes(evt.memTransferBytes)
								: string.Empty;
						break;
				  case ID_SHAREDMEM:
						retval = (ExtendedProfiler.IsKernelCall(evt) && evt.sharedMemBytes > 0) ? Misc.FormatBytes(evt.sharedMemBytes) : string.Empty;
						break;
				  case ID_GRIDSIZE:
						// launchDims holds the grid in entries 0 to 2 and the block in entries 3
						// to 5. A missing array, or one whose Prod64 is zero, leaves the launch
						// columns blank.
						if (evt.launchDims == null || evt.launchDims.Prod64() == 0) {
							retval = string.Empty;
						} else {
							retval = string.Format("{0}x{1}x{2}", evt.launchDims[0], evt.launchDims[1], evt.launchDims[2]);
						}
						break;
				  case ID_BLOCKSIZE:
						if (evt.launchDims == null || evt.launchDims.Prod64() == 0) {
							retval = string.Empty;
						} else {
							retval = string.Format("{0}x{1}x{2}", evt.launchDims[3], evt.launchDims[4], evt.launchDims[5]);
						}
						break;
				  case ID_DATASIZE:
						if (evt.launchDims == null || evt.launchDims.Prod64() == 0) {
							retval = string.Empty;
						} else {
							// The data size is grid times block on each axis. For example, grid
							// 4x2x1 with block 256x1x1 gives "1024x2x1".
							retval = string.Format("{0}x{1}x{2}", evt.launchDims[0] * evt.launchDims[3], evt.launchDims[1] * evt.launchDims[4], evt.launchDims[2] * evt.launchDims[5]);
						}
						break;
				  case ID_OCCUPANCY:
						if (evt.launchDims == null || evt.launchDims.Prod64() == 0) {
							retval = string.Empty;
						} else {
							// Occupancy at or below 20 percent is shown in red. For example, 18.46
							// renders as red "18.5%", while 35 renders as plain "35.0%".
							retval = string.Format((evt.occupancy <= 20.0f) ? "<span color=\"red\">{0:0.0}%</span>" : "{0:0.0}%", evt.occupancy);
						}
						break;
				  case ID_DEPENDENCIES:
						if (evt.dependencies == null) {
							retval = string.Empty;
						} else {
							// Each dependency appears as a blue underlined object id, followed by
							// ": " and its mode unless the mode is None.
							retval = string.Join(", ", evt.dependencies.Select(dep =>
								string.Format("<span color=\"blue\"><u>{0}</u></span>{1}", dep.oid, dep.readWriteMode == ReadWriteModes.None ? string.Empty : ": " + dep.readWriteMode)));
						}
						break;
				  case ID_LINETEXT:
						var hostEvent = GetHostEvent(evt);
						retval = string.Format("<tt>{0}</tt>", GLib.Markup.EscapeText(ProfilerPad.GetCodeLineText(hostEvent.program, hostEvent.lineNumber, hostEvent.ip)));
						break;
				  default:
						throw new NotSupportedException();
				}
				return retval;
			}

			private
			ExtendedProfiler.ProfilerHostEvent
			GetHostEvent(ExtendedProfiler.ProfilerGPUEvent evt)
			{
				// Event ids outside TimelineData, such as a negative hostEventId, map to the
				// default host event instead of indexing out of range.
				return (evt.hostEventId >= 0 && evt.hostEventId < profiler.TimelineData.Count) ? profiler.TimelineData[evt.hostEventId] : default(ExtendedProfiler.ProfilerHostEvent);
			}

			/// <summary>
			/// This property reads the profiler's list on every access, so the value always matches
			/// the current timeline entry at index.
			/// </summary>
			public
			ExtendedProfiler.ProfilerGPUEvent
			Event {
				get {
					return profiler.GpuTimelineData[index];
				}
			}

			public
			ExtendedProfiler.ProfilerHostEvent
			HostEvent {
				get {
					return GetHostEvent(Event);
				}
			}

			/// <summary>
			/// Numeric columns compare raw event values, so durations, byte counts and occupancy
			/// sort by magnitude. Name and launch columns compare their rendered markup text.
			/// Dependencies and any other unlisted column fall back to the index or text order.
			/// </summary>
			public static
			int
			CompareNodes(GPUEventNode a, GPUEventNode b, int column)
			{
				int retval = 0;
				ExtendedProfiler.ProfilerGPUEvent ae = a.Event;
				ExtendedProfiler.ProfilerGPUEvent be = b.Event;
				switch (column) {
				  case ID_INDEX:
						retval = a.index.CompareTo(b.index);
						break;
				  case ID_COMMANDTYPE:
				  case ID_MODULENAME:
				  case ID_KERNELNAME:
				  case ID_DEVICENAME:
				  case ID_GRIDSIZE:
				  case ID_BLOCKSIZE:
				  case ID_LINETEXT:
						// This is a string comparison, so a grid "16x1x1" sorts before "4x1x1".
						retval = a.GetColumnText(column).CompareTo(b.GetColumnText(column));
						break;
				  case ID_TIMESTAMP:
						retval = ae.timeStamp.CompareTo(be.timeStamp);
						break;
				  case ID_DURATION:
						retval = ae.duration.CompareTo(be.duration);
						break;
				  case ID_MEMTRANSFERBYTES:
						retval = ae.memTransferBytes.CompareTo(be.memTransferBytes);
						break;
				  case ID_SHAREDMEM:
						retval = ae.sharedMemBytes.CompareTo(be.sharedMemBytes);
						break;
				  case ID_OCCUPANCY:
						retval = ae.occupancy.CompareTo(be.occupancy);
						break;
				  case ID_DEPENDENCIES:
						retval = a.index.CompareTo(b.index);
						break;
				  default:
						retval = a.GetColumnText(column).CompareTo(b.GetColumnText(column));
						break;
				}
				return retval;
			}
		}
		
		public partial class ProfileGPUEventView : ProfilerPage
		{
			string					oidFilterString	= string.Empty;

			TreeView				treeView;
			TreeStore				eventStore;
			/// <summary>
			/// This action is placed on the toolbar in the constructor and handled by
			/// GotoEventById_Activated.
			/// </summary>
			readonly Gtk.Action		GotoEventById	= new Gtk.Action("Go to event", Catalog.GetString("Go to event"),
																	 Catalog.GetString("Browses to the event with the specified ID"), Gtk.Stock.GoForward);

			ProfilerGPUEventsViewWidget			widget;
			ToolbarComboBox						oidFilterCombo;
			ToolbarDropdownMenu					eventFilter;
			bool[]								eventFilterEnabled;
			
			/// <summary>
			/// The Realized handler is attached before ShowAll, so the first realization can fill
			/// the store. The page shares the source page's profiler, pad and module name, so it
			/// shows the same run's data.
			/// </summary>
			public
			ProfileGPUEventView(ProfilerPage src)
			{
				widget		= new ProfilerGPUEventsViewWidget();
				Add(widget);
				widget.Realized += Widget_Realized;
				widget.ShowAll();

				treeView	= widget.TreeView;
				// The store has a single column holding GPUEventNode objects, and cell text is
				// derived from them.
				eventStore	= new TreeStore(typeof(GPUEventNode));
				treeView.Model = eventStore;
				treeView.EnableGridLines	= TreeViewGridLines.Both;
				treeView.EnableTreeLines	= true;

				profiler	= src.Profiler;
				profilerPad	= src.profilerPad;
				moduleName	= src.moduleName;

				var tb = widget.ToolBar;

				oidFilterCombo = new ToolbarComboBox(240, 0, true, true, new string[0]);
				tb.Add(new ToolbarLabel(Catalog.GetString("Object filter:")));
				tb.Add(oidFilterCombo);
				tb.Add(new SeparatorToolItem());
				tb.Add(GtkExtensions.CreateToolBarItem(GotoEventById));
				// Key presses must be enabled on the entry before KeyPressEvent can fire for the
				// object filter.
				oidFilterCombo.Entry.Events		|= EventMask.KeyPressMask;
				oidFilterCombo.Entry.KeyPressEvent += FilterCombo_KeyPressEvent;
				oidFilterCombo.Changed			+= FilterCombo_Changed;

				// types and typeNames are parallel arrays. Entry i of each describes the same menu
				// toggle, so both must stay the same length and order.
				var types = new[] {
						GPUCommandTypes.KernelLaunch,
						GPUCommandTypes.MemoryTransferDeviceToHost,
						GPUCommandTypes.MemoryTransferDeviceToDevice,
						GPUCommandTypes.MemoryTransferHostToDevice,
						GPUCommandTypes.MemoryMgr,
						GPUCommandTypes.DeviceSynchronization,
						GPUCommandTypes.DeviceFunctionCall,
						GPUCommandTypes.ZeroMemory,
						GPUCommandTypes.APICall,
				};
				var typeNames = new[] {
						Catalog.GetString("Kernel launch"),
						Catalog.GetString("Memory transfer device->host"),
						Catalog.GetString("Memory transfer device->device"),
						Catalog.GetString("Memory transfer host->device"),
						Catalog.GetString("Memory management"),
						Catalog.GetString("Device synchronization"),
						Catalog.GetString("Device function call"),
						Catalog.GetString("Zero memory"),
						Catalog.GetString("API calls"),
				};

				var filterToggleActions	= new Gtk.ToggleAction[typeNames.Length];
				// The flags are indexed by (int)GPUCommandTypes, so every enum value used here
				// must be below 256. They all start true, which leaves command types without a
				// toggle enabled.
				eventFilterEnabled		= new bool[256];
				eventFilterEnabled.InitVal(true);
				eventFilter				= new ToolbarDropdownMenu(Catalog.GetString("Event filter"));
				// All and None set every toggle. Each toggle whose state actually changes updates
				// its flag and refills the tree, so the view may refill several times in a row.
				eventFilter.Menu.AppendItem(new MenuItem(Catalog.GetString("All"))).Activated 	+= (a, b) => { foreach (var action in filterToggleActions) action.Active = true; };
				eventFilter.Menu.AppendItem(new MenuItem(Catalog.GetString("None"))).Activated 	+= (a, b) => { foreach (var action in filterToggleActions) action.Active = false; };
				eventFilter.Menu.AppendSeparator();
				for (int i = 0; i < types.Length; i++) {
					// Copying the enum value gives each Toggled delegate its own command type
					// instead of the shared loop variable.
					var cmdType		= types[i];
					eventFilterEnabled[(int)cmdType] = true;
					var action		= eventFilter.Menu.AppendToggleAction(types[i].ToString(), typeNames[i], null, null);
					// Active is set before the Toggled handler is attached, so building the menu
					// does not trigger FillTreeView.
					action.Active	= true;
					action.Toggled	+= (a, b) => {
						eventFilterEnabled[(int) cmdType] = action.Active;
						FillTreeView();
					};
					filterToggleActions[i] = action;
				}

				tb.Add(new SeparatorToolItem());
				tb.Add(eventFilter);
				eventFilter.Menu.ShowAll();

				tb.ShowAll();

				SetupGPUEventTreeView(treeView);
				// Stored as on the summary tables, so the event handlers here can reach the source
				// page.
				treeView.Data["src"] = src;
				treeView.ButtonPressEvent += TreeView_ButtonPressEvent;
				GotoEventById.Activated += GotoEventById_Activated;

			}
			
			/// <summary>
			/// The store is filled only if it is still empty. A page that has already been filled
			/// is not refilled when it is realized again.
			/// </summary>
			[GLib.ConnectBefore]
			private
			void
			Widget_Realized(object sender, EventArgs e)
			{
				// Check if tree store is still empty
				TreeIter iter;
				if (!eventStore.GetIterFirst(out iter))
					FillTreeView();
			}
		}
	}
}
