/*
 * Builds a hover tooltip that describes a breakpoint: its kind, file name and line, any active
 * condition or action, and a note when it is active but not enabled. The tooltip reports itself as
 * interactive because it carries an Edit button. That button selects the breakpoint in the
 * breakpoints pad, triggers its edit action and closes the tooltip.
 */
using System.Text;
using Gtk;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using System.IO;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class BreakpointTooltipWindow : SourceTooltipWindow
    {
        Breakpoint bp;
        VBox vbox;
        Label label;

        public BreakpointTooltipWindow(Breakpoint bp)
        {
            this.bp = bp;
            this.vbox = new VBox(false, 5);
            this.Add(this.vbox);
            UpdateContent();
        }

        /// <summary>
        /// Rebuilds the whole content from the current breakpoint state. Clearing the box first
        /// keeps a repeated call from stacking old labels and buttons.
        /// </summary>
        void UpdateContent()
        {
            vbox.Clear();

            label = new Label();
            vbox.PackStart(label,false, false, 0);

            StringBuilder text = new StringBuilder();

            text.AppendFormat(Mono.Unix.Catalog.GetString("{0} at <i>{1}</i> line <i>{2}</i>"), bp.TypeDescription, System.IO.Path.GetFileName(bp.Filename), bp.LineNumber);

            // The condition and action text are escaped because the label is set as markup, and
            // expressions containing angle brackets or ampersands would otherwise break it.
            if (bp.ConditionActive)
                text.AppendFormat(Mono.Unix.Catalog.GetString("\n\nBreaks when the condition is true: <tt>{0}</tt>"), GLib.Markup.EscapeText(bp.ConditionalExpressionString));
            if (bp.ActionActive)
                text.AppendFormat(Mono.Unix.Catalog.GetString("\n\nExecutes the action: <tt>{0}</tt>"),  GLib.Markup.EscapeText(bp.ActionString));

            if (bp.Active && !bp.Enabled)
                text.AppendLine(Mono.Unix.Catalog.GetString("\n\nThe breakpoint could not be set because the current start mode (see Menu Debug/Start Mode) does not support debugging."));

            label.Markup = text.ToString();

            var buttons = Gtk.Button.NewWithLabel(Mono.Unix.Catalog.GetString("Edit"));
            this.vbox.Add(buttons);
            buttons.Clicked += (sender, e) => {
                RedshiftCore.BreakpointsPad.SelectedBreakpoint = bp;
                RedshiftCore.BreakpointsPad.EditBreakpointSettings.Activate();
                Destroy();
            };
        }

        public override bool IsInteractive()
        {
            return true;
        }
    }
}
