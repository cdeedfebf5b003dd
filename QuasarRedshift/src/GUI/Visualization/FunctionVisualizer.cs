/*
 * Shows function values in a debugger view. Each widget is a Display box holding the function
 * signature in monospace, a clickable label naming the defining module and line, and a table of
 * closure variables drawn by an UntypedObjectVisualizer. UpdateWidget sets Expression before Data
 * because assigning Data rebuilds the content at once and reads Expression. Assigning Data
 * releases the previous value if it is ref-counted, and a closure is addref'd before it goes into
 * the table.
 */
using System.Linq;
using System.Text;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.Reflection;

namespace Quasar.Redshift.GUI.Visualization
{
    public class FunctionVisualizer : IVisualizer
    {
        public FunctionVisualizer()
        {
        }

        public bool CanHandle(QValue data, VisualizerTypes type)
        {
            // Only the default view of values whose type is function is claimed.
            return type == VisualizerTypes.Default && data.type == QValue.Types.QVT_FUNCTION;
        }

        public Gtk.Widget CreateWidget(QValue data, string expression, QObject propertyBag)
        {
            var widget = CreateWidget();
            UpdateWidget(widget, data, expression);
            return widget;
        }

        public bool UpdateWidget(Gtk.Widget widget, QValue data, string expression)
        {
            var display = widget as Display;
            // A widget not built by this visualizer is left untouched and reported as not updated.
            if (display == null)
                return false;

            // This assignment must come first, since the Data setter below calls UpdateContent,
            // which uses Expression.
            display.Expression = expression;
            display.Data = data;
            return true;
        }

        private Gtk.Widget CreateWidget()
        {
            return new Display();
        }

        /// <summary>
        /// Vertical box with the signature on top, the location label below it, and the scrolling
        /// closure table filling the rest.
        /// </summary>
        private class Display : Gtk.VBox
        {
            Gtk.Label textView;
            Gtk.Label label;
            QValue data;
            Gtk.Widget closureVarTable;
            UntypedObjectVisualizer objectVisualizer = new UntypedObjectVisualizer();
            /// <summary>
            /// When null or empty, a click on the location label opens nothing.
            /// </summary>
            string sourceFileName;
            LineNumberRange lineNumber;

            public Display()
            {
                textView = new Gtk.Label();
                textView.Xalign = 0.0f;
                textView.LineWrap = true;
                textView.LineWrapMode = Pango.WrapMode.Word;

                label = new Gtk.Label();
                label.Xalign = 0.0f;
                var eventBox = new Gtk.EventBox();
                eventBox.Add(label);
                // A GTK label gets no button presses of its own, so it sits in an event box that
                // has them enabled.
                eventBox.Events |= Gdk.EventMask.ButtonPressMask;
                eventBox.ButtonPressEvent += new Gtk.ButtonPressEventHandler(eventBox_ButtonPressEvent);

                PackStart(textView, false, false, 4);
                PackStart(eventBox, false, false, 4);

                var scroller = new Gtk.ScrolledWindow();
                var voidobj = new QObject();
                // The closure table is built once from an empty value and an empty property bag,
                // then refilled through UpdateWidget.
                closureVarTable = objectVisualizer.CreateWidget(QValue.Empty, string.Empty, voidobj);
                scroller.Child = closureVarTable;
                PackEnd(scroller, true, true, 4);
                scroller.ShowAll();
            }

            void eventBox_ButtonPressEvent(object o, Gtk.ButtonPressEventArgs args)
            {
                if (!string.IsNullOrEmpty(sourceFileName))
                {
                    RedshiftCore.Workspace.OpenDocument(sourceFileName, lineNumber, true);
                }
            }

            protected override void OnDestroyed()
            {
                // Going through the setter releases the held value and empties the closure table.
                Data = QValue.Empty;
            }

            public string Expression
            {
                get;
                set;
            }

            public QValue Data
            {
                get
                {
                    return data;
                }
                set
                {
                    var refc = data.value as IRefCountable;
                    if (refc != null)
                        refc.Release();
                    data = value;
                    UpdateContent();
                }
            }

            private void UpdateContent()
            {
                // For non-lambda data only the closure table is cleared, and both labels keep
                // their earlier markup.
                QLambdaExpression expr = data.value as QLambdaExpression;
                if (expr == null)
                {
                    objectVisualizer.UpdateWidget(closureVarTable, QValue.Empty, string.Empty);
                    return;
                }
                // Without a declaring module no source location is shown.
                this.sourceFileName = null;
                // The module is looked up by name in the current debugger session.
                var module = expr.functionDescriptor.declaring_module == null ? null :
                    RedshiftCore.Debugger.GetCurrentSession()[expr.functionDescriptor.declaring_module];
                StringBuilder sb = new StringBuilder();
                if (module != null)
                {
                    this.sourceFileName = module.source_filename;
                    // The line range comes from the instruction at the function's entry point.
                    this.lineNumber = module.instructions[expr.functionDescriptor.ip].linenumber;
                    // For a module named math this reads "Defined in math.q - Line" with both
                    // parts underlined in dark red.
                    sb.AppendFormat("Defined in <span underline=\"single\" color=\"darkred\">{0}.q</span> - Line <span underline=\"single\" color=\"darkred\">{1}</span>", 
                                     expr.functionDescriptor.declaring_module, lineNumber);
                }
                if (expr.closure == null)
                {
                    objectVisualizer.UpdateWidget(closureVarTable, QValue.Empty, string.Empty);
                }
                else
                {
                    sb.Append("\nClosure variables:");
                    // The closure is addref'd before it is handed to the table.
                    var refc = expr.closure as IRefCountable;
                    if (refc != null)
                        refc.Addref();
                    // For Expression "f" the table gets "$dbgclosure(f)", and with no Expression
                    // it gets null.
                    objectVisualizer.UpdateWidget(closureVarTable, (QValue)expr.closure, 
                                string.IsNullOrEmpty(Expression) ? null : string.Format("$dbgclosure({0})", Expression));
                }

                StringBuilder btx = new StringBuilder();
                btx.Append("<tt>");
                // The signature is formatted into btx inside tt tags so it shows in a fixed-width
                // font.
                FunctionStructure.FormatFunctionSignature(expr.functionDescriptor, null, btx);
                btx.Append("</tt>");
                textView.Markup = btx.ToString();
                label.Markup = sb.ToString();
            }
        }
    }
}
