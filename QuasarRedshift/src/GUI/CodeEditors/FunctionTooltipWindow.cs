/*
 * Shows a function's signature and, when present, its user comment as one markup label, and keeps
 * the function available through a public property.
 */
using Gtk;
using Quasar.Redshift.Reflection;
using System.Text;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class FunctionTooltipWindow : SourceTooltipWindow
    {
        Label label;
        public FunctionTooltipWindow(FunctionStructure function)
        {
            this.function = function;
            StringBuilder text = new StringBuilder();
            function.FormatFunctionSignature(text);

            if (function.UserComment != null) 
            {
                text.AppendLine();
                function.FormatUserComment(text);
            }

            label = new Label{ Markup = text.ToString() };
            Add(label);
        }

        /// <summary>
        /// Set only by the constructor, before the label is built.
        /// </summary>
        public FunctionStructure function { get; private set; }
    }
}
