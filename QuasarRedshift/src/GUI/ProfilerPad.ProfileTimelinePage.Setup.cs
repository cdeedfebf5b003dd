/*
 * Lays out and wires up a profiling timeline page: a tree list of tracks on the left, an OpenGL
 * drawing surface with a horizontal scrollbar on the right, and toolbar actions for zoom,
 * connectors, dependencies, event navigation and three filter menus. Scrollbar moves, toggles and
 * filter changes all end by queuing a redraw of the GL widget, and the filter toggles write into
 * flag arrays that the page keeps for drawing. A left press in the header band starts a time-range
 * selection, a press on a block selects that block's time span, and a press elsewhere starts drag
 * scrolling; the release handler then settles the selection or ends the drag. Double-clicking a
 * block opens a kernel summary page for kernel launches and device function calls, and otherwise
 * opens the source line or the intermediate code listing. A 10 ms GLib timeout drives timer_Tick
 * from construction on.
 */
#region Using Directives

using System;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Gtk;
using Gdk;
using Mono.Unix;
using MonoDevelop.Components.Docking;
using System.Threading;
using System.Diagnostics.SymbolStore;
using Quasar.Compiler;
using Quasar.Profiler;
using static Quasar.Profiler.ExtendedProfiler;
using Object = System.Object;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;
using Quasar.Redshift.GUI;
using Quasar.Runtime.GUI.Widgets;
using Mono.TextEditor;
using Mono.TextEditor.Highlighting;
using QuickFont;
using Style = Gtk.Style;
using Thread = System.Threading.Thread;
using ThreadState = System.Threading.ThreadState;

#endregion

namespace Quasar.Redshift.GUI
{
	#region ProfilerPad
	/// <summary>
	/// Defines an allocated OpenGL thread to visualize runtime profiles.
	/// </summary>
	/// <remarks>
	/// This thread manages all displayed media such as textures and vertex arrays.
	/// </remarks>
	public sealed partial class ProfilerPad : IDockPad
	{
		#region Private Inner Classes

		#region ProfileTimelinePage Class
		/// <summary>
		/// Holds all GUI elements and the handlers for a profiling page.
		/// </summary>
		private partial class ProfileTimelinePage : ProfilerPage
		{
			#region Private Constants

			/// <summary>
			/// Start zoom is DEFAULT_SCALE / horizontalScale, so 5000 / 500 = 10; Fit to window
			/// uses DEFAULT_SCALE * width / maxTime, e.g. 5000 * 1000 / 500000 = 10.
			/// </summary>
			private const double DEFAULT_SCALE = 5000.0;
			private const int HEADER_HEIGHT = 14;

			#endregion

			#region Private Members

			private readonly GLWidget glWidget;
			private readonly HScrollbar horScrollbar;
			private readonly ScrolledWindow sw;
			private readonly TreeView treeView;
			private readonly TreeStore tree;
			private readonly List<Track> tracks = new List<Track>();
			private Track gpuTrack, cpuTrack;
			private long maxTime;
			private bool suspendUpdate = false;
			/// <summary>
			/// True from a left press that hit no block below the header until the matching
			/// release; cursorPos holds the x of that press.
			/// </summary>
			private bool mouseScrollMode = false;
			private double horizontalScale = 500;
			private double zoom;
			private double internal_zoom;
			private double internal_scroll;
			/// <summary>
			/// Set to the widget's horizontal centre by zoom in/out and to 0 by fit, just before
			/// the Zoom property is assigned.
			/// </summary>
			private double zoom_center = 0;
			private double cursorPos;
			private int selected_index = -1;
			private readonly System.Drawing.Font defaultFont = new System.Drawing.Font(FontFamily.GenericSansSerif, 10f);
			private TreeViewColumn nameColumn;
			private Track selected_track = null;

			/// <summary>
			/// Selection bounds are timeline times, taken from GetTimeFromPixelCoord while dragging
			/// in the header or from a clicked block's start and end.
			/// </summary>
			private long range_selection_start;
			private long range_selection_end;
			/// <summary>
			/// Reallocated with one slot per profiler device every time a new selection starts.
			/// </summary>
			private double[] range_selection_gpu_utilization;
			/// <summary>
			/// Invisible until a selection exists, Selecting while the header drag is in progress,
			/// Visible once it has been settled.
			/// </summary>
			private RangeSelectionModes range_selection_mode = RangeSelectionModes.Invisible;

			private Cairo.Color[,] block_colors;
			private Cairo.Color[,] selected_block_colors;
			private Dictionary<int, int/*oid_k*/> oidLookup;

			private int gotoEventIndexMem = 0;

			private QFont printer = null;
			private readonly ToolbarComboBox ZoomComboBox;
			private readonly Gtk.Action ZoomIn = new Gtk.Action("Zoom in", Catalog.GetString("Zoom in"), null, Gtk.Stock.ZoomIn);
			private readonly Gtk.Action ZoomOut = new Gtk.Action("Zoom out", Catalog.GetString("Zoom out"), null, Gtk.Stock.ZoomOut);
			private readonly Gtk.Action ZoomFit = new Gtk.Action("Fit to window", Catalog.GetString("Fit to window"), null, Gtk.Stock.ZoomFit);
			private readonly ToggleAction ShowConnectors = new ToggleAction("Show connectors", Catalog.GetString("Show connectors"), null, Gtk.Stock.Connect);
			private readonly ToggleAction ShowDependencies = new ToggleAction("Show dependencies", Catalog.GetString("Show dependencies"), null, "Icon.Dependencies.png");
			private readonly Gtk.Action GotoEventById = new Gtk.Action("Go to event", Catalog.GetString("Go to event"),
				Catalog.GetString("Browses to the event with the specified ID"), Gtk.Stock.GoForward);
			
			private readonly ToolbarDropdownMenu eventFilter;
			private readonly ToolbarDropdownMenu kernelFilter;
			private readonly ToolbarDropdownMenu bottleneckFilter;
			/// <summary>
			/// Indexed by the numeric GPUCommandTypes value, not by menu position.
			/// </summary>
			private readonly bool[] eventFilterEnabled;
			private readonly Dictionary<KernelFunctionName, bool> kernelFilterEnabled = new Dictionary<KernelFunctionName, bool>();
			/// <summary>
			/// Indexed by position in the constructor's bottleneckTypes array; the entries start
			/// false.
			/// </summary>
			private readonly bool[] bottleneckFilterEnabled;

			#endregion

			#region Constructor

			/// <summary>
			/// Initializes a new instance of <see cref="ProfileTimelinePage"/>.
			/// </summary>
			public ProfileTimelinePage() : base()
			{
				// With the defaults this is 5000 / 500 = 10; internal_zoom begins equal to it.
				this.zoom = DEFAULT_SCALE / horizontalScale;
				this.internal_zoom = zoom;

				// Set before the GLWidget below is created, so that OpenTK contexts created from
				// here on share GL resources.
				GraphicsContext.ShareContexts = true;

				// Add custom icons
				var iconFactory = new Gtk.IconFactory();
				// Registers the icon under the same name that ShowDependencies uses as its stock
				// id; AddDefault makes the factory visible to every widget.
				iconFactory.Add("Icon.Dependencies.png",
					new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Dependencies.png")));
				iconFactory.AddDefault();

				// Tree list at top left, GL surface at top right, scrollbar at bottom right; the
				// bottom-left cell stays empty.
				Table content = new Table(2, 2, false);
				// Adjustment: value 0, range 0 to 1000, step 150, page step 450, page size 200.
				horScrollbar = new HScrollbar(new Adjustment(0, 0, 1000, 150, 450, 200));
				// The handler reads glWidget, which is assigned a few lines below; it can only run
				// after construction has finished.
				horScrollbar.ValueChanged += (a, b) =>
					{
						glWidget.QueueDraw();
					};

				glWidget = new GLWidget();

				// Tree list on the left
				sw = new ScrolledWindow();
				treeView = new TreeView() { EnableGridLines = TreeViewGridLines.Both, EnableTreeLines = true };
				sw.Child = treeView;
				// Fixes the width at 240 pixels and leaves the height free.
				sw.SetSizeRequest(240, -1);
				sw.HscrollbarPolicy = PolicyType.Never;
				sw.VscrollbarPolicy = PolicyType.Automatic;
				// The list only shrinks horizontally but fills and expands vertically alongside
				// the GL surface.
				content.Attach(sw, 0, 1, 0, 1, AttachOptions.Shrink, AttachOptions.Fill | AttachOptions.Expand, 0, 0);

				content.Attach(horScrollbar, 1, 2, 1, 2, AttachOptions.Fill | AttachOptions.Expand, AttachOptions.Shrink, 0, 0);
				// No attach options are given here, so the table's defaults let the GL surface
				// take the remaining space.
				content.Attach(glWidget, 1, 2, 0, 1);
				this.PackEnd(content, true, true, 0);
				this.ShowAll();

				// Setup event handlers
				glWidget.Events |=
					 EventMask.PointerMotionMask |
					 EventMask.ButtonMotionMask |
					 EventMask.ButtonPressMask |
					 EventMask.ButtonReleaseMask |
					 EventMask.LeaveNotifyMask |
					 EventMask.FocusChangeMask |
					 EventMask.ScrollMask;

				// Expose callback:
				glWidget.Initialized += glWidget_Initialized;
				glWidget.ShuttingDown += glWidget_ShuttingDown;
				glWidget.RenderFrame += glWidget_RenderFrame;
				glWidget.SizeAllocated += glWidget_SizeAllocated;
				glWidget.ScrollEvent += glWidget_ScrollEvent;

				// Set up callback for button actions:
				glWidget.ButtonPressEvent += glWidget_ButtonPressEvent;
				glWidget.ButtonReleaseEvent += glWidget_ButtonReleaseEvent;
				// Mouse move callback:
				glWidget.MotionNotifyEvent += glWidget_MotionNotifyEvent;
				// The key handler is hooked to both the page and the tree view so keys reach it
				// whichever of the two has focus.
				this.KeyPressEvent += glWidget_KeyPressEvent;
				this.Events |= EventMask.KeyPressMask;
				treeView.KeyPressEvent += glWidget_KeyPressEvent;
				treeView.Events |= EventMask.KeyPressMask;

				// Another tree callbacks:
				treeView.RowCollapsed += treeView_RowCollapsed;
				treeView.RowExpanded += treeView_RowExpanded;
				treeView.Selection.Changed += treeView_SelectionChanged;

				// Must stay off: the cell functions below give each row its own height from
				// track.height, and fixed-height mode assumes uniform rows.
				treeView.FixedHeightMode = false;
				// Name column
				nameColumn = new TreeViewColumn();
				nameColumn.Title = "Name";
				nameColumn.Resizable = true;
				nameColumn.Sizing = TreeViewColumnSizing.Fixed;
				nameColumn.FixedWidth = 200;
				var rendererIcon = new CellRendererPixbuf();
				nameColumn.PackStart(rendererIcon, false);
				// Sets each row's icon and height from its Track; header tracks get the prelight
				// background and other rows the normal base colour.
				nameColumn.SetCellDataFunc(rendererIcon, delegate(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
					{
						var track = (Track)model.GetValue(iter, 0);
						var renderer = cell as CellRendererPixbuf;
						if (renderer != null)
						{
							Gdk.Color even = treeView.Style.BaseColors[(int)StateType.Normal];
							Gdk.Color odd = treeView.Style.Backgrounds[(int)StateType.Prelight];
							renderer.StockId = track.iconName;
							renderer.Height = track.height;
							if (track.IsHeader)
								renderer.CellBackgroundGdk = odd;
							else
								renderer.CellBackgroundGdk = even;
						}
					});
				var rendererText = new CellRendererText();
				nameColumn.PackStart(rendererText, true);
				// Header names are wrapped in bold markup; backgrounds follow the same
				// header/other split as the icon cell.
				nameColumn.SetCellDataFunc(rendererText, delegate(TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter)
					{
						var track = (Track)model.GetValue(iter, 0);
						var renderer = cell as CellRendererText;
						if (renderer != null)
						{
							Gdk.Color even = treeView.Style.BaseColors[(int)StateType.Normal];
							Gdk.Color odd = treeView.Style.Backgrounds[(int)StateType.Prelight];
							if (track.IsHeader)
								renderer.Markup = string.Format("<b>{0}</b>", track.name);
							else
								renderer.Markup = track.name;
							if (track.IsHeader)
								renderer.CellBackgroundGdk = odd;
							else
								renderer.CellBackgroundGdk = even;
						}
					});
				treeView.AppendColumn(nameColumn);

				// TopRight places the child at the top right, which puts the vertical scrollbar on
				// the list's left, away from the GL surface.
				sw.Placement = CornerType.TopRight;
				// Sync scrolling
				sw.Vadjustment.ValueChanged += (a, b) => { glWidget.QueueDraw(); };
				// Create model
				tree = new TreeStore(typeof(Track));
				treeView.Model = tree;

				// Setup toolbar
				string[] zoomLevels = {
					"3600%", "2400%", "1600%", "1200%", "800%", "700%", "600%", "500%", "400%", "300%", "200%", "175%",
					"150%", "125%", "100%", "66%", "50%", "33%", "25%", "16%", "12%", "8%", "5%", Catalog.GetString("Fit"),
				};
				// The combo box is 120 wide and HEADER_HEIGHT tall; the last entry is the Fit
				// choice.
				ZoomComboBox = new ToolbarComboBox(120, HEADER_HEIGHT, true, true, zoomLevels);
				ZoomComboBox.ComboBox.Changed += ZoomComboBox_Changed;

				// Each step multiplies by 1.5 and is capped at 10000: zoom 10 becomes 15.
				ZoomIn.Activated += (a, b) =>
					{
						zoom_center = glWidget.Allocation.Width * 0.5;
						Zoom = Math.Min(10000, zoom * 1.5);
					};
				// Each step divides by 1.5 with a floor of 0.05: zoom 10 becomes about 6.67.
				ZoomOut.Activated += (a, b) =>
					{
						zoom_center = glWidget.Allocation.Width * 0.5;
						Zoom = Math.Max(0.05f, zoom / 1.5);
					};
				ZoomFit.Activated += (a, b) =>
					{
						zoom_center = 0;
						Zoom = DEFAULT_SCALE * (glWidget.Allocation.Width * 1.0 / maxTime);
					};
				// Both overlays start off; toggling either one only triggers a redraw.
				ShowConnectors.Active = false;
				ShowConnectors.Toggled += (a, b) =>
					{
						glWidget.QueueDraw();
					};
				ShowDependencies.Active = false;
				ShowDependencies.Toggled += (a, b) =>
					{
						glWidget.QueueDraw();
					};

				// Setup navigation
				GotoEventById.Activated += GotoEventById_Activated;

				// Setup event/bottleneck filter
				GPUCommandTypes[] eventTypes = {
					GPUCommandTypes.KernelLaunch,
					GPUCommandTypes.MemoryTransferDeviceToHost,
					GPUCommandTypes.MemoryTransferDeviceToDevice,
					GPUCommandTypes.MemoryTransferHostToDevice,
					GPUCommandTypes.MemoryMgr,
					GPUCommandTypes.DeviceSynchronization,
					GPUCommandTypes.DeviceFunctionCall,
					GPUCommandTypes.ZeroMemory,
					GPUCommandTypes.APICall
				};
				string[] eventTypeNames = {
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
				// Keeps the toggle actions so All and None can set each one; setting Active raises
				// Toggled, which updates the flags and redraws.
				var filterToggleActions = new ToggleAction[eventTypeNames.Length];

				// 256 slots cover every low-byte value, the same 0xFF range that ViewKernelDetails
				// compares command types against.
				eventFilterEnabled = new bool[256];
				eventFilterEnabled.InitVal(true);
				eventFilter = new ToolbarDropdownMenu(Catalog.GetString("Event filter"));
				var allItem = new Gtk.MenuItem(Catalog.GetString("All"));
				allItem.Activated += (a, b) =>
					{
						foreach (var menuItem in filterToggleActions)
							menuItem.Active = true;
					};
				eventFilter.Menu.AppendItem(allItem);
				var noneItem = new Gtk.MenuItem(Catalog.GetString("None"));
				noneItem.Activated += (a, b) =>
					{
						foreach (var menuItem in filterToggleActions)
							menuItem.Active = false;
					};
				eventFilter.Menu.AppendItem(noneItem);
				eventFilter.Menu.AppendSeparator();
				for (int i = 0; i < eventTypes.Length; ++i)
				{
					// Copied into a per-iteration local so that each Toggled closure writes the
					// flag for its own command type.
					var cmdType = eventTypes[i];
					eventFilterEnabled[(int)cmdType] = true;
					// The enum name serves as the action name, and the localized string as its
					// label.
					var action = eventFilter.Menu.AppendToggleAction(eventTypes[i].ToString(), eventTypeNames[i], null, null);
					action.Active = true;
					action.Toggled += (a, b) =>
						{
							eventFilterEnabled[(int)cmdType] = action.Active;
							glWidget.QueueDraw();
						};
					filterToggleActions[i] = action;
				}
				eventFilter.Menu.ShowAll();

				// Filter for a kernel filter
				kernelFilter = new ToolbarDropdownMenu(Catalog.GetString("Kernel filter"));

				// Create menu entries for the bottleneck filter
				bottleneckFilter = new ToolbarDropdownMenu(Catalog.GetString("Bottleneck filter"));
				BottleneckTypes[] bottleneckTypes = {
					BottleneckTypes.KernelBottleneck,
					BottleneckTypes.LargeMemTransferCPUToCPU,
					BottleneckTypes.LargeMemTransferCPUToGPU,
					BottleneckTypes.LargeMemTransferGPUToCPU,
					BottleneckTypes.LargeMemTransferGPUToGPU,
					BottleneckTypes.LargeMemTransferPeerToPeer,
					BottleneckTypes.LongSynchronization
				};
				string[] bottleneckTypeNames = {
					Catalog.GetString("Expensive kernel functions"),
					Catalog.GetString("Expensive memory transfers CPU -> CPU"),
					Catalog.GetString("Expensive memory transfers CPU -> GPU"),
					Catalog.GetString("Expensive memory transfers GPU -> CPU"),
					Catalog.GetString("Expensive memory transfers GPU -> GPU"),
					Catalog.GetString("Expensive memory transfers GPU peer -> peer"),
					Catalog.GetString("Expensive synchronization"),
				};
				var bottleneckToggleActions = new ToggleAction[bottleneckTypeNames.Length];
				// Left at the default false, and the loop below does not set Active, unlike the
				// event filter.
				bottleneckFilterEnabled = new bool[bottleneckTypeNames.Length];

				// Reusing the variables is harmless because the earlier handlers captured
				// filterToggleActions, not these variables.
				allItem = new Gtk.MenuItem(Catalog.GetString("All"));
				allItem.Activated += (a, b) =>
					{
						foreach (var menuItem in bottleneckToggleActions)
							menuItem.Active = true;
					};
				bottleneckFilter.Menu.AppendItem(allItem);
				noneItem = new Gtk.MenuItem(Catalog.GetString("None"));
				noneItem.Activated += (a, b) =>
					{
						foreach (var menuItem in bottleneckToggleActions)
							menuItem.Active = false;
					};
				bottleneckFilter.Menu.AppendItem(noneItem);
				bottleneckFilter.Menu.AppendSeparator();

				// Add a toggle button for each bottleneck type
				for (int i = 0; i < bottleneckTypes.Length; ++i)
				{
					// A C# for loop shares i across iterations, so without this copy every handler
					// would see i == 7 and index past the end of the arrays.
					var index = i;
					var menuItem = bottleneckFilter.Menu.AppendToggleAction(bottleneckTypes[index].ToString(), bottleneckTypeNames[index], null, null);
					menuItem.Toggled += (a, b) =>
						{
							bottleneckFilterEnabled[index] = menuItem.Active;
							glWidget.QueueDraw();
						};
					bottleneckToggleActions[index] = menuItem;
				}
				bottleneckFilter.Menu.ShowAll();

				// Setup the update interval
				GLib.Timeout.Add(10, new GLib.TimeoutHandler(timer_Tick));
			}

			#endregion

			#region FillToolbar

			/// <summary>
			/// Creates and fills the toolbar with its elements.
			/// </summary>
			/// <param name="host">The hosting profiler pad</param>
			/// <param name="toolbar">The toolbar to add all elements</param>
			public override void FillToolbar(ProfilerPad host, DockItemToolbar toolbar)
			{
				// The order of the Add calls sets the toolbar layout: zoom group, overlay toggles,
				// navigation, then the three filter menus, with separators between them.
				toolbar.Add(new SeparatorToolItem());
				toolbar.Add(ZoomIn.CreateDockToolBarItem());
				toolbar.Add(ZoomOut.CreateDockToolBarItem());
				toolbar.Add(ZoomFit.CreateDockToolBarItem());
				toolbar.Add(ZoomComboBox);
				toolbar.Add(new SeparatorToolItem());
				toolbar.Add(ShowConnectors.CreateDockToolBarItem());
				toolbar.Add(ShowDependencies.CreateDockToolBarItem());
				toolbar.Add(new SeparatorToolItem());
				toolbar.Add(GotoEventById.CreateDockToolBarItem());
				toolbar.Add(new SeparatorToolItem());
				toolbar.Add(eventFilter);
				toolbar.Add(kernelFilter);
				toolbar.Add(bottleneckFilter);
			}

			#endregion

			#region Invalidate

			/// <summary>
			/// Requests a redraw of this page from host.
			/// </summary>
			public override void Invalidate()
			{
				// Runs the base invalidation first and then queues a GL redraw for this page's own
				// surface.
				base.Invalidate();
				glWidget.QueueDraw();
			}

			#endregion

			/// <summary>
			/// Handles the mouse press event in the trace window.
			/// </summary>
			private void glWidget_ButtonPressEvent(object o, ButtonPressEventArgs args)
			{
				// Left button
				if (args.Event.Button == 1 && args.Event.Type == EventType.ButtonPress)
				{
					// Check if mouse is still in the ruler region
					if (args.Event.Y < HeaderHeight)
					{
						// Start and end are equal until the pointer moves, so at first the
						// selection has zero width.
						range_selection_start = GetTimeFromPixelCoord(args.Event.X);
						range_selection_end = range_selection_start;
						range_selection_mode = RangeSelectionModes.Selecting;
						range_selection_gpu_utilization = new double[profiler.NumDevices];
						GdkWindow.Cursor = new Cursor(CursorType.SbHDoubleArrow);
						glWidget.QueueDraw();
					}
					else
					{
						// Check if we clicked within one block, if we did select it.
						int blockIndex;
						Track blockTrack;
						// A hit selects the block's full time span and shows it at once, with no
						// drag needed.
						if (HitTest(args.Event.X, args.Event.Y, out blockIndex, out blockTrack))
						{
							var block = blockTrack.blocks[blockIndex];
							range_selection_start = block.timeStamp;
							range_selection_end = block.endTime;
							range_selection_mode = RangeSelectionModes.Visible;
							range_selection_gpu_utilization = new double[profiler.NumDevices];
							UpdateRangeSelection();
						}
						else
						{
							// Records the press x; mouseScrollMode stays set until the release
							// handler clears it.
							cursorPos = args.Event.X;
							mouseScrollMode = true;
							GdkWindow.Cursor = new Cursor(CursorType.Hand1);
						}
					}
				}
				else if (args.Event.Button == 1 && args.Event.Type == EventType.TwoButtonPress)
				{
					int blockIndex;
					Track blockTrack;
					// Jump to code if double clicked a block
					if (HitTest(args.Event.X, args.Event.Y, out blockIndex, out blockTrack))
					{
						var block = blockTrack.blocks[blockIndex];
						// Kernel-type blocks always stop here; other blocks go to the source file
						// when they have a program and a positive line number, and to the
						// intermediate code view otherwise.
						if (!ViewKernelDetails(block))
						{
							if (block.program != null && block.lineNumber > 0)
							{
								RedshiftCore.Workspace.OpenDocument(block.program.source_filename, block.lineNumber, true);
							}
							else
							{
								ViewCodeWorkbench(block);
							}
						}
					}
				}
			}

			/// <summary>
			/// Handles the mouse release event in the trace window and fixes
			/// the range selection on anchored mode.
			/// </summary>
			private void glWidget_ButtonReleaseEvent(object o, ButtonReleaseEventArgs args)
			{
				// Left button
				if (args.Event.Button == 1)
				{
					// Drag scrolling is checked first, so ending a drag never changes the range
					// selection.
					if (mouseScrollMode)
					{
						mouseScrollMode = false;
						GdkWindow.Cursor = new Cursor(CursorType.Arrow);
					}
					// If we have two timepoints for the range, keep the
					// selection anchored at its position, but still be able
					// to select the next range.
					else if (range_selection_mode == RangeSelectionModes.Selecting)
					{
						// The selection is kept only if it spans more than one time unit: start
						// 100 and end 101 give 1, so a plain click in the header hides it.
						range_selection_mode = Math.Abs(range_selection_start - range_selection_end) > 1 ?
							RangeSelectionModes.Visible : RangeSelectionModes.Invisible;
						GdkWindow.Cursor = new Cursor(CursorType.Arrow);
					}
					// If a single node was clicked be able to undo the selection
					else if (range_selection_mode == RangeSelectionModes.Visible && args.Event.Y < HeaderHeight)
					{
						range_selection_mode = RangeSelectionModes.Invisible;
						glWidget.QueueDraw();
					}
				}
			}

			private bool ViewKernelDetails(Block block)
			{
				// Zoom to the kernel function summary of a kernel launch
				if (((int)block.commandType & 0xFF) == (int)GPUCommandTypes.KernelLaunch ||
				    ((int)block.commandType & 0xFF) == (int)GPUCommandTypes.DeviceFunctionCall)
				{
					// A match must be a GPU launch with the block's kernel name and module name.
					var summary = this.Profiler.CollectKernelSummary(1024).FirstOrDefault(entry =>
					{
						return entry.isGPULaunch &&
						       entry.gpuBottleneckEvent.kernelName == block.kernelName &&
						       entry.gpuBottleneckEvent.moduleName == block.moduleName;
					});
					// The predicate requires isGPULaunch, so this is true only when a matching
					// summary entry was found.
					if (summary.isGPULaunch)
					{
						var node = new KernelNode(0, summary.numLaunches, summary.totalDuration,
						                          summary.avgDuration, summary.minDuration, summary.maxDuration,
						                          summary.gpuBottleneckEvent, summary.gpuEvents, summary.kernelInfo,
						                          this.Profiler.DeviceInfo, profiler);
						// The new page receives the block's module name and the profiler objects
						// from this page before it is added to the pad.
						var page = new ProfileKernelDetailPage(profilerPad, node, profiler) { Profiler = this.Profiler, profilerPad = profilerPad, moduleName = block.moduleName };
						profilerPad.AddPage(page, string.Format(Catalog.GetString("Kernels for {0}"), moduleName));
					}
					// Returns true for every kernel-type block, even when no summary matched, so
					// the caller then skips the source and code fallbacks.
					return true;
				}
				return false;
			}

			/// <summary>
			/// Loads the block's program into the loop optimizer pad's code listing at the block's
			/// ip, and presents that pad if its widget is not mapped.
			/// </summary>
			private static void ViewCodeWorkbench(Block block)
			{
				RedshiftCore.LoopOptimizerPad.Widget.CodeListingView.UpdateIntermediateDebugCode(block.program,
					new ProfilerSourceContext(block.program, block.ip), false, false);
				if (!RedshiftCore.LoopOptimizerPad.Widget.IsMapped)
					RedshiftCore.LoopOptimizerPad.Present(true);
			}
		}
		#endregion

		#endregion
	}
	#endregion
}
