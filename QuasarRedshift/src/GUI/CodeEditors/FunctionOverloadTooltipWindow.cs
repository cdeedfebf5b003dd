/*
 * Lists the signatures of a set of overload candidates in one markup label. FunctionStructure
 * entries use their own signature formatting. Each Reduction entry is then rendered from its
 * search expression into a name and a typed argument list, and identical signatures are shown
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Quasar.Redshift.Reflection;
using System.Text;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class FunctionOverloadTooltipWindow : SourceTooltipWindow
    {
        Label label;
        public List<ICodeStructure> overloads;

        public FunctionOverloadTooltipWindow(List<ICodeStructure> overloads)
        {
            this.overloads = overloads;
            StringBuilder text = new StringBuilder();
            foreach (var codeStruct in overloads)
            {
                var function = codeStruct as FunctionStructure;
                if (function != null) 
                {
                    function.FormatFunctionSignature(text);
                    text.AppendLine();
                }
            }

            text.AppendLine();
            text.AppendLine("<i>Available overloads:</i>");

            List<string> availableOverloads = new List<string>();
            foreach (var codeStruct in overloads)
            {
                var reduction = codeStruct as Reduction;
                // Entries that are not reductions were either formatted by the first loop or are
                // skipped entirely.
                if (reduction == null) continue;
                QTypeInfo typeInfo;
                StringBuilder builder = new StringBuilder();

                // Function name
                ExpressionTreeNode[] arguments;
                // A function search expression uses all its children as arguments. Otherwise the
                // first child is an indexed variable whose children are printed in brackets, and
                // the remaining children are the arguments.
                if (reduction.SearchExpr.IsFunction())
                {
                    arguments = reduction.SearchExpr.children;
                    builder.Append("<b>" + reduction.SearchExpr.GetFunctionName() + "</b>");
                }
                else
                {
                    arguments = Compiler.Utils.Subarray(reduction.SearchExpr.children, 1, reduction.SearchExpr.children.Length - 1);
                    builder.Append("<b>" + reduction.SearchExpr.children[0].GetVariableName() + "</b>");
                    builder.Append("[");
                    builder.Append(String.Join(",", CoreUtils.Map(reduction.SearchExpr.children[0].children, c => c.ToString())));
                    builder.Append("]");
                }

                builder.Append('(');
                // Each argument is followed by its type when the search expression's variables map
                // has an entry for its name. For example, arguments x and y with only x typed as T
                // render as (x: T,y).
                builder.Append(String.Join(",", CoreUtils.Map(arguments, arg => arg.GetVariableName() + (reduction.SearchExpr.variables.TryGetValue(arg.GetVariableName(), out typeInfo) ? ": " + typeInfo.ToString() : String.Empty))));
                builder.Append(')');

                var overloadSignature = builder.ToString();
                // Duplicate signatures are dropped, and the order in which they were first seen is
                // kept.
                if (!availableOverloads.Contains(overloadSignature))
                    availableOverloads.Add(overloadSignature);
            }

            text.Append(String.Join(Environment.NewLine, availableOverloads));

            label = new Label { Markup = text.ToString() };
            Add(label);
        }
    }
}
