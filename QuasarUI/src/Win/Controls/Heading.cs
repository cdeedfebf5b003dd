/*
 * Shows a left-aligned, vertically centred GTK label whose markup always wraps the stored text in
 * bold tags. The text setter escapes plain text before storing it in _htmltext, while htmltext
 * stores markup as given; both then rebuild the label markup from _htmltext.
 */
using System;
using System.ComponentModel;
using Gtk;
using Quasar.Computations;
using Quasar.UI.Utils;
using Quasar.Computations.Math;

namespace Quasar.UI.Win.Controls
{
    /// <summary>
    /// A simple GUI control to indicate a heading. The title of the heading is typically printed in bold.
    /// </summary>
    [QObject.ClassVisibleAttribute("qheading")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("A simple GUI control to indicate a heading. The title of the heading is typically printed in bold.")]
    public class Heading : Control
    {
        private Label label;
        private string _htmltext;
        public Heading() : this("Heading") { }
        public Heading(string htmlText)
        {
            _htmltext = htmlText;
            label = new Gtk.Label();
            // The constructor argument is used as markup without escaping.
            label.Markup = String.Format("<b>{0}</b>", htmlText);
            label.Xalign = 0.0f;
            label.Yalign = 0.5f;
            label.Show();
            OnWidgetCreated(label);
        }

        [QObject.MemberVisible(callOnMainThread = true), Description("Gets or sets the text displayed in this control.")]
        public string text
        {
            get
            {
                // Returns the label's displayed text without markup, so it can differ from
                // htmltext.
                return label.Text;
            }
            set
            {
                // Escaping keeps characters such as < and & literal instead of being parsed as
                // markup.
                this._htmltext = GLib.Markup.EscapeText(value);
                label.Markup = String.Format("<b>{0}</b>", this._htmltext);
            }
        }
              
        [QObject.MemberVisible(callOnMainThread = true), Description("Gets or sets the text (in HTML markup) displayed in this control.")]
        public string htmltext
        {
            get { return this._htmltext; }
            set { 
                this._htmltext = value;
                label.Markup = String.Format("<b>{0}</b>", this._htmltext);
            }
        }  

        public override Widget Widget
        {
            get { return this.label; }
        }
    }
}
