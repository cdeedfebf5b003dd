/*
 * Shows the debugger's call stack as a dockable list pad and keeps it in step with the debugger.
 * Initialize builds the scrolled window and node view, registers the dock item and a menu toggle
 * kept in sync with its visibility, and then subscribes to three debugger events. Each variable
 * update clears the list and adds one row per context, stopping after the first global context. A
 * change of active context moves the selection and the row icons and opens the context's source.
 * Double-clicking a row makes its context active, and that change comes back through the same
 * event.
 */
using System;
using System.Drawing;
using Gtk;
using Gdk;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using System.Linq;
using System.Collections.Generic;
using MonoDevelop.Components.Docking;
using Quasar.Spectroscope;
using Quasar.Computations;
using Quasar.TypeSystem;
using System.IO;
using GLib;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Mono.Unix;

namespace Quasar.Redshift.GUI
{
	public class CallstackPad : IDockPad
	{
		protected ScrolledWindow sw;
		protected NodeView nodeView;
		protected NodeStore items;
		protected DockItem callstack_item;

		public CallstackPad ()
        {
        }

        public void Initialize(DockFrame workspace, Menu padMenu, string location)
		{
			// The scrolled window must exist before CreateCallstackNodeView runs, because that
			// method adds the view to sw.
			sw = new ScrolledWindow();
            nodeView = CreateCallstackNodeView();
            // The store's row type declares value columns 0 to 5 through TreeNodeValue attributes,
            // and the column attributes in CreateCallstackNodeView bind to those same indexes.
            items = new NodeStore(typeof(CallstackContextNode));
            nodeView.SetNodeViewStore(items);

            callstack_item = workspace.AddItem("CallStack");
            callstack_item.Label = Catalog.GetString("Call stack");
            callstack_item.DefaultLocation = location;
            callstack_item.Content = sw;
            callstack_item.Visible = true;
            callstack_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Callstack.png");
            sw.ShowAll();

            // Toggle action bound to Ctrl+Alt+C that shows or hides the pad.
            var show_callstack = padMenu.AppendToggleAction("CallStack", Catalog.GetString("Call stack"), null, "Icon.Callstack.png", Gdk.Key.C, ModifierType.ControlMask | ModifierType.Mod1Mask, PositionType.Left);
            // These two handlers mirror each other, so toggling the menu shows or hides the pad
            // and closing the pad updates the menu check state.
            show_callstack.Activated += (a, b) => callstack_item.Visible = show_callstack.Active;
            callstack_item.VisibleChanged += (a, b) => show_callstack.Active = callstack_item.Visible;
            // Sets the starting check state from the pad, since Visible was already set before the
            // handlers existed.
            show_callstack.Active = callstack_item.Visible;
            
            RedshiftCore.InitializeCallstackPad(this);
            RedshiftCore.Debugger.OnUpdateVariables += Debugger_OnUpdateVariables;
            RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
            RedshiftCore.Debugger.OnActiveContextChanged += Debugger_OnActiveContextChanged;
        }

        /// <summary>
        /// Uses the sw field, so it must run after sw is assigned. Columns 1, 2 and 5 render Pango
        /// markup, because their values carry tags such as tt and i; file and line are plain text.
        /// </summary>
        public NodeView CreateCallstackNodeView()
        {
            NodeView view = new NodeView();
            view.EnableGridLines = TreeViewGridLines.Both;
            view.EnableTreeLines = true;
            // Without the button-press mask, double clicks would not reach
            // nodeView_ButtonPressEvent.
            view.Events |= EventMask.ButtonPressMask;
            sw.Add(view);
            
            TreeViewColumn functionNameColumn = GtkExtensions.NewColumn("Function name", 160);
            CellRendererPixbuf img_cell = new CellRendererPixbuf();
            functionNameColumn.PackStart(img_cell, false);
            functionNameColumn.AddAttribute(img_cell, "stock-id", 0);
            CellRendererText functionNameCell = new CellRendererText();
            functionNameColumn.PackStart(functionNameCell, true);
            functionNameColumn.AddAttribute(functionNameCell, "markup", 1);
            functionNameCell.Ellipsize = Pango.EllipsizeMode.End;

            TreeViewColumn functionTypeColumn = GtkExtensions.NewColumn("Function type", 100);
            CellRendererText functionTypeCell = new CellRendererText();
            functionTypeColumn.PackStart(functionTypeCell, true);
            functionTypeColumn.AddAttribute(functionTypeCell, "markup", 2);
            functionTypeCell.Ellipsize = Pango.EllipsizeMode.End;

            TreeViewColumn fileColumn = GtkExtensions.NewColumn("File", 80);
            CellRendererText fileCell = new CellRendererText();
            fileColumn.PackStart(fileCell, true);
            fileColumn.AddAttribute(fileCell, "text", 3);
            fileCell.Ellipsize = Pango.EllipsizeMode.End;

            // Unlike the other columns, the line column has no fixed width and sizes itself to its
            // content.
            TreeViewColumn lineColumn = new TreeViewColumn();
            lineColumn.Title = "Line";
            lineColumn.Resizable = true;
            lineColumn.Sizing = TreeViewColumnSizing.Autosize;
            CellRendererText lineCell = new CellRendererText();
            lineColumn.PackStart(lineCell, true);
            lineColumn.AddAttribute(lineCell, "text", 4);

            TreeViewColumn infoColumn = GtkExtensions.NewColumn("Info", 360);
            CellRendererText infoCell = new CellRendererText();
            infoColumn.PackStart(infoCell, true);
            infoColumn.AddAttribute(infoCell, "markup", 5);
            infoCell.Ellipsize = Pango.EllipsizeMode.End;

            view.AppendColumn(functionNameColumn);
            view.AppendColumn(functionTypeColumn);
            view.AppendColumn(fileColumn);
            view.AppendColumn(lineColumn);
            view.AppendColumn(infoColumn);

            view.ButtonPressEvent += nodeView_ButtonPressEvent;

            return view;
        }

        /// <summary>
        /// Connected before the default handler, so the double click is seen first, and RetVal is
        /// set when the click is consumed.
        /// </summary>
        [GLib.ConnectBeforeAttribute]
        void nodeView_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            // Reacts only to double clicks and reads whichever row is selected at that moment.
            if (args.Event.Type == Gdk.EventType.TwoButtonPress)
            {
                CallstackContextNode node = nodeView.NodeSelection.SelectedNode as CallstackContextNode;
                if (node != null)
                {
                    // Rows without a declaring module are ignored, so the double click falls
                    // through to default handling.
                    if (!string.IsNullOrEmpty(node.declaringModule))
                    {
                        RedshiftCore.Debugger.ActiveContext = node.context.Value;
                        args.RetVal = true;
                    }
                }
            }
        }

        /// <summary>
        /// Linear search that compares contexts by reference identity. Returns null when there is
        /// no store or no row holds that exact context.
        /// </summary>
        private CallstackContextNode GetNodeForContext(IContext context)
        {
            if (nodeView.NodeStore == null)
            {
                return null;
            }
            else
            {
                foreach (CallstackContextNode node in nodeView.NodeStore)
                {
                    if (ReferenceEquals(node.context.Value, context))
                    {
                        return node;
                    }
                }

                return null;
            }
        }

        void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, IContext[] contexts)
        {
            // A transition into Paused changes nothing here, because rows arrive through
            // OnUpdateVariables. Other states leave the list as it is.
            if (newState == DebuggerManager.States.Paused && oldState != DebuggerManager.States.Paused)
            {
            }
            else if (newState == DebuggerManager.States.Finished || newState == DebuggerManager.States.Uninitialized)
            {
                items.Clear();
            }
        }

        /// <summary>
        /// When the context has no row, including a null context, the selection is cleared but a
        /// non-null context still opens its source.
        /// </summary>
        void Debugger_OnActiveContextChanged(IDebugger debugger, IContext context, bool isUserSwitch)
        {
            var node = GetNodeForContext(context);
            if (node == null)
            {
                nodeView.NodeSelection.UnselectAll();

                if (context != null)
                {
                    JumpTo(context.SourceFileName, context.LineNumber);
                }

                return;
            }

            nodeView.NodeSelection.SelectedNode = node;

            // The list is flat, so the path [index] addresses the index-th row in iteration order.
            int index = 0;
            foreach (CallstackContextNode item in items)
            {
                var isSelected = ReferenceEquals(context, item.context.Value);
                var newStockIcon = GetContextIconName(isSelected);
                // Only rows whose icon actually changes have their first-column cell queued for
                // redraw.
                if (item.stockIcon != newStockIcon)
                {
                    item.stockIcon = newStockIcon;
                    var area = nodeView.GetCellArea(new TreePath(new int[] { index }), nodeView.Columns.First());
                    nodeView.QueueDrawArea(area.X, area.Y, area.Width, area.Height);
                }

                index++;
            }

            if (context != null)
            {
                JumpTo(context.SourceFileName, context.LineNumber);
            }
        }
	
		public void Present(bool giveFocus)
		{
			callstack_item.Present(giveFocus);
		}

		/// <summary>
		/// Clearing first means a null debugger or context array leaves an empty list.
		/// </summary>
		void Debugger_OnUpdateVariables(IDebugger debugger, IContext[] contexts)
		{
			items.Clear();

			if (debugger == null || contexts == null)
				return;
			
			// Row order follows the array. For contexts [kernel, host, global, other], three rows
			// are added and the loop stops at the global one.
			foreach (var context in contexts)
			{
				// A null node, when no program matches the module, is skipped, but the
				// global-context check below still ends the loop.
				var node = CreateCallstackNodeForContext(debugger, contexts, context);
				if (node != null)
				{
					items.AddNode(node);
				}

				if (context.IsGlobalContext)
				{
					break;
				}
			}
			
			nodeView.ExpandAll();
		}

		public CallstackContextNode CreateCallstackNodeForContext(IDebugger debugger, IContext[] contexts, IContext context)
		{
			CallstackContextNode node;

			var program = debugger[context.Descriptor.declaring_module];
			if (program == null)
			{
				return null;
			}

			var stockIcon = GetContextIconName(context == contexts.First());
			
			bool isAutoGenerated;
			if (context.IsGlobalContext)
			{
				node = new CallstackContextNode(
					stockIcon,
					context.Descriptor.declaring_module,
		        	context.Descriptor.name,
	        		"Global context",
					Path.GetFileName(context.SourceFileName),
					context.LineNumber.ToString(),
					GetInfoText(context, program, out isAutoGenerated),
					context);
			}
			else
			{
				var infoText = GetInfoText(context, program, out isAutoGenerated);
				node = new CallstackContextNode(
					stockIcon,
		            context.Descriptor.declaring_module,
					string.Format("<tt>{0}</tt>", context.Descriptor.name),
		            FormatFunctionType(context.Descriptor.functionType) + (isAutoGenerated ? " (autogenerated)" : string.Empty),
		            Path.GetFileName(program.source_filename),
		            context.LineNumber.ToString(),
					infoText, context);
			}
			
			return node;
		}

		private string GetContextIconName(bool selected)
		{
			return selected ? "Icon.Bullet.Pink.png" : "Icon.Stack.png";
		}

		private static string GetInfoText(IContext context, ICompiledProgram program, out bool isAutoGenerated)
		{
			var lineNumber = context.LineNumber;
			var descriptor = context.Descriptor;
			
			isAutoGenerated = program.IsAutoGenerated((int)lineNumber.start);
			if (isAutoGenerated)
			{
				// The configuration value is cast straight to bool.
				if (!(bool)ConfigurationSystem.Redshift["DEBUGGER_ENABLE_INTERMEDIATECODE"])
				{
					return Catalog.GetString("<i>[Autogenerated code] Enable debug intermediate code in Program Settings to see this code.</i>");
				}

				var ip = context.Ip;
				// The ip is one-based: ip 1 reads instructions[0], so the accepted range is 1 to
				// Length. Outside it, or for a non-expression instruction, the later branches
				// decide.
				if (ip >= 1 && ip <= program.instructions.Length)
				{
					var instruction = program.instructions[ip - 1];
					if (instruction.type == InstructionTypes.II_EXPRESSION)
					{
						// The expression is escaped inside FormatCodeLine, while the appended tag
						// is left unescaped so its italics render as markup.
						return FormatCodeLine(((PostFixExpression)instruction.data).ToString()) + Catalog.GetString(" <i>[Optimized/autogenerated code]</i>");
					}
				}
			}

			if ((descriptor.functionType == FunctionTypes.Reduction) &&
			    (descriptor.ip > 0) &&
			    (program.instructions[descriptor.ip - 1].type == InstructionTypes.II_EXPRESSION))
			{
				return FormatCodeLine("reduction " + ((PostFixExpression)program.instructions[descriptor.ip - 1].data));
			}
			
			return FormatCodeLine(program.GetCodeLine(lineNumber).TrimLeadingSpace());
		}

		/// <summary>
		/// Escaping keeps characters such as &lt; and &amp; in source code from being read as
		/// markup; tt renders it monospaced.
		/// </summary>
		private static string FormatCodeLine(string codeLine)
		{
			return "<tt>" + GLib.Markup.EscapeText(codeLine) + "</tt>";
		}

		/// <summary>
		/// Any value not listed, not only Reduction, maps to "Reduction".
		/// </summary>
		private static string FormatFunctionType(FunctionTypes functionTypes)
		{
			switch (functionTypes)
			{
				case FunctionTypes.HostFunction:
					return "Host";
				case FunctionTypes.KernelFunction:
					return "<tt>__kernel__</tt>";
				case FunctionTypes.DeviceFunction:
					return "<tt>__device__</tt>";
				default:
					return "Reduction";
			}
		}

		/// <summary>
		/// ListOnly makes the store a flat list, which the index-based paths in
		/// Debugger_OnActiveContextChanged depend on.
		/// </summary>
		[TreeNode(ListOnly = true)]
		public class CallstackContextNode : TreeNode
		{
			[TreeNodeValue(Column = 0)]
			public string stockIcon;

			[TreeNodeValue(Column = 1)]
			public string functionName;

			[TreeNodeValue(Column = 2)]
			public string functionType;

			[TreeNodeValue(Column = 3)]
			public string fileName;

			[TreeNodeValue(Column = 4)]
			public string lineNumber;

			[TreeNodeValue(Column = 5)]
			public string infoText;

			/// <summary>
			/// Holds the context inside a WeakRef; readers go through Value.
			/// </summary>
			public WeakRef<IContext> context;

			/// <summary>
			/// Not shown in any column; the double-click handler uses it to decide whether a row
			/// can become active.
			/// </summary>
			public string declaringModule;
			
			public CallstackContextNode(string stockIcon, string declaringModule, string functionName, 
                                        string functionType, string fileName, string lineNumber, string infoText, IContext context)
			{
				this.stockIcon = stockIcon;
				this.declaringModule = declaringModule;
			    this.functionName = functionName;
                this.functionType = functionType;
				this.fileName = fileName;
                this.lineNumber = lineNumber;
				this.infoText = infoText;
				this.context = new WeakRef<IContext>(context);
			}
		}

		/// <summary>
		/// Opens the file at the end line of the range, cast to int.
		/// </summary>
		private static void JumpTo(string fileName, LineNumberRange lineNumber)
		{
			RedshiftCore.Workspace.OpenDocument(fileName, (int)lineNumber.end, true);
		}
	}
}
