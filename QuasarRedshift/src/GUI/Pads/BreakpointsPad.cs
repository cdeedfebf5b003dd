using System;
using System.IO;
using System.Linq;
using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;

namespace Quasar.Redshift.GUI.Pads
{
	/// <summary>
	/// Lists the breakpoints of the breakpoint manager. A breakpoint is switched on and off with
	/// its check box, opened in the editor with a double-click, and its condition and action are
	/// edited with EditBreakpointSettings.
	/// </summary>
	public class BreakpointsPad : IDockPad
	{
		ScrolledWindow sw;
		TreeView treeView;
		readonly ListStore store = new ListStore(typeof(Breakpoint));
		DockItem breakpoints_item;

		public BreakpointsPad()
		{
		}

		/// <summary>
		/// Opens the settings dialog of the selected breakpoint.
		/// </summary>
		public Gtk.Action EditBreakpointSettings { get; private set; }

		/// <summary>
		/// Removes the selected breakpoint.
		/// </summary>
		public Gtk.Action DeleteBreakpoint { get; private set; }

		public void Initialize(DockFrame workspace, Menu padMenu, string location)
		{
			var iconFactory = new IconFactory();
			iconFactory.Add("Icon.Breakpoints.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Breakpoints.png")));
			iconFactory.AddDefault();

			EditBreakpointSettings = new Gtk.Action("EditBreakpointSettings", Catalog.GetString("Breakpoint settings..."), null, Stock.Properties);
			EditBreakpointSettings.Activated += EditBreakpointSettings_Activated;
			DeleteBreakpoint = new Gtk.Action("DeleteBreakpoint", Catalog.GetString("Delete breakpoint"), null, Stock.Delete);
			DeleteBreakpoint.Activated += DeleteBreakpoint_Activated;

			treeView = new TreeView(store) { EnableGridLines = TreeViewGridLines.Both };
			var activeCell = new CellRendererToggle { Activatable = true };
			activeCell.Toggled += activeCell_Toggled;
			var activeColumn = new TreeViewColumn { Title = string.Empty };
			activeColumn.PackStart(activeCell, false);
			activeColumn.SetCellDataFunc(activeCell, (TreeCellDataFunc)((column, cell, model, iter) =>
				((CellRendererToggle)cell).Active = GetBreakpoint(model, iter).Active));
			treeView.AppendColumn(activeColumn);
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Type"), 160, bp => bp.TypeDescription));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("File"), 160, bp => Path.GetFileName(bp.Filename)));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Line"), 50, bp => bp.LineNumber.ToString()));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Condition"), 160, bp => bp.ConditionActive ? bp.ConditionalExpressionString : string.Empty));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Action"), 160, bp => bp.ActionActive ? bp.ActionString : string.Empty));
			treeView.RowActivated += treeView_RowActivated;

			sw = new ScrolledWindow();
			sw.Add(treeView);

			breakpoints_item = workspace.AddItem("Breakpoints");
			breakpoints_item.Label = Catalog.GetString("Breakpoints");
			breakpoints_item.DefaultLocation = location;
			breakpoints_item.Content = sw;
			breakpoints_item.Visible = true;
			breakpoints_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Breakpoints.png");

			DockItemToolbar toolbar = breakpoints_item.GetToolbar(PositionType.Top);
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(EditBreakpointSettings));
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(DeleteBreakpoint));
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(RedshiftCore.Actions.Debug.ClearAllBreakpoints));
			toolbar.ShowAll();
			sw.ShowAll();

			var contextMenu = new Menu();
			contextMenu.Append(EditBreakpointSettings.CreateMenuItem());
			contextMenu.Append(DeleteBreakpoint.CreateMenuItem());
			contextMenu.Append(RedshiftCore.Actions.Debug.ClearAllBreakpoints.CreateMenuItem());
			treeView.AddContextMenu((a, b) =>
			{
				contextMenu.ShowAll();
				contextMenu.Popup();
			});

			var show_breakpoints = padMenu.AppendToggleAction("Breakpoints", Catalog.GetString("Breakpoints"), null, "Icon.Breakpoints.png",
				Gdk.Key.B, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, PositionType.Left);
			show_breakpoints.Activated += (a, b) => breakpoints_item.Visible = show_breakpoints.Active;
			breakpoints_item.VisibleChanged += (a, b) => show_breakpoints.Active = breakpoints_item.Visible;
			show_breakpoints.Active = breakpoints_item.Visible;

			RedshiftCore.InitializeBreakpointsPad(this);
			RedshiftCore.Breakpoints.OnUpdateBreakpoints += (a, b) => Fill();
			RedshiftCore.Breakpoints.OnBreakpointChanged += (a, b) => Fill();
			Fill();
		}

		TreeViewColumn CreateColumn(string title, int width, Func<Breakpoint, string> text)
		{
			TreeViewColumn column = GtkExtensions.NewColumn(title, width);
			var cell = new CellRendererText { Ellipsize = Pango.EllipsizeMode.End };
			column.PackStart(cell, true);
			column.SetCellDataFunc(cell, (TreeCellDataFunc)((col, c, model, iter) => ((CellRendererText)c).Text = text(GetBreakpoint(model, iter))));
			return column;
		}

		static Breakpoint GetBreakpoint(TreeModel model, TreeIter iter)
		{
			return (Breakpoint)model.GetValue(iter, 0);
		}

		public void Present(bool giveFocus)
		{
			breakpoints_item.Present(giveFocus);
		}

		/// <summary>
		/// The breakpoint selected in the list, or null. Setting a breakpoint that is not listed
		/// clears the selection.
		/// </summary>
		public Breakpoint SelectedBreakpoint
		{
			get
			{
				TreeIter iter;
				return treeView.Selection.GetSelected(out iter) ? GetBreakpoint(store, iter) : null;
			}
			set
			{
				treeView.Selection.UnselectAll();
				TreeIter iter;
				if (store.GetIterFirst(out iter))
				{
					do
					{
						if (GetBreakpoint(store, iter) == value)
						{
							treeView.Selection.SelectIter(iter);
							break;
						}
					} while (store.IterNext(ref iter));
				}
			}
		}

		void Fill()
		{
			Breakpoint selected = SelectedBreakpoint;
			store.Clear();
			foreach (var bp in RedshiftCore.Breakpoints.All.OrderBy(b => b.Filename).ThenBy(b => b.LineNumber))
				store.AppendValues(bp);
			if (selected != null)
				SelectedBreakpoint = selected;
		}

		void activeCell_Toggled(object o, ToggledArgs args)
		{
			TreeIter iter;
			if (store.GetIter(out iter, new TreePath(args.Path)))
			{
				Breakpoint bp = GetBreakpoint(store, iter);
				bp.Active = !bp.Active;
				RedshiftCore.Breakpoints.RaiseOnBreakpointChanged(bp);
			}
		}

		void treeView_RowActivated(object o, RowActivatedArgs args)
		{
			TreeIter iter;
			if (store.GetIter(out iter, args.Path))
			{
				Breakpoint bp = GetBreakpoint(store, iter);
				RedshiftCore.Workspace.OpenDocument(bp.Filename, bp.LineNumber, true);
			}
		}

		void EditBreakpointSettings_Activated(object sender, EventArgs e)
		{
			Breakpoint bp = SelectedBreakpoint;
			if (bp == null)
				return;

			var dialog = new BreakpointDialog(bp);
			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				// The dialog answers OK only when the condition and action compile.
				if ((ResponseType)dialog.Run() == ResponseType.Ok)
					dialog.Commit(bp);
			}
			finally
			{
				dialog.Destroy();
			}
			treeView.QueueDraw();
		}

		void DeleteBreakpoint_Activated(object sender, EventArgs e)
		{
			Breakpoint bp = SelectedBreakpoint;
			if (bp != null)
				RedshiftCore.Breakpoints.ToggleBreakpoint(bp.Line, bp.Filename);
		}
	}
}
