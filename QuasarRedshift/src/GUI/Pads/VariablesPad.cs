using System;
using System.Linq;
using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.Pads
{
	/// <summary>
	/// Lists the variables of the active context of the debugging session with their type and a
	/// short value, and offers the workspace actions (clear, import, export) on its toolbar.
	/// Double-clicking a variable adds it to the variable watch.
	/// </summary>
	public class VariablesPad : IDockPad
	{
		const int MaxValueLength = 120;

		ScrolledWindow sw;
		TreeView treeView;
		readonly ListStore store = new ListStore(typeof(string), typeof(string), typeof(string));
		DockItem variables_item;

		public VariablesPad()
		{
		}

		public void Initialize(DockFrame workspace, Menu padMenu, string location)
		{
			var iconFactory = new IconFactory();
			iconFactory.Add("Icon.Variables.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Variables.png")));
			iconFactory.AddDefault();

			treeView = new TreeView(store) { EnableGridLines = TreeViewGridLines.Both, HeadersClickable = true };
			treeView.Selection.Mode = SelectionMode.Multiple;
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Name"), 0, 120));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Type"), 1, 120));
			treeView.AppendColumn(CreateColumn(Catalog.GetString("Value"), 2, 240));
			treeView.RowActivated += treeView_RowActivated;
			store.SetSortColumnId(0, SortType.Ascending);

			sw = new ScrolledWindow();
			sw.Add(treeView);

			variables_item = workspace.AddItem("Variables");
			variables_item.Label = Catalog.GetString("Variables");
			variables_item.DefaultLocation = location;
			variables_item.Content = sw;
			variables_item.Visible = true;
			variables_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Variables.png");

			var actions = RedshiftCore.Actions.Workspace;
			DockItemToolbar toolbar = variables_item.GetToolbar(PositionType.Top);
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(actions.ClearVariables));
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(actions.ImportVariables));
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(actions.ExportVariables));
			toolbar.Add(GtkExtensions.CreateDockToolBarItem(actions.ImportRawData));
			toolbar.ShowAll();
			sw.ShowAll();

			var contextMenu = new Menu();
			contextMenu.Append(actions.ClearVariables.CreateMenuItem());
			contextMenu.Append(actions.ImportVariables.CreateMenuItem());
			contextMenu.Append(actions.ExportVariables.CreateMenuItem());
			contextMenu.Append(actions.ImportRawData.CreateMenuItem());
			contextMenu.Append(actions.ImportNumPyData.CreateMenuItem());
			treeView.AddContextMenu((a, b) =>
			{
				contextMenu.ShowAll();
				contextMenu.Popup();
			});

			var show_variables = padMenu.AppendToggleAction("Variables", Catalog.GetString("Variables"), null, "Icon.Variables.png",
				Gdk.Key.V, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, PositionType.Left);
			show_variables.Activated += (a, b) => variables_item.Visible = show_variables.Active;
			variables_item.VisibleChanged += (a, b) => show_variables.Active = variables_item.Visible;
			show_variables.Active = variables_item.Visible;

			RedshiftCore.InitializeVariablesPad(this);
			RedshiftCore.Debugger.OnUpdateVariables += Debugger_OnUpdateVariables;
			RedshiftCore.Debugger.OnActiveContextChanged += Debugger_OnActiveContextChanged;
			RedshiftCore.Debugger.OnEndSession += debugger => store.Clear();
		}

		static TreeViewColumn CreateColumn(string title, int column, int width)
		{
			TreeViewColumn treeColumn = GtkExtensions.NewColumn(title, width);
			var cell = new CellRendererText { Ellipsize = Pango.EllipsizeMode.End };
			treeColumn.PackStart(cell, true);
			treeColumn.AddAttribute(cell, "text", column);
			treeColumn.SortColumnId = column;
			return treeColumn;
		}

		public void Present(bool giveFocus)
		{
			variables_item.Present(giveFocus);
		}

		/// <summary>
		/// The names of the variables selected in the list.
		/// </summary>
		public string[] SelectedVariables
		{
			get
			{
				return treeView.Selection.GetSelectedRows()
					.Select(path => { TreeIter iter; store.GetIter(out iter, path); return (string)store.GetValue(iter, 0); })
					.ToArray();
			}
		}

		void treeView_RowActivated(object o, RowActivatedArgs args)
		{
			TreeIter iter;
			if (store.GetIter(out iter, args.Path))
			{
				RedshiftCore.VariableWatch.AddWatch((string)store.GetValue(iter, 0), false);
				RedshiftCore.VariableWatch.Present(false);
			}
		}

		void Debugger_OnActiveContextChanged(IDebugger debugger, IContext context, bool isUserSwitch)
		{
			Fill(context);
		}

		void Debugger_OnUpdateVariables(IDebugger debugger, IContext[] contexts)
		{
			Fill(debugger == null ? null : (debugger.ElevatedContext ?? (contexts != null && contexts.Length > 0 ? contexts[0] : null)));
		}

		/// <summary>
		/// Refills the list from the given context; null empties it. Debugger events may come
		/// from other threads, so the list is filled on the GUI thread.
		/// </summary>
		void Fill(IContext context)
		{
			var rows = context == null ? new string[0][] : context.Keys.Where(name => !name.StartsWith("$")).Select(name =>
			{
				QValue value;
				context.TryGetValue(name, out value);
				return new[] { name, value.TypeName, Shorten(value.ToString()) };
			}).ToArray();

			Application.Invoke((a, b) =>
			{
				store.Clear();
				foreach (var row in rows)
					store.AppendValues(row[0], row[1], row[2]);
			});
		}

		static string Shorten(string text)
		{
			text = (text ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ');
			return text.Length > MaxValueLength ? text.Substring(0, MaxValueLength) + "..." : text;
		}
	}
}
