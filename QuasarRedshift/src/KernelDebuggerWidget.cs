/*
 * Shows the state of a paused parallel.do kernel held by a BlockProcessor as a GTK panel with
 * three parts: kernel info labels, a drawing of the grid with the active block and the current
 * element, and a tree with one row per block and, under the active block, one row per thread.
 * StartParallelDebug stores the processor and starts a 100 ms redraw timer. Each DebugBreak either
 * updates the thread rows in place, when execution is still in the same block, or rebuilds
 * everything through UpdateView. DebugContinue clears the paused flag and restarts the timer. The
 * context menu actions set break targets on the processor and resume through
 * RedshiftCore.Debugger. The shared state (blocksIter, threadsIter, currentBlockId,
 * currentThreadId, debuggerPaused) must stay consistent with the tree store that UpdateView built
 * last.
 */
using System;
using System.Collections.Generic;
using Gtk;
using static Quasar.Interpreter.ParallelDoInterpreter;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift
{
	[System.ComponentModel.ToolboxItem(true)]
	public class KernelDebuggerWidget : Gtk.Bin
	{
		/// <summary>
		/// Row object for both block and thread rows. The tree store has a single column of this
		/// type, and every cell data function reads its fields from that one object.
		/// </summary>
		[TreeNode(ListOnly=true)] class ThreadNode : TreeNode {
			public enum Types {
				Block,
				Thread
			}

			/// <summary>
			/// Display strings read by the cell data functions. status and isActive are changed in
			/// place by DebugBreak; iconName is only set in the constructor, so toggling isActive
			/// later does not swap a block's icon.
			/// </summary>
			[TreeNodeValue(Column=0)] public string iconName;
			[TreeNodeValue(Column=1)] public string threadName;
			[TreeNodeValue(Column=2)] public string location;
			[TreeNodeValue(Column=3)] public string status;

			public bool isActive;
			public readonly Types type;
			/// <summary>
			/// For a block row, blockId is the block's own linear index. For a thread row, it is
			/// the linear index of the block that was active when UpdateView built the tree.
			/// </summary>
			public readonly int blockId;
			/// <summary>
			/// For a thread row, threadId is the linear position within the block and also the
			/// index into threadsIter. For a block row it is always 0.
			/// </summary>
			public readonly int threadId;

			public ThreadNode(Types type, string threadName, string location, string status, bool isActive, int blockId, int threadId) {
				this.threadName = threadName;
				this.location = location;
				this.status = status;
				this.isActive = isActive;
				this.type = type;
				this.blockId = blockId;
				this.threadId = threadId;

				switch (type) {
				case Types.Block:
					// Only the block that was active at construction gets the "go" brick icon.
					this.iconName = isActive ? "Icon.Brick.Go.png" : "Icon.Brick.png";
					break;
				case Types.Thread:
					this.iconName = "Icon.Thread.GPU.png";
					break;
				}
			}
		}

		// Run to block context menu action
		protected Gtk.Action RunToBlock;

		// Run to thread context menu action
		protected Gtk.Action RunToThread;

		// Switch to thread context menu action
		protected Gtk.Action SwitchToThread;

		// Block-tree with an iterator for each created block node
		protected List<Gtk.TreeIter> blocksIter = new List<Gtk.TreeIter> ();

		// Thread-tree with an iterator for each created thread node
		protected List<Gtk.TreeIter> threadsIter = new List<Gtk.TreeIter> ();

		// Information of the currently scheduled block and thread
		protected int currentBlockId, currentThreadId;

		// Block processor for the currently executed parallel.do block
		protected BlockProcessor blockProcessor;

		// Indicates if the kernel debugger is currently paused
		protected bool debuggerPaused;

		// Widgets of the designer layout
		private Gtk.HPaned hpaned1;
		private Gtk.ScrolledWindow scrolledwindow1;
		private Gtk.VBox vbox1;
		private Gtk.Expander expander1;
		private Gtk.VBox vbox3;
		private Gtk.Table tableKernelInfo;
		private Gtk.Label label10;
		private Gtk.Label label11;
		private Gtk.Label label2;
		private Gtk.Label label3;
		private Gtk.Label label4;
		private Gtk.Label label5;
		private Gtk.Label label6;
		private Gtk.Label label7;
		private Gtk.Label label8;
		private Gtk.Label label9;
		private Gtk.Label lblBlockDim;
		private Gtk.Label lblDataDim;
		private Gtk.Label lblGridDim;
		private Gtk.Label lblKernelName;
		private Gtk.Label lblNumBlocks;
		private Gtk.Label lblNumRegisters;
		private Gtk.Label lblNumThreads;
		private Gtk.Label lblNumWarps;
		private Gtk.Label lblOccupancy;
		private Gtk.Label lblSharedMem;
		private Gtk.DrawingArea display;
		private Gtk.Label GtkLabel;
		private Gtk.Label lblKernelInfoMsg;
		private Gtk.Label lblKernelDebuggingInfo;
		private Gtk.VBox vbox2;
		private Gtk.Label label1;
		private Gtk.ScrolledWindow GtkScrolledWindow;
		private Gtk.TreeView tvThreads;
		
		/// <summary>
		///   Constructor for the KernelDebuggerWidget class
		/// </summary>
		public KernelDebuggerWidget ()
		{
			// Build has to run first, because every statement below uses widgets it creates.
			Build ();
			
			// Set tree view columns borders
			tvThreads.EnableGridLines = TreeViewGridLines.Both;
			tvThreads.EnableTreeLines = true;
			
			// Register TreeView-icons in global IconFactory
			IconFactory icf = new IconFactory ();
			// These names are registered as stock ids so that the pixbuf renderer can use
			// ThreadNode.iconName directly as StockId. AddDefault makes them resolvable from any
			// widget.
			icf.Add ("Icon.Thread.GPU.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Thread.GPU.png")));
			icf.Add ("Icon.Brick.Go.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Brick.Go.png")));
			icf.Add ("Icon.Brick.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Brick.png")));
			icf.AddDefault ();

			// Setup name TreeView column
			TreeViewColumn nameColumn = GtkExtensions.NewColumn ("Name", 160);

			// ..thread icon
			CellRendererPixbuf iconCell = new CellRendererPixbuf ();
			nameColumn.PackStart (iconCell, false);

			// Each data function takes the ThreadNode from column 0, which is the store's only
			// column, and fills its renderer from it.
			nameColumn.SetCellDataFunc (iconCell, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
				ThreadNode node = (ThreadNode) model.GetValue (iter, 0);
				CellRendererPixbuf r = cell as CellRendererPixbuf;
				if (r != null)
					r.StockId = node.iconName;
			});

			// ..thread name
			CellRendererText nameCell = new CellRendererText ();
			nameColumn.PackStart (nameCell, true);

			// Active rows are drawn bold by setting Markup rather than Text. The plain branch is
			// also assigned as markup.
			nameColumn.SetCellDataFunc (nameCell, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
				ThreadNode node = (ThreadNode) model.GetValue (iter, 0);
				CellRendererText r = cell as CellRendererText;
				if (r != null)
					r.Markup = node.isActive ? BoldText (node.threadName) : node.threadName;
			});
			// Long names are cut at the end with an ellipsis instead of widening the 160 px
			// column.
			nameCell.Ellipsize = Pango.EllipsizeMode.End;

			// Setup position value column
			TreeViewColumn positionColumn = GtkExtensions.NewColumn ("Position", 160);
			CellRendererText positionCell = new CellRendererText ();
			positionColumn.PackStart (positionCell, true);

			positionColumn.SetCellDataFunc (positionCell, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
				ThreadNode node = (ThreadNode) model.GetValue (iter, 0);
				CellRendererText r = cell as CellRendererText;
				if (r != null)
					r.Markup = (node.isActive) ? BoldText (node.location) : node.location;
			});

			// Setup status value column
			TreeViewColumn statusColumn = GtkExtensions.NewColumn ("Status", 200);
			CellRendererText statusCell = new CellRendererText ();
			statusColumn.PackStart (statusCell, true);

			statusColumn.SetCellDataFunc (statusCell, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
				ThreadNode node = (ThreadNode) model.GetValue (iter, 0);
				CellRendererText r = cell as CellRendererText;
				if (r != null)
					r.Markup = node.isActive ? BoldText (node.status) : node.status;
			});
			
			// Finalize TreeView model
			tvThreads.AppendColumn (nameColumn);
			tvThreads.AppendColumn (positionColumn);
			tvThreads.AppendColumn (statusColumn);

			// All drawing happens in this expose handler. Redraws are requested by QueueDraw from
			// DebugBreak and from the timer.
			display.ExposeEvent += display_ExposeEvent;
			
			#region Context menu setup

			// These three actions exist only in the context menu. Their sensitivity is recomputed
			// each time the menu opens.
			RunToBlock = new Gtk.Action ("RunToBlock", Mono.Unix.Catalog.GetString ("Run to block"), null, null);
			RunToThread = new Gtk.Action ("RunToThread", Mono.Unix.Catalog.GetString ("Run to thread"), null, null);
			SwitchToThread = new Gtk.Action ("SwitchToThread", Mono.Unix.Catalog.GetString ("Switch to thread"), null, null);

			RunToBlock.Activated += RunToBlock_Activated;
			RunToThread.Activated += RunToThread_Activated;
			SwitchToThread.Activated += SwitchToThread_Activated;

			Gtk.Menu contextMenu = new Gtk.Menu ();
			contextMenu.Append (RunToBlock.CreateMenuItem ());
			contextMenu.Append (RunToThread.CreateMenuItem ());
			contextMenu.Append (SwitchToThread.CreateMenuItem ());

			// The flags are evaluated from the selected row and the current state when the menu is
			// requested. Every action needs the debugger to be paused. Run to block is enabled
			// only for a block after the current one; for example, with current block 2, block 5
			// is enabled and blocks 0 to 2 are not.
			tvThreads.AddContextMenu ((a, b) => {
				ThreadNode node = tvThreads.GetSelectedValue<ThreadNode> (0);	
				RunToBlock.Sensitive = debuggerPaused && node != null &&
					node.type == ThreadNode.Types.Block &&
					node.blockId > currentBlockId;
				RunToThread.Sensitive = debuggerPaused && node != null &&
					node.type == ThreadNode.Types.Thread &&
					this.blockProcessor != null &&
					!this.blockProcessor.isBlockPosFinished (node.threadId);
				// Switch to thread needs a thread row whose position has not finished in the block
				// processor.
				SwitchToThread.Sensitive = debuggerPaused && node != null &&
					node.type == ThreadNode.Types.Thread &&
					!this.blockProcessor.isBlockPosFinished (node.threadId);
				contextMenu.Popup ();
				contextMenu.ShowAll ();
			});
			
			#endregion
		}

		/// <summary>
		///   Draw the actual grid and other debug information
		/// </summary>
		[GLib.ConnectBefore]
		void display_ExposeEvent(object o, Gtk.ExposeEventArgs args)
		{
			// The 10 px margin plus 0.5 puts the 1 px lines on pixel centres, so the frame strokes
			// sharply.
			double x = 10.5;
			double y = 10.5;
			double xEnd = display.Allocation.Width - 10.5;
			double yEnd = display.Allocation.Height - 10.5;

			#region Draw grid

			// Draw using the Cairo graphics drawing library
			using (Cairo.Context g = Gdk.CairoHelper.Create(args.Event.Window))
			{
				// Draw a simply thin line rectangle outlining the space
				g.LineWidth = 1;
				g.SetSourceRGB(0.5, 0.5, 0.5);
				g.DrawRectangle (x, y, xEnd - x, yEnd - y);
				g.Stroke();

				// When Active is false, only the frame and the inactive message are drawn. When it
				// is true, the grid is drawn only for 2D or 3D kernels, so other dimensionalities
				// get just the frame.
				if (!Active) {
					// Draw a simple text showing the debugger is not ready
					// (i.e. not active) yet..
					g.MoveTo (x + 4, yEnd - 4);
					g.TextPath ("[Kernel debugger inactive]");
					g.Stroke ();
				} else if (blockProcessor.nDims == 2 || blockProcessor.nDims == 3) {

					#region Draw working area

					// Draw a dotted line rectangle showing the working area
					// of the kernel-code (if it is different from the grid)
					if (blockProcessor.griddim1 * blockProcessor.blkdim1 != blockProcessor.dim1 ||
					    blockProcessor.griddim2 * blockProcessor.blkdim2 != blockProcessor.dim2) {
						// The grid covers griddim times blkdim elements on each axis, which can
						// exceed the data size. The dotted box scales the data size by that ratio.
						// For example, dim2 = 100 with griddim2 = 4 and blkdim2 = 32 gives 128
						// columns, so the box spans 100/128 of the width. The first dimension maps
						// to y and the second to x.
						g.SetDash (new double[] { 3, 1 }, 0);
						g.DrawRectangle (x, y, 
						                 blockProcessor.dim2 * (xEnd - x) / (blockProcessor.griddim2 * blockProcessor.blkdim2),
						                 blockProcessor.dim1 * (yEnd - y) / (blockProcessor.griddim1 * blockProcessor.blkdim1));
						g.Stroke ();
						// An empty dash array restores solid lines for the rest of the drawing.
						g.SetDash (new double[] { }, 0);
					}

					// Get currently active block index
					int[] block = blockProcessor.blkidx;

					// Draw active block as a gray filled rectangle	
					g.SetSourceRGB(0.75, 0.75, 0.75);	
					var rect = new Gdk.Rectangle ();
					// The left and top edges come from the block index over the grid size. The
					// right and bottom edges use Math.Min to clip the last block at the data edge.
					// For example, block[1] = 3 with blkdim2 = 32 and dim2 = 100 ends at element
					// 100, not 128.
					rect.X = (int)(x + block[1] * (xEnd - x) / blockProcessor.griddim2);
					rect.Y = (int)(y + block[0] * (yEnd - y) / blockProcessor.griddim1);
					rect.Width = (int)(x + Math.Min (blockProcessor.dim2, (block[1] + 1) * blockProcessor.blkdim2) * (xEnd - x) / (blockProcessor.griddim2 * blockProcessor.blkdim2) - rect.X);
					rect.Height = (int)(y + Math.Min (blockProcessor.dim1, (block [0] + 1) * blockProcessor.blkdim1) * (yEnd - y) / (blockProcessor.griddim1 * blockProcessor.blkdim1) - rect.Y);
					g.DrawRectangle (rect.X, rect.Y, rect.Width, rect.Height);
					g.Fill();

					#endregion

					#region Draw grid

					g.SetSourceRGB(0.5, 0.5, 0.5);
					for (int i = 1; i < blockProcessor.griddim1; i++) {
						double line = Math.Floor (y + i * (yEnd - y) / blockProcessor.griddim1) + 0.5;
						g.MoveTo (x, line);
						g.LineTo (xEnd, line);
					}
					for (int i = 1; i < blockProcessor.griddim2; i++) {
						double line = Math.Floor (x + i * (xEnd - x) / blockProcessor.griddim2) + 0.5;
						g.MoveTo (line, y);
						g.LineTo (line, yEnd);
					}

					// All grid lines are stroked together in one call.
					g.Stroke();

					#endregion

					#region Draw current thread SP-position

					int[] spPos = blockProcessor.pos;
					g.SetSourceRGB (192, 0, 0);
					// The 0.5 offset centres the dot of radius 2 inside the current element's
					// cell, using the same element-to-pixel scale as the working-area box.
					g.DrawCircle (x + (0.5f + spPos[1]) * (xEnd - x) / (blockProcessor.griddim2 * blockProcessor.blkdim2),
						          y + (0.5f + spPos[0]) * (yEnd - y) / (blockProcessor.griddim1 * blockProcessor.blkdim1), 2);
					g.Fill ();

					#endregion
				}
			}
			
			#endregion
		}

		/// <summary>
		/// Wraps text in a Pango bold tag for the Markup properties above.
		/// </summary>
		private static string BoldText (string text) {
			return String.Format ("<b>{0}</b>", text);
		}
		
		/// <summary>
		///   When active, show the display and information widget,
		///   otherwise hide these and print a message alerting
		///   the user the debugger is currently disabled
		/// </summary>
		public bool Active {
			// Active has no backing field. Its state is whether the info table is visible, and the
			// two message labels are toggled opposite to each other.
			get {
				return tableKernelInfo.Visible;
			} set {
				tableKernelInfo.Visible = value;
				lblKernelDebuggingInfo.Visible = value;
				lblKernelInfoMsg.Visible = !value;

				// The model is null until the first UpdateView, so it is cleared only if a store
				// exists.
				if (!value && tvThreads.Model != null)
					((Gtk.TreeStore) tvThreads.Model).Clear ();
			}
		}

		/// <summary>
		///   Start of parallel.do kernel debugging, from this moment onwards
		///   the debugger is shown visually every time the program is paused
		///   (i.e. executing a parallel.do block with breakpoints inside the
		///   kernel code)
		/// </summary>
		public void StartParallelDebug (BlockProcessor blockProcessor) {
			// The current block id is set to -1 so that the first DebugBreak always rebuilds the
			// tree instead of taking the same-block path.
			this.blockProcessor = blockProcessor;
			this.currentBlockId = -1;
			this.currentThreadId = 0;

			// This starts the periodic redraw that follows execution while the kernel runs between
			// breaks.
			StartTimer ();
		}

		public void EndParallelDebug () {
		}

		/// <summary>
		///   Activate graphical user interface to draw a representation
		///   of the debug and interactive elements
		/// </summary>
		public void DebugBreak() {
			// These two values give the linear block index and the linear thread position where
			// execution stopped.
			int blockIndex = blockProcessor.linearBlockIndex;
			int blockPos = blockProcessor.linearBlockPos;

			// Can't trust the slow TreeIter retrieval of highlighted elements, use an oiterator object
			if (blockIndex == this.currentBlockId) {
				// Processing in same block as before, update active
				// thread cells 
				var ptr = GtkExtensions.GetValueForIter<ThreadNode> (tvThreads, this.threadsIter [this.currentThreadId], 0);
				var p = GtkExtensions.GetValueForIter<ThreadNode> (tvThreads, this.threadsIter [blockPos], 0);

				// Clearing comes before setting, so when the thread is unchanged it still ends up
				// active.
				ptr.isActive = false;
				p.isActive = true;
				
				this.tvThreads.SelectRow (this.threadsIter [blockPos]);
				this.tvThreads.EnsureVisible (this.threadsIter [blockPos]);
				
				// Every thread's status is recomputed, because any of them may have finished or
				// reached a barrier since the last break.
				foreach (var iter in this.threadsIter) {
					var node = GtkExtensions.GetValueForIter<ThreadNode> (tvThreads, iter, 0);
					node.status = GetThreadStatusLabel (node.threadId);
				}

				// The node fields were changed without any store notification, so the view needs
				// an explicit redraw.
				tvThreads.QueueDraw ();
				// The position is stored here so the next break can clear this row's highlight.
				this.currentThreadId = blockPos;
			} else {
				// Long jump to other block and an other or same thread, update all values..
				UpdateView ();
				
				// After UpdateView, threadsIter holds the threads of the new block, so blockPos is
				// a valid index into it.
				this.tvThreads.SelectRow (this.threadsIter [blockPos]);
				this.tvThreads.EnsureVisible (this.threadsIter [blockPos]);
			}

			this.display.QueueDraw();

			// Notify that kernel debugger is active
			debuggerPaused = true;
		}
		
		/// <summary>
		///   Disable graphical user interface, the kernel debugger
		///   is no longer drawing 
		/// </summary>
		public void DebugContinue() {

			// Notify that kernel debugger is not longer active
			debuggerPaused = false;

			// Since the program is continued, the display should be updated according to
			// the incremental position of each thread
			StartTimer();
		}

		private void StartTimer () {
			// GLib repeats the handler every 100 ms for as long as it returns true.
			GLib.Timeout.Add (100, new GLib.TimeoutHandler (OnTimer));
		}

		private bool OnTimer () {
			display.QueueDraw ();
			// Returning false ends the timer once the widget is inactive or the debugger has
			// paused. DebugContinue and StartParallelDebug each start a new one.
			return Active && !debuggerPaused;
		}

		/// <summary>
		///   Update miscellaneous window cell contents with new values, this should
		///   not be done often but at a bare minimium when program state externally changes
		/// </summary>	
		public void UpdateView () {
			// The kernel name is underlined in dark red and followed by its module name with a .q
			// suffix.
			lblKernelName.Markup = String.Format ("<span underline=\"single\" color=\"darkred\">{0}</span> - {1}.q", 
			                                      blockProcessor.kernelName, blockProcessor.moduleName);
			// Setup all active values window cells
			lblDataDim.Text = String.Format ("{0} x {1} x {2}", blockProcessor.dim1, blockProcessor.dim2, blockProcessor.dim3);			
			lblBlockDim.Text = String.Format ("{0} x {1} x {2}", blockProcessor.blkdim1, blockProcessor.blkdim2, blockProcessor.blkdim3);
			lblGridDim.Text = String.Format ("{0} x {1} x {2}", blockProcessor.griddim1, blockProcessor.griddim2, blockProcessor.griddim3);			
			lblSharedMem.Text = Misc.FormatBytes (blockProcessor.sharedMemBytes);			
			lblNumRegisters.Text = blockProcessor.registerCount.ToString ();			
			lblNumThreads.Text = blockProcessor.numThreads.ToString ();
			lblNumBlocks.Text = blockProcessor.totalNumBlocks.ToString ();			
			// Shows the warps of one block times the blocks per streaming multiprocessor, over the
			// device maximum. For example, 4 warps times 8 blocks shows "32/" followed by the
			// limit.
			lblNumWarps.Text = String.Format ("{0}/{1}",
			                                  blockProcessor.numWarpsActive * blockProcessor.maxBlocksPerSM,
			                                  blockProcessor.vdxParams.MaxWarpsPerStreamingProcessor);			
			// With the #0.0 format, an occupancy of 66.666 shows as "66.7%".
			lblOccupancy.Text = String.Format ("{0:#0.0}%", blockProcessor.occupancy);
			// Setup block and thread tree
			var store = new Gtk.TreeStore (typeof (ThreadNode));
			// A new store replaces the old one on every call. The old TreeIters no longer apply,
			// which is why both iterator lists are cleared below.
			tvThreads.Model = store;
			
			Gtk.TreeIter activeBlockIter = Gtk.TreeIter.Zero;
			Gtk.TreeIter activeThreadIter = Gtk.TreeIter.Zero;

			// Storing the current ids lets the next DebugBreak in this block take the fast
			// in-place path.
			this.currentBlockId = blockProcessor.linearBlockIndex;
			this.currentThreadId = blockProcessor.linearBlockPos;

			#region Construct block and thread trees

			this.blocksIter.Clear ();
			this.threadsIter.Clear ();
			
			// One top-level row is added per block, so the index into blocksIter equals the block
			// id. Status comes from comparing with the current index: lower is Completed, equal is
			// Active, higher is Scheduled. The shown number is 1-based.
			for (int i = 0; i < blockProcessor.totalNumBlocks; i++) {
				bool active = (i == blockProcessor.linearBlockIndex);
				var pos = blockProcessor.GetPositionForBlock (i);

				// The location is the block's start corner through start plus blkdim minus 1 on
				// each axis. For example, start [32, 0, 0] with block 32 x 32 x 1 gives [32, 0,
				// 0]-[63, 31, 0].
				ThreadNode blockNode = new ThreadNode (ThreadNode.Types.Block,
				                                       String.Format ("Block {0}", i + 1),
				                                       String.Format("[{0}, {1}, {2}]-[{3}, {4}, {5}]", 
				              pos[0], pos[1], pos[2],
				              pos[0] + blockProcessor.blkdim1 - 1, pos[1] + blockProcessor.blkdim2 - 1, pos[2] + blockProcessor.blkdim3 - 1),
				                                       (i < blockProcessor.linearBlockIndex) ? "Completed" : (i == blockProcessor.linearBlockIndex) ? "Active" : "Scheduled",
				                                       active, i, 0);
				TreeIter iter = store.AppendValues (blockNode);

				if (active)
					activeBlockIter = iter;
				
				this.blocksIter.Add (iter);
			}
			
			for (int tId = 0; tId < blockProcessor.numThreads; tId++) {
				// The thread position is the active block's start corner plus tId split with the
				// third dimension varying fastest. For example, with blkdim2 = 4 and blkdim3 = 2,
				// tId 5 adds 5/8 = 0, (5/2)%4 = 2 and 5%2 = 1.
				int[] pos = blockProcessor.GetPositionForBlock (blockProcessor.linearBlockIndex);
				pos [0] += tId / (blockProcessor.blkdim3 * blockProcessor.blkdim2);
				pos [1] += (tId / blockProcessor.blkdim3) % blockProcessor.blkdim2;
				pos [2] += tId % blockProcessor.blkdim3;
				
				bool active = (blockProcessor.linearBlockPos == tId);
				ThreadNode threadNode = new ThreadNode (ThreadNode.Types.Thread,
				                                        String.Format ("Thread {0}", tId + 1),
				                                        String.Format("[{0}, {1}, {2}]", pos[0], pos[1], pos[2]),
				                                        this.GetThreadStatusLabel (tId), active,
				                                        currentBlockId, tId);
					
				// Thread rows are appended as children of the active block's row. They exist only
				// for that block.
				TreeIter iter = store.AppendValues (activeBlockIter, threadNode);

				if (active)
					activeThreadIter = iter;
				
				this.threadsIter.Add (iter);
			}

			#endregion

			// The active block is expanded and its current thread selected, so the paused position
			// is shown without user action.
			tvThreads.ExpandRow (activeBlockIter, true);
			tvThreads.SelectRow (activeThreadIter);
		}

		/// <summary>
		/// A finished thread shows Completed even if a barrier value exists for it. Otherwise the
		/// barrier, when present, is added to Active.
		/// </summary>
		private string GetThreadStatusLabel (int threadId) {
			int? barrier = blockProcessor.getBarrier (threadId);
			bool completed = blockProcessor.isBlockPosFinished (threadId);

			if (completed)
				return "Completed";
			return barrier.HasValue ? String.Format ("Active (barrier: {0})", barrier.Value) : "Active";
		}
		
		/// <summary>
		/// Asks the processor to make the selected thread current. On refusal an error is shown,
		/// but the step and the rebuild still run.
		/// </summary>
		void SwitchToThread_Activated(object sender, EventArgs e) {
			ThreadNode node = tvThreads.GetSelectedValue<ThreadNode> (0);
			
			if (!blockProcessor.switchToBlockPos (node.threadId))
				RedshiftCore.System.ShowErrorMsg (Mono.Unix.Catalog.GetString ("Switch to thread"),
				                                  Mono.Unix.Catalog.GetString ("Cannot switch at this time!"), null);
			
			// StepInto advances execution, and UpdateView then rebuilds the labels and the tree
			// from the processor's new position.
			RedshiftCore.Debugger.StepInto ();
			UpdateView ();
		}
		
		/// <summary>
		/// Sets a one-time target of this thread in its block, ignores ordinary breakpoints until
		/// it is reached, and resumes execution.
		/// </summary>
		void RunToThread_Activated (object sender, EventArgs e) {
			ThreadNode node = tvThreads.GetSelectedValue<ThreadNode> (0);
			
			// Setup one-time breakpoint when thread and block is encountered
			// and run until this point is appealed to
			blockProcessor.debugBreakOnLinearBlockPos = node.threadId;
			blockProcessor.debugBreakOnLinearBlockIndex = node.blockId;
			blockProcessor.interpreter.TemporarilyIgnoreBreakpoints = true;
			RedshiftCore.Debugger.Continue ();
		}
		
		/// <summary>
		/// Only the block target is set here before resuming with ordinary breakpoints ignored.
		/// </summary>
		void RunToBlock_Activated (object sender, EventArgs e) {
			ThreadNode node = tvThreads.GetSelectedValue<ThreadNode> (0);
			
			// Setup one-time breakpoint when block is encountered
			// and run until this point is appealed to
			blockProcessor.debugBreakOnLinearBlockIndex = node.blockId;
			blockProcessor.interpreter.TemporarilyIgnoreBreakpoints = true;
			RedshiftCore.Debugger.Continue ();
		}

		/// <summary>
		///   Create a label and attach it to a single cell of the kernel info table
		/// </summary>
		private Gtk.Label AttachInfoLabel (string name, string text, float xalign, uint left, uint top) {
			Gtk.Label label = new Gtk.Label ();
			label.Name = name;
			label.Xalign = xalign;
			label.LabelProp = text;
			tableKernelInfo.Attach (label, left, left + 1, top, top + 1, AttachOptions.Fill, AttachOptions.Fill, 0, 0);
			return label;
		}

		/// <summary>
		///   Build the widget layout
		/// </summary>
		protected virtual void Build () {
			// Stetic initialisation and attachment must run before any child widget is added to
			// this bin.
			Stetic.Gui.Initialize (this);
			Stetic.BinContainer.Attach (this);
			this.Name = "Quasar.Redshift.KernelDebuggerWidget";

			hpaned1 = new Gtk.HPaned ();
			hpaned1.CanFocus = true;
			hpaned1.Name = "hpaned1";
			// The left pane starts 400 px wide. Pack1 below lets it shrink but not grow when the
			// widget is resized.
			hpaned1.Position = 400;

			scrolledwindow1 = new Gtk.ScrolledWindow ();
			scrolledwindow1.CanFocus = true;
			scrolledwindow1.Name = "scrolledwindow1";
			// There is no horizontal scrolling; the message labels wrap within their 450 px width
			// request instead.
			scrolledwindow1.HscrollbarPolicy = PolicyType.Never;
			scrolledwindow1.ShadowType = ShadowType.In;

			Gtk.Viewport viewport = new Gtk.Viewport ();
			viewport.ShadowType = ShadowType.None;

			vbox1 = new Gtk.VBox ();
			vbox1.Name = "vbox1";
			vbox1.Spacing = 6;

			expander1 = new Gtk.Expander (null);
			expander1.CanFocus = true;
			expander1.Name = "expander1";
			expander1.Expanded = true;

			vbox3 = new Gtk.VBox ();
			vbox3.Name = "vbox3";
			vbox3.Spacing = 6;

			#region Kernel info table

			// A table of 5 rows by 4 columns. Captions sit in columns 0 and 2, and their values in
			// columns 1 and 3 of the same row.
			tableKernelInfo = new Gtk.Table (5, 4, false);
			tableKernelInfo.Name = "tableKernelInfo";
			tableKernelInfo.RowSpacing = 6;
			tableKernelInfo.ColumnSpacing = 6;
			tableKernelInfo.BorderWidth = 4;

			label10 = AttachInfoLabel ("label10", Mono.Unix.Catalog.GetString ("Occupancy:"), 1f, 2, 4);
			label11 = AttachInfoLabel ("label11", Mono.Unix.Catalog.GetString ("# Blocks:"), 1f, 2, 3);
			label2 = AttachInfoLabel ("label2", Mono.Unix.Catalog.GetString ("Name:"), 1f, 0, 0);
			label3 = AttachInfoLabel ("label3", Mono.Unix.Catalog.GetString ("Block dim:"), 1f, 0, 1);
			label4 = AttachInfoLabel ("label4", Mono.Unix.Catalog.GetString ("Grid dim:"), 1f, 2, 1);
			label5 = AttachInfoLabel ("label5", Mono.Unix.Catalog.GetString ("Data dim:"), 1f, 2, 0);
			label6 = AttachInfoLabel ("label6", Mono.Unix.Catalog.GetString ("Shared mem:"), 1f, 0, 2);
			label7 = AttachInfoLabel ("label7", Mono.Unix.Catalog.GetString ("Registers:"), 1f, 2, 2);
			label8 = AttachInfoLabel ("label8", Mono.Unix.Catalog.GetString ("# Threads:"), 1f, 0, 3);
			label9 = AttachInfoLabel ("label9", Mono.Unix.Catalog.GetString ("# Warps:"), 1f, 0, 4);

			// These placeholder texts remain until UpdateView writes the real values.
			lblBlockDim = AttachInfoLabel ("lblBlockDim", Mono.Unix.Catalog.GetString ("#lblBlockDim#"), 0f, 1, 1);
			lblDataDim = AttachInfoLabel ("lblDataDim", Mono.Unix.Catalog.GetString ("#lblDataDim#"), 0f, 3, 0);
			lblGridDim = AttachInfoLabel ("lblGridDim", Mono.Unix.Catalog.GetString ("#lblGridDim#"), 0f, 3, 1);
			lblKernelName = AttachInfoLabel ("lblKernelName", Mono.Unix.Catalog.GetString ("#lblKernelName#"), 0f, 1, 0);
			lblNumBlocks = AttachInfoLabel ("lblNumBlocks", Mono.Unix.Catalog.GetString ("#lblNumBlocks#"), 0f, 3, 3);
			lblNumRegisters = AttachInfoLabel ("lblNumRegisters", Mono.Unix.Catalog.GetString ("#lblNumRegisters#"), 0f, 3, 2);
			lblNumThreads = AttachInfoLabel ("lblNumThreads", Mono.Unix.Catalog.GetString ("#lblNumThreads#"), 0f, 1, 3);
			lblNumWarps = AttachInfoLabel ("lblNumWarps", Mono.Unix.Catalog.GetString ("#lblNumWarps#"), 0f, 1, 4);
			lblOccupancy = AttachInfoLabel ("lblOccupancy", Mono.Unix.Catalog.GetString ("#Occupancy#"), 0f, 3, 4);
			lblSharedMem = AttachInfoLabel ("lblSharedMem", Mono.Unix.Catalog.GetString ("#lblSharedMem#"), 0f, 1, 2);

			vbox3.PackStart (tableKernelInfo, false, false, 0);

			#endregion

			display = new Gtk.DrawingArea ();
			display.Name = "display";
			vbox3.Add (display);

			expander1.Add (vbox3);

			GtkLabel = new Gtk.Label ();
			GtkLabel.Name = "GtkLabel";
			GtkLabel.LabelProp = Mono.Unix.Catalog.GetString ("<b>Kernel info</b>");
			GtkLabel.UseMarkup = true;
			GtkLabel.UseUnderline = true;
			expander1.LabelWidget = GtkLabel;

			vbox1.Add (expander1);

			lblKernelInfoMsg = new Gtk.Label ();
			lblKernelInfoMsg.WidthRequest = 450;
			lblKernelInfoMsg.Name = "lblKernelInfoMsg";
			lblKernelInfoMsg.Xpad = 6;
			lblKernelInfoMsg.Ypad = 6;
			lblKernelInfoMsg.Xalign = 0f;
			// Message shown while Active is false.
			lblKernelInfoMsg.LabelProp = Mono.Unix.Catalog.GetString ("The kernel function debugger is currently <i>inactive</i>. To activate the debugger, insert a breakpoint within a kernel (or device) function and run your program.");
			lblKernelInfoMsg.UseMarkup = true;
			lblKernelInfoMsg.Wrap = true;
			lblKernelInfoMsg.Justify = Justification.Fill;
			vbox1.PackStart (lblKernelInfoMsg, false, false, 0);

			lblKernelDebuggingInfo = new Gtk.Label ();
			lblKernelDebuggingInfo.WidthRequest = 450;
			lblKernelDebuggingInfo.Name = "lblKernelDebuggingInfo";
			lblKernelDebuggingInfo.Xpad = 6;
			lblKernelDebuggingInfo.Ypad = 6;
			lblKernelDebuggingInfo.Xalign = 0f;
			// Message shown while Active is true, in place of the inactive message.
			lblKernelDebuggingInfo.LabelProp = Mono.Unix.Catalog.GetString ("The kernel function debugger is <i>active</i>. Note that the device simulation may take longer than expected, this is to enable visual debugging. Please restart your program if this is not desired.");
			lblKernelDebuggingInfo.UseMarkup = true;
			lblKernelDebuggingInfo.Wrap = true;
			lblKernelDebuggingInfo.Justify = Justification.Fill;
			vbox1.PackStart (lblKernelDebuggingInfo, false, false, 0);

			viewport.Add (vbox1);
			scrolledwindow1.Add (viewport);
			hpaned1.Pack1 (scrolledwindow1, false, true);

			vbox2 = new Gtk.VBox ();
			vbox2.Name = "vbox2";
			vbox2.Spacing = 6;

			label1 = new Gtk.Label ();
			label1.Name = "label1";
			label1.LabelProp = Mono.Unix.Catalog.GetString ("<b>Parallel threads</b>");
			label1.UseMarkup = true;
			vbox2.PackStart (label1, false, false, 0);

			GtkScrolledWindow = new Gtk.ScrolledWindow ();
			GtkScrolledWindow.Name = "GtkScrolledWindow";
			GtkScrolledWindow.ShadowType = ShadowType.In;

			tvThreads = new Gtk.TreeView ();
			tvThreads.CanFocus = true;
			tvThreads.Name = "tvThreads";
			GtkScrolledWindow.Add (tvThreads);
			vbox2.Add (GtkScrolledWindow);

			hpaned1.Pack2 (vbox2, true, true);

			this.Add (hpaned1);
			// ShowAll makes every part visible, including both message labels, until Active is
			// assigned. The bin itself is then hidden, so its owner has to show it.
			if (this.Child != null)
				this.Child.ShowAll ();
			this.Hide ();
		}
	}
}
