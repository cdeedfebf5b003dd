/*
 * Builds a hover tooltip for an expression node of the source editor, and the constructor picks
 * its content by symbol kind. Constants and strings are shown directly. Function calls get a
 * signature, a user comment and optional source and documentation links. Variables and all other
 * expressions are evaluated through the debugger and passed to AddDebugBox, which adds provider
 * columns, a visualizer, type and dimension text, and an Add watch button. The interactive flag
 * starts false. AddDebugBox sets it, and it is also handed by ref to the link helpers;
 * IsInteractive reports it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gtk;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Visualization;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.Reflection;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class DebugExpressionTooltipWindow : SourceTooltipWindow
    {
        Label label;
        ExpressionTreeNode node;
        /// <summary>
        /// Read by IsInteractive; it becomes true once the tooltip holds clickable content such as
        /// the watch button.
        /// </summary>
        bool interactive;
        int lineNumber;

        /// <summary>
        /// Creates a tooltip to show debug information of an expression.
        /// </summary>
        /// <param name="lineNumber">The line number of the <paramref name="node"/>.</param>
        public DebugExpressionTooltipWindow(ExpressionTreeNode node, int lineNumber)
        {
            this.node = node;
            this.lineNumber = lineNumber;
            // The node metadata is expected to carry its program structure under the "program"
            // key. A null entry only skips the function lookup below.
            var program = (ProgramStructure)node.metadata["program"];

            StringBuilder text = new StringBuilder();
            VBox vbox = new VBox(false, 5);
            label = new Label();
            vbox.PackStart(label, false, false, 0);

            Add(vbox);

            switch (node.symbol.type)
            {
                case SymbolTypes.Scalar:
                    double val = Convert.ToDouble(node.symbol.value);
                    text.AppendFormat("<i>Constant: </i><b>{0}</b>\n", node.symbol.value);
                    text.AppendFormat("<i>Type: </i>{0}", ExpressionTooltipWindow.FormatType(node.type));
                    break;
                case SymbolTypes.String:
                    text.AppendFormat("<i>String: </i><b>\"{0}\"</b>", node.symbol.value);
                    break;
                case SymbolTypes.Variable:
                    text.AppendFormat("<i>Variable: </i><b>{0}</b>\n", node.symbol.value);
                    string symbolName = (string)node.symbol.value;
                    AddDebugBox(vbox, text, symbolName);
                    break;
                case SymbolTypes.Function:
                    text.Append("<i>Function call</i>:\n");
                    symbolName = (string)node.symbol.value;
                    FunctionStructure function;
                    
                    // A function is accepted only if its argument count matches, and imports are
                    // searched as well. When none is found, only the bold name is shown.
                    if (program != null && program.FindFunctionByName(symbolName, out function, new HashSet<ModuleImport>(), matchingNumArguments: true, checkImports: true))
                    {
                        function.FormatFunctionSignature(text);

                        if (function.UserComment != null) 
                        {
                            text.AppendLine();
                            function.FormatUserComment(text);
                        }

                        var lineNumberRange = function.LineNumberRange;
                        // A source link is added only when the function starts on a different line
                        // than the hovered node, so hovering the definition itself gives no link
                        // to itself.
                        if (lineNumberRange.Start != lineNumber)
                            ExpressionTooltipWindow.AddSourceLink(this, text, vbox, function, ref interactive);
                    }
                    else
                        text.AppendFormat("<b>{0}</b>", symbolName);

                    string description;
                    if (RedshiftCore.Documentation.IsFunctionDefined(symbolName, out description))
                        ExpressionTooltipWindow.AddDocLink(this, text, vbox, description, ref interactive);
                    break;

                default:
                    // The shown text is escaped for markup, while the evaluated and watched
                    // expression keeps the raw text.
                    text.AppendFormat("<i>Expression: </i><b>{0}</b>\n\n", GLib.Markup.EscapeText(node.ToString(false, true, true)));
                    string expression = node.ToString(false, true, true);
                    AddDebugBox(vbox, text, expression);
                    break;
            }

            label.Markup = text.ToString();
            label.LineWrapMode = Pango.WrapMode.Word;
            label.LineWrap = true;
            ShowAll();
        }

        /// <summary>
        /// Evaluates the expression and adds everything known about the result to the box. The type
        /// and dimension lines go into the shared text builder, which the constructor turns into
        /// the label markup only after this method returns.
        /// </summary>
        void AddDebugBox(VBox vbox, StringBuilder text, string expression)
        {
            // On failure Evaluate returns a string value holding the error message, so the rest of
            // this method treats it like any other string result.
            QValue result = Evaluate(expression);

            // Get debug information from the device debug providers
            List<string> debugElems = new List<string>();
            List<string> debugContents = new List<string>();
            string debugValueMarkup;
            // A column adds a row only if it is visible and its provider produces markup for this
            // value. Names and contents are kept in parallel lists at the same index.
            foreach (var provider in RedshiftCore.Debugger.DeviceDebugProviders)
            {
                var columns = provider.GetValueDebugColumns();
                foreach (var column in columns) 
                {
                    if (column.isVisible)
                    {
                        if (provider.GetMarkupText(column, result, out debugValueMarkup))
                        {
                            debugElems.Add(column.name);
                            debugContents.Add(debugValueMarkup);
                        }
                    }
                }
            }

            // Maybe add additional debug information
            if (result.type == QValue.Types.QVT_MATRIX)
            {
                // Add min and max value
                var m = (Matrix)result.value;
                // Minimum and maximum are listed only for Int16 and Int32 element types; other
                // element types and null matrices add nothing.
                if (m != null && (m.elemTypeId == MatrixElemTypeId.Int16 || m.elemTypeId == MatrixElemTypeId.Int32))
                {
                    debugElems.Add("Minimum");
                    debugContents.Add(m.Minimum().ToString());

                    debugElems.Add("Maximum");
                    debugContents.Add(m.Maximum().ToString());
                }
            }

            // Add debug information                
            var labelTable = new Table((uint)debugElems.Count, 2, false);
            // Each collected entry becomes one table row, with the name in column 0 and the
            // content in column 1. Content labels take the provider markup as it is.
            for (int i = 0; i < debugElems.Count; i++)
            {
                var lNameElem = new Label();
                var lContentElem = new Label();

                lNameElem.Markup = string.Format("<i>{0}:</i>", debugElems[i]);
                lNameElem.Xalign = 0;
                lContentElem.Xalign = 0;
                lContentElem.Markup = debugContents[i];

                labelTable.Attach(lNameElem, 0, 1, (uint)(i + 0), (uint)(i + 1), AttachOptions.Shrink, AttachOptions.Shrink, 5, 2);
                labelTable.Attach(lContentElem, 1, 2, (uint)(i + 0), (uint)(i + 1), AttachOptions.Fill, AttachOptions.Shrink, 5, 2);
            }
            labelTable.ShowAll();
            vbox.PackStart(labelTable, false, false, 4);

            // Add visualizations
            IVisualizer visualizer = null;
            // These defaults are used for results that are not images; the image case replaces
            // them with sizes derived from the matrix.
            int tooltipWidth = 540;
            int tooltipHeight = 200;

            // The image visualizer is chosen only for matrices with 1, 3 or 4 planes in the third
            // dimension and more than 64 elements in both the first and second dimensions. For
            // example, 100x100x3 qualifies, while 64x200x3 falls back to the default visualizer.
            if (result.type == QValue.Types.QVT_MATRIX && result.value != null) // Only for matrices
            {
                // Use image visualizer for gray scale images and RGB/RGBA images.
                if (((Matrix)result.value).dim3 == 3
                    || ((Matrix)result.value).dim3 == 4
                    || ((Matrix)result.value).dim3 == 1)
                {
                    // If matrix is too small don't use the image visualizer
                    if (((Matrix)result.value).dim2 > 64 && ((Matrix)result.value).dim1 > 64) 
                    {
                        visualizer = new ImageVisualizer();
                        CalculateTooltipDimensionsForImage(vbox, result, out tooltipWidth, out tooltipHeight);
                    }
                }
            }
            
            if (visualizer == null)
                visualizer = VariableWatchPad.GetVisualizer(result, VisualizerTypes.Default);

            if (visualizer != null)
            {
                QObject parameters = new QObject();
                parameters["showToolbarButtons"] = new QValue(false); // Not visible in tooltips.

                // Scalar and string results keep the widget's natural size. Every other result
                // gets the default or image-derived width and height.
                Widget visControl = visualizer.CreateWidget(result, expression, parameters);

                // If the result is a primitive data type don't use a fixed size
                if (result.type != QValue.Types.QVT_SCALAR && result.type != QValue.Types.QVT_SCALAR && result.type != QValue.Types.QVT_STRING)
                {
                    visControl.WidthRequest = tooltipWidth;
                    visControl.HeightRequest = tooltipHeight;
                }

                // List visualizers and images should be scrollable.
                if (result.type == QValue.Types.QVT_CELLMATRIX || result.type == QValue.Types.QVT_CELLMATRIX)
                {
                    // Reached only for cell matrix results. The scrolled window replaces
                    // visControl, so the wrapper is what gets packed.
                    ScrolledWindow scroll = new ScrolledWindow();
                    scroll.Add(visControl);
                    visControl = scroll;
                }

                vbox.PackEnd(visControl, true, true, 0);
            }

            // Retrieve meta data of expression
            text.AppendFormat("<i>Type: </i>{0}", result.TypeName);
            // Dimensions are shown for real and complex matrices alike; a null matrix value just
            // omits the line.
            if (result.type == QValue.Types.QVT_MATRIX)
            {
                var m = (Matrix)result.value;
                if (m != null)
                    text.AppendFormat("\n<i>Dimensions: {0}</i>", FormatDimensions(m.dims, m.numdims));
            }
            else if (result.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                var m = (ComplexMatrix)result.value;
                if (m != null)
                    text.AppendFormat("\n<i>Dimensions: {0}</i>", FormatDimensions(m.dims, m.numdims));
            }

            // Add creation of a watch
            var btWatch = GtkExtensions.CreateButton(Mono.Unix.Catalog.GetString("Add watch"), "Icon.Watch.png");
            HBox btWatchBox = new HBox(true, 2);
            btWatchBox.PackStart(btWatch, false, false, 2);

            // The button row is packed from the end after the visualizer, so it sits directly
            // above the visualizer in the box.
            vbox.PackEnd(btWatchBox, false, false, 0);

            btWatch.Clicked += delegate
            {
                // The watch is added with the same expression text that was evaluated, starting a
                // debug session when none is running.
                RedshiftCore.VariableWatch.AddWatch(expression, allowStartDebugSession: true);
            };
            interactive = true;
        }

        /// <summary>
        /// Joins dimension sizes with x. With num_dims above 1 it prints the first num_dims
        /// entries, so [3,4,5] with 3 gives 3x4x5. With num_dims of 1 it keeps appending later
        /// entries up to the array length and stops right after the first one that is not 1, so
        /// [5,1,1] gives 5x1x1 and [5,7,2] gives 5x7.
        /// </summary>
        private static string FormatDimensions(int[] dims, int num_dims)
        {
            StringBuilder str = new StringBuilder();
            str.Append(dims[0]);
            for (int i = 1; (i < num_dims || num_dims == 1) && i < dims.Length; i++)
            {
                str.Append("x");
                str.Append(dims[i]);
                
                if (num_dims == 1 && dims[i] != 1)
                    break;
            }
            return str.ToString();
        }


        /// <summary>
        /// Sizes the image tooltip from the matrix: the width is 44 plus the second dimension and
        /// the height is 100 plus the first. Each is then capped at 60 percent of the monitor
        /// showing the widget. For example, a 300x500 matrix on a 1920x1080 monitor requests
        /// 544x400, which is within the caps of 1152 and 648.
        /// </summary>
        static void CalculateTooltipDimensionsForImage(Widget widget, QValue result, out int widthRequest, out int heightRequest)
        {
            widthRequest = 44 + ((Matrix)result.value).dim2;
            heightRequest = 100 + ((Matrix)result.value).dim1;

            // Calculate screen size
            int monitor = widget.Screen.GetMonitorAtWindow(widget.ParentWindow);
            Gdk.Rectangle geom = widget.Screen.GetMonitorGeometry(monitor);
            int maxTooltipWidth = (int)(geom.Width * .6);
            int maxTooltipHeight = (int)(geom.Height * .6);

            // Respect screen size
            widthRequest = Math.Min(maxTooltipWidth, widthRequest);
            heightRequest = Math.Min(maxTooltipHeight, heightRequest);
        }

        /// <summary>
        /// Evaluates the expression and returns its value.
        /// </summary>
        /// <param name="expression">Expression.</param>
        /// <returns>Evaluated expression.</returns>
        public QValue Evaluate(string expression)
        {
            try
            {
                // A session is started on demand when none is running, so hovering can evaluate an
                // expression before debugging has begun.
                if (RedshiftCore.Debugger.GetCurrentSession() == null)
                {
                    RedshiftCore.Debugger.BeginSession();
                }

                return RedshiftCore.Debugger.EvaluateExpression(expression);
            }
            catch (DebuggerEndSessionException)
            {
                // An ended session yields a fixed message and any other exception yields its own
                // message. Both come back as string values instead of being thrown, so the tooltip
                // always gets a result to show.
                return new QValue("Could not be evaluated (the evaluation of this expression resulted in an exception).");
            }
            catch (Exception e)
            {
                return new QValue(e.Message);
            }
        }

        public override bool IsInteractive()
        {
            return interactive;
        }
    }
}
