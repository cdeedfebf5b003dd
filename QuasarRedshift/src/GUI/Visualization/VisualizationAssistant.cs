/*
 * Supplies a message label shown in place of a visualization. CanHandle and UpdateWidget always
 * return false, so this visualizer is never chosen for data and must be constructed directly. The
 * parameterless constructor sets a generic localized message. The QValue constructor replaces that
 * message with the escaped value text, adds crop advice for matrix types, and adds a transpose
 * hint for wide matrices. A null value gets a prompt to change the watch expression instead.
 */
using System.Linq;
using System.Text;
using Gtk;
using Quasar.Computations;

namespace Quasar.Redshift.GUI.Visualization
{
    class VisualizationAssistant : IVisualizer
    {
        private Widget content;
        private string message;

        public VisualizationAssistant()
        {
            message = Mono.Unix.Catalog.GetString("Data cannot be visualized, most likely because the dimensions are too large. You may select a crop by altering the expression.");
        }

        /// <summary>
        /// The message set by this() is always overwritten at the end.
        /// </summary>
        public VisualizationAssistant(QValue message)
            : this()
        {
            var sb = new StringBuilder();
            if (message.value != null)
            {
                // Escaping is needed because the label renders markup, so a '<' in the value text
                // would otherwise be parsed as a tag.
                sb.Append(GLib.Markup.EscapeText(message.ToString()));
                if (message.type == QValue.Types.QVT_MATRIX ||
                    message.type == QValue.Types.QVT_COMPLEXMATRIX ||
                    message.type == QValue.Types.QVT_CELLMATRIX)
                {
                    sb.AppendLine();
                    sb.Append(Mono.Unix.Catalog.GetString("Data cannot be visualized, most likely because the dimensions are too large. You may select a crop by altering the expression in the Data Window, for example X[0..63,0..63,:]."));
                    // For example, when dimension 0 is 2 and dimension 1 is 500, then 2 < 500 and
                    // the transpose hint is added.
                    if (CoreLibrary.size(message, (QValue)0).ToInt() < CoreLibrary.size(message, (QValue)1).ToInt())
                    {
                        sb.AppendLine();
                        sb.Append("Hint: you may transpose the matrix to enable visualization.");
                    }
                }
            }
            else
            {
                sb.Append(Mono.Unix.Catalog.GetString("Change the watch expression in order to see some result."));
            }

            this.message = sb.ToString();
        }

        #region IVisualizer implementation

        public bool CanHandle(QValue data, VisualizerTypes type)
        {
            return false;
        }

        public Widget CreateWidget(QValue data, string expression, QObject propertyBag)
        {
            // Each call builds a new label and replaces the one held in content.
            this.content = new Label () { LineWrap = true, LineWrapMode = Pango.WrapMode.Word, Markup = message };
            return this.content;
        }

        public bool UpdateWidget(Widget widget, QValue data, string expression)
        {
            // Returning false means callers must create a new widget rather than reuse this one.
            return false;
        }
        #endregion
    }
}
