/*
 * Shows compiler messages in a dockable error list pad, with filtering and navigation. Compilation
 * events from the debugger feed UpdateList, which turns each accepted CompilerMessage into a
 * MyTreeNode held in allNodes. UpdateNodeList then rebuilds the visible TreeStore from that list
 * through Filter. Filter combines the five type toggle buttons with the per-code quick filter that
 * UpdateFilters rebuilds after each update. Navigation actions either open the source document at
 * the message line or, for messages carrying a kernel optimizer link, hand off to
 * CodeWorkBenchLink.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;
using Quasar.Runtime.GUI;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Initialize must run before any other member, because it creates the tree view, the toolbar
	/// buttons and the filter menu that the other members read.
	/// </summary>
	public class ErrorListPad : IDockPad
	{
		/// <summary>
		/// Scrolled container that wraps treeView and becomes the dock item's content.
		/// </summary>
		protected Gtk.ScrolledWindow sw;
		protected Gtk.TreeView treeView;
		/// <summary>
		/// Single-column store whose only value per row is the MyTreeNode object. Every cell data
		/// function and handler reads column 0 and casts it back to the node.
		/// </summary>
		protected Gtk.TreeStore items;
		protected MonoDevelop.Components.Docking.DockItem errorlistpad_item;

		protected MonoDevelop.Components.Docking.DockToolToggleButton tbErrors, tbOptimizations, tbWarnings, tbPerformanceHints, tbInformation;
		protected Quasar.Runtime.GUI.Widgets.ToolbarDropdownMenu errorFilter;

		/// <summary>
		/// Filename of the document most recently activated in the workspace, compared against the
		/// program name when a compilation begins.
		/// </summary>
		protected string activeDocumentFilename;
		/// <summary>
		/// Set when the active document switches and cleared by UpdateList. While it is set, a
		/// background compilation always replaces the messages instead of keeping the older list.
		/// </summary>
		protected bool hasActiveDocumentChanged = false;

		/// <summary>
		/// Master list of every accepted message node, visible or not. The TreeStore only ever
		/// holds the filtered projection of this list.
		/// </summary>
		protected List<MyTreeNode> allNodes = new List<MyTreeNode>();
		/// <summary>
		/// UTC tick count of the last UpdateList call per program name. UpdateNodeList uses it so
		/// that messages from the most recently compiled file sort first.
		/// </summary>
		protected Dictionary<string, long> compilationTimestamps = new Dictionary<string, long>();

		public Gtk.Action GotoSource = new Gtk.Action ("Goto source", Mono.Unix.Catalog.GetString ("Goto source"), null, null);
		public Gtk.Action SelectAll = new Gtk.Action ("Select all", Mono.Unix.Catalog.GetString ("Select all"), null, Gtk.Stock.SelectAll);
		public Gtk.Action CopyToClipboard = new Gtk.Action ("Copy to clipboard", Mono.Unix.Catalog.GetString ("Copy to clipboard"), null, Gtk.Stock.Copy);
		public Gtk.Action Clear = new Gtk.Action ("Clear", Mono.Unix.Catalog.GetString ("Clears the error list"), null, Gtk.Stock.Clear);

		Gtk.Action ExpandAll = new Gtk.Action ("Expand all", Mono.Unix.Catalog.GetString ("Expand all"), null, "Icon.Expand.png");
		Gtk.Action CollapseAll = new Gtk.Action ("Collapse all", Mono.Unix.Catalog.GetString ("Collapse all"), null, "Icon.Collapse.png");
		Gtk.Action OpenLogFile = new Gtk.Action ("Open log", Mono.Unix.Catalog.GetString ("Open log file..."), null, null);

		/// <summary>
		/// Maps a message type and subtype to the display code taken from the ErrCodeAttribute on
		/// the matching enum field. It is filled once in Initialize.
		/// </summary>
		protected Dictionary<MessageTypeKey, string> errCodeLookup = new Dictionary<MessageTypeKey, string> ();
		/// <summary>
		/// Quick-filter state per error code; a code mapped to false hides its messages.
		/// UpdateFilters resets every entry to true each time it rebuilds the menu.
		/// </summary>
		protected Dictionary<string, bool> errorCodeEnabled = new Dictionary<string, bool> ();

		/// <summary>
		/// Dictionary key that pairs a message category with its numeric subtype, so equal subtype
		/// values in different categories map to different codes.
		/// </summary>
		protected struct MessageTypeKey
		{
			public CompilerMessage.Types type;
			public int subType;

			public MessageTypeKey (CompilerMessage.Types type, int subType)
			{
				this.type = type;
				this.subType = subType;
			}

			public MessageTypeKey (CompilerMessage msg)
			{
				this.type = msg.type;
				this.subType = msg.subType;
			}

			public override int GetHashCode ()
			{
				// XOR of the two hashes; colliding pairs are still told apart by Equals.
				return this.type.GetHashCode () ^ this.subType.GetHashCode ();
			}

			public override bool Equals (object obj)
			{
				// The cast assumes obj is a MessageTypeKey, which holds for the dictionaries here
				// because they only contain this key type.
				return this.type == ((MessageTypeKey)obj).type && this.subType == ((MessageTypeKey)obj).subType;
			}
		}

		// Initialize
		public void Initialize (MonoDevelop.Components.Docking.DockFrame workspace, Gtk.Menu padMenu, string location)
		{
			// A NodeView is used as the TreeView so that the GetSelectedNodes and IterForNode
			// helpers can map rows back to MyTreeNode objects.
			treeView = new Gtk.NodeView ();
			treeView.EnableGridLines = Gtk.TreeViewGridLines.Both;
			treeView.EnableTreeLines = false;
			treeView.EnableSearch = true;
			// Multiple selection lets CopyToClipboard gather several messages at once.
			// SelectedNode then reports only the first selected one.
			treeView.Selection.Mode = Gtk.SelectionMode.Multiple;
			// Pointer motion events are needed for treeView_MotionNotifyEvent, which sets a
			// tooltip for each column.
			treeView.AddEvents ((int)(Gdk.EventMask.ButtonPressMask | Gdk.EventMask.PointerMotionMask));

			sw = new Gtk.ScrolledWindow ();
			sw.VscrollbarPolicy = Gtk.PolicyType.Automatic;
			sw.HscrollbarPolicy = Gtk.PolicyType.Automatic;
			sw.Add (treeView);

			// Search function
			treeView.SearchColumn = 0;
			treeView.SearchEqualFunc = delegate(Gtk.TreeModel model, int column, string key, Gtk.TreeIter iter) {
				var elem = (MyTreeNode)model.GetValue (iter, 0);
				// Interactive search matches typed text only against the start of the raw message
				// text, not the file or code columns.
				bool startsWith = elem.Message.message.StartsWith (key);
				return !startsWith; // false for matching which means DO STOP (!)
			};

			// Wire error codes
			PopulateErrorCodeLookup<InformationMsgTypes> (errCodeLookup, CompilerMessage.Types.Information);
			PopulateErrorCodeLookup<OptimizationMsgTypes> (errCodeLookup, CompilerMessage.Types.Optimization);
			PopulateErrorCodeLookup<PerformanceHints> (errCodeLookup, CompilerMessage.Types.PerformanceHint);
			PopulateErrorCodeLookup<WarningTypes> (errCodeLookup, CompilerMessage.Types.Warning);

			{
				var iconFactory = new Gtk.IconFactory ();
				iconFactory.Add ("Icon.Exclamation.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Exclamation.png")));
				iconFactory.Add ("Icon.Asterisk.Yellow.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Asterisk.Yellow.png")));
				iconFactory.Add ("Icon.PerformanceHint.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.PerformanceHint.png")));
				iconFactory.Add ("Icon.Award.Silver.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Award.Silver.png")));
				iconFactory.Add ("Icon.Navigate.Previous.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Navigate.Previous.png")));
				iconFactory.Add ("Icon.Navigate.Next.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Navigate.Next.png")));
				iconFactory.Add ("Icon.Collapse.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Collapse.png")));
				iconFactory.Add ("Icon.Expand.png", new Gtk.IconSet (RedshiftCore.Resources.GetIcon ("Icon.Expand.png")));
				// Registering the factory as default lets the stock-id strings used by renderers,
				// toolbar buttons and actions resolve to these icons.
				iconFactory.AddDefault ();

				Gtk.TreeViewColumn file_column = GtkExtensions.NewColumn ("File", 200);
				Gtk.CellRendererPixbuf file_crp = new Gtk.CellRendererPixbuf () { Yalign = 0.0f };
				file_column.PackStart (file_crp, false);
				file_column.AddAttribute (file_crp, "stock-id", 0);
				Gtk.CellRendererText file_crt = new Gtk.CellRendererText () { Yalign = 0.0f };
				file_column.PackStart (file_crt, true);
				file_column.AddAttribute (file_crt, "text", 1);
				file_crt.Ellipsize = Pango.EllipsizeMode.End;

				Gtk.TreeViewColumn line_column = GtkExtensions.NewColumn ("Line", 50);
				Gtk.CellRendererText line_crt = new Gtk.CellRendererText () { Yalign = 0.0f };
				line_column.PackStart (line_crt, true);
				line_column.AddAttribute (line_crt, "text", 2);

				Gtk.TreeViewColumn description_column = GtkExtensions.NewColumn ("Description", 400);
				Gtk.CellRendererText description_crt = new Gtk.CellRendererText () { Yalign = 0.0f };
				description_column.PackStart (description_crt, true);
				description_column.AddAttribute (description_crt, "markup", 3);

				Gtk.TreeViewColumn error_column = GtkExtensions.NewColumn ("Code", 100);
				Gtk.CellRendererText error_crt = new Gtk.CellRendererText () { Yalign = 0.0f };
				error_column.PackStart (error_crt, true);
				error_column.AddAttribute (error_crt, "markup", 4);

				this.treeView.AppendColumn (file_column);
				this.treeView.AppendColumn (line_column);
				this.treeView.AppendColumn (description_column);
				this.treeView.AppendColumn (error_column);

				// The cell data functions override the column attributes set above. They pull
				// icon, file, line, markup and code straight from the node object on each redraw.
				file_column.SetCellDataFunc (file_crp, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					MyTreeNode node = (MyTreeNode)model.GetValue (iter, 0);
					Gtk.CellRendererPixbuf crp = cell as Gtk.CellRendererPixbuf;
					if (crp != null)
						crp.StockId = node.stockIcon;
					UpdateLayout (crp, node);
				});
				file_column.SetCellDataFunc (file_crt, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					MyTreeNode node = (MyTreeNode)model.GetValue (iter, 0);
					Gtk.CellRendererText crt = cell as Gtk.CellRendererText;
					if (crt != null)
						crt.Text = node.shortFileName;
					UpdateLayout (crt, node);
				});
				line_column.SetCellDataFunc (line_crt, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					MyTreeNode node = (MyTreeNode)model.GetValue (iter, 0);
					Gtk.CellRendererText crt = cell as Gtk.CellRendererText;
					if (crt != null)
						crt.Text = node.lineNumber.ToString ();
					UpdateLayout (crt, node);
				});
				description_column.SetCellDataFunc (description_crt, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					MyTreeNode node = (MyTreeNode)model.GetValue (iter, 0);
					Gtk.CellRendererText crt = cell as Gtk.CellRendererText;
					if (crt != null)
						crt.Markup = node.markup;
					UpdateLayout (crt, node);
				});
				error_column.SetCellDataFunc (error_crt, delegate(Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					MyTreeNode node = (MyTreeNode)model.GetValue (iter, 0);
					Gtk.CellRendererText crt = cell as Gtk.CellRendererText;
					if (crt != null)
					{
						string errCode;
						// Messages whose type and subtype have an ErrCodeAttribute show the code
						// as blue underlined markup, with the code escaped so that angle brackets
						// cannot break the markup.
						if (errCodeLookup.TryGetValue (new MessageTypeKey (node.Message), out errCode))
							crt.Markup = string.Format ("<u><span color=\"blue\">{0}</span></u>", GLib.Markup.EscapeText (errCode));
						else
							crt.Markup = string.Empty;
					}
					UpdateLayout (crt, node);
				});
			}

			// The store is created only after the renderers exist, and it holds whole MyTreeNode
			// objects rather than separate column values.
			this.items = new Gtk.TreeStore (typeof(MyTreeNode));
			this.treeView.Model = items;
			this.treeView.MotionNotifyEvent += treeView_MotionNotifyEvent;
			this.treeView.RowActivated += treeView_RowActivated;

			this.errorlistpad_item = workspace.AddItem ("Error list");
			this.errorlistpad_item.Label = Mono.Unix.Catalog.GetString ("Error list");
			this.errorlistpad_item.DefaultLocation = location;
			this.errorlistpad_item.Content = sw;
			this.errorlistpad_item.Visible = true;
			this.errorlistpad_item.Icon = RedshiftCore.Resources.GetIcon ("Icon.Exclamation.png");
			
			this.sw.ShowAll ();

			// Actions
			tbErrors = new MonoDevelop.Components.Docking.DockToolToggleButton ("Icon.Exclamation.png", "Show errors", true, null);
			tbWarnings = new MonoDevelop.Components.Docking.DockToolToggleButton ("Icon.Asterisk.Yellow.png", "Show warnings", true, null);
			tbPerformanceHints = new MonoDevelop.Components.Docking.DockToolToggleButton ("Icon.PerformanceHint.png", "Show performance hints", true, null);
			tbOptimizations = new MonoDevelop.Components.Docking.DockToolToggleButton ("Icon.Award.Silver.png", "Show optimizations", true, null);
			tbInformation = new MonoDevelop.Components.Docking.DockToolToggleButton (Gtk.Stock.Info, "Show information", true, null);

			// Proxying the global compile actions keeps these buttons in step with the same
			// toggles elsewhere in the UI.
			RedshiftCore.Actions.Compile.ShowErrors.ConnectProxy (tbErrors);
			RedshiftCore.Actions.Compile.ShowWarnings.ConnectProxy (tbWarnings);
			RedshiftCore.Actions.Compile.ShowOptimizations.ConnectProxy (tbOptimizations);
			RedshiftCore.Actions.Compile.ShowInformation.ConnectProxy (tbInformation);
			RedshiftCore.Actions.Compile.ShowPerformanceHints.ConnectProxy (tbPerformanceHints);

			// Any category toggle re-runs Filter over allNodes by rebuilding the visible rows.
			this.tbErrors.Toggled += (a, b) => UpdateNodeList ();
			this.tbWarnings.Toggled += (a, b) => UpdateNodeList ();
			this.tbOptimizations.Toggled += (a, b) => UpdateNodeList ();
			this.tbInformation.Toggled += (a, b) => UpdateNodeList ();
			this.tbPerformanceHints.Toggled += (a, b) => UpdateNodeList ();

			this.GotoSource.Activated += GotoSource_Activated;
			this.CopyToClipboard.Activated += CopyToClipboard_Activated;
			this.SelectAll.Activated += SelectAll_Activated;
			this.Clear.Activated += Clear_Activated;
			this.ExpandAll.Activated += ExpandAll_Activated;
			this.CollapseAll.Activated += CollapseAll_Activated;
			this.OpenLogFile.Activated += OpenLogFile_Activated;

			var toolbar = errorlistpad_item.GetToolbar (Gtk.PositionType.Top);
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (ExpandAll));
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (CollapseAll));
			toolbar.Add (new Gtk.SeparatorToolItem ());
			toolbar.Add (tbErrors);
			toolbar.Add (tbWarnings);
			toolbar.Add (tbOptimizations);
			toolbar.Add (tbPerformanceHints);
			toolbar.Add (tbInformation);
			toolbar.Add (new Gtk.SeparatorToolItem ()); 
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (RedshiftCore.Actions.ErrorListActions.PreviousError));
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (RedshiftCore.Actions.ErrorListActions.NextError));
			toolbar.Add (new Gtk.SeparatorToolItem ());
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (CopyToClipboard));
			toolbar.Add (GtkExtensions.CreateDockToolBarItem (Clear));
			toolbar.Add (new Gtk.SeparatorToolItem ());

			// The dropdown is populated later by UpdateFilters, once messages with known codes
			// have arrived.
			errorFilter = new Quasar.Runtime.GUI.Widgets.ToolbarDropdownMenu (Mono.Unix.Catalog.GetString ("Quick filter"));
			errorFilter.CanFocus = false;
			toolbar.Add (errorFilter);

			toolbar.ShowAll ();

			var show_errorlist = GtkExtensions.AppendToggleAction (padMenu, "Error list", Mono.Unix.Catalog.GetString ("Error list"),
				null, "Icon.Exclamation.png", Gdk.Key.E, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, Gtk.PositionType.Left);

			// These two handlers keep the pad menu toggle and the dock item visibility in step in
			// both directions; the last line sets the initial state.
			show_errorlist.Activated += (a, b) => this.errorlistpad_item.Visible = show_errorlist.Active;
			this.errorlistpad_item.VisibleChanged += (a, b) => show_errorlist.Active = this.errorlistpad_item.Visible;
			show_errorlist.Active = this.errorlistpad_item.Visible;

			Gtk.Menu contextMenu = new Gtk.Menu ();
			contextMenu.Append (GotoSource.CreateMenuItem ());
			contextMenu.Append (CopyToClipboard.CreateMenuItem ());
			contextMenu.Append (SelectAll.CreateMenuItem ());
			contextMenu.Append (this.OpenLogFile.CreateMenuItem ());
			GtkExtensions.AppendSeparator (contextMenu);
			contextMenu.Append (RedshiftCore.Actions.ErrorListActions.NextError.CreateMenuItem ());
			contextMenu.Append (RedshiftCore.Actions.ErrorListActions.PreviousError.CreateMenuItem ());

			// OpenLogFile is enabled only when the first selected message mentions the internal
			// error log, checked each time the menu opens.
			GtkExtensions.AddContextMenu (treeView, delegate { 
				var selectedNode = this.SelectedNode;
				this.OpenLogFile.Sensitive = selectedNode != null && selectedNode.Message.message.Contains ("internal_error.log");
				contextMenu.Popup ();
				contextMenu.ShowAll (); 
			});

			RedshiftCore.InitializeErrorList (this);

			// Handlers are registered after all widgets exist, because compilation events call
			// UpdateNodeList, which reads the toggle buttons and sets their labels.
			this.RegisterHandlers ();
			// The first call with an empty allNodes clears the store and sets every toolbar label
			// to a count of 0.
			this.UpdateNodeList ();
		}

		void OpenLogFile_Activated (object sender, EventArgs e)
		{
			try
			{
				// The log is expected beside the application. Any failure to launch it is logged
				// rather than shown to the user.
				string log = System.IO.Path.Combine (RuntimeSystem.GetApplicationDir (), "internal_error.log");
				System.Diagnostics.Process.Start (log);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.LogException (ex);
			}
		}

		/// <summary>
		/// Reads each public static field of the enum T together with its numeric value. Only
		/// fields carrying an ErrCodeAttribute add an entry under (msgType, value); the others are
		/// skipped. Example: a Warning enum field with value 7 and code "W007" maps (Warning, 7) to
		/// "W007".
		/// </summary>
		void PopulateErrorCodeLookup<T> (Dictionary<MessageTypeKey, string> errCodeLookup, CompilerMessage.Types msgType) where T : struct
		{
			FieldInfo[] wtFields = typeof(T).GetFields (BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField);
			foreach (var wt in wtFields)
			{
				object[] attrs = wt.GetCustomAttributes (typeof(ErrCodeAttribute), false);
				int wtID = Convert.ToInt32 (wt.GetValue (null));
				if (attrs != null && attrs.Length > 0)
				{
					errCodeLookup [new MessageTypeKey (msgType, wtID)] = ((ErrCodeAttribute)attrs [0]).code;
				}
			}
		}

		void UpdateLayout (Gtk.CellRenderer renderer, MyTreeNode node)
		{
			if (renderer != null)
			{
				// Normal rows use the plain base colour. Header rows, which have child lines, get
				// that colour blended with the prelight background so they stand out.
				Gdk.Color colorBg = treeView.Style.BaseColors [(int)Gtk.StateType.Normal];
				renderer.CellBackgroundGdk = node.isHeader ? MixColor (treeView.Style.Backgrounds [(int)Gtk.StateType.Prelight], colorBg) : colorBg;
			}
		}

		/// <summary>
		/// Gdk.Color channels are 16-bit while the constructor takes 8-bit bytes, so the average is
		/// divided by 256. Example: 65535 and 0 average to 32767, and 32767 / 256 gives 127.
		/// </summary>
		Gdk.Color MixColor (Gdk.Color colorA, Gdk.Color colorB)
		{
			return new Gdk.Color (
				(byte)((colorA.Red + colorB.Red) / 2 / 256), 
				(byte)((colorA.Green + colorB.Green) / 2 / 256), 
				(byte)((colorA.Blue + colorB.Blue) / 2 / 256));
		}

		void CollapseAll_Activated (object sender, EventArgs e)
		{
			treeView.CollapseAll ();
		}

		void ExpandAll_Activated (object sender, EventArgs e)
		{
			treeView.ExpandAll ();
		}

		void Clear_Activated (object sender, EventArgs e)
		{
			// Clearing the store and allNodes before UpdateNodeList leaves an empty list and
			// resets all counts to 0.
			items.Clear ();
			this.allNodes.Clear ();
			this.UpdateNodeList ();
		}

		void RegisterHandlers ()
		{
			RedshiftCore.Debugger.OnBeginCompilation += this.ErrorList_OnBeginCompilation;
			RedshiftCore.Debugger.OnProgramCompiled += this.ErrorList_OnUpdate;
			RedshiftCore.Actions.ErrorListActions.PreviousError.Activated += PreviousError_Activated;
			RedshiftCore.Actions.ErrorListActions.NextError.Activated += NextError_Activated;
			RedshiftCore.Workspace.OnDocumentRemoved += Workspace_OnDocumentRemoved;
			RedshiftCore.Workspace.OnDocumentActivate += Workspace_OnDocumentActivate;
		}

		/// <summary>
		/// Orders two nodes by the given column, treating unparsable lines such as "N/A" as 0.
		/// Column 0 compares file then line, column 1 compares line only, and column 2 compares
		/// markup, then file, then line. Errors are then always placed before non-errors, whatever
		/// the column result.
		/// </summary>
		int CompareErrorMessages (MyTreeNode a, MyTreeNode b, int column)
		{
			int cmp = 0;

			int lineNumberA, lineNumberB;
			if (!int.TryParse (a.lineNumber, out lineNumberA))
				lineNumberA = 0;
			if (!int.TryParse (b.lineNumber, out lineNumberB))
				lineNumberB = 0;

			switch (column)
			{
				case 0:
					cmp = Then (
						a.shortFileName.CompareTo (b.shortFileName),
						lineNumberA.CompareTo (lineNumberB));
					break;
				case 1:
					cmp = lineNumberA.CompareTo (lineNumberB);
					break;
				case 2:
					cmp = Then (
						a.markup.CompareTo (b.markup),
						a.shortFileName.CompareTo (b.shortFileName),
						lineNumberA.CompareTo (lineNumberB));
					break;
			}

			// The error-first rule comes first in Then, so it decides the order and the column
			// comparison only breaks ties. For example, an error against a warning gives -1 even
			// if the column compare said +1.
			cmp = Then (
				a.Type == CompilerMessage.Types.Error && b.Type != CompilerMessage.Types.Error ? -1 :
				a.Type != CompilerMessage.Types.Error && b.Type == CompilerMessage.Types.Error ? +1 : 0,
				cmp);

			return cmp;
		}

		/// <summary>
		/// Returns the first non-zero comparison result, or 0 when every result is zero or none are
		/// given.
		/// </summary>
		static int Then (params int[] l)
		{
			foreach (int v in l)
				if (v != 0)
					return v;
			return 0;
		}

		MyTreeNode SelectedNode
		{
			get
			{
				// The getter returns null when nothing is selected and otherwise the first
				// selected node. The setter replaces the whole selection with the given node when
				// it has a row in the model.
				var selectedRows = this.treeView.Selection.GetSelectedRows ();
				if (selectedRows.Length == 0)
					return null;
				else
					return this.treeView.GetSelectedNodes<MyTreeNode> (0).First ();
			}
			set
			{
				this.treeView.Selection.UnselectAll ();
				Gtk.TreeIter iter;
				if (this.treeView.Model.IterForNode (out iter, value))
					this.treeView.Selection.SelectIter (iter);
			}
		}

		void NextError_Activated (object sender, EventArgs e)
		{
			MyTreeNode next;
			if (this.SelectedNode == null) 
			{
				// With no selection, stepping starts at the first node in allNodes that passes
				// Filter.
				next = this.allNodes.Find (this.Filter);
			} 
			else 
			{
				// Map "list" forwards
				var forwardNodeMap = new Dictionary<Gtk.ITreeNode, Gtk.ITreeNode> ();
				MyTreeNode firstNode = null, lastNode = null;
				foreach (var node in this.allNodes.Where (this.Filter)) 
				{
					if (firstNode == null)
						firstNode = node;
					if (lastNode != null)
						forwardNodeMap [lastNode] = node;
					lastNode = node;
				}
				forwardNodeMap [lastNode] = firstNode;
				Gtk.ITreeNode mapped;
				next = forwardNodeMap.TryGetValue (this.SelectedNode, out mapped) ? (MyTreeNode)mapped : this.allNodes.Find (this.Filter);
			}

			if (next != null && !string.IsNullOrEmpty (next.FileName)) 
			{
				this.SelectedNode = next;
				// A line that does not parse, such as "N/A", opens the document at line 0. Stepping
				// only goes through top-level nodes from allNodes, never through child rows.
				int lineNumber = 0;
				int.TryParse (next.lineNumber, out lineNumber);
				RedshiftCore.Workspace.OpenDocument (next.FileName, lineNumber, true);
			}
		}

		void PreviousError_Activated (object sender, EventArgs e)
		{
			MyTreeNode prev;
			if (this.SelectedNode == null) 
			{
				prev = this.allNodes.Find (this.Filter);
			} 
			else 
			{
				// Map "list" backwards
				var backwardNodeMap = new Dictionary<Gtk.ITreeNode, Gtk.ITreeNode> ();
				MyTreeNode firstNode = null, lastNode = null;
				foreach (var node in this.allNodes.Where (this.Filter)) 
				{
					if (firstNode == null)
						firstNode = node;
					if (lastNode != null)
						backwardNodeMap [node] = lastNode;
					lastNode = node;
				}
				backwardNodeMap [firstNode] = lastNode;
				Gtk.ITreeNode mapped;
				prev = backwardNodeMap.TryGetValue (this.SelectedNode, out mapped) ? (MyTreeNode)mapped : this.allNodes.Find (this.Filter);
			}

			// Nodes without a filename are neither selected nor opened, so the step has no effect
			// for them.
			if (prev != null && !string.IsNullOrEmpty (prev.FileName)) 
			{
				this.SelectedNode = prev;
				int lineNumber = 0;
				int.TryParse (prev.lineNumber, out lineNumber);
				RedshiftCore.Workspace.OpenDocument (prev.FileName, lineNumber, true);
			}
		}

		/// <summary>
		/// Lazy query over the top-level nodes only; child rows split from a message are not listed
		/// separately.
		/// </summary>
		public IEnumerable<CompilerMessage> Messages
		{
			get
			{
				return from s in this.allNodes select s.Message;
			}
		}

		public void Present (bool giveFocus)
		{
			this.errorlistpad_item.Present (giveFocus);
		}

		/// <summary>
		/// ConnectBefore makes this run ahead of the default handler. Setting RetVal to true marks
		/// the activation as handled after GotoSource runs.
		/// </summary>
		[GLib.ConnectBefore]
		void treeView_RowActivated (object o, Gtk.RowActivatedArgs args)
		{
			GotoSource.Activate ();
			args.RetVal = true;
		}

		// Special code to support tool tips. This is more complicated than expected 
		// since the tool tip changes depending on which column you are hovering over
		[GLib.ConnectBefore]
		private void treeView_MotionNotifyEvent (object o, Gtk.MotionNotifyEventArgs args)
		{
			Gtk.TreePath path;
			Gtk.TreeIter iter;
			Gtk.TreeViewColumn activeColumn;
			if (treeView.GetPathAtPos ((int)args.Event.X, (int)args.Event.Y, out path, out activeColumn) 
				&& treeView.Model.GetIter (out iter, path)) 
			{

				// The column under the pointer sets the tooltip: the full file path, the line text
				// or the message markup. The Code column leaves the tooltip empty.
				int activeColumnIndex = Array.IndexOf (treeView.Columns, activeColumn);
				if (activeColumnIndex >= 0) 
				{
					MyTreeNode node = (MyTreeNode)treeView.Model.GetValue (iter, 0);
					string markup = string.Empty;
					switch (activeColumnIndex)
					{
						case 0:
							markup = node.FileName;
							break;
						case 1:
							markup = node.lineNumber.ToString ();
							break;
						case 2:
							markup = node.markup;
							break;
					}

					// "N/A" is the line text MyTreeNode uses for messages without a valid line
					// range, so hovering it explains that case.
					if (markup == "N/A")
						markup = "N/A indicates that the error occurred in automatically generated code.";

					treeView.TooltipMarkup = markup;
				}
				else
					treeView.TooltipText = string.Empty;
			}
			else
				treeView.TooltipText = string.Empty;
		}

		void CopyToClipboard_Activated (object sender, EventArgs e)
		{
			var sb = new System.Text.StringBuilder ();
			// Each selected node, child rows included, becomes a block of file, line and type name
			// plus the message, separated by a blank line. Nothing is copied when the selection is
			// empty.
			foreach (var obj in treeView.GetSelectedNodes<MyTreeNode> (0)) 
			{
				sb.AppendFormat ("File: {0}\n", obj.FileName);
				sb.AppendFormat ("Line: {0}\n", obj.lineNumber);
				// The "F" format prints the enum name, or names for combined flag values, rather
				// than its number.
				sb.AppendFormat ("{0}: {1}\n", obj.Type.ToString ("F"), obj.Message);
				sb.AppendLine ();
			}

			if (sb.Length > 0)
				RedshiftCore.System.CopyTextToClipboard (sb.ToString ());
		}

		/// <summary>
		/// The order of checks sets precedence. A message pointing at the output log opens that
		/// pad, a kernel optimizer link opens its workbench, and only otherwise is the source file
		/// opened at the parsed line (0 when unparsable).
		/// </summary>
		void GotoSource_Activated (object sender, EventArgs e)
		{
			var node = this.SelectedNode;
			if (node != null && node.markup.Contains ("output log"))
			{
				RedshiftCore.OutputLogPad.Present (true);
			}
			else if (node != null && node.link != null)
			{
				node.link.Activate ();
			}
			else if (node != null && !string.IsNullOrEmpty (node.FileName))
			{
				try
				{
					int lineNumber = 0;
					int.TryParse (node.lineNumber, out lineNumber);
					RedshiftCore.Workspace.OpenDocument (node.FileName, lineNumber, true);
				}
				catch (Exception ex)
				{
					RedshiftCore.System.ShowErrorMsg (Mono.Unix.Catalog.GetString ("Open document"), ex.Message);
				}
			}
		}

		public void GotoMessage (CompilerMessage message)
		{
			this.treeView.Selection.UnselectAll ();
			// Walks every row depth-first and selects each row whose node holds this exact message
			// object. Child rows share their parent's message, so the header and all its child
			// lines end up selected and expanded.
			this.items.Visit (GtkExtensions.VisitorStrategy.DepthFirst, delegate (Gtk.TreeIter iter, MyTreeNode node) {
				if (object.ReferenceEquals (node.Message, message))
				{
					this.treeView.ExpandRow (iter, true);
					this.treeView.Selection.SelectIter (iter);
					this.treeView.EnsureVisible (iter);
				}
				return false;
			});
		}

		void Workspace_OnDocumentRemoved (Document document)
		{
			// Messages and the timestamp of a closed document are dropped, so they no longer take
			// part in sorting or counts.
			this.allNodes.RemoveAll (n => n.FileName == document.Filename);
			this.compilationTimestamps.Remove (document.Filename);
			this.UpdateNodeList ();
		}

		/// <summary>
		/// Only records the switch; the flag is consumed by the next compilation events.
		/// </summary>
		void Workspace_OnDocumentActivate (Document previousDoc, Document document)
		{
			this.activeDocumentFilename = document.Filename;
			this.hasActiveDocumentChanged = true;
		}

		void SelectAll_Activated (object sender, EventArgs e)
		{
			treeView.Selection.SelectAll ();
		}
		
		void ErrorList_OnBeginCompilation (Spectroscope.IDebugger debugger, string programName, Compiler.Compiler.CompilationPhases stage, Spectroscope.CompilationMode mode)
		{
			// Old messages for the program are cleared up front on a full compilation, or when the
			// program is the document just switched to. Otherwise they stay visible until
			// UpdateList decides whether to replace them.
			if (mode == CompilationMode.FullCompilation || (this.activeDocumentFilename == programName && this.hasActiveDocumentChanged))
			{
				this.allNodes.RemoveAll (n => n.FileName == programName);
				this.UpdateNodeList ();
			}
		}

		void ErrorList_OnUpdate (Spectroscope.IDebugger debugger, string programName, ICompiledProgram program, Reflection.ProgramStructure programStructure, List<CompilerMessage> messages, Spectroscope.CompilationMode mode)
		{
			this.UpdateList (programName, program, messages, mode);
		}

		public void UpdateList (string programName, ICompiledProgram program, List<CompilerMessage> messages, CompilationMode mode = CompilationMode.FullCompilation)
		{
			HashSet<string> compiledPrograms;
			// The timestamp is updated before any early return, so a skipped background result
			// still moves this program's messages up in the sort order.
			this.compilationTimestamps [programName] = DateTime.UtcNow.Ticks;

			// Without a compiled program, the affected files are taken from the messages
			// themselves. With one, they come from the program's source pool, which can cover
			// files that produced no messages.
			if (program == null)
				compiledPrograms = new HashSet<string> (messages.Select (s => s.source_filename));
			else
				compiledPrograms = new HashSet<string> (program.GetPoolSourceFileNames ());

			// A background compilation with no prior messages for these files, or right after a
			// document switch, always falls through to the replacement below.
			if (mode == CompilationMode.BackgroundCompilation && this.allNodes.Any (n => compiledPrograms.Contains (n.FileName))
				&& !this.hasActiveDocumentChanged)
			{
				// We're checking that the number of errors doesn't decrease. If it does, 
				// we wipe out all error messages for the file and generate the new messages.
				int oldErrCount = this.allNodes.Where (n => compiledPrograms.Contains (n.FileName)).Count (n => n.Type == CompilerMessage.Types.Error);
				int newErrCount = messages.Count (n => n.type == CompilerMessage.Types.Error);
				if (newErrCount >= oldErrCount)
					return;
			}
				
			this.hasActiveDocumentChanged = false;
			// All nodes from the compiled files are replaced, including those whose messages would
			// have been filtered.
			this.allNodes.RemoveAll (n => compiledPrograms.Contains (n.FileName));

			bool hasError = false;
			foreach (var msg in messages)
			{
				if (this.IsValidMsg (msg))
				{
					var node = new MyTreeNode (msg);
					this.allNodes.Add (node);
					// Only an error that is visible under the current filters brings the pad
					// forward, and Present is called without taking focus.
					hasError |= this.Filter (node) && node.Type == CompilerMessage.Types.Error;
				}
			}

			this.UpdateFilters ();
			this.UpdateNodeList ();
			if (hasError)
				Present (false);
		}

		void UpdateFilters ()
		{
			this.errorCodeEnabled.Clear ();

			string errCode = string.Empty;
			// The shared errCode variable works because the where and select run one element at a
			// time, so each select reads the value just written by TryGetValue. The codes are made
			// distinct and sorted for the menu.
			var errCodes = (from node in this.allNodes where this.errCodeLookup.TryGetValue (new MessageTypeKey (node.Message), out errCode) 
				select errCode).Distinct ().OrderBy (value => value).ToArray ();

			// The array is captured by the All and None handlers before it is filled. It is
			// populated in the loop below before any menu item can be activated.
			Gtk.ToggleAction[] errorToggleActions = new Gtk.ToggleAction[errCodes.Length];
			foreach (var errCode_ in errCodes)
				this.errorCodeEnabled [errCode_] = true;

			this.errorFilter.Menu.Clear ();
			this.errorFilter.Menu.AppendItem (new Gtk.MenuItem (Mono.Unix.Catalog.GetString ("All"))).Activated += (a, b) => {
				// Setting Active on each action fires its Toggled handler, so All or None rebuilds
				// the visible list once per code.
				foreach (var action in errorToggleActions)
					action.Active = true;
			};
			this.errorFilter.Menu.AppendItem (new Gtk.MenuItem (Mono.Unix.Catalog.GetString ("None"))).Activated += (a, b) => {
				foreach (var action in errorToggleActions)
					action.Active = false;
			};
			this.errorFilter.Menu.AppendSeparator ();

			for (int i = 0; i < errorToggleActions.Length; i++)
			{
				// The per-iteration copy gives each Toggled closure its own code, not the last
				// code of the loop.
				string errCode_ = errCodes[i];
				var action = this.errorFilter.Menu.AppendToggleAction (errCode_, errCode_, null, null);
				action.Active = true;
				action.Toggled += (a, b) => {
					this.errorCodeEnabled [errCode_] = action.Active;
					this.UpdateNodeList ();
				};
				errorToggleActions[i] = action;
			}

			this.errorFilter.Menu.ShowAll ();
		}

		bool IsValidMsg (CompilerMessage msg)
		{
			// Non-error messages without a positive start line are dropped; errors are kept even
			// without a location.
			return msg.line_number.start > 0 || msg.type == CompilerMessage.Types.Error;
		}

		long GetCompilationTimestamp (string fileName)
		{
			long ticks;
			// Files never compiled through UpdateList report 0 and so sort after every timestamped
			// file.
			if (this.compilationTimestamps.TryGetValue (fileName, out ticks))
				return ticks;
			return 0;
		}

		void UpdateNodeList ()
		{
			items.Clear ();
			// Visible rows are ordered with errors first, then by most recently compiled source
			// file, then by ending line number. Child lines are appended under their parent row.
			foreach (var node in this.allNodes.Where (Filter).OrderByDescending (c => (c.Type == CompilerMessage.Types.Error ? 1 : 0))
				.ThenByDescending (c => this.GetCompilationTimestamp (c.Message.source_filename))
				.ThenBy (c => c.Message.line_number.end)) 
			{

				var iter = items.AppendValues (node);
				if (node.childNodes != null)
				{
					foreach (var childNode in node.childNodes)
						items.AppendValues (iter, childNode);
				}
			}

			// The counts run over all of allNodes, not just the filtered rows, so the labels show
			// totals even for hidden categories.
			int numErrors = this.allNodes.Count (p => p.Type == CompilerMessage.Types.Error);
			int numWarnings = this.allNodes.Count (p => p.Type == CompilerMessage.Types.Warning);
			int numPerfWarnings = this.allNodes.Count (p => p.Type == CompilerMessage.Types.PerformanceHint);
			int numOptimizations = this.allNodes.Count (p => p.Type == CompilerMessage.Types.Optimization);
			int numInfoMsgs = this.allNodes.Count (p => p.Type == CompilerMessage.Types.Information);

			// Pluralisation adds "s" for every count except 1, so 0 gives "0 errors".
			this.tbErrors.Label = string.Format ("{0} error{1}", numErrors, numErrors == 1 ? string.Empty : "s");
			this.tbWarnings.Label = string.Format ("{0} warning{1}", numWarnings, numWarnings == 1 ? string.Empty : "s");
			this.tbPerformanceHints.Label = string.Format ("{0} performance issue{1}", numPerfWarnings, numPerfWarnings == 1 ? string.Empty : "s");
			this.tbOptimizations.Label = string.Format ("{0} optimization{1}", numOptimizations, numOptimizations == 1 ? string.Empty : "s");
			this.tbInformation.Label = string.Format ("{0} info msg{1}", numInfoMsgs, numInfoMsgs == 1 ? string.Empty : "s");
		}

		bool Filter (MyTreeNode arg)
		{
			string errCode;
			bool filterEnabled;
			// A disabled quick-filter code hides the message regardless of its type toggle.
			// Messages without a code skip this test.
			if (this.errCodeLookup.TryGetValue (new MessageTypeKey (arg.Message), out errCode)
				&& this.errorCodeEnabled.TryGetValue (errCode, out filterEnabled)
				&& !filterEnabled)
				return false;

			return arg.Type == CompilerMessage.Types.Error && tbErrors.Active
				|| arg.Type == CompilerMessage.Types.Optimization && tbOptimizations.Active
				|| arg.Type == CompilerMessage.Types.Warning && tbWarnings.Active
				|| arg.Type == CompilerMessage.Types.PerformanceHint && tbPerformanceHints.Active
				|| arg.Type == CompilerMessage.Types.Information && tbInformation.Active;
		}

		/// <summary>
		/// Opens the loop optimizer workbench for a message that carries a kernel optimizer link.
		/// </summary>
		public class CodeWorkBenchLink : IErrorMsgLink
		{
			public readonly string fileName, contextName, functionName, passName;
			public readonly int lineNumber, fragmentLineNumber;

			public CodeWorkBenchLink (string fileName, int lineNumber, string contextName, string functionName, string passName, 
				int fragmentLineNumber)
			{
				this.fileName = fileName;
				this.lineNumber = lineNumber;
				this.contextName = contextName;
				this.functionName = functionName;
				this.passName = passName;
				this.fragmentLineNumber = fragmentLineNumber;
			}

			public void Activate ()
			{
				RedshiftCore.LoopOptimizerPad.Open (this.fileName, this.lineNumber);
				RedshiftCore.LoopOptimizerPad.Present (true);
				var workBench = RedshiftCore.LoopOptimizerPad.Widget;
				// The function and, after it, the pass and fragment line are selected only when
				// both names are present. A negative fragment line skips line selection.
				if (this.functionName != null && this.contextName != null)
				{
					workBench.SelectFunction (this.contextName, this.functionName,
						Widgets.LoopOptimizerWidget.SelectFunctionModes.ContextAndFunction);
					if (this.passName != null)
						workBench.SelectPass (this.passName);
					if (this.fragmentLineNumber >= 0)
						workBench.SelectLineNumber (this.fragmentLineNumber);
				}
			}
		}

		/// <summary>
		/// The first constructor branch sets stockIcon only for the five known message types; any
		/// other type leaves it null.
		/// </summary>
		[Gtk.TreeNode (ListOnly = true)]
		public class MyTreeNode : Gtk.TreeNode
		{
			/// <summary>
			/// Matches "[link:kernelopt]" optionally followed by m, f and c query values and
			/// optional p and r values, with each value ending at "&amp;" or "]". Groups that did
			/// not take part yield empty strings rather than null.
			/// </summary>
			static readonly System.Text.RegularExpressions.Regex linkRegex
				= new Regex (@"\[link:kernelopt(\?m=(?<m>[^&]*)&f=(?<f>[^&]*)&c=(?<c>[^&\]]*)(&p=(?<p>[^&\]]*))?(&r=(?<r>[^&\]]*))?)?\]",
					RegexOptions.Multiline | RegexOptions.Compiled);

			[Gtk.TreeNodeValue (Column = 0)]
			public string stockIcon;

			[Gtk.TreeNodeValue (Column = 1)]
			public string shortFileName;

			[Gtk.TreeNodeValue (Column = 2)]
			public string lineNumber;

			/// <summary>
			/// Child rows created in the constructor share this same message object with their
			/// parent.
			/// </summary>
			protected CompilerMessage message;

			public List<MyTreeNode> childNodes;

			private MyTreeNode ()
			{
			}

			public MyTreeNode (CompilerMessage message)
			{
				switch (message.type)
				{
					case CompilerMessage.Types.Error:
						stockIcon = "Icon.Exclamation.png";
						break;
					case CompilerMessage.Types.Optimization:
						stockIcon = "Icon.Award.Silver.png";
						break;
					case CompilerMessage.Types.Warning:
						stockIcon = "Icon.Asterisk.Yellow.png";
						break;
					case CompilerMessage.Types.Information:
						stockIcon = Gtk.Stock.Info;
						break;
					case CompilerMessage.Types.PerformanceHint:
						stockIcon = "Icon.PerformanceHint.png";
						break;
				}
				this.isHeader = false;

				this.message = message;
				this.shortFileName = Path.GetFileName (this.FileName);
				// A valid range shows its end line; otherwise the text "N/A" is stored, which the
				// tooltip and navigation code treat specially.
				this.lineNumber = message.line_number.IsValid ? message.line_number.end.ToString () : "N/A";

				string trimmedMsg = message.message.TrimTrailingEOL ().FormatMessageColorHighlighting ();
				// Text split on "---" makes a header row from the first part and one child row per
				// later part, with at most 32 pieces. Example: "A --- B --- C" gives header "A"
				// and children "B" and "C".
				if (trimmedMsg.IndexOf ("---") >= 0)
				{
					var submessages = trimmedMsg.Split (new string[]{ "---" }, 32, StringSplitOptions.RemoveEmptyEntries);
					this.childNodes = new List<MyTreeNode> ();
					this.markup = submessages [0].TrimTrailingSpace ();
					this.isHeader = true;
					// Child rows carry only markup; their empty icon, line and file text leave
					// those cells blank.
					for (int i = 1; i < submessages.Length; i++)
						this.childNodes.Add (new MyTreeNode () {
							message = message, 
							stockIcon = string.Empty, 
							lineNumber = string.Empty, 
							markup = submessages [i].TrimTrailingSpace (), 
							shortFileName = string.Empty});
				}
				else
				{
					this.markup = trimmedMsg;
				}

				// The link is searched in the raw message text, not in the highlighted markup.
				var match = linkRegex.Match (message.message);
				if (match.Success)
				{
					string fileName = match.Groups ["m"].Value;
					string contextName = match.Groups ["c"].Value;
					string functionName = match.Groups ["f"].Value;
					string passName = match.Groups ["p"].Value;
					string fragmentStart = match.Groups ["r"].Value;
					int fragmentLineNumber;
					// A missing or unparsable r value leaves fragmentLineNumber at 0.
					int.TryParse (fragmentStart, out fragmentLineNumber);
					this.link = new CodeWorkBenchLink (fileName, int.Parse (this.lineNumber), contextName, functionName, passName, 
						fragmentLineNumber);
				}
			}

			[Gtk.TreeNodeValue (Column = 3)]
			public string markup;
			/// <summary>
			/// When set, GotoSource activates this instead of opening the source file.
			/// </summary>
			public IErrorMsgLink link;
			/// <summary>
			/// True only for nodes split into child rows; UpdateLayout shades such rows.
			/// </summary>
			public bool isHeader;

			public string FileName
			{
				get
				{
					return this.message.source_filename;
				}
			}

			public CompilerMessage.Types Type
			{
				get
				{
					return this.message.type;
				}
			}

			public CompilerMessage Message
			{
				get
				{
					return this.message;
				}
			}
		}

		/// <summary>
		/// Action run by GotoSource for a message that carries its own link target.
		/// </summary>
		public interface IErrorMsgLink
		{
			void Activate ();
		}
	}
}
