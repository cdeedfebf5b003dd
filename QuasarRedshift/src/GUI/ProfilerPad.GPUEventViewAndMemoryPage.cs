/*
 * Lists GPU profiler events in a sortable tree view and shows memory allocations as clickable
 * rectangles on an OpenGL surface. For events, each cell is drawn from a GPUEventNode, and its row
 * is tinted by command type. The filter text is either a comma-separated list of dependency oids
 * or "start:N". FilterString and FilterCombo_Changed both rebuild the list through FillTreeView. A
 * double-click either filters by the clicked event's dependencies or jumps to its source. On the
 * memory page, HitTest turns a click into a rectangle index, and a HotspotNode is built from it.
 * OnHotspotNodeClick then shows that node's source or opens a context menu that acts on
 * curHotspotNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.ComponentModel;
using Gtk;
using OpenTK.Graphics;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Profiler;
using static Quasar.Profiler.ExtendedProfiler;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Runtime.GUI.Widgets;
using Cairo;
using Mono.Unix;
using QuickFont;
using Quasar.Computations;
using Quasar.Runtime.GUI;


namespace Quasar.Redshift.GUI
{
	public sealed partial class ProfilerPad: IDockPad
	{		
		public partial class ProfileGPUEventView: ProfilerPage
		{
			/// <summary>
			/// Builds fifteen text columns. Every cell takes its node from model column 0, gets
			/// markup from it by column position, and picks its background from the low byte of the
			/// event's command type. The view is then made sortable through
			/// GPUEventNode.CompareNodes.
			/// </summary>
			public static void SetupGPUEventTreeView(TreeView treeView)
			{
				string[] columnNames = { Catalog.GetString("ID"), Catalog.GetString("Time"), Catalog.GetString("Command type"), 
					Catalog.GetString("Module name"), Catalog.GetString("Kernel/operation name"), Catalog.GetString("Device"),
					Catalog.GetString("Duration"), Catalog.GetString("Mem size"), Catalog.GetString("Shared memory"),
					Catalog.GetString("Grid size"), Catalog.GetString("Block size"), Catalog.GetString("Data size"), 
					Catalog.GetString("Occupancy"), Catalog.GetString("Dependencies"), Catalog.GetString("Code") };
				// Widths in pixels, matched to columnNames by position. The loop below indexes
				// this array with columnNames' indices, so both arrays must keep the same length.
				int[] columnSizes = { 60, 90, 150, 150, 150, 150, 90, 90, 90, 60, 60, 60, 60, 240, 240 };
				// Built once, on the first cell render, and shared by the cell functions of all
				// columns.
				var block_colors = new Lazy<Cairo.Color[,]>(() =>
				{
					// Generate colors for blocks
					Gdk.Color bgnd_color = treeView.Style.Base(StateType.Normal);
					const int block_cols = 20;
					var colors = new Cairo.Color[block_cols,4]; 
					for (int i = 0; i < block_cols; i++)
					{
						// Spreads hues over the full circle: i = 0 gives 0°, i = 19 gives 360°, so
						// the first and last entries share a hue and the steps are about 18.9°
						// apart.
						double h = i * 360.0 / (block_cols-1);
						colors[i, 0] = CairoExtensions.ColorFromHsb(h, 1.0, 0.5);
						colors[i, 1] = CairoExtensions.ColorFromHsb(h, 1.0, 0.4);
						colors[i, 2] = CairoExtensions.ColorFromHsb(h, 1.0, 0.3);
						// Slot 3 is a pale tint: the hue at brightness 0.9, blended half and half
						// with the view's normal base color. This slot is the only one the row
						// backgrounds below use.
						colors[i, 3] = CairoExtensions.AlphaBlend(CairoExtensions.ColorFromHsb(h, 1.0, 0.9), CairoExtensions.GdkColorToCairoColor(bgnd_color), 0.5);
					}
					return colors;
				});

				for (int i = 0; i < columnNames.Length; i++)
				{
					// Copies the loop variable so each cell function captures its own column
					// index. Without the copy, all lambdas would share the final loop value.
					int columnIndex = i;
					TreeViewColumn column = GtkExtensions.NewColumn(columnNames[i], columnSizes[i]);
					CellRendererText cell = new CellRendererText();
					column.PackStart(cell, true); 
					column.SetCellDataFunc(cell, (TreeViewColumn _column, CellRenderer _cell, TreeModel _model, TreeIter _iter) =>
					{
						var bgnd_color = treeView.Style.BaseColors[(int)StateType.Normal];
						var node = (GPUEventNode)_model.GetValue(_iter, 0);
						var cellText = _cell as CellRendererText;
						if (cellText != null)
						{
							cellText.Markup = node.GetColumnText(columnIndex);
						} else {
							cellText.Text = string.Empty;

						}
						// Only the low byte of the command type selects the color, so any higher
						// bits are ignored.
						switch ((GPUCommandTypes)(((int)node.Event.commandType) & 0xff))
						{
							case GPUCommandTypes.KernelLaunch: cellText.CellBackgroundGdk = CairoExtensions.ToGtkColor(block_colors.Value[0,3]); break;
							case GPUCommandTypes.DeviceSynchronization: cellText.CellBackgroundGdk = CairoExtensions.ToGtkColor(block_colors.Value[1,3]); break;
							case GPUCommandTypes.MemoryTransferHostToDevice:
						case GPUCommandTypes.MemoryTransferDeviceToHost:
						case GPUCommandTypes.MemoryTransferDeviceToDevice: cellText.CellBackgroundGdk = CairoExtensions.ToGtkColor(block_colors.Value[5,3]); break;
							case GPUCommandTypes.Sync: cellText.CellBackgroundGdk = CairoExtensions.ToGtkColor(block_colors.Value[15,3]); break;
							case GPUCommandTypes.MemoryMgr: cellText.CellBackgroundGdk = CairoExtensions.ToGtkColor(block_colors.Value[4,3]); break;
							// Other types get the normal base color explicitly. Cell renderers are
							// reused between rows, so without this a row could keep the previous
							// row's tint.
							default: cellText.CellBackgroundGdk = bgnd_color; break;
						}
					});
					treeView.AppendColumn(column);
				}
				// Lets the view receive button presses, which double-click navigation needs.
				treeView.Events |= Gdk.EventMask.ButtonPressMask;
				treeView.MakeAutoSortable<GPUEventNode>(GPUEventNode.CompareNodes);
			}

			void FilterCombo_Changed (object sender, EventArgs e)
			{
				// Refills only when the entry text differs from the stored filter.
				// GoToEventByIndex clears the stored filter first to force this.
				if (oidFilterString != oidFilterCombo.Entry.Text)
				{
					oidFilterString = oidFilterCombo.Entry.Text;
					FillTreeView();
				}
			}
			
			/// <summary>
			/// ConnectBefore runs this handler ahead of the widget's default key handling.
			/// </summary>
			[GLib.ConnectBefore]
			void FilterCombo_KeyPressEvent (object o, KeyPressEventArgs args)
			{
				// Enter commits the combo's text through FilterString, which also moves it to the
				// top of the combo's history.
				if (args.Event.Key == Gdk.Key.Return || args.Event.Key == Gdk.Key.KP_Enter)
					UpdateFilter();
			}

			[GLib.ConnectBefore]
			void TreeView_ButtonPressEvent(object o, ButtonPressEventArgs args)
			{
				var view = (TreeView)o;
				// Only double-clicks act; single clicks keep their default selection behavior.
				if (args.Event.Type == Gdk.EventType.TwoButtonPress)
				{
					TreePath path;
					TreeIter it;
					TreeViewColumn col;
					// Determine mouse cursor position
					if (view.GetPathAtPos((int)args.Event.X, (int)args.Event.Y, out path, out col) && view.Model.GetIter(out it, path))
					{
						var node = view.GetValueForIter<GPUEventNode>(it, 0);
						if (node != null)
						{
							var hostEvt = node.HostEvent;
							int col_idx = Array.IndexOf(((TreeView)o).Columns, col);
							// Index 13 is the "Dependencies" column in SetupGPUEventTreeView's
							// order. For example, dependencies with oids 3 and 7 set the filter to
							// "3,7".
							if (col_idx == 13 /*navigate to dependencies*/)
							{
								if (node.Event.dependencies != null)
									FilterString = string.Join(",", node.Event.dependencies.Select(dep => dep.oid));
							} else {
								if (hostEvt.program != null && !string.IsNullOrEmpty(hostEvt.program.module_name))
								{
									// A line number of 0 means no line. Then no document is
									// opened, and autoPresent = true lets ViewCodeWorkbench bring
									// the listing pad forward.
									if (hostEvt.lineNumber > 0)
										RedshiftCore.Workspace.OpenDocument(hostEvt.program.module_name, hostEvt.lineNumber);
									ViewCodeWorkbench(hostEvt, hostEvt.lineNumber == 0);
								} else {
									RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Open event"), Catalog.GetString("Could not go to the source - the event has no associated module."));
								}
							} 
						}
					}
				}
			}


			/// <summary>
			/// Presents the pad only when autoPresent is set and the pad isn't mapped. The listing
			/// is updated only if the pad is mapped after that step.
			/// </summary>
			static void ViewCodeWorkbench (ProfilerHostEvent evt, bool autoPresent)
			{
				if (!RedshiftCore.LoopOptimizerPad.Widget.IsMapped && autoPresent)
				{
					RedshiftCore.LoopOptimizerPad.Present(true);
				}
				if (RedshiftCore.LoopOptimizerPad.Widget.IsMapped)
				{
					RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.UpdateIntermediateDebugCode(evt.program, new ProfilerSourceContext(evt.program, evt.ip), false, false);
				}
			}

			void UpdateFilter()
			{
				FilterString = oidFilterCombo.ActiveText;
			}

			public string FilterString
			{
				get
				{
					return oidFilterString;
				}
				// Stores the filter and syncs the entry text. It then drops any equal history
				// entries and inserts the value at position 0, so the history holds the newest
				// entry first with no duplicates. Finally it refills the list.
				set
				{
					oidFilterString = value;
					if (oidFilterCombo.Entry.Text != value)
						oidFilterCombo.Entry.Text = value;
					TreeIter it;
					if (oidFilterCombo.Model.GetIterFirst(out it)) {
						do {
							string text = (string)oidFilterCombo.Model.GetValue(it, 0);
							if (text == oidFilterString) {
								((ListStore)oidFilterCombo.Model).Remove(ref it);
							}
						} while (oidFilterCombo.Model.IterNext(ref it));
					}
					oidFilterCombo.ComboBox.InsertText (0, oidFilterString);
					FillTreeView();
				}
			}

			bool GetStartEventIndex(out int startEventIdx)
			{
				// Succeeds only for "start:" followed by an integer: "start:250" yields 250.
				// "start:x" returns false and, through TryParse, leaves 0.
				if (oidFilterString.StartsWith("start:"))
					return int.TryParse(oidFilterString.Substring(6), out startEventIdx);
				startEventIdx = 0;
				return false;
			}

			void FillTreeView()
			{
				// Parse filter string
				int startEventIdx = 0;
				string[] oidStrings;
				if (GetStartEventIndex(out startEventIdx))
				{
					// User defined position to goto
					oidStrings = string.Empty.Split(',');
				} else {
					oidStrings = oidFilterString.Split(',');
				}
				int oid;
				bool isConditionValid = true;
				var oidList = new HashSet<int>();
				foreach (var dep in oidStrings)
				{
					if (Int32.TryParse(dep.TrimLeadingSpace().TrimTrailingSpace(), out oid))
						oidList.Add(oid);
					else
						isConditionValid = false;
				}
				// The oid condition holds only if every piece parses and at least one oid exists.
				// For example, "3, 7" filters by oids 3 and 7, while "3,x" or "" shows every
				// enabled event.
				isConditionValid &= oidList.Count > 0;

				try
				{
					RedshiftCore.System.WaitCursor();
					// Detaching the model keeps the view from reacting to each cleared or appended
					// row.
					treeView.Model = null;
					// Apply filter to timeline and display results
					eventStore.Clear();
					// j walks the timeline from the start index, while i counts only appended
					// rows. The list therefore stops at 4096 shown events or at the end of the
					// data, and skipped events don't count toward the cap.
					for (int i = 0, j = Math.Max(0, startEventIdx); (j < profiler.GpuTimelineData.Count) && (i < 4096); j++)
					{
						if (isConditionValid)
						{
							if (profiler.GpuTimelineData[j].dependencies == null)
								continue;
							if (!profiler.GpuTimelineData[j].dependencies.Any(dep => oidList.Contains(dep.oid)))
								continue;
						}
						// The enable table is indexed by the same low byte of the command type, so
						// it must cover every low byte that occurs.
						if (eventFilterEnabled[((int)profiler.GpuTimelineData[j].commandType) & 0xff])
						{
							eventStore.AppendValues(new GPUEventNode(profiler, j));
							i++;
						}
					}
				}
				finally
				{
					// In finally, so the cursor is restored and the model reattached even if
					// filling throws.
					RedshiftCore.System.DefaultCursor();
					treeView.Model = eventStore;
				}

			}

			public override bool SupportsPdfExport
			{
				get
				{
					return true;
				}
			}

			public override void ExportPdf(string fileName)
			{
				// Capture all treeview records to PDF
				var generator = new CairoPdfExporter((Gtk.Container)treeView.Parent, "GPU events overview", true);
				generator.GeneratePdf(fileName);
			}

			/// <summary>
			/// Does a linear scan for the node whose timeline index matches. If that event isn't
			/// listed, because it is filtered out or past the 4096-row cap, only the cleared
			/// selection remains.
			/// </summary>
			public void SelectEventByIndex(int index)
			{
				treeView.Selection.UnselectAll();
				TreeIter it;
				if (eventStore.GetIterFirst(out it))
				{
					do {
						GPUEventNode node = (GPUEventNode)eventStore.GetValue(it, 0);
						if (node.index == index)
						{
							treeView.Selection.SelectIter(it);
							treeView.EnsureVisible(it);
							treeView.GrabFocus();
							break;
						}
					} while (eventStore.IterNext(ref it));
				}
			}

			public void GoToEventByIndex(int evtIndex)
			{
				// Setup only start filter
				oidFilterString = string.Empty;
				oidFilterCombo.Entry.Text = "start:" + evtIndex;
				FilterCombo_Changed(oidFilterCombo, EventArgs.Empty);
				// Select first event and scroll to it
				TreeIter it;
				if (eventStore.GetIterFirst(out it))
				{
					treeView.Selection.SelectIter(it);
					treeView.EnsureVisible(it);
					treeView.GrabFocus();
				}
			}


			void GotoEventById_Activated (object sender, EventArgs e)
			{
				int evtIndex = 0;
				// The default shown is the current start index, or 0 when the filter isn't in
				// start mode.
				GetStartEventIndex(out evtIndex);
				var defStr = evtIndex.ToString();
				// Request event id
				string resultStr = RedshiftCore.System.ShowInputBoxDialog(GotoEventById.Label, Catalog.GetString("Enter start event index:"), SystemManager.IntegerValidationMethod, defStr);
				if (resultStr != null)
				{
					// Relies on the dialog's integer validation for parsing; negative input is
					// clamped to 0.
					evtIndex = Math.Max(0, int.Parse(resultStr));
					GoToEventByIndex(evtIndex);
				}
			}
		}

		partial class MemoryProfilerPage: ProfilerPad.ProfilerPage
		{
			readonly System.Drawing.Font defaultFont = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10.0f);
			readonly GLWidget glWidget;
			readonly GLWidget glTimelineWidget;
			readonly ProfilerMemoryDetailsWidget mainWidget;

			/// <summary>
			/// Hit areas that HitTest checks against pointer coordinates divided by the widget
			/// size. selectedIndex indexes into this list, with -1 meaning no selection.
			/// </summary>
			private readonly List<Rectangle> rectangles = new List<Rectangle>();
			readonly List<TimelinePoint> cpuMemUsage = new List<TimelinePoint>();
			readonly List<TimelinePoint> gpuMemUsage = new List<TimelinePoint>();
			private int selectedIndex = -1;
			QFont printer;
			private long maxMemUsage;
			private double maxTime;
			private double selectedTime;
			private double newSelectedTime;
			bool animationTimerEnabled;

			readonly TreeStore hotspotTree;

			Menu hotspotNodeContextMenu;
			Gtk.Action gotoSource, trackObjectReferences;
			HotspotNode curHotspotNode;

			/// <summary>
			/// Puts the two GL surfaces into the layout and timeline containers and wires their
			/// events. It also binds a one-column HotspotNode store to the hotspot view and builds
			/// a context menu whose two actions use curHotspotNode.
			/// </summary>
			public MemoryProfilerPage()
			{
				mainWidget = new ProfilerMemoryDetailsWidget();
				glWidget = new GLWidget();
				glTimelineWidget = new GLWidget();
				mainWidget.MemLayout.Add(glWidget);
				mainWidget.Timeline.Add(glTimelineWidget);
				glWidget.Show();
				glTimelineWidget.Show();
				base.Add(mainWidget);
				base.ShowAll();

				mainWidget.MemLayout.BorderWidth = 10;
				mainWidget.Timeline.BorderWidth = 10;
				// Lets the main GL surface receive clicks, scrolling and pointer motion.
				glWidget.Events |= Gdk.EventMask.ButtonPressMask | Gdk.EventMask.ScrollMask | Gdk.EventMask.PointerMotionMask | Gdk.EventMask.ButtonMotionMask;
				glWidget.Initialized += glWidget_Initialized;
				glWidget.ShuttingDown += glWidget_ShuttingDown;
				glWidget.RenderFrame += glWidget_RenderFrame;
				glWidget.ScrollEvent += glWidget_ScrollEvent;
				glWidget.ButtonPressEvent += glWidget_ButtonPressEvent;
				glWidget.MotionNotifyEvent += glWidget_MotionNotifyEvent;
				glWidget.HeightRequest = 200;

				glTimelineWidget.Events |= Gdk.EventMask.ButtonPressMask;
				glTimelineWidget.Initialized += glTimelineWidget_Initialized;
				glTimelineWidget.RenderFrame += glTimelineWidget_RenderFrame;
				glTimelineWidget.ButtonPressEvent += glTimelineWidget_ButtonPressEvent;

				glTimelineWidget.HeightRequest = 40;

				mainWidget.Hotspots.Events |= Gdk.EventMask.ButtonPressMask;
				mainWidget.Hotspots.ButtonPressEvent += treeView_ButtonPressEvent;

				hotspotTree = new TreeStore(typeof(HotspotNode));
				mainWidget.Hotspots.Model = hotspotTree;
				SetupHotspotSummaryTreeView(mainWidget.Hotspots);
				// Setup node hotspots contextual menu with available actions
				gotoSource = new Gtk.Action("GotoSource", Catalog.GetString("Goto source"), null, null);
				trackObjectReferences = new Gtk.Action("TrackObjRef", Catalog.GetString("Track object references"), null, null);
				hotspotNodeContextMenu = new Menu();
				hotspotNodeContextMenu.Append(gotoSource.CreateMenuItem());
				hotspotNodeContextMenu.Append(trackObjectReferences.CreateMenuItem());

				gotoSource.Activated += GotoSource_Activated;
				trackObjectReferences.Activated += TrackObjectReferences_Activated;
			}

			void TrackObjectReferences_Activated (object sender, EventArgs e)
			{
				TrackObjectReferences(curHotspotNode);
			}

			void GotoSource_Activated (object sender, EventArgs e)
			{
				DisplaySource(curHotspotNode, true);
			}

			public override void Invalidate()
			{
				base.Invalidate();
				glWidget.Show();
				glWidget.QueueDraw();
			}

			/// <summary>
			/// Returns null for a negative index, or when the GPU event's host event id lies past
			/// the host timeline. Otherwise it combines the GPU event's transfer size and
			/// dependency oids, or an empty array, with the host event's module, line, ip and code
			/// text.
			/// </summary>
			HotspotNode CreateHotSpotNodeForRectangle(int index)
			{
				if (index < 0)
					return null;
				var events = profiler.GpuTimelineData;
				var evt = events[rectangles[selectedIndex].memAllocInfo.eventId];
				if (evt.hostEventId >= profiler.TimelineData.Count)
					return null;
				var hostEvt = profiler.TimelineData[evt.hostEventId];
				return new HotspotNode(Gtk.Stock.Dnd, 0, evt.memTransferBytes, 1, null, 0.0,
					hostEvt.program.module_name, hostEvt.lineNumber, hostEvt.ip,
					evt.dependencies != null ? evt.dependencies.Map<DependencyInfo, int>(dep => dep.oid) : new int[0], ProfilerPad.GetCodeLineText(hostEvt.program, hostEvt.lineNumber, hostEvt.ip));
			}

			/// <summary>
			/// Opens the module's source file at the node's line only when focus is set; the code
			/// listing is updated in every case.
			/// </summary>
			void DisplaySource(HotspotNode node, bool focus)
			{
				var module = profiler.GetProgram(node.moduleName);
				if (focus)
				{
					RedshiftCore.Workspace.OpenDocument(module.source_filename, node.lineNumber);
				}

				RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.UpdateIntermediateDebugCode(module, new ProfilerSourceContext(module, node.ip), false, false);
			}

			bool OnHotspotNodeClick(HotspotNode node, ButtonPressEventArgs args)
			{
				// Returns true when the click was handled, which stops further handling of the
				// press.
				bool result = false;
				if (node == null)
					return result;

				if (args.Event.Type == Gdk.EventType.ButtonPress || args.Event.Type == Gdk.EventType.TwoButtonPress)
				{
					// Stored for any single or double press, so the context-menu actions later act
					// on this node.
					curHotspotNode = node;
					if (args.Event.Button == 1)
					{
						// A left click shows the code listing; the source file opens only on a
						// double-click.
						DisplaySource(node, args.Event.Type == Gdk.EventType.TwoButtonPress);
						result = true;
					} else if (args.Event.Type == Gdk.EventType.ButtonPress && args.Event.Button == 3) {
						hotspotNodeContextMenu.Popup();
						hotspotNodeContextMenu.Show();
						result = true;
					}
				}
				return result;
			}

			void glWidget_MotionNotifyEvent (object o, MotionNotifyEventArgs args)
			{
			}

			void glWidget_ButtonPressEvent(object o, ButtonPressEventArgs args)
			{
				if (args.Event.Type == Gdk.EventType.ButtonPress || args.Event.Type == Gdk.EventType.TwoButtonPress)
				{
					// A left click selects the rectangle under the pointer, or -1 if there is
					// none. A right click on the already selected rectangle opens the menu, and a
					// right click anywhere else clears the selection.
					if (args.Event.Button == 1 || (args.Event.Button == 3 && selectedIndex == HitTest(args.Event.X, args.Event.Y)))
					{
						selectedIndex = HitTest(args.Event.X, args.Event.Y);
						glWidget.QueueDraw();
						args.RetVal = OnHotspotNodeClick(CreateHotSpotNodeForRectangle(selectedIndex), args);
					} else if (args.Event.Button == 3)
					{
						selectedIndex = -1;
						glWidget.QueueDraw();
						args.RetVal = true;
					}
				}
			}

			int HitTest(double x, double y)
			{
				// Normalizes the pointer to the allocation: x = 150 in a 300-pixel-wide widget
				// gives 0.5. Edges are inclusive, and FindIndex returns the first match or -1.
				double coordX = x / glWidget.Allocation.Width;
				double coordY = y / glWidget.Allocation.Height;
				return rectangles.FindIndex(rect => rect.Xmin <= coordX && coordX <= rect.Xmax && rect.Ymin <= coordY && coordY <= rect.Ymax);
			}

			void glWidget_ScrollEvent(object o, ScrollEventArgs args)
			{
			}

			const int HORIZONTAL = 0;
			const int VERTICAL = 1;

			Dictionary<long, MemoryAllocInfo>[] snapshots = new Dictionary<long, MemoryAllocInfo>[64];

			int array_buffer;
			int gl_vao;
			int array_buffer_size;
		}
	}
}
