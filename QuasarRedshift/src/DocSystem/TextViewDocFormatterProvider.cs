/*
 * Implements the formatter provider on a Gtk.TextView and writes everything at one shared
 * insertIter in the view's buffer. Each insert passes the iterator by ref, so GTK moves it past
 * the new text and the next call continues from there. CreateTags must run once on the buffer
 * before formatting, because the formatter inserts by tag name ("p", "heading", "bullet",
 * "monospace" and others). Links get their own tag, which carries the target in its data, and
 * tables are NodeView widgets embedded at child anchors that call a browse delegate when a row is
 * activated.
 */
using System;
using System.Text;
using Gtk;
using Quasar.Compiler;
using Quasar.Redshift.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.DocSystem
{
    public class TextViewDocFormatterProvider : IDocFormatterProvider
    {
        protected Gtk.TextView textview;
        /// <summary>
        /// Shared write position; every insert method moves it, and it is only valid for the
        /// current buffer contents.
        /// </summary>
        public Gtk.TextIter insertIter;
        
        public TextViewDocFormatterProvider(Gtk.TextView textview)
        {
            this.textview = textview;
            this.insertIter = textview.Buffer.StartIter;
        }

        public void ClearPage()
        {
            Gtk.TextBuffer buffer = textview.Buffer;
            // Clearing the buffer invalidates existing iterators, so the position is reset to the
            // start.
            buffer.Clear();
            insertIter = buffer.StartIter;
        }


        public void InsertTitle(string title)
        {
            InsertWithTagsByName(title, "heading");
            NewLine();
        }

        public void NewLine()
        {
            textview.Buffer.InsertWithTagsByName(ref this.insertIter, Environment.NewLine, "p");
        }

        /// <summary>
        /// Compares the characters just before the insert position with Environment.NewLine ("\n"
        /// is one character, "\r\n" is two) and adds a newline only if they differ, which avoids
        /// stacking blank lines.
        /// </summary>
        public void MustStartOnNewLine()
        {
            string eolString = Environment.NewLine;
            string previousChars = textview.Buffer.GetSlice(
                textview.Buffer.GetIterAtOffset(this.insertIter.Offset - eolString.Length),
                this.insertIter, true);
            if (previousChars != eolString)
                NewLine();
        }


        public void InsertWithTagsByName(string text, params string[] tagNames)
        {
            textview.Buffer.InsertWithTagsByName(ref this.insertIter, text, tagNames);
        }

        public void Insert(string text)
        {
            textview.Buffer.Insert(ref this.insertIter, text);
        }

        private int linkCount = 0;
        /// <summary>
        /// Page is stored as-is; the formatter passes either a Hyperlink or a plain string taken
        /// from an inline &lt;...&gt; link.
        /// </summary>
        public void InsertLink(string text, object page)
        {
            // The tag table rejects duplicate names, so the counter gives each link a fresh name
            // ("link0", "link1", ...). ClearPage does not reset it, so names stay unique even
            // though old tags stay in the table.
            Gtk.TextTag linkTag = new Gtk.TextTag("link"+linkCount++);
            linkTag.Foreground = "blue";
            linkTag.Scale = Pango.Scale.Large;
            linkTag.Underline = Pango.Underline.Single;
            linkTag.Data.Add("page", page);
            

            textview.Buffer.TagTable.Add(linkTag);
            textview.Buffer.InsertWithTags(ref this.insertIter, text, linkTag);
        }

        public void CreateTags()
        {
            TextBuffer buffer = textview.Buffer;
            Gtk.TextTag tag;

            tag = new Gtk.TextTag("heading");
            tag.Weight = Pango.Weight.Bold;
            // PangoScale converts points to Pango units, so this is a 15 pt heading and "heading2"
            // below is 12 pt.
            tag.Size = (int)Pango.Scale.PangoScale * 15;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("heading2");
            tag.Weight = Pango.Weight.Bold;
            tag.Size = (int)Pango.Scale.PangoScale * 12;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("p");
            tag.Scale = Pango.Scale.Large;
            tag.PixelsAboveLines = 2;
            tag.PixelsBelowLines = 2;
            tag.PixelsInsideWrap = 0;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("indent");
            tag.LeftMargin = 36;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("h2");
            tag.Weight = Pango.Weight.Bold;
            tag.PixelsBelowLines = 5;
            buffer.TagTable.Add(tag);

            
            tag = new Gtk.TextTag("italic");
            tag.Style = Pango.Style.Italic;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("bold");
            tag.Weight = Pango.Weight.Bold;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("big");
            tag.Size = (int)Pango.Scale.PangoScale * 20;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("bullet");
            tag.PixelsBelowLines = 5;
            tag.PixelsAboveLines = 5;
            // Accumulative margins add up with other tags, so a bullet in an indented block gets
            // both left margins.
            tag.AccumulativeMargin = true;
            tag.LeftMargin = 36;
            buffer.TagTable.Add(tag);
            
            tag = new Gtk.TextTag("xx-small");
            tag.Scale = Pango.Scale.XXSmall;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("x-large");
            tag.Scale = Pango.Scale.XLarge;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("monospace");
            tag.Family = "monospace";
            tag.BackgroundGdk = new Gdk.Color(236, 245, 255);
            tag.ForegroundGdk = new Gdk.Color(0, 83, 185);
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("blue_foreground");
            tag.Foreground = "blue";
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("red_background");
            tag.Background = "red";
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("center");
            tag.Justification = Gtk.Justification.Center;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("right_justify");
            tag.Justification = Gtk.Justification.Right;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("wide_margins");
            tag.LeftMargin = 50;
            tag.RightMargin = 50;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("strikethrough");
            tag.Strikethrough = true;
            buffer.TagTable.Add(tag); 

            tag = new Gtk.TextTag("underline");
            tag.Underline = Pango.Underline.Single;
            buffer.TagTable.Add(tag); 

            tag = new Gtk.TextTag("double_underline");
            tag.Underline = Pango.Underline.Double;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("superscript");
            // Raises the text by 10 pt and shrinks it to 8 pt; subscript below uses the same size
            // with a negative rise.
            tag.Rise = (int)Pango.Scale.PangoScale * 10;
            tag.Size = (int)Pango.Scale.PangoScale * 8;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("subscript");
            tag.Rise = (int)Pango.Scale.PangoScale * -10;
            tag.Size = (int)Pango.Scale.PangoScale * 8;
            buffer.TagTable.Add(tag);

            tag = new Gtk.TextTag("rtl_quote");
            tag.WrapMode = Gtk.WrapMode.Word;
            tag.Direction = Gtk.TextDirection.Rtl;
            tag.Indent = 30;
            tag.LeftMargin = 20;
            tag.RightMargin = 20;
            buffer.TagTable.Add(tag);
        }

        [Gtk.TreeNode(ListOnly = true)]
        protected class TopicNode : Gtk.TreeNode
        {
            [Gtk.TreeNodeValue(Column = 0)]
            public string stockIcon;
            [Gtk.TreeNodeValue (Column = 1)]
            public string name;
            [Gtk.TreeNodeValue (Column = 2)]
            public string description;
            [Gtk.TreeNodeValue(Column = 3)]
            public Hyperlink pointer;

            public TopicNode (DocNodeTypes nodeType, string name, string description, Hyperlink pointer)
            {
                switch (nodeType)
                {
                    case DocNodeTypes.Function: stockIcon = "Icon.Function.png"; break;
                    case DocNodeTypes.Class: stockIcon = "Icon.Struct.png"; break;
                    case DocNodeTypes.Property: stockIcon = "Icon.Field.png"; break;
                }
                this.name = name;
                this.description = description;
                this.pointer = pointer;
            }
        }

        /// <summary>
        /// Embeds a two-column table of the Class and Function children at the insert position;
        /// activating a row passes its column-3 Hyperlink to BrowseTo.
        /// </summary>
        public void InsertContentTable(ContentNode contentNode, Func<Hyperlink, bool> BrowseTo)
        {
            Gtk.TextBuffer buffer = textview.Buffer;
            Gtk.NodeView nodeView = new Gtk.NodeView();
            // The anchor takes one character position in the buffer, and the insert position moves
            // past it, so later text comes after the table.
            Gtk.TextChildAnchor anchor = buffer.CreateChildAnchor(ref insertIter);

            
            nodeView.EnableGridLines = TreeViewGridLines.Both;
            nodeView.EnableTreeLines = true;
            nodeView.Events |= Gdk.EventMask.ButtonPressMask;
            // The row type has to match the TopicNode column layout that the attributes below are
            // bound to.
            GtkWorkarounds.SetNodeViewStore(nodeView, typeof(TopicNode));
            
           
            
            // Column 1 - function / class or category name
            Gtk.TreeViewColumn tc1 = GtkExtensions.NewColumn("Name", 160);
            CellRendererPixbuf crp1 = new CellRendererPixbuf();
            tc1.PackStart(crp1, false);
            tc1.AddAttribute(crp1, "stock-id", 0);
            CellRendererText crt1 = new CellRendererText();
            tc1.PackStart(crt1, true);
            tc1.AddAttribute(crt1, "text", 1);
            crt1.Ellipsize = Pango.EllipsizeMode.End;

            
            // Column 2 - description
            Gtk.TreeViewColumn tc3 = GtkExtensions.NewColumn("Description", 360);
            CellRendererText crt3 = new CellRendererText();
            tc3.PackStart(crt3, true);
            // Bound as "markup", so descriptions must be valid Pango markup; the NaturalDocs text
            // is converted before each row is added.
            tc3.AddAttribute(crt3, "markup", 2);
            crt3.Ellipsize = Pango.EllipsizeMode.End;

            
            
            
            nodeView.AppendColumn(tc1);
            nodeView.AppendColumn(tc3);
            nodeView.RowActivated += delegate(object sender, RowActivatedArgs args)
            {
                TreeIter iter;
                if (nodeView.Model.GetIter(out iter, args.Path))
                {
                    Hyperlink pointer = (Hyperlink)nodeView.Model.GetValue(iter, 3);
                    BrowseTo(pointer);
                }
            };

            // The widget has to be attached to the anchor and shown, or the table stays invisible
            // inside the text.
            textview.AddChildAtAnchor(nodeView, anchor);
            nodeView.Show();



            foreach (ContentNode node in contentNode.children)
            {
                if (node.nodeType == DocNodeTypes.Class || node.nodeType == DocNodeTypes.Function)
                {
                    StringBuilder sb = new StringBuilder();                    
                    Misc.NaturalDocsToPango(node.description, sb, false);
                    nodeView.NodeStore.AddNode(new TopicNode(node.nodeType, node.name, sb.ToString().TrimTrailingEOL(), node.pointer));
                }
            }
        }

        /// <summary>
        /// Same table as InsertContentTable, but filled from the DocNode's Function and Property
        /// children, listed by unique name with generated doc links.
        /// </summary>
        public void InsertClassMemberTable(DocNode node, Func<Hyperlink, bool> browseTo)
        {
            Gtk.TextBuffer buffer = textview.Buffer;
            Gtk.NodeView nodeView = new Gtk.NodeView();
            Gtk.TextChildAnchor anchor = buffer.CreateChildAnchor(ref insertIter);


            nodeView.EnableGridLines = TreeViewGridLines.Both;
            nodeView.EnableTreeLines = true;
            nodeView.Events |= Gdk.EventMask.ButtonPressMask;
            GtkWorkarounds.SetNodeViewStore(nodeView, typeof(TopicNode));



            // Column 1 - function / class or category name
            Gtk.TreeViewColumn tc1 = GtkExtensions.NewColumn("Name", 160);
            CellRendererPixbuf crp1 = new CellRendererPixbuf();
            tc1.PackStart(crp1, false);
            tc1.AddAttribute(crp1, "stock-id", 0);
            CellRendererText crt1 = new CellRendererText();
            tc1.PackStart(crt1, true);
            tc1.AddAttribute(crt1, "text", 1);
            crt1.Ellipsize = Pango.EllipsizeMode.End;


            // Column 2 - description
            Gtk.TreeViewColumn tc3 = GtkExtensions.NewColumn("Description", 360);
            CellRendererText crt3 = new CellRendererText();
            tc3.PackStart(crt3, true);
            tc3.AddAttribute(crt3, "markup", 2);
            crt3.Ellipsize = Pango.EllipsizeMode.End;




            nodeView.AppendColumn(tc1);
            nodeView.AppendColumn(tc3);
            nodeView.RowActivated += delegate(object sender, RowActivatedArgs args)
            {
                TreeIter iter;
                if (nodeView.Model.GetIter(out iter, args.Path))
                {
                    Hyperlink pointer = (Hyperlink)nodeView.Model.GetValue(iter, 3);
                    browseTo(pointer);
                }
            };

            textview.AddChildAtAnchor(nodeView, anchor);
            nodeView.Show();



            foreach (DocNode childNode in node.childNodes)
            {
                if (childNode.NodeType == DocNodeTypes.Function || childNode.NodeType == DocNodeTypes.Property)
                {
                    StringBuilder sb = new StringBuilder();
                    // ExtractDescription(false) supplies the NaturalDocs text that is converted to
                    // Pango markup for the description column.
                    Misc.NaturalDocsToPango(childNode.ExtractDescription(false), sb, false);
                    nodeView.NodeStore.AddNode(new TopicNode(childNode.NodeType, childNode.UniqueName, sb.ToString().TrimTrailingEOL(),
                        childNode.MakePointer(HyperlinkTypes.DocLink)));
                }
            }
        }

        
    }
}
