/*
 * Manages the profiler pad's notebook of profiler pages, its progress feedback while profiling,
 * and the summary tables. Debugger events drive the flow. Entering the Compiling state while
 * profiling starts a pulsing progress bar, the start of a profile changes the label, and the end
 * of a profile opens a dashboard page through OpenProfilerPages and AddPage. Switching pages
 * rebuilds the toolbar and makes the selected page's profiler RedshiftCore.Profiler.Current.
 * Static helpers derive occupancy figures from kernel resource use and device capabilities, and
 * map device stream ids to names or CUDA details. The tree view setup methods build columns whose
 * cell functions read a ProfilerNode or KernelNode from model column 0.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Gtk;
using Gdk;
using Cairo;
using OpenTK;
using MonoDevelop.Components.Docking;

using Quasar.Compiler;
using Quasar.Computations.Math;

using Quasar.Profiler;
using Quasar.Spectroscope;

using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Widgets;

using Mono.Unix;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI {
	/// <summary>
	/// ProfilerPad to show profiling information from Quasars profiling capabilities.
	/// </summary>
	public sealed partial class ProfilerPad : IDockPad {
		/// <summary>
		/// Detaches the three debugger handlers this partial implements. While they stay attached,
		/// the debugger's events keep a reference to this pad and keep calling into its widgets.
		/// </summary>
		void UnregisterHandlers() {
			RedshiftCore.Debugger.OnBeginProfile -= this.Debugger_OnBeginProfile;
			RedshiftCore.Debugger.OnEndProfile -= this.Debugger_OnEndProfile;
			RedshiftCore.Debugger.OnStateChanged -= this.Debugger_OnStateChanged;
		}

		/// <summary>
		/// Builds a tab label from an icon, the title and a close button, then appends the widget
		/// as the last page. NPages - 1 is the index of that page, so the new page becomes the
		/// selected one. If the dock item exists, it is also made visible and brought to the front.
		/// </summary>
		void AddPage(Widget widget, string title) {
			HBox box = new HBox(false, 2);
			Gtk.Image image = new Gtk.Image(RedshiftCore.Resources.GetIcon("Icon.Profiling.png"));
			Label label = Label.New(title);
			Gtk.Image closeImage = new Gtk.Image(RedshiftCore.Resources.GetIcon("Button.Close.png"));
			ToolButton tabCloseButton = new ToolButton(closeImage, string.Empty);

			box.Spacing = 0;
			box.PackStart(image);
			box.PackStart(label);
			box.PackEnd(tabCloseButton, false, false, 0);
			box.ShowAll();

			// Every tab's close button shares these two handlers. Each handler finds its tab by
			// comparing the button's parent box with the tab label of the current page.
			tabCloseButton.ExposeEvent += new Gtk.ExposeEventHandler(tabCloseButton_ExposeEvent);
			tabCloseButton.Clicked += new System.EventHandler(tabCloseButton_Clicked);

			// A style with zero x and y thickness removes the button's padding, so the close
			// button stays small inside the tab.
			Gtk.RcStyle tiny = new Gtk.RcStyle();
			tiny.Xthickness = tiny.Ythickness = 0;
			tabCloseButton.ModifyStyle(tiny);

			notebook.AppendPage(widget, box);
			widget.Show();
			notebook.Page = notebook.NPages - 1;
			notebook.ShowAll();

			if (profilerwindow_item != null) {
				profilerwindow_item.Visible = true;
				profilerwindow_item.Present(true);
			}
		}

		/// <summary>
		/// Rebuilds the whole toolbar on every page switch. progressLabel and progressBar are
		/// replaced by new widgets here, so the debugger handlers, which read these fields when
		/// they run, update the new instances.
		/// </summary>
		void notebook_SwitchPage(object o, Gtk.SwitchPageArgs args) {
			toolbar.Clear();
			
			toolbar.Add(Open.CreateDockToolBarItem());
			toolbar.Add(Save.CreateDockToolBarItem());
			toolbar.Add(ExportPdf.CreateDockToolBarItem());
			toolbar.Add(ExportTable.CreateDockToolBarItem());
			toolbar.Add(new SeparatorToolItem());
			toolbar.Add(RedshiftCore.Actions.Profile.Start.CreateDockToolBarItem());
			toolbar.Add(RedshiftCore.Actions.Profile.ComparePerformance.CreateDockToolBarItem());

			progressLabel = new Label(string.Empty);
			toolbar.Add(progressLabel);

			progressBar = new ProgressBar();
			toolbar.Add(progressBar);
			progressBar.Sensitive = false;
			progressBar.Hide();

			// With at least one page, the newly selected page supplies its toolbar items and its
			// profiler. With no pages left, the current profiler is cleared.
			if (notebook.NPages > 0) {
				Gtk.Widget widget = this.notebook.GetNthPage((int)args.PageNum);
				ProfilerPage page = widget as ProfilerPage;
				
				if (page != null) {
					page.FillToolbar(this, this.toolbar);
					RedshiftCore.Profiler.Current = page.Profiler;
					
					// Trigger selection of the page's current profile to emit
					// relevant events.
					Gtk.Widget child = page.Children.Length == 0 ? null : page.Children[0];
					// Only the page's first child is examined. It re-raises the selection event
					// for a comparison widget or an accuracy comparison widget, and does nothing
					// for other kinds of child.
					if (child is ProfilerComparisonWidget) {
						RedshiftCore.Profiler.RaiseComparisonProfileSelected(
							((ProfilerComparisonWidget)child).ProfilingData);
					}
					else if (child is ProfilerAccuracyComparisonWidget) {
						RedshiftCore.Profiler.RaiseAccuracyComparisonProfileSelected(
							((ProfilerAccuracyComparisonWidget)child).ProfilingData);
					}
					
					// The export buttons follow what the page supports. A page widget that is not
					// a ProfilerPage disables both.
					ExportPdf.Sensitive = page.SupportsPdfExport;
					ExportTable.Sensitive = page.SupportsTableExport;
				}
				else {
					ExportPdf.Sensitive = false;
					ExportTable.Sensitive = false;
				}
			}
			else {
				RedshiftCore.Profiler.Current = null;
			}

			toolbar.ShowAll();
		}
		
		/// <summary>
		/// The getter returns null when the selected widget is not a ProfilerPage, because it uses
		/// an as-cast. The setter looks for the page by reference identity, so a page that is not
		/// in the notebook leaves the selection unchanged.
		/// </summary>
		ProfilerPage CurrentPage {
			get {
				return notebook.GetNthPage(notebook.CurrentPage) as ProfilerPage;
			}
			set {
				for (int i = 0; i < notebook.NPages; ++i) {
					if (object.ReferenceEquals(notebook.GetNthPage(i), value)) {
						notebook.CurrentPage = i;
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// The page is removed from the notebook before it is destroyed. Only the currently
		/// selected page is affected.
		/// </summary>
		void RemoveCurrentPage() {
			Gtk.Widget child = notebook.CurrentPageWidget;
			notebook.Remove(child);
			child.Destroy();
		}

		void tabCloseButton_Clicked(object sender, EventArgs e) {
			Gtk.Widget w = (Gtk.Widget)sender;
			// Compares this button's parent box with the tab label of the selected page. A click
			// on a button that belongs to any other tab is ignored.
			if (notebook.GetTabLabel(notebook.GetNthPage(notebook.Page)) == w.Parent) {
				// remove only the selected page
				RemoveCurrentPage();
			}
		}

		/// <summary>
		/// ConnectBefore makes this handler run ahead of the default drawing. Setting RetVal to
		/// true stops the expose, so the close button is not painted on tabs that are not selected.
		/// </summary>
		[GLib.ConnectBefore]
		void tabCloseButton_ExposeEvent(object sender, Gtk.ExposeEventArgs args) {
			Gtk.Widget w = (Gtk.Widget)sender;
			if (notebook.GetTabLabel(notebook.GetNthPage(notebook.Page)) != w.Parent) {
				// show the close button only on the current page
				args.RetVal = true;
			}
		}
		
		/// <summary>
		/// Transitions out of Compiling are ignored. On entering Compiling while profiling, the bar
		/// is shown through Application.Invoke, so the change runs on the GTK main loop. A 100 ms
		/// timeout then pulses the bar. The timeout returns IsProfiling, so it repeats until
		/// profiling stops, and on the last tick it hides the bar and resets its fraction. If an
		/// exception occurs, it hides the bar and returns false, which ends the timer.
		/// </summary>
		void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts) {
			if (oldState == DebuggerManager.States.Compiling) {
				return;
			}
			
			if (newState == DebuggerManager.States.Compiling && debugger.IsProfiling) {
				Application.Invoke(delegate {
					progressLabel.Text = "Compiling...";
					progressBar.Visible = true;
					progressBar.Sensitive = true;
					progressBar.Show();
					return;
					});
				
				GLib.Timeout.Add(100, () => {
					progressBar.Pulse();
					// RunIteration(false) handles one pending event without blocking, which keeps
					// the pad responsive between pulses.
					if(Application.EventsPending()) {
						Application.RunIteration(false);
					}
					
					try {
						if (!debugger.IsProfiling) {
							progressBar.Visible = false;
							progressBar.Fraction = 0.0;
							progressBar.Hide();
						}
						return debugger.IsProfiling;
					} catch (Exception) {
						// CUDA crash during compilation.
						progressBar.Visible = false;
						progressBar.Fraction = 0.0;
						progressBar.Hide();
					}
					return false;
				});
			}
		}

		/// <summary>
		/// Only changes the label text. The progress bar itself is started in
		/// Debugger_OnStateChanged.
		/// </summary>
		void Debugger_OnBeginProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase profiler) {
			Application.Invoke(delegate {
				progressLabel.Text = "Profiling...";
				return;
			});
		}

		/// <summary>
		/// If IsProfiling is already false when the profile ends, the run counts as cancelled and
		/// the label is left as it is. Otherwise the label is cleared, and pages open only for an
		/// ExtendedProfiler. For a module named foo, the names passed on are "foo.q" and
		/// "foo.qprof".
		/// </summary>
		void Debugger_OnEndProfile(IDebugger debugger, ICompiledProgram program, ProfilerBase profiler) {
			// Only update the GUI if profiling has not been cancelled.
			if (!debugger.IsProfiling) {
				return;
			}
			
			Application.Invoke(delegate {
				progressLabel.Text = string.Empty;
				
				if (profiler is ExtendedProfiler) {
					OpenProfilerPages((ExtendedProfiler)profiler, program.module_name + ".q",
						program.module_name + ".qprof");
				}
				
				return;
			});
		}
		
		/// <summary>
		/// Creates one dashboard page, for example titled "Summary for foo.q". Its profiler, pad,
		/// module name and file name are all set before AddPage, so the page has its data by the
		/// time it is shown and selected.
		/// </summary>
		void OpenProfilerPages(ExtendedProfiler profiler, string moduleName, string fileName) {
			string summaryTitle = string.Format("Summary for {0}", moduleName);

			ProfilerPage p1 = new ProfileDashboardPage(this);
			p1.Profiler = profiler;
			p1.profilerPad = this;
			p1.moduleName = moduleName;
			p1.FileName = fileName;
			AddPage(p1, summaryTitle);
		}
		
		/// <summary>
		/// The caller passes the module name without ".q", while pages store it with ".q" as set in
		/// Debugger_OnEndProfile, so the check adds the suffix. fileName is compared with the
		/// program's source_filename, not with page.FileName. The null-conditional makes a missing
		/// program count as no match. Returns the first matching page of type T, or null.
		/// </summary>
		public T FindPage<T>(string moduleName, string fileName)
				 where T : ProfilerPage {
			// Check if the user has already opened this file in a profiler page.
			for (int i = 0; i < notebook.NPages; ++i) {
				T page = notebook.GetNthPage(i) as T;
				if (page != null && page.moduleName == moduleName + ".q" &&
						page.Profiler.GetProgram(moduleName)?.source_filename == fileName) {
					return page;
				}
			}
			
			return null;
		}
		
		/// <summary>
		/// Makes the dock item visible. Focus and presenting happen only when focus is true.
		/// </summary>
		public void Present(bool focus) {
			if (profilerwindow_item != null) {
				profilerwindow_item.Visible = true;
				if (focus) {
					profilerwindow_item.SetFocus();
					profilerwindow_item.Present(true);
				}
			}
		}

		// Source: https://docs.nvidia.com/cuda/cuda-c-best-practices-guide/index.html#compute-capability-3-x
		public static OccupancyParameters RecalculateOccupancy(int sharedMemBytes, int registerCount,
				int numThreads, int maxBlocksLaunchDims, ExtendedProfiler.CUDADeviceInformation dev,
				ExtendedProfiler.ProfilerKernelFunctionInfo kernelInfo)
		{
			// Derives theoretical occupancy in three stages: warps per block from the thread
			// count, warp limits from registers and shared memory, and then device-wide block
			// limits. All of it uses integer division, so every intermediate value is rounded
			// down.
			OccupancyParameters occParams = new OccupancyParameters();
			// A register count of zero means the kernel information is empty. The freshly
			// constructed parameters are returned with their default field values.
			if (registerCount == 0) {
				// No info received about the kernel. Break.
				return occParams;
			}
			
			// Rounds up to whole warps. For example, 100 threads with a warp size of 32 gives (100
			// + 31) / 32 = 4 warps, so a partial warp counts as a full one.
			int numWarpsRequested = (numThreads + dev.warpSize - 1) / dev.warpSize;
			int regsPerWarp = Math.Min(dev.maxRegistersPerBlock,
			                           Math2.Ceiling(registerCount * dev.warpSize, 256) * numWarpsRequested);
			// Shared memory use below 16384 bytes is measured against the per-block limit. Larger
			// use is measured against the per-multiprocessor limit.
			int maxSharedPerBlock = sharedMemBytes < 16384 ? dev.maxSharedMemoryPerBlock :
				dev.maxSharedMemoryPerStreamingProcessor;
			
			occParams.sharedMemBytes = sharedMemBytes;
			occParams.registerCount = registerCount;
			occParams.numThreads = numThreads;
			occParams.numWarpsRequested = numWarpsRequested;
			
			occParams.mpWarpLimit = dev.maxWarpsPerStreamingProcessor;
			// Dividing regsPerWarp by numWarpsRequested gives registers per warp. Math.Max keeps
			// the register limit at one warp or more.
			occParams.registerWarpLimit = Math.Max(1, dev.maxRegistersPerBlock / (regsPerWarp / numWarpsRequested));
			// Zero shared memory adds no limit beyond the requested warps. Otherwise the limit is
			// whole blocks that fit times warps per block. For example, 49152 / 8192 = 6 blocks,
			// times 8 warps, gives 48.
			occParams.sharedMemWarpLimit = sharedMemBytes == 0 ? numWarpsRequested :
				maxSharedPerBlock / sharedMemBytes * numWarpsRequested;
			// Assigned warps per block are the smallest of the multiprocessor, register, shared
			// memory and requested limits, passed through Math2.Ceiling with 4.
			occParams.numWarpsAssigned = Math2.Ceiling(Math2.Min(new int[] {
				occParams.mpWarpLimit, occParams.registerWarpLimit, occParams.sharedMemWarpLimit,
				numWarpsRequested
			}), 4);
			
			// The number of blocks per multiprocessor that the warp limit allows, rounded down.
			occParams.blockLimitWarps = occParams.mpWarpLimit / occParams.numWarpsAssigned;
			occParams.blockLimitRegisters = dev.maxRegistersPerBlock / Math.Max(1, regsPerWarp);
			occParams.blockLimitShared = sharedMemBytes == 0
				? occParams.blockLimitWarps : maxSharedPerBlock / occParams.sharedMemBytes;
			
			// The smaller of two device-wide counts: the hardware block cap per multiprocessor
			// times the multiprocessor count, and the warp-limited blocks times the multiprocessor
			// count.
			occParams.maxBlocksInfDataDims = Math.Min(
			    dev.maxBlocksPerStreamingProcessor * dev.numStreamingProcessors,
			    occParams.blockLimitWarps * dev.numStreamingProcessors);
			
			// maxBlocks is the smallest device-wide block count allowed by registers, shared
			// memory, the per-multiprocessor cap, the launch dimensions, and maxBlocksInfDataDims.
			occParams.maxBlocks = Math2.Min(new int[] {
	            occParams.blockLimitRegisters * dev.numStreamingProcessors,
	            occParams.blockLimitShared * dev.numStreamingProcessors,
				dev.maxBlocksPerStreamingProcessor * dev.numStreamingProcessors,
				maxBlocksLaunchDims,
				occParams.maxBlocksInfDataDims
			});
			
			occParams.maxBlocksPerSM = (double)occParams.maxBlocks / dev.numStreamingProcessors;
			// An integer percentage of warp capacity in use. For example, 8 warps times 60 blocks
			// times 100, divided by 64 warps times 15 multiprocessors, gives 48000 / 960 = 50.
			occParams.occupancy = (occParams.numWarpsAssigned * occParams.maxBlocks * 100) /
				(occParams.mpWarpLimit * dev.numStreamingProcessors);
			// Shows what share of maxBlocksInfDataDims the final maxBlocks reaches, as an integer
			// percentage.
			occParams.smEfficiency = (occParams.maxBlocks * 100) / occParams.maxBlocksInfDataDims;
			// Clamps maxBlocksPerSM to at least 1. This happens after occupancy is computed, so it
			// does not change occupancy.
			occParams.maxBlocksPerSM = Math.Max(1, occParams.maxBlocksPerSM);
			
			return occParams;
		}

		/// <summary>
		/// Stream ids below 3 are special and are shown by their enum name. Higher ids index
		/// StreamData with an offset of 3, so id 5 reads StreamData[2].
		/// </summary>
		internal static string GetHyperionDeviceNameForStream(ExtendedProfiler profiler, DeviceStreamId deviceStreamId) {
			// Check if the device id refers to a special device id.
			if ((int)deviceStreamId < 3) {
				return deviceStreamId.ToString();
			}
			
			// If not, go look for the compUnitId in profiler stream data.
			ProfilerStreamInfo streamData = profiler.StreamData[(int)deviceStreamId - 3];
			return streamData.computationUnit.name;
		}
		
		internal static ExtendedProfiler.CUDADeviceInformation
				GetHyperionCUDAInfoForStream(ExtendedProfiler profiler, DeviceStreamId deviceStreamId) {
			// Uses the same offset of 3 as the name lookup, but does not check for special ids.
			// The result stays null unless the stream's unit is a GPU. Only the listed capability
			// fields are copied; the other fields keep their defaults.
			ExtendedProfiler.CUDADeviceInformation cudaInfo = null;
			ProfilerStreamInfo streamData = profiler.StreamData[(int)deviceStreamId - 3];
			
			if (streamData.computationUnit.caps.deviceType == ProfilerComputationUnit.UnitTypes.GPU ||
				streamData.computationUnit.caps.deviceType == ProfilerComputationUnit.UnitTypes.GPU) {
				var caps = streamData.computationUnit.caps;
				cudaInfo = new ExtendedProfiler.CUDADeviceInformation {
					deviceName = streamData.computationUnit.name,
					totalMemory = caps.globalMemoryBytes,
					maxThreadsPerBlock = caps.maxThreadsPerBlock,
					warpSize = caps.warpSize,
					maxWarpsPerStreamingProcessor = caps.maxWarpsPerStreamingProcessor,
					maxRegistersPerBlock = caps.maxRegistersPerBlock,
					maxSharedMemoryPerBlock = caps.maxSharedMemoryPerBlock,
					numStreamingProcessors = caps.numParallelProcessors,
					maxBlocksPerStreamingProcessor = caps.maxBlocksPerStreamingProcessor,
				};
			}
			
			return cudaInfo;
		}
		
		/// <summary>
		/// The model's column 0 must hold a ProfilerNode. The priority column packs an icon and a
		/// name into one column. Header rows show their headerName in bold and leave every numeric
		/// column blank. The statement column escapes the text before wrapping it in markup, and it
		/// renders for header rows too.
		/// </summary>
		void SetupFunctionSummaryTreeView(TreeView treeView) {
			TreeViewColumn priorityColumn = GtkExtensions.NewColumn("Priority", 200);
			Gtk.CellRendererPixbuf priorityRenderer = new Gtk.CellRendererPixbuf();
			priorityColumn.PackStart(priorityRenderer, false);
			priorityColumn.SetCellDataFunc(priorityRenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererPixbuf) {
					((CellRendererPixbuf)cell).StockId = node.iconName;
				}
			});
			
			Gtk.CellRendererText nameRenderer = new Gtk.CellRendererText();
			priorityColumn.PackStart(nameRenderer, true);
			priorityColumn.SetCellDataFunc(nameRenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText) {
					if (node.IsHeader) {
						((CellRendererText)cell).Markup = string.Format("<b>{0}</b>", node.headerName);
					} else {
						((CellRendererText)cell).Markup = node.index;
					}
				}
			});
			
			treeView.AppendColumn(priorityColumn);
			
			TreeViewColumn durationCPUColumn = GtkExtensions.NewColumn(Catalog.GetString("Duration CPU"), 140);
			Gtk.CellRendererText durationCPURenderer = new CellRendererText();
			durationCPUColumn.PackStart(durationCPURenderer, true);
			durationCPUColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = Misc.FormatTimeMSecs(node.durationMsCPU);
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(durationCPUColumn);
			
			TreeViewColumn durationGPUColumn = GtkExtensions.NewColumn(Catalog.GetString("Duration GPU"), 140);
			durationCPURenderer = new CellRendererText();
			durationGPUColumn.PackStart(durationCPURenderer, true);
			durationGPUColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = Misc.FormatTimeMSecs(node.durationMsGPU);
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(durationGPUColumn);
			
			TreeViewColumn gpuUtilizationColumn = GtkExtensions.NewColumn(Catalog.GetString("GPU utilization"), 140);
			durationCPURenderer = new CellRendererText();
			gpuUtilizationColumn.PackStart(durationCPURenderer, true);
			gpuUtilizationColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = (100.0 * node.gpuUtilization).ToString("0.0") + "%";
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(gpuUtilizationColumn);
			
			TreeViewColumn callsColumn = GtkExtensions.NewColumn(Catalog.GetString("Calls"), 80);
			durationCPURenderer = new CellRendererText();
			callsColumn.PackStart(durationCPURenderer, true);
			callsColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = node.numCalls.ToString();
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(callsColumn);
			
			TreeViewColumn avgTimePerCallCPUColumn = GtkExtensions.NewColumn(Catalog.GetString("CPU avg time/call"), 120);
			durationCPURenderer = new CellRendererText();
			avgTimePerCallCPUColumn.PackStart(durationCPURenderer, true);
			avgTimePerCallCPUColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = string.Format(Catalog.GetString(
						"{0}/call"), Misc.FormatTimeMSecs(node.avgTimePerCallCPU));
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(avgTimePerCallCPUColumn);
			
			TreeViewColumn avgTimePerCallGPUColumn = GtkExtensions.NewColumn(Catalog.GetString("GPU Avg time/call"), 120);
			durationCPURenderer = new CellRendererText();
			avgTimePerCallGPUColumn.PackStart(durationCPURenderer, true);
			avgTimePerCallGPUColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = string.Format(Catalog.GetString(
						"{0}/call"), Misc.FormatTimeMSecs(node.avgTimePerCallGPU));
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(avgTimePerCallGPUColumn);
			
			TreeViewColumn lineNumberColumn = GtkExtensions.NewColumn(Catalog.GetString("Line number"), 120);
			durationCPURenderer = new CellRendererText();
			lineNumberColumn.PackStart(durationCPURenderer, true);
			lineNumberColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText && !node.IsHeader) {
					((CellRendererText)cell).Text = node.lineNumber.ToString();
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(lineNumberColumn);
			
			TreeViewColumn statementColumn = GtkExtensions.NewColumn(Catalog.GetString("Statement"), 500);
			durationCPURenderer = new CellRendererText();
			statementColumn.PackStart(durationCPURenderer, true);
			statementColumn.SetCellDataFunc(durationCPURenderer, delegate(
				TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
				ProfilerNode node = (ProfilerNode)model.GetValue(iter, 0);
				if (cell is CellRendererText) {
					((CellRendererText)cell).Markup = string.Format("<i><tt>{0}</tt></i>", GLib.Markup.EscapeText(node.statement));
				} else {
					((CellRendererText)cell).Text = string.Empty;
				}
			});
			
			treeView.AppendColumn(statementColumn);
			
			// Sorting uses ProfilerNode.CompareProfilerNodes, and tooltips are set up after all
			// the columns have been added.
			treeView.MakeAutoSortable<ProfilerNode>(ProfilerNode.CompareProfilerNodes);
			treeView.SetupAutoTooltips();
		}
		
		/// <summary>
		/// columns and sizes are parallel arrays of 26 entries each, indexed by the same i, so
		/// adding a column means adding an entry to both arrays. Each cell renders
		/// node.values[columnIndex] as markup, so every KernelNode needs at least 26 values.
		/// </summary>
		void SetupKernelSummaryTreeView(TreeView treeView, ProfilerPage src) {
			string[] columns = new string[] {
				Catalog.GetString("Priority"),
				Catalog.GetString("Module"),
				Catalog.GetString("Kernel"),
				Catalog.GetString("Device"),
				Catalog.GetString("Launches"),
				Catalog.GetString("Total time"),
				Catalog.GetString("Avg duration"),
				Catalog.GetString("Min duration"),
				Catalog.GetString("Max duration"),
				Catalog.GetString("Threads/block"),
				Catalog.GetString("Grid size"),
				Catalog.GetString("Block size"),
				Catalog.GetString("Occupancy"),
				Catalog.GetString("Bottleneck"),
				Catalog.GetString("Block limit"),
				Catalog.GetString("Registers"),
				Catalog.GetString("Shared memory"),
				Catalog.GetString("Max blocks/multi-processor"),
				Catalog.GetString("Theor. max threads"),
				// Below are hidden by default.
				Catalog.GetString("Achieved occupancy"),
				Catalog.GetString("Achieved SM efficiency"),
				Catalog.GetString("Compute speed of light"),
				Catalog.GetString("Memory speed of light"),
				Catalog.GetString("Single FLOPs"),
				Catalog.GetString("Double FLOPs"),
				Catalog.GetString("Half FLOPs"),
			};
			
			int[] sizes = new int[] {
				60,
				150,
				150,
				60,
				60,
				90,
				90,
				90,
				90,
				90,
				70,
				70,
				75,
				90,
				90,
				60,
				80,
				60,
				100,
				90,
				90,
				90,
				90,
				90,
				90,
				90
			};
			
			for (int i = 0; i < columns.Length; ++i) {
				// Copies the loop variable. In a C# for loop, all iterations share a single
				// variable, so without the copy every closure would read the final value, 26.
				int columnIndex = i;
				TreeViewColumn newColumn = GtkExtensions.NewColumn(columns[i], sizes[i]);
				Gtk.CellRendererText cellText = new Gtk.CellRendererText();
				newColumn.PackStart(cellText, true);
				// Columns 0 to 18 start visible. The last 7, from "Achieved occupancy" to "Half
				// FLOPs", start hidden until AutoShowMetricsColumns reveals them.
				newColumn.Visible = i < columns.Length - 7;
				newColumn.SetCellDataFunc(cellText, delegate(
					TreeViewColumn column, Gtk.CellRenderer cell, TreeModel model, TreeIter iter) {
					KernelNode node = (KernelNode)model.GetValue(iter, 0);
					if (cell is CellRendererText) {
						((CellRendererText)cell).Markup = node.values[columnIndex];
					} else {
						((CellRendererText)cell).Text = string.Empty;
					}
				});
				
				treeView.AppendColumn(newColumn);
			}
			
			// The source page is stored under "src" for the button press handler. The
			// ButtonPressMask makes sure the tree view receives press events.
			treeView.Data["src"] = src;
			treeView.Events |= Gdk.EventMask.ButtonPressMask;
			treeView.ButtonPressEvent += new ButtonPressEventHandler(KernelSummaryTreeView_ButtonPressEvent);
			treeView.MakeAutoSortable<KernelNode>(KernelNode.CompareKernelNodes);
			treeView.SetupAutoTooltips();
		}
		
		/// <summary>
		/// Shows the hidden columns only when at least one entry has an achieved occupancy above
		/// zero. An empty sequence keeps them hidden. It sets Visible on every column hidden at
		/// call time, and columns that are already visible are skipped, so the method never hides a
		/// column.
		/// </summary>
		void AutoShowMetricsColumns(TreeView treeView, IEnumerable<ExtendedProfiler.KernelSummaryEntry> entries) {
			bool showMetricCols = entries.Any(entry => entry.kernelInfo != null && entry.kernelInfo.achievedOccupancy > 0.0);
			foreach (var col in treeView.Columns) {
				if (col.Visible) {
					continue;
				}
				col.Visible = showMetricCols;
			}
		}
	}
}
