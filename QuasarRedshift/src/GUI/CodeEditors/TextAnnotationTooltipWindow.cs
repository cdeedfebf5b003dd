/*
 * Builds a tooltip from the messages of one or more text annotation markers, laid out as a
 * three-column table with one row per message. Column 0 holds an optional icon button, column 1
 * the message and column 2 an optional file link. Inline references in each message are found by a
 * regular expression, removed from the visible text and turned into widgets. Kernel optimizer
 * links become icon buttons, and file and line references become clickable labels that open the
 * source through the current debug session.
 */
using System;
using Gtk;
using System.Linq;
using Quasar.Redshift.GUI.CodeEditors;
using Pango;
using System.Text.RegularExpressions;
using Quasar.Spectroscope;
using System.IO;
using System.Text;
using Quasar.Redshift.GUI;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.CodeEditors
{
    public class TextAnnotationTooltipWindow : SourceTooltipWindow
    {
        Table table;
        SourceCodeEditor.TextAnnotationMarker[] markers;

        /// <summary>
        /// Creates a tooltip which consists of possibly annoted text.
        /// </summary>
        /// <param name="marker">Text annotation.</param>
        public TextAnnotationTooltipWindow(SourceCodeEditor.TextAnnotationMarker marker)
            : this(new [] { marker })
        {
        }

        public TextAnnotationTooltipWindow(SourceCodeEditor.TextAnnotationMarker[] markers)
        {
            this.markers = markers;
            // Messages from all markers are flattened in marker order, so row indices run across
            // markers.
            var texts = markers.SelectMany(marker => marker.messages).ToArray();
            
            table = new Table((uint)texts.Count(), 3, false);
            table.SetColSpacing(0, 8);

            var linkWithArgsRegex = new Regex(
                @"\(see (?'file'\w*.q) line (?'line'\d+)\)|(\[link\:(?'link'\w+)\])", RegexOptions.IgnoreCase);

            foreach (SourceCodeEditor.AnnotationText text in texts)
            {
                var label = new Label();
                // IndexOf returns the first position of the object, so a text object listed twice
                // shares the row of its first occurrence.
                int index = Array.IndexOf(texts, text);
                string m = text.Message;
                var linkMatches = linkWithArgsRegex.Matches(m);

                table.SetRowSpacing((uint)index, 4);
                label.Wrap = true;
                label.LineWrap = true;
                label.LineWrapMode = Pango.WrapMode.Word;
                label.WidthRequest = 540;

                // Loop transform messages get the kernel optimizer icon. Otherwise a truncated
                // message gets an icon that leads to the full compiler message in the error list.
                if (text.Type == SourceCodeEditor.AnnotationText.Types.LoopTransform)
                {
                    AddKernelOptimizerIcon(index);
                }
                else
                    if (text.IsTruncatedMessage)
                        AddMoreInformationIcon(index, text.CompilerMessage);

                StringBuilder tmpText = new StringBuilder();

                label.Xalign = 0.0f;
                table.Attach(label, 1, 2, (uint)index, (uint)index + 1, AttachOptions.Fill, AttachOptions.Fill, 0, 0);
                
                if (linkMatches.Count > 0)
                {
                    // Every matched reference is removed from the visible message before it is
                    // wrapped in markup.
                    m = linkWithArgsRegex.Replace(m, String.Empty);

                    //find all links
                    foreach (var match in linkMatches.Cast<Match>())
                    {
                        var linkTypeText = match.Groups["link"].Value;
                        if (!String.IsNullOrEmpty(linkTypeText))
                        {
                            switch (linkTypeText)
                            {
                                case "kernelopt":
                                    AddKernelOptimizerIcon(index);
                                    break;
                            }
                        }
                        else
                        {
                            // An empty link group means the file-and-line alternative matched, so
                            // both of its groups are set and the line consists only of digits.
                            string filename = match.Groups["file"].Value;
                            int lineNumber = Int32.Parse(match.Groups["line"].Value);

                            EventBox box = new EventBox();
                            Label reflabel = new Label();
                            reflabel.Markup = String.Format("File <span underline=\"single\" color=\"darkred\">{0}</span> - line <span underline=\"single\" color=\"darkred\">{1}</span>", filename, 
                                                                                                                                                                       lineNumber);
                            reflabel.Events |= Gdk.EventMask.ButtonPressMask;
                            // The target is stored on the label so the shared press handler can
                            // read it back. The event box is what receives clicks for the label.
                            reflabel.Data["ref_file"] = filename;
                            reflabel.Data["ref_linenr"] = lineNumber;
                            box.ButtonPressEvent += new ButtonPressEventHandler(reflabel_ButtonPressEvent);
                            box.Add(reflabel);

                            table.Attach(box, 2, 3, (uint)index, (uint)index + 1, AttachOptions.Shrink, AttachOptions.Fill, 0, 0);
                        }
                    }
                }
             
                tmpText.AppendFormat("<i><span size=\"large\">●  {0}</span></i>", m);
                label.Markup = tmpText.ToString();
            }

            Add(table);
            ShowAll();
        }

        /// <summary>
        /// Adds an icon in column 0 that opens the loop optimizer at the file and line of the first
        /// marker, whichever message the row belongs to, and then closes the tooltip.
        /// </summary>
        void AddKernelOptimizerIcon(int index)
        {
            var btImage = new Image();
            var kernelOptimizerButton = new Button(btImage);
            btImage.Pixbuf = RedshiftCore.Resources.GetBitmap("Icon.LoopTransform.png");
            kernelOptimizerButton.SetAlignment(0.0f, 0.0f);
            kernelOptimizerButton.TooltipText = "Click to go to the function/kernel optimizer to get more information.";
            kernelOptimizerButton.Show();
            kernelOptimizerButton.ImagePosition = PositionType.Left;
            kernelOptimizerButton.Clicked += delegate
            {
                RedshiftCore.LoopOptimizerPad.Open(markers.First().Filename, markers.First().LineNumber);
                RedshiftCore.LoopOptimizerPad.Present(true);
                Destroy();
            };
            table.Attach(kernelOptimizerButton, 0, 1, (uint)index, (uint)index + 1, AttachOptions.Shrink, AttachOptions.Shrink, 0, 0);
        }

        /// <summary>
        /// Adds an icon in column 0 that selects the given compiler message in the error list,
        /// brings the list forward and closes the tooltip.
        /// </summary>
        void AddMoreInformationIcon(int index, Quasar.Compiler.CompilerMessage message)
        {
            var btImage = new Image();
            var moreInformationButton = new Button(btImage);
            btImage.Pixbuf = RedshiftCore.Resources.GetBitmap("Icon.Information.png");
            moreInformationButton.SetAlignment(0.0f, 0.0f);
            moreInformationButton.TooltipText = "Click to go to the error list to get more information.";
            moreInformationButton.Show();
            moreInformationButton.ImagePosition = PositionType.Left;
            moreInformationButton.Clicked += delegate
            {
                RedshiftCore.ErrorList.GotoMessage(message);
                RedshiftCore.ErrorList.Present(true);
                Destroy();
            };
            table.Attach(moreInformationButton, 0, 1, (uint)index, (uint)index + 1, AttachOptions.Shrink, AttachOptions.Shrink, 0, 0);
        }

        /// <summary>
        /// ConnectBefore runs this handler ahead of the default press handling. Only the left
        /// button acts, and only while a debug session exists. The file name without its extension
        /// is looked up in the session to find the source path, which is then opened at the stored
        /// line.
        /// </summary>
        [GLib.ConnectBefore]
        void reflabel_ButtonPressEvent(object o, ButtonPressEventArgs e)
        {
            var reflabel = (Label)((EventBox)o).Child;
            string filename = (string)reflabel.Data["ref_file"];
            int linenr = (int)reflabel.Data["ref_linenr"];

            if (e.Event.Button == 1)
            {
                var debugger = RedshiftCore.Debugger.GetCurrentSession();
                if (debugger != null)
                {
                    string filePath = debugger[System.IO.Path.GetFileNameWithoutExtension(filename)].source_filename;
                    RedshiftCore.Workspace.OpenDocument(filePath, linenr);
                }
            }
        }

        public override bool IsInteractive()
        {
            return true;
        }
    }
}
