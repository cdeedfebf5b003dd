/*
 * Turns documentation nodes into formatted pages by calling an IDocFormatterProvider, which does
 * all the actual text, link and table output. FormatCategoryTopicPage builds a category page from
 * its ContentNode children and calls FormatDocumentationNode for each section it can resolve.
 * FormatDocumentationNode reads a node's NaturalDocs-style markup line by line with a small state
 * machine and passes inline text to FormatText. FormatText turns <link>, **bold**, *italic* and
 * `code` spans into tagged inserts. The caller supplies the BrowseTo and RequestDocument delegates
 * before formatting; they are used for table navigation and for loading section documents.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Gtk;
using Quasar.Compiler;
using Quasar.Computations;

namespace Quasar.Redshift.DocSystem
{
    public class DocFormatter
    {
        /// <summary>
        /// Output target for every insert; each method writes at the provider's current position,
        /// so the order of calls is the order of the page.
        /// </summary>
        protected IDocFormatterProvider provider;
        public Func<Hyperlink, bool> BrowseTo = null;
        /// <summary>
        /// Called for every Section child with no null check, so it must be assigned before
        /// formatting a category that has sections; it may return null to skip a section.
        /// </summary>
        public Func<Hyperlink, DocFileItem> RequestDocument = null;

        public IDocFormatterProvider Provider { get { return this.provider; } }


        public DocFormatter(IDocFormatterProvider provider)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Writes the title, then bullet links to subcategories, then the full text of each
        /// section, then a table of classes and functions; each part is skipped when the node has
        /// no children of that kind.
        /// </summary>
        public void FormatCategoryTopicPage(ContentNode contentNode)
        {
            provider.InsertTitle(contentNode.name);

            // Create hyperlinks to child categories
            var categoryChildren = from c in contentNode.children where c.nodeType == DocNodeTypes.Category select c;
            if (categoryChildren.Any())
            {
                provider.NewLine();
                provider.InsertWithTagsByName("An overview of the different topics:", "p");
                provider.NewLine();

                foreach (var child in categoryChildren)
                {
                    provider.InsertWithTagsByName("•" + "  ", "p", "bullet");
                    provider.InsertLink(child.name, child.pointer);
                    provider.NewLine();
                }
            }

            // Create additional documentation sections
            var sectionChildren = from c in contentNode.children where c.nodeType == DocNodeTypes.Section select c;
            foreach (var section in sectionChildren)
            {
                // A section is rendered only if both its document and the named node inside it
                // resolve; otherwise it is silently left out.
                DocFileItem document = RequestDocument(section.pointer);
                if (document != null)
                {
                    DocNode node = document.FindNode(section.pointer.NodeName);
                    if (node != null)
                    {
                        FormatDocumentationNode(node);
                        provider.NewLine();
                    }
                }
            }

            // The table itself filters the children again, so this check only decides whether the
            // intro line and the table appear at all.
            if (contentNode.children.Any(c => (c.nodeType == DocNodeTypes.Class || c.nodeType == DocNodeTypes.Function)))
            {
                provider.NewLine();
                provider.InsertWithTagsByName("An overview of the different functions and classes:", "p");
                provider.NewLine();
                provider.InsertContentTable(contentNode, BrowseTo);
            }
        }

        /// <summary>
        /// Builds the header from the node type, renders the markup body, then adds a member table
        /// for classes and a footer with source file, line, containing class and authors.
        /// </summary>
        public void FormatDocumentationNode(DocNode node)
        {
            StringReader reader = new StringReader(node.NaturalDocsMarkup);
            string eolString = Environment.NewLine;

            // Only a Class parent counts as a containing class; other parents leave hasParent
            // false, so functions are titled by name only.
            string parentName = node.Parent != null && node.Parent.NodeType == DocNodeTypes.Class ? node.Parent.Name : null;
            bool hasParent = (parentName != null);
       
         
            // Generate header
            if (node.NodeType == DocNodeTypes.Function)
            {
                provider.InsertWithTagsByName("Function: ", "heading");
                provider.InsertWithTagsByName(hasParent ? String.Format("{0}.{1}",node.Parent.Name, node.Name) : node.Name, "heading");
            }
            else if (node.NodeType == DocNodeTypes.Class)
            {
                provider.InsertWithTagsByName("Class: ", "heading");
                provider.InsertWithTagsByName(node.Name, "heading");
            }
            else if (node.NodeType == DocNodeTypes.Property)
            {
                provider.InsertWithTagsByName("Property: ", "heading");
                // Unlike the Function branch, this assumes Parent is non-null for every property.
                provider.InsertWithTagsByName(String.Format("{0}.{1}", node.Parent.Name, node.Name), "heading");
            }
            else if (node.NodeType == DocNodeTypes.Section)
            {
                if(node.Name != null)
                {
                    provider.Insert(Environment.NewLine);
                    provider.InsertWithTagsByName(node.Name, "heading2");
                }
            }
            provider.Insert(Environment.NewLine);
            provider.Insert(Environment.NewLine);

            // 0 = first / other    1 = parameters    2 = returns     3 = see also    4 = code
            int state = 0;
            int prevState = 0;
            int nextState;
            bool matches;

            while (true)
            {
                string line = reader.ReadLine();
                if (line == null)
                    break;
                else
                    line = line.Trim();

                // The state stays the same unless a rule below changes it, so plain lines keep
                // whatever section they are in.
                nextState = state;

                // The regex is anchored at the start and the end, so "Returns:" is a heading but
                // "Returns: an int" is ordinary text.
                matches = declarationRegex.IsMatch(line);
                // Declaration lines that start a new topic are dropped along with the blank lines
                // after them, and nothing is written for them.
                if (line.StartsWith("Function:") || line.StartsWith("Section:"))
                {
                    SkipEmptyLines(reader);
                    continue;
                }
                else if (matches && line.StartsWith("Parameters:"))
                {
                    nextState = 1;
                }
                else if (matches && line.StartsWith("Returns:"))
                {
                    nextState = 2;
                }
                else if (matches && line.StartsWith("See also:"))
                {
                    nextState = 3;
                }
                else if (line.StartsWith(":"))
                {
                    // Code
                    nextState = 4;
                }
                else if (matches)
                {
                    nextState = 0;
                }
                else if (state == 4)
                {
                    // end of code: return to the state before the code block
                    nextState = prevState;
                }

                // Every change of section starts a new line; leaving a code block also makes sure
                // the last code line was ended first.
                if (nextState != state)
                {
                    prevState = state;
                    state = nextState;
                    if (prevState == 4)
                        provider.MustStartOnNewLine();
                    provider.NewLine();
                }

                if (line.StartsWith(":"))
                {
                    provider.MustStartOnNewLine();
                    provider.InsertWithTagsByName(line.Substring(1).TrimEnd(), "monospace");
                }
                else if (line.StartsWith("o ") || line.StartsWith("* ") || line.StartsWith("- "))
                {
                    // Create bulleted list
                    provider.MustStartOnNewLine();
                    provider.InsertWithTagsByName("•" + "  ", "p", "bullet");
                    FormatText(line.Substring(2).TrimStart(), "p", "bullet");
                }
                else if (matches)
                {
                    provider.InsertWithTagsByName(line, "p", "h2");
                }
                else
                {
                    if (state == 1 || state == 2)
                    {
                        // Check for "-" splitter in parameters and returns
                        int splitIndex;
                        // In Parameters or Returns, "x - the value" puts "x" in monospace and " -
                        // the value" as indented text; an index of 0 (a line that starts with " -
                        // ") does not count as a split.
                        if ((splitIndex = line.IndexOf(" - ")) > 0)
                        {
                            provider.MustStartOnNewLine();
                            provider.InsertWithTagsByName(line.Substring(0, splitIndex).Trim(), "monospace", "indent");
                            FormatText(line.Substring(splitIndex), "p", "indent");
                            // Skips the plain FormatText call below so the line is not written
                            // twice.
                            goto end;
                        }
                    }

                    FormatText(line, "p");
                }

                end:

                if (line.Length == 0 || matches)
                {
                    provider.MustStartOnNewLine();
                }
                else
                {
                    provider.InsertWithTagsByName(" ", "p");
                }

            }

            if (node.NodeType == DocNodeTypes.Class)
            {
                provider.MustStartOnNewLine();
                provider.NewLine();
                provider.InsertWithTagsByName("An overview of the different methods and properties:", "p");
                provider.NewLine();
                provider.InsertClassMemberTable(node, BrowseTo);
            }

            // Sections say "See" and other nodes say "Defined in:", both followed by the file name
            // linked to the source.
            if (node.ContainingDocument != null)
            {
                provider.MustStartOnNewLine();
                provider.NewLine();
                // Create link to the original source / definition
                if (node.NodeType != DocNodeTypes.Section)
                    provider.InsertWithTagsByName("Defined in: ", "p", "bold");
                else
                    provider.InsertWithTagsByName("See ", "p", "bold");
                provider.InsertLink(Path.GetFileName(node.ContainingDocument.FileName), node.MakePointer(HyperlinkTypes.Sourcelink));
            }

            if (node.NodeType != DocNodeTypes.Section)
            {
                // Create line number link
                if (node.LineNumberRange.Start > 0)
                {
                    provider.InsertWithTagsByName(" on line ", "p");
                    provider.InsertLink(node.LineNumberRange.Start.ToString(),
                                             node.MakePointer(HyperlinkTypes.Sourcelink));
                }
                provider.InsertWithTagsByName(".", "p");
                if (hasParent)
                {
                    provider.NewLine();
                    provider.InsertWithTagsByName("Containing class: ", new string[] {"p", "bold"});
                    provider.InsertLink(parentName, node.Parent.MakePointer(HyperlinkTypes.DocLink));
                    provider.InsertWithTagsByName(".", "p");
                }
                if (node.ContainingDocument != null && !string.IsNullOrEmpty(node.ContainingDocument.Authors))
                {
                    // A comma-separated list; the leading space after each comma is trimmed. "A,
                    // B" gives "Authors: " followed by two lines.
                    string[] authorNames = node.ContainingDocument.Authors.Split(',');

                    provider.NewLine();
                    provider.NewLine();
                    provider.InsertWithTagsByName(authorNames.Length == 1 ? "Author:" : "Authors: ", "p", "bold");

                    foreach (string authorName in authorNames)
                    {
                        provider.NewLine();
                        provider.InsertWithTagsByName(authorName.TrimStart(), "p");
                    }
                }
            }
            else
            {
                provider.NewLine();
            }
        }
        
        /// <summary>
        /// Matches a whole line made of one word, or "See also", followed by a colon, for example
        /// "Parameters:" or "See also:".
        /// </summary>
        private Regex declarationRegex = new Regex(@"\G([\w]+|See\salso)\:$", RegexOptions.Compiled);

        /// <summary>
        /// Alternatives are tried left to right, so "**x**" is matched as bold before the
        /// single-star italic rule can take it.
        /// </summary>
        private Regex linkRegex = new Regex(@"\<(?<a>[^\>]*)\>|\*\*(?<b>[^\*]*)\*\*|\*(?<c>[^\*]*)\*|\`(?<d>[^\`]*)\`", RegexOptions.Compiled);


        /// <summary>
        /// Writes text with the given tags and splits out the inline markup spans, keeping the text
        /// between spans in the base tags.
        /// </summary>
        public void FormatText(string text, params string[] tagnames)
        {
            MatchCollection links = linkRegex.Matches(text);
            if (links.Count == 0)
            {
                provider.InsertWithTagsByName(text, tagnames);
            }
            else
            {
                int lastOffset = 0;
                foreach (Match match in links)
                {
                    if (match.Groups["a"].Success)
                    {
                        // For links only the inner capture is cut out, so the angle brackets stay
                        // as plain text: "see <Foo> now" gives "see <", a link "Foo", then ">
                        // now".
                        Capture capture = match.Groups["a"].Captures[0];
                        int startOffset = capture.Index;
                        int endOffset = startOffset + capture.Length;

                        provider.InsertWithTagsByName(text.Substring(lastOffset, startOffset - lastOffset), tagnames);
                        provider.InsertLink(capture.Value, capture.Value);

                        lastOffset = endOffset;
                    }
                    else if(match.Groups["b"].Success)
                    {
                        // ** bold text **
                        Group g = match.Groups["b"];
                        // For bold, italic and monospace the whole match is replaced, so the ** *
                        // ` markers are removed and only the group text is written with one extra
                        // tag.
                        int startOffset = match.Index;
                        int endOffset = startOffset + match.Length;

                        provider.InsertWithTagsByName(text.Substring(lastOffset, startOffset - lastOffset), tagnames);
                        provider.InsertWithTagsByName(g.Value, tagnames.Concat("bold".ToEnumerable()).ToArray());

                        lastOffset = endOffset;
                    }
                    else if (match.Groups["c"].Success)
                    {
                        // * italic text *
                        Group g = match.Groups["c"];
                        int startOffset = match.Index;
                        int endOffset = startOffset + match.Length;

                        provider.InsertWithTagsByName(text.Substring(lastOffset, startOffset - lastOffset), tagnames);
                        provider.InsertWithTagsByName(g.Value, tagnames.Concat("italic".ToEnumerable()).ToArray());

                        lastOffset = endOffset;
                    }
                    else if (match.Groups["d"].Success)
                    {
                        // `mono space text`
                        Group g = match.Groups["d"];
                        int startOffset = match.Index;
                        int endOffset = startOffset + match.Length;

                        provider.InsertWithTagsByName(text.Substring(lastOffset, startOffset - lastOffset), tagnames);
                        provider.InsertWithTagsByName(g.Value, tagnames.Concat("monospace".ToEnumerable()).ToArray());

                        lastOffset = endOffset;
                    }
                }
                // Writes whatever follows the last span; this is an empty string when the text
                // ends on a span.
                provider.InsertWithTagsByName(text.Substring(lastOffset, text.Length - lastOffset), tagnames);
            }
        }

        /// <summary>
        /// Peek returns -1 at the end of input, which ends the loop; each blank line is consumed
        /// with its line break.
        /// </summary>
        private void SkipEmptyLines(StringReader reader)
        {
            while (reader.Peek() == '\n' || reader.Peek() == '\r')
                reader.ReadLine();
        }


        /// <summary>
        /// Row type for the GTK node views: column 0 holds an icon name, 1 the display name, 2 the
        /// description and 3 the link target.
        /// </summary>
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
                // Node types other than these three leave stockIcon null, so no icon is shown for
                // them.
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
    }
}
