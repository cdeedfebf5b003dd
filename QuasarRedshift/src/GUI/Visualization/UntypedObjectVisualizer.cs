/*
 * Builds a scrollable tree of an object value's fields, for untyped name/value objects and typed
 * objects, with a lambda's closure shown as a child row. UpdateTreeview disposes the tree's old
 * value, clears the store and walks the new value recursively through TraverseChildren. Each row
 * gets a FieldNode that carries its debugger expression path. Row events go back to the debugger:
 * a double click adds watches, selecting one row publishes the rest of its expression for
 * auto-completion, and editing the Value cell writes a number or string into the parent object.
 * Columns after the first three come from device debug providers and are rebuilt on every provider
 * update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Spectroscope;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI.Visualization
{
	public class UntypedObjectVisualizer : IVisualizer
	{
        /// <summary>
        /// Limits nesting below the root; TraverseChildren stops once the depth passes 10, so at
        /// most 11 levels of children are added.
        /// </summary>
        const int MAX_RECURSION_DEPTH = 10;

		#region IVisualizer implementation

		public bool CanHandle (QValue data, VisualizerTypes type)
		{
			// Lambdas and other values are not accepted at the root; they appear only as nested
			// rows inside an object.
			return (data.type == QValue.Types.QVT_UNTYPEDOBJECT || data.type == QValue.Types.QVT_TYPEDOBJECT) && type == VisualizerTypes.Default;
		}

		public Widget CreateWidget (QValue data, string expression, QObject propertyBag)
		{
			// The tree is always wrapped in a ScrolledWindow, and UpdateWidget depends on that by
			// reading the window's Child.
			var window = new ScrolledWindow () { VscrollbarPolicy = PolicyType.Automatic, HscrollbarPolicy = PolicyType.Automatic };

			var treeView = CreateTreeview ();
			this.UpdateTreeview (treeView, data, expression);
			treeView.Show ();
			window.Add (treeView);

			return window;
		}

		public bool UpdateWidget (Widget widget, QValue data, string expression)
		{
			// A ScrolledWindow whose child is not a MyTreeView makes this return false instead of
			// updating.
			var treeView = (widget as ScrolledWindow).Child as MyTreeView;
			if (treeView == null)
				return false;

			this.UpdateTreeview (treeView, data, expression);
			return true;
		}
		#endregion

		#region Treeview handling

		private MyTreeView CreateTreeview ()
		{
			var treeView = new MyTreeView ();
			treeView.EnableGridLines = TreeViewGridLines.Both;
			treeView.EnableTreeLines = true;
			// Multiple selection lets one double click add several watches; the selection handlers
			// only act when exactly one row is selected.
			treeView.Selection.Mode = SelectionMode.Multiple;

			treeView.Events |= Gdk.EventMask.ButtonPressMask;
			treeView.ButtonPressEvent += treeView_ButtonPressEvent;
			treeView.Selection.Changed += treeView_SelectionChanged;
			treeView.Destroyed += treeView_Destroyed;

            // The store has a single column of FieldNode objects, so every cell data function and
            // handler reads column 0 and casts it.
            treeView.Model = new Gtk.TreeStore(typeof(FieldNode)) { };
            treeView.EnableSearch = true;
            treeView.SearchColumn = 0;
            // GTK treats a false return as a match, so StartsWith is negated: typing "po" jumps to
            // the first row whose name begins with "po", with case counting.
            treeView.SearchEqualFunc = (model, column, key, iter) =>
            {
                var node = (FieldNode)model.GetValue(iter, 0);
                return !node.varName.StartsWith(key);
            };
			return treeView;
		}

		void treeView_Destroyed (object sender, EventArgs e)
		{
			// Destroying the tree disposes the value it still holds.
			ReleaseData ((MyTreeView)sender);
		}

		private void UpdateTreeview (MyTreeView treeView, QValue data, string expression)
		{
			// The old data is disposed before the new value is stored, so each tree owns exactly
			// one value at a time.
			this.ReleaseData (treeView);

			treeView.data = data;
			treeView.expression = expression;

			var tree = (Gtk.TreeStore)treeView.Model;
			// The store is cleared before the void check, so a void value leaves an empty tree.
			tree.Clear ();
            
            if (data.type == QValue.Types.QVT_VOID)
				return;

            // Tracks objects already expanded in this tree, so cycles and shared references are
            // shown once and not followed again.
            HashSet<object> objects = new HashSet<object>();

			// The root row is named by the expression itself and shows the value's Type text in
			// its Value cell rather than a short value string.
			var entry = tree.AppendValues (new FieldNode ("Icon.Field.png", expression, data, data.Type.ToString (), data.TypeName, expression));
			var path = tree.GetPath (entry);
			// The root value is traversed at depth 0, so its direct fields are traversed at depth
			// 1.
			TraverseChildren (tree, entry, data, expression, objects, 0);

			// Only the root row is expanded; passing false leaves nested rows collapsed.
			treeView.ExpandRow (path, false
			                  	);
		}

        /// <summary>
        /// Every case currently returns true; only the icon depends on the value type.
        /// </summary>
        bool Filter(string name, QValue value, out string iconName)
        {
            bool show;
            switch (value.type)
            {
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                case QValue.Types.QVT_FUNCTION:
                    show = true;
                    iconName = "Icon.Function.png";
                    break;
                case QValue.Types.QVT_TYPEINFO:
                    show = true;
                    iconName = "Icon.Struct.png";
                    break;
                default:
                    show = true;
                    iconName = "Icon.Field.png";
                    break;
            }

            return show;
        }

        private void TraverseChildren (Gtk.TreeStore tree, Gtk.TreeIter iter, QValue parent, string expression, HashSet<object> objects, int recursionDepth)
		{
            // Depth is checked before the cycle set, so an object cut off by depth is never added
            // to the set.
            if (recursionDepth > MAX_RECURSION_DEPTH)
                return;

            // Values of any other type, such as numbers, strings or matrices, fall through the
            // switch and get no child rows.
            switch (parent.type)
			{
                    case QValue.Types.QVT_LAMBDAEXPRESSION:
				{
					var lambda = (QLambdaExpression)parent.value;
					// The set is shared by the whole tree, so an object reachable through two
					// fields is expanded only under the first one reached and shows as a leaf
					// under the second.
					if (lambda == null || objects.Contains(lambda))
						return;
					else
						objects.Add(lambda);


                    if (lambda.closure != null)
					{
                        var name = string.Empty;
                        // The closure is shown as one "Closure variables" row; the empty name
                        // passed to Filter does not affect the result.
                        var value = (QValue)lambda.closure;
                        // A null parent expression gives null child expressions, which then cannot
                        // be added as watches.
                        var childExpression = string.IsNullOrEmpty(expression) ? null : string.Format("$dbgclosure({0})", expression);

                        string iconName;
                        if (this.Filter(name, value, out iconName))
                        {
                            // The closure row has an empty Value cell, and its children are the
                            // closure's own fields.
                            var childIter = tree.AppendValues(iter, new FieldNode(iconName, "Closure variables", value, string.Empty, value.TypeName, childExpression));
                            this.TraverseChildren(tree, childIter, value, childExpression, objects, recursionDepth + 1);
                        }
                    }
					break;
				}

				case QValue.Types.QVT_UNTYPEDOBJECT:
				{
					var obj = (QObject)parent.value;
					if (obj == null || objects.Contains(obj))
						return;
					else
						objects.Add(obj);

					// Enumerating the object yields its field names, so rows appear in that
					// enumeration order.
					foreach (string name in obj)
					{
						var value = obj[name];
						// Child expressions are built as parent.name, for example "a.b" under "a",
						// so a row can be watched or auto-completed by that path.
						var childExpression = string.IsNullOrEmpty(expression) ? null : string.Format("{0}.{1}", expression, name);

                        string iconName;
                        if (this.Filter(name, value, out iconName))
                        {
                            var childIter = tree.AppendValues(iter, new FieldNode(iconName, name, value, StringVisualizer.ToShortString(value), value.TypeName, childExpression));
                            this.TraverseChildren(tree, childIter, value, childExpression, objects, recursionDepth + 1);
                        }
					}
					break;
				}
				
				case QValue.Types.QVT_TYPEDOBJECT:
				{
					var obj = (QTypedObject)parent.value;
					if (obj == null || objects.Contains(obj))
						return;

					objects.Add (obj);
					// Typed fields come from the type's field table, and each value is read
					// through the computation engine.
					foreach (TypedFieldInfo field in obj.TypeInfo.GetTypedObjectInfo().fields.Values) {
                        var value = field.get(CoreLibrary.ComputationEngine, obj);
                        var name = field.name;

                        string iconName;
                        if (this.Filter(name, value, out iconName))
                        {
                            var childExpression = string.IsNullOrEmpty(expression) ? null : string.Format("{0}.{1}", expression, name);
                            var childIter = tree.AppendValues(iter, new FieldNode(iconName, name, value, StringVisualizer.ToShortString(value), value.TypeName, childExpression));
                            this.TraverseChildren(tree, childIter, value, childExpression, objects, recursionDepth + 1);
                        }
					}
					break;
				}
			}
		}

		/// <summary>
		/// ConnectBefore lets this handler see the double click before the TreeView's own handling.
		/// </summary>
		[GLib.ConnectBefore]
		void treeView_ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
			MyTreeView sender = (MyTreeView)o;
			string expression = sender.expression;

			// Only a left double click counts, and only when the tree has an expression.
			if (args.Event.Type == Gdk.EventType.TwoButtonPress
			    && args.Event.Button == 1 && expression != null) {
				var sel = sender.Selection.GetSelectedRows ();
				foreach (var node in sel) {

					TreeIter iter;
					if (sender.Model.GetIter (out iter, node)) {
						var fieldNode = (FieldNode)sender.Model.GetValue (iter, 0);

                        // Double-clicking adds non-editable rows as watches; numbers and strings
                        // are edited in place.
                        if (!fieldNode.IsEditable)
						    RedshiftCore.VariableWatch.AddWatch (fieldNode.expression, true);
					}
				}
			}
		}

		void treeView_SelectionChanged (object o, EventArgs args)
		{
			// The sender is the TreeSelection, so the tree is reached through its TreeView
			// property.
			var sender = (MyTreeView)((TreeSelection)o).TreeView;
            
            TreeIter iter;
            // Only a single selected row is used; Multiple selection mode allows several, and then
            // nothing is updated.
            var rows = sender.Selection.GetSelectedRows();
            var selected = rows.Length == 1 ? rows[0] : null;
			if (selected != null
			    && sender.Model.GetIter (out iter, selected)) {
                var fieldNode = (FieldNode)sender.Model.GetValue(iter, 0);
                // Passes the row's path to the tree, which trims it and raises
                // AutoCompletionTextChanged.
                sender.UpdateAutoCompletionText (fieldNode.expression);
			}
		}

		private void ReleaseData (MyTreeView treeView)
		{
			treeView.data.Dispose ();
			// After Dispose the field is reset, so a later release acts on a default value.
			treeView.data = default(QValue);
		}

		/// <summary>
		/// Each row holds one FieldNode object; the renderers read its fields through cell data
		/// functions.
		/// </summary>
		[TreeNode (ListOnly = true)]
		private class FieldNode : TreeNode
		{
			[Gtk.TreeNodeValue(Column = 0)]
			public string iconName;

			[Gtk.TreeNodeValue (Column = 1)]
			public string varName;

			[Gtk.TreeNodeValue (Column = 2)]
			public string varValue;

			[Gtk.TreeNodeValue (Column = 3)]
			public string typeName;

			/// <summary>
			/// Kept private behind Value; edits and provider columns use the property.
			/// </summary>
			private QValue value;

			/// <summary>
			/// The expression path for this row, or null when the root expression was null or
			/// empty.
			/// </summary>
			public string expression;

			public FieldNode (string iconName, string varName, QValue value, string varValue, string typeName, string expression)
			{
                this.iconName = iconName;
				this.varName = varName;
				this.varValue = varValue;
				this.value = value;
				this.typeName = typeName;
				this.expression = expression;
			}

            public QValue Value { get { return value; } set { this.value = value; } }

            /// <summary>
            /// Drives both whether the Value cell can be edited and whether a double click adds a
            /// watch instead.
            /// </summary>
            public bool IsEditable
            {
                get
                {
                    return value.type == QValue.Types.QVT_SCALAR || value.type == QValue.Types.QVT_STRING;
                }
            }
		}

		private class MyTreeView : TreeView, IWatchAutoCompletionProvider
		{
			public string expression;
			public QValue data;

			public MyTreeView ()
				: base ()
			{
				// The Name column packs an icon renderer, which shows iconName as a stock id, and
				// a text renderer for the name.
				var varTypeColumn = GtkExtensions.NewColumn ("Name", 160);
				var iconRenderer = new CellRendererPixbuf ();
				varTypeColumn.PackStart (iconRenderer, false);
				varTypeColumn.SetCellDataFunc (iconRenderer, delegate (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					var row = (FieldNode)model.GetValue (iter, 0);
                    (cell as CellRendererPixbuf).StockId = row.iconName;
				});

				var varNameRenderer = new CellRendererText ();
				varTypeColumn.PackStart (varNameRenderer, true);
				varTypeColumn.SetCellDataFunc (varNameRenderer, delegate (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					var row = (FieldNode)model.GetValue (iter, 0);
					(cell as CellRendererText).Text = row.varName;
				});
				varNameRenderer.Ellipsize = Pango.EllipsizeMode.End;

                var varValueColumn = GtkExtensions.NewColumn("Value", 160);
				var varValueRenderer = new CellRendererText ();
				varValueColumn.PackStart (varValueRenderer, true);
				varValueColumn.SetCellDataFunc (varValueRenderer, delegate (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					var row = (FieldNode)model.GetValue (iter, 0);
					(cell as CellRendererText).Text = row.varValue;
				});
				// The renderer starts editable; Selection_Changed then turns editing off for rows
				// that are not numbers or strings.
				varValueRenderer.Editable = true;
				varValueRenderer.Edited += ValueRenderer_Edited;


				var varValueTypeColumn = GtkExtensions.NewColumn ("Type", 160);
				var varValueTypeRenderer = new CellRendererText ();
				varValueTypeColumn.PackStart (varValueTypeRenderer, true);
				varValueTypeColumn.SetCellDataFunc (varValueTypeRenderer, delegate (Gtk.TreeViewColumn column, Gtk.CellRenderer cell, Gtk.TreeModel model, Gtk.TreeIter iter) {
					var row = (FieldNode)model.GetValue (iter, 0);
					(cell as CellRendererText).Text = row.typeName;
				});

				this.AppendColumn (varTypeColumn);
				this.AppendColumn (varValueColumn);
				this.AppendColumn (varValueTypeColumn);

				this.RegisterHandlers ();
				this.Selection.Changed += this.Selection_Changed;

				// Provider columns are added at once if a session already exists, not only on the
				// next update event.
				var currentSession = RedshiftCore.Debugger.GetCurrentSession ();
				if (currentSession != null)
					Debugger_OnUpdateDeviceDebugProvider (currentSession, RedshiftCore.Debugger.DeviceDebugProviders);
			}

            void Selection_Changed(object sender, EventArgs e)
            {
                TreeIter iter;
                if (Selection.GetSelected(out iter))
                {
                    var fieldNode = (FieldNode)this.Model.GetValue(iter, 0);
                    // Columns[1] is the Value column, whose only renderer is the editable text
                    // one.
                    var cellRenderer = Columns[1].CellRenderers[0] as CellRendererText;
                    // Editing is enabled per row, only for number and string values.
                    cellRenderer.Editable = fieldNode.IsEditable;
                }

            }

			void ValueRenderer_Edited (object o, EditedArgs args)
			{
				TreeIter iter; 
				// args.Path is the edited row's path as a string.
				if (this.Model.GetIter (out iter, new TreePath (args.Path))) {
					var fieldNode = (FieldNode)this.Model.GetValue (iter, 0);

                    double d;
                    QValue value = QValue.Empty;
                    switch (fieldNode.Value.type)
                    {
                        case QValue.Types.QVT_SCALAR:
                            // Text that does not parse as a double is ignored and the cell keeps
                            // its old value.
                            if (double.TryParse(args.NewText, out d))
                                value = new QValue(d);
                            else
                                return;
                            break;
                        case QValue.Types.QVT_STRING:
                            value = new QValue(args.NewText);
                            break;
                        default:
                            return;
                    }

                    TreeIter parentIter;
                    // The root row has no parent, so an edit on it changes nothing.
                    if (this.Model.IterParent(out parentIter, iter))
                    {
                        var parent = (FieldNode)this.Model.GetValue(parentIter, 0);

                        // The row's text and stored value change before the parent object is
                        // written.
                        fieldNode.varValue = StringVisualizer.ToShortString(value);
                        fieldNode.Value = value;
                        // A parent of any other type gets only the row updated, with nothing
                        // written back.
                        switch (parent.Value.type)
                        {
                            case QValue.Types.QVT_TYPEDOBJECT:
                                ((QTypedObject)parent.Value).BeginWrite();
                                ((QTypedObject)parent.Value).SetValue(null, fieldNode.varName, value);
                                break;
                            case QValue.Types.QVT_UNTYPEDOBJECT:
                                ((QObject)parent.Value)[fieldNode.varName] = value;
                                break;
                        }
                    }
				}
			}

			public event EventHandler AutoCompletionTextChanged;

			protected override void OnDestroyed ()
			{
				base.OnDestroyed ();
				// Unsubscribing stops the debugger's event from calling into a destroyed tree.
				this.UnregisterHandlers ();
			}

			private void RegisterHandlers ()
			{
				RedshiftCore.Debugger.OnUpdateDeviceDebugProvider += new QuasarLink.DebuggerManager.UpdateDeviceDebugProviderDelegate (Debugger_OnUpdateDeviceDebugProvider);
			}

			private void UnregisterHandlers ()
			{
				RedshiftCore.Debugger.OnUpdateDeviceDebugProvider -= new QuasarLink.DebuggerManager.UpdateDeviceDebugProviderDelegate (Debugger_OnUpdateDeviceDebugProvider);
			}

			private void Debugger_OnUpdateDeviceDebugProvider (IDebugger debugger, QuasarLink.IDeviceDebugProvider[] providers)
			{
				// Columns beyond the three fixed ones come from device debug providers and are
				// rebuilt from scratch on every provider update.
				while (Columns.Length > 3) {
					var col = Columns.Last ();
					RemoveColumn (col);
					col.Destroy ();
				}

				// A null provider array counts as empty, leaving only the three fixed columns.
				foreach (var provider in providers ?? new QuasarLink.IDeviceDebugProvider[0]) {
					// The loop variables are copied so each cell data function keeps its own
					// provider and column.
					var _debugProvider = provider;
					var columns = provider.GetValueDebugColumns ();

					foreach (var column in columns) {
						// Columns the provider marks as hidden are not added.
						if (!column.isVisible)
							continue;

						var treeViewColumn = new Gtk.TreeViewColumn ();
						treeViewColumn.Title = column.name;
						treeViewColumn.Widget = Label.New (column.name);
						treeViewColumn.Widget.TooltipText = column.description;
						treeViewColumn.Widget.Show ();

						treeViewColumn.Resizable = true;
						// Provider columns start 75 pixels wide with fixed sizing but can still be
						// resized by the user.
						treeViewColumn.FixedWidth = 75;
						treeViewColumn.Sizing = Gtk.TreeViewColumnSizing.Fixed;

						var _debugColumn = column;
						switch (column.rendererType)
						{
							case QuasarLink.ValueDebugColumn.RendererTypes.Text:
								var rend = new Gtk.CellRendererText ();
								treeViewColumn.PackStart (rend, true);
								treeViewColumn.SetCellDataFunc (rend, (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter) => {
									var row = (FieldNode)model.GetValue (iter, 0);

									string text;
									// The text is used whether or not the provider reports
									// success.
									if (_debugProvider.GetMarkupText (_debugColumn, row.Value, out text)) {
									}

									var renderer = cell as Gtk.CellRendererText;
									if (renderer != null) {
										renderer.Markup = text;
									}
								});
								break;
							case QuasarLink.ValueDebugColumn.RendererTypes.Custom:
								break;
						}

						this.AppendColumn (treeViewColumn);
					}
				}
			}

			public void UpdateAutoCompletionText (string expression)
			{
				// Rows with a null expression leave the auto-completion text unchanged and raise
				// no event.
				if (expression != null) {
					// Keeps only the part of the row expression after the tree's root expression,
					// for example ".b" for "a.b" under root "a"; the row expression must start
					// with the root.
					this.AutoCompletionText = expression.Substring (this.expression.Length);
					if (this.AutoCompletionTextChanged != null)
						this.AutoCompletionTextChanged (this, EventArgs.Empty);
				}
			}

			public string AutoCompletionText { get; set; }
		}

		#endregion
	}
}
