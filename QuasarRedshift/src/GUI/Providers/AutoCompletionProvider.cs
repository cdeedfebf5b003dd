/*
 * Watches key presses in a Mono.TextEditor and responds with editing aids: closing brackets and
 * quotes that are inserted automatically, completion lists for members, imports, directives and
 * directive attributes, and tooltips for functions and expressions. ProcessKey is the entry point
 * and routes each key to a helper. Most helpers read the caret's logical line through
 * PreprocessLine, parse it with PostFixExpressionParser, and infer types with a shared helper
 * compiler before filling and showing a single CodeCompletionWindow, which is created lazily.
 * Closing characters inserted automatically are recorded in autoInsertChars so that typing the
 * same character steps over them, and Caret_PositionChanged shifts or drops those records as the
 * caret moves. The program structure is requested through the GetProgramStructure event whenever a
 * path needs it, and one static field holds the single tooltip shared by all instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using Gtk;

using Mono.TextEditor;
using ICSharpCode.NRefactory.Editor;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.Expressions.ExpressionTree;
using Quasar.Redshift.Core;
using Quasar.Redshift.Reflection;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.TypeSystem;
using Quasar.Runtime;

using Range = Quasar.Compiler.Range;

namespace Quasar.Redshift.GUI.Providers
{
    /// <summary>
    ///     Auto-completion functionality. This provider handles key presses and opens a provider window accordingly.
    /// </summary>
    public class AutoCompletionProvider
    {
        #region Fields
        /// <summary>
        /// Editor whose caret, lines and text every completion and tooltip path reads and writes.
        /// </summary>
        protected TextEditor                    textEditor = null;
        /// <summary>
        /// May be null; AutoImportCompletion uses its file name to add the file's own folder to the
        /// import search directories.
        /// </summary>
        protected Document                      document = null;

        /// <summary>
        /// Created on first use by any completion method and then reused; each call moves, refills
        /// and shows the same window.
        /// </summary>
        protected CodeCompletionWindow          codeCompletionWindow = null;

        /// <summary>
        /// Raw user switch; the Enabled getter also folds in the editor's read-only state.
        /// </summary>
        protected bool                          enableAutoCompletion = true;

        /// <summary>
        /// Static, so one tooltip is shared across all provider instances, and showing a tooltip
        /// from one editor replaces another editor's tooltip.
        /// </summary>
        protected static SourceTooltipWindow    TooltipWindow = null;
        /// <summary>
        /// Caret location at the moment the current tooltip was shown; LocationHasChanged compares
        /// against it.
        /// </summary>
        protected DocumentLocation              TooltipWindowLocation;

        /// <summary>
        /// Closing characters placed by AutoInsert, each paired with the caret location right after
        /// its opening character; a typed closing character that matches an entry steps over it
        /// instead of adding a second one.
        /// </summary>
        protected HashSet<AutoInsertChars>      autoInsertChars = new HashSet<AutoInsertChars>();
        /// <summary>
        /// Caret location saved before an edit from ProcessKey or AutoInsert; Caret_PositionChanged
        /// uses it once to shift pending records and then clears it.
        /// </summary>
        protected DocumentLocation?             oldCaretPosition = null;
        /// <summary>
        /// Directive catalogue read from an embedded resource and queried by XPath for directive
        /// names and their attributes.
        /// </summary>
        protected XmlDocument                   directivesXmlDoc = null;

        /// <summary>
        /// Passed to the attribute-expression parser in AutoDirectiveAttributeCompletion and kept
        /// across calls.
        /// </summary>
        protected SymbolCache                   symbolCache = new SymbolCache();
        #endregion

        #region Objects, Events and Delegates
        /// <summary>
        /// The handler fills in the current program structure. The event is raised without a null
        /// check, so a subscriber must exist before any completion or tooltip method runs.
        /// </summary>
        public delegate void GetProgramStructureDelegate(out ProgramStructure source);
        public event GetProgramStructureDelegate GetProgramStructure;
        #endregion

        #region Constructors
        /// <summary>
        /// Subscribes to caret moves so that auto-inserted records follow edits, and loads the
        /// directive catalogue once; a missing or malformed resource throws here.
        /// </summary>
        public AutoCompletionProvider(TextEditor textEditor, Document document)
        {
            this.textEditor = textEditor;
            this.document = document;

            this.textEditor.Caret.PositionChanged += Caret_PositionChanged;

            directivesXmlDoc = new XmlDocument();
            directivesXmlDoc.LoadXml(ResourceManager.GetText(typeof(ResourceManager), "Quasar.Redshift.Resources.Directives.xml"));
        }
        #endregion

        #region Auto-completion
        /// <summary>
        /// Reads false whenever the document is read-only, whatever value was last set.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return enableAutoCompletion && !textEditor.Document.ReadOnly;
            }

            set
            {
                enableAutoCompletion = value;
            }
        }

        /// <summary>
        /// Called for each key press before the editor handles it. Setting args.RetVal to true
        /// marks the key as handled, so the editor does not insert the character and any text comes
        /// from the helpers. With Control held, only Ctrl+Space is acted on, and oldCaretPosition
        /// is refreshed only on the path without Control.
        /// </summary>
        public void ProcessKey(KeyPressEventArgs args)
        {
            if (!Enabled)
                return;

            // Any modifier state that contains the Control bit counts, even when other modifiers
            // are held as well.
            if ((args.Event.State & Gdk.ModifierType.ControlMask) > 0)
            {
                switch (args.Event.Key)
                {
                    case Gdk.Key.space:
                        ShowCodeCompletionWindow();
                        break;
                }
            }
            else
            {
                switch (args.Event.Key)
                {
                    case Gdk.Key.period:
                        // The dot has not been inserted yet, so the caret offset is where it will
                        // land; the list opens but the editor still types the dot itself.
                        AutoMemberCompletion(textEditor.Caret.Offset);
                        break;

                    case Gdk.Key.parenleft:
                        // '(' first tries the class list that follows the runtime 'new' function,
                        // which inserts its own pair. Otherwise a shown tooltip, or a parsable
                        // line with no selection, lets "()" be inserted when the rest of the line
                        // is only whitespace or closing brackets. Because && binds tighter than
                        // ||, a shown tooltip alone meets the condition.
                        if (ShowNewFunctionCompletionList())
                            args.RetVal = true;
                        else if (ShowTooltipInfo() || IsCurrentLineParsable() && IsSelectionEmpty())
                        {
                            if (IsAtEndOfLine())
                            {
                                AutoInsert("()");
                                args.RetVal = true;
                            }
                        }
                        break;

                    case Gdk.Key.parenright:
                        // Steps over a ')' that AutoInsert placed at exactly this caret location;
                        // the matching record is consumed.
                        if (CheckAutoInsertedBefore(')'))
                        {
                            MoveRight();
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.braceleft:
                        // Braces are paired only on a parsable line with no selection, and only
                        // where the caret is followed by nothing but whitespace or closing
                        // brackets.
                        if (IsCurrentLineParsable() && IsSelectionEmpty() && IsAtEndOfLine())
                        {
                            AutoInsert("{}");
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.braceright:
                        if (CheckAutoInsertedBefore('}'))
                        {
                            MoveRight();
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.bracketleft:
                        // Same conditions as for braces, applied to square brackets.
                        if (IsCurrentLineParsable() && IsSelectionEmpty() && IsAtEndOfLine())
                        {
                            AutoInsert("[]");
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.bracketright:
                        if (CheckAutoInsertedBefore(']'))
                        {
                            MoveRight();
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.quotedbl:
                        // A quote first closes a pending auto-inserted quote. Otherwise a new pair
                        // is inserted, and with the caret now between the quotes, import
                        // completion opens if the text reads as an import statement.
                        if (CheckAutoInsertedBefore('\"'))
                        {
                            MoveRight();
                            args.RetVal = true;
                        }
                        else if (IsCurrentLineParsable() && IsSelectionEmpty() && IsAtEndOfLine())
                        {
                            AutoInsert("\"\"");
                            AutoImportCompletion(textEditor.Caret.Offset);
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.exclam:
                        // The '!' is inserted here rather than by the editor, so directive
                        // completion sees it already on the line; a single character is not
                        // recorded for stepping over.
                        if (IsCurrentLineParsable() && IsSelectionEmpty())
                        {
                            AutoInsert("!");
                            AutoDirectiveCompletion(textEditor.Caret.Offset);
                            args.RetVal = true;
                        }
                        break;
                        
                    case Gdk.Key.space:
                        // The space is inserted manually for the same reason: directive-attribute
                        // completion examines the line with the space already present.
                        if (IsCurrentLineParsable() && IsSelectionEmpty() && IsAtEndOfLine())
                        {
                            AutoInsert(" ");
                            AutoDirectiveAttributeCompletion(textEditor.Caret.Offset);
                            args.RetVal = true;
                        }
                        break;

                    case Gdk.Key.Tab:
                    case Gdk.Key.ISO_Left_Tab:
                        // The 1-based column must be below the line length, so at least two
                        // characters follow the caret. For example, on "abc" with the caret after
                        // 'a' the column is 2 and Tab completes; after 'b' the column is 3 and it
                        // does not. A false result leaves Tab to the editor.
                        if (textEditor.Caret.Offset > 0 && textEditor.Caret.Column < textEditor.GetLine(textEditor.Caret.Line).Length && IsLetter(textEditor.GetTextAt(textEditor.Caret.Offset - 1, 1)[0]))
                            args.RetVal = PerformAutoCompletion();
                        break;

                    case Gdk.Key.Escape:
                        // Closes the shared tooltip but does not consume Escape.
                        HideTooltipWindow();
                        break;

                    case Gdk.Key.Return:
                        // On a line that starts with '%', which PreprocessLine treats as a comment
                        // start, Return continues the comment on a new line prefixed with "% ".
                        if (textEditor.Caret.Line < textEditor.LineCount && textEditor.GetLineText(textEditor.Caret.Line).StartsWith("%"))
                        {
                            textEditor.Document.Insert(textEditor.Caret.Offset, Environment.NewLine + "% ", AnchorMovementType.Default);
                            args.RetVal = true;
                        }
                        break;
                }
                // Saves the caret position after this key so the next position change can shift
                // pending records.
                oldCaretPosition = textEditor.Caret.Location;
            }
        }

        /// <summary>
        /// Inserts v at the caret. For a two-character pair, the caret steps back between the two
        /// characters and the closing one is recorded there. For example, inserting "()" at column
        /// 5 leaves the caret at column 6 with ')' recorded at column 6. Single characters are not
        /// recorded.
        /// </summary>
        private void AutoInsert(string v)
        {
            // Set before inserting, so the position change caused by the insertion shifts records
            // that already exist.
            oldCaretPosition = textEditor.Caret.Location;
            textEditor.InsertAtCaret(v);

            if (v.Length == 2)
            {
                --textEditor.Caret.Offset;
                autoInsertChars.Add(new AutoInsertChars() { ch = v[1], location = textEditor.Caret.Location });
            }
        }

        private bool CheckAutoInsertedBefore(char ch)
        {
            // Only a record for the same character at exactly the caret location matches, and it
            // is removed, so each inserted character can be stepped over only once.
            AutoInsertChars item = autoInsertChars.FirstOrDefault(p => p.ch == ch && p.location == textEditor.Caret.Location);
            if (item != null)
            {
                autoInsertChars.Remove(item);
                return true;
            }
            return false;
        }

        private void MoveRight()
        {
            // Moves past the closing character that is already there; the caller swallows the
            // typed key.
            ++textEditor.Caret.Offset;
        }

        /// <summary>
        /// Drops every record as soon as the caret is on a different line. After an announced edit,
        /// records at or right of the old column move by the column shift plus one. For example,
        /// old column 5 and new column 7 give diff 3, so a record at column 8 becomes 11. The saved
        /// position is then cleared.
        /// </summary>
        private void Caret_PositionChanged(object sender, DocumentLocationEventArgs e)
        {
            autoInsertChars.RemoveWhere(p => p.location.Line != e.Location.Line);
            if (oldCaretPosition.HasValue)
            {
                int diff = e.Location.Column - oldCaretPosition.Value.Column + 1;
                foreach (var item in autoInsertChars.Where(p => p.location.Column >= oldCaretPosition.Value.Column))
                    item.location = new DocumentLocation(e.Location.Line, item.location.Column + diff);
                oldCaretPosition = null;
            }
        }
        
        private bool IsAtEndOfLine()
        {
            // True when everything from the caret to the line end is whitespace, ')', ']' or '}';
            // Column is 1-based, hence the -1.
            return Regex.IsMatch(textEditor.GetLineText(textEditor.Caret.Line).Substring(textEditor.Caret.Column - 1), @"^(\s|\)|\]|\})*$");
        }

        #region Custom completion windows
        /// <summary>
        /// A mutable class, so Caret_PositionChanged can update location in place while the record
        /// stays in the HashSet. Equality is by reference, so two records for the same character
        /// and place can both be held.
        /// </summary>
        protected class AutoInsertChars
        {
            public char ch;
            public DocumentLocation location;
        }
        #endregion

        private static bool IsLetter(char p)
        {
            // Word characters for Tab completion: letters, digits and underscore.
            return char.IsLetterOrDigit(p) || p == '_';
        }

        private bool IsSelectionEmpty()
        {
            // No selection counts as empty, as does a selection of zero length.
            return textEditor.MainSelection == null || textEditor.MainSelection.Start == textEditor.MainSelection.End;
        }

        /// <summary>
        ///     Show a code completion window, if the caret is positioned in a proper context.
        /// </summary>
        public bool ShowCodeCompletionWindow(bool filterAccordingToInput = false, CodeCompletionWindow.Filters filters = CodeCompletionWindow.Filters.Default)
        {
            // DetectWord runs twice from the caret. The letter-only scan supplies filter1 and an
            // adjusted offset; the scan that also accepts dots supplies prefix and filter2. Member
            // access is handled first, then the import, directive and directive-attribute contexts
            // are tried in turn, and only then is the general list for the enclosing function or
            // program shown.
            int offset = textEditor.Caret.Offset, insertOffset = offset;
            if (!Enabled)
                return false;

            GtkExtensions.DetectWord(textEditor, ref offset, out string _, out string filter1, out string _, GtkExtensions.IsLetter);
            GtkExtensions.DetectWord(textEditor, ref insertOffset, out string prefix, out string filter2, out string _, GtkExtensions.IsLetterOrDot);

            // A prefix ending in '.' goes to member completion, with the letter-only word as the
            // entry to select.
            if (prefix.EndsWith("."))
                return AutoMemberCompletion(offset, filter1);

            /// check if auto completion is enabled inside the provided context-switch
            if (AutoImportCompletion(insertOffset, filter2) || AutoDirectiveCompletion(offset, filter1) || AutoDirectiveAttributeCompletion(offset, filter1))
                return true;

            /// do some deep diving into the program structure tree to get the userContext
            GetProgramStructure(out ProgramStructure programStructure);
            Cairo.Point cursorPos = GetCursorPos(offset);
            // Falls back to the whole program when the caret is inside no function.
            ICodeStructure userContext = GetCurrentFunctionContext(programStructure);
            if (userContext != null)
            {
                /// create a code completion window on demand
                if (codeCompletionWindow == null)
                {
                    codeCompletionWindow = new CodeCompletionWindow(this);
                }

                /// move to caret position
                codeCompletionWindow.Move(cursorPos.X, cursorPos.Y);
                codeCompletionWindow.TextEditor = textEditor;
                codeCompletionWindow.ParentWindow = textEditor.GdkWindow;
                // Insertion starts at the word start found by the letter-only scan, so choosing an
                // entry replaces the partly typed word.
                codeCompletionWindow.InsertOffset = offset;
                codeCompletionWindow.Fill(userContext, CodeCompletionWindow.ListTypes.Default, filters);
                // Selects the entry matching the typed word; the flag from PerformAutoCompletion
                // is passed through unchanged.
                codeCompletionWindow.NavigateTo(filter1, filterAccordingToInput);
                codeCompletionWindow.Show();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tab completion. If exactly one symbol visible in the current context starts with the
        /// word before the caret, only its missing characters are inserted; for example, with "len"
        /// typed and only "length" matching, "gth" is inserted. Zero or several matches open the
        /// completion window instead.
        /// </summary>
        public bool PerformAutoCompletion()
        {
            int offset = textEditor.Caret.Offset;
            if (!Enabled)
                return false;

            GtkExtensions.DetectWord(textEditor, ref offset, out string prefix, out string selection, out string _, GtkExtensions.IsLetter);

            if (prefix.EndsWith("."))
                return AutoMemberCompletion(offset, selection);

            GetProgramStructure(out ProgramStructure programStructure);

            // Count() and First() each enumerate this query again, including the context
            // inspection.
            IEnumerable<ICodeStructure> codeStructures = RedshiftCore.ReflectionServices.InspectContext(GetCurrentFunctionContext(programStructure)).Where(w => w.Name.StartsWith(selection));
            if (codeStructures.Count() == 1)
            {
                textEditor.InsertAtCaret(codeStructures.First().Name.Substring(selection.Length));
                return true;
            }
            return ShowCodeCompletionWindow(true);
        }

        private ICodeStructure GetCurrentFunctionContext(ProgramStructure programStructure)
        {
            // Searches the tree children-first for a Function node whose line range holds the
            // caret line and whose Program is this program rather than an import. Without a match,
            // the program itself becomes the context.
            ICodeStructure userContext = RedshiftCore.ReflectionServices.FindFirst(programStructure, SearchModes.ChildrenFirst, p => p.LineNumberRange.Contains(textEditor.Caret.Line) && p.Program == programStructure, p => p.Type == CodeStructureTypes.Function);
            return userContext ?? programStructure as ICodeStructure;
        }

        /// <summary>
        /// Builds the logical line the parsers use. A leading ":: " is dropped and offsetInLine
        /// shifts left by 3; lines ending in '_' are joined with the following ones, the underscore
        /// staying in the text; the text is cut at the first '%' outside double quotes and trailing
        /// whitespace is trimmed. Example: ":: a = 1 % note" with offsetInLine 10 yields "a = 1"
        /// and offsetInLine 7.
        /// </summary>
        private string PreprocessLine(int lineNumber, ref int offsetInLine)
        {
            string line = textEditor.GetLineText(lineNumber);
            var trimSequence = " \t\r\n".ToCharArray();

            if (line.StartsWith(":: "))
            {
                line = line.Substring(3);
                offsetInLine -= 3;
            }

            /**
             * The tool tip does not work in multi-line expressions - the first line has a trailing underscore.
             * This code fragment collects all substrings that are concatenated by underscores
            **/
            while (line.TrimEnd(trimSequence).EndsWith("_") && lineNumber < textEditor.LineCount)
            {
                ++lineNumber;
                line += textEditor.GetLineText(lineNumber);
            }

            /// Look for char sequences which indicate a comment beginning "%".
            /// Flag bIsString decides whether a comment beginning has to be handled or not.
            int commentIndex;
            // Each double quote flips bIsString, so a '%' inside a quoted string is kept; escaped
            // quotes get no special handling.
            bool bIsString = false;
            int p = -1;
            do
            {
                commentIndex = line.IndexOfAny(new char[] { '\"', '%' }, p + 1);

                if (commentIndex == -1)
                    break;

                switch (line[commentIndex])
                {
                    case '\"':
                        bIsString = !bIsString;
                        break;

                    case '%':
                        if (!bIsString)
                        {
                            line = line.Substring(0, commentIndex).TrimEnd(trimSequence);
                            
                            return line;
                        }
                        break;
                }
                p = commentIndex;
            } while (true);

            return line;
        }

        /// <summary>
        /// Tests whether the caret's logical line parses. If an operator from
        /// ExpressionCompiler.operatorList ends exactly at the caret, it is removed first, so a
        /// line whose last typed token is an operator can still parse. The first listed operator
        /// that matches is removed, so list order decides between operators that share an ending.
        /// Any parser exception gives false.
        /// </summary>
        private bool IsCurrentLineParsable()
        {
            int offset = textEditor.Caret.Offset;
            var loc = textEditor.Document.OffsetToLocation(offset);
            int offsetInLine = loc.Column - 1;

            /**
             * The tool tip does not work in multi-line expressions - the first line has a trailing underscore.
             * This code fragment collects all substrings that are concatenated by underscores
            **/
            string line = PreprocessLine(loc.Line, ref offsetInLine);

            foreach (string op in ExpressionCompiler.operatorList)
            {
                // Both bounds keep Substring inside the line: the operator must fit before the
                // caret, and the caret must not lie past the line end.
                if (offsetInLine - op.Length >= 0
                    && line.Length >= offsetInLine
                    && line.Substring((offsetInLine) - op.Length, op.Length) == op)
                {
                    line = line.Substring(0, (offsetInLine) - op.Length) + line.Substring((offsetInLine));
                    break;
                }
            }

            /// parse the line.
            var exprParser = new PostFixExpressionParser() { acceptInternalVars = false };
            try
            {
                PostFixExpression postfixExpr;
                Range[] _;
                exprParser.Parse(line, out postfixExpr, out _);
            }
            catch (Exception e)
            {
                /// the line cannot be evaluated. Return false
                return false;
            }
            return true;
        }

        /// <summary>
        /// Member list for the expression just before insertOffset. The logical line is cut at the
        /// caret and parsed, and a token ending just before the insert column is located; its index
        /// in charRanges is mapped to a node of the typed expression tree. Members of that node's
        /// data structure, plus reduction functions that take it as 'self', are listed. An
        /// exception or an empty list returns false and shows nothing.
        /// </summary>
        public bool AutoMemberCompletion(int insertOffset, string navigateTo = null)
        {
            if (!Enabled)
                return false;

            var position = textEditor.OffsetToLocation(insertOffset);
            int column = position.Column - 1;

            /**
             * The tool tip does not work in multi-line expressions - the first line has a trailing underscore.
             * This code fragment collects all substrings that are concatenated by underscores
            **/
            string line = PreprocessLine(position.Line, ref column);

            // Text after the caret is dropped; when the caret is at or past the line end, the line
            // is kept whole.
            int exprOffset = column <= line.Length ? column : column - 1;
            if (exprOffset < line.Length)
                line = line.Substring(0, exprOffset);



            /// parse the line.
            var exprParser = new PostFixExpressionParser() { acceptInternalVars = false };
            PostFixExpression postfixExpr;
            PostFixExpressionTypeInfo typeInfo;
            Range[] charRanges;
            var codeCompletionList = new List<Tuple<ICodeStructure, string>>();
            try
            {
                exprParser.Parse(line, out postfixExpr, out charRanges);

                // Looks for a token ending at the character just before the insert column.
                int i = Array.FindIndex(charRanges, range => range.End == column-1);

                // A caret beyond every token selects the last one.
                if (i < 0 && column >= charRanges.Max(range => range.End))
                {
                    i = charRanges.Length - 1;
                }

                // Otherwise scans up to ten columns leftward from the caret column itself; for
                // column 12, ends 12, 11 and so on down to 3 are tried.
                int j = 0;
                while (i < 0 && j < 10)
                {
                    i = Array.FindIndex(charRanges, range => range.End == column - j);
                    j++;
                }

                if (i < 0)
                {
                    return false;
                }

                GetProgramStructure(out ProgramStructure programStructure);
                ICodeStructure userContext = GetCurrentFunctionContext(programStructure);
            
                if (userContext == null)
                    return false;

                typeInfo = new PostFixExpressionTypeInfo(postfixExpr);
                // Loads the helper compiler with the variables visible in userContext before type
                // inference, so identifiers in the line get their declared types; inference
                // depends on this order.
                HelperCompiler.SynchronizeContext(RedshiftCore.ReflectionServices.GetVariablesForContext(userContext));
                HelperCompiler.TypeInferenceForExpression(postfixExpr, typeInfo);

                // This resolver marks every type name as non-local and Unspecified, so only the
                // types inferred above count.
                ExpressionTreeNode rootNode = ExpressionTree.Build(postfixExpr, typeInfo, (string typeName, TypeResolverFlags flags, out bool isLocal) =>
                {
                    isLocal = false;
                    return QTypeInfo.Unspecified;
                }, new TypeCache());

                ExpressionTreeNode selectedNode = null;

                // Maps the token index to a node by counting nodes parent-first. An associative
                // operator node counts as children.Length - 1 symbols; for example, a '+' with
                // three operands advances the counter by 2. When the counter equals i, that node
                // is taken and the visitor returns false.
                int symbolCounter = 0;
                rootNode.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
                {
                    if (symbolCounter == i && selectedNode == null)
                    {
                        selectedNode = node;
                        return false;
                    }
                    if (node.symbol.IsAssociativeOperator())
                        symbolCounter += node.children.Length - 1;
                    else ++symbolCounter;
                    return true;
                });

                // When the chosen node is an argument of a function or member-function call and no
                // entry was requested, that function's name becomes the entry to select.
                if (navigateTo == null && selectedNode.parent != null)
                {
                    /// check if member function is called
                    if (selectedNode.parent.symbol.type == SymbolTypes.Function || selectedNode.parent.symbol.type == SymbolTypes.MemberFunction)
                        navigateTo = (string)selectedNode.parent.symbol.value;
                }

                if (selectedNode == null)
                    return false;

                QTypeInfo entry = selectedNode.TypeInfo;
                if (entry == null)
                    return false;
                        
                DataStructure dataStructureRef;
                // Members come from the data structure named by the node's object type or, for
                // enums, by the enum type name; each lookup starts with a fresh set of visited
                // imports.
                if (entry.GetTypedObjectInfo() != null)
                {
                    if (programStructure.FindDataStructureByName(entry.GetTypedObjectInfo().name, out dataStructureRef, new HashSet<ModuleImport>()))
                    {
                        codeCompletionList.AddRange(CodeCompletionWindow.ListCodeStructure(dataStructureRef));
                    }
                }
                else if (entry is EnumTypeInfo)
                {
                    if (programStructure.FindDataStructureByName(((EnumTypeInfo)entry).name, out dataStructureRef, new HashSet<ModuleImport>()))
                    {
                        codeCompletionList.AddRange(CodeCompletionWindow.ListCodeStructure(dataStructureRef));
                    }
                }

                /// list also all functions that do reductions on the current type entry
                codeCompletionList.AddRange(ListReductionMethods(userContext, entry));

                if (codeCompletionList.Count == 0)
                    return false;
            }
            catch (Exception e)
            {
                return false;
            }

            Cairo.Point cursorPos = GetCursorPos(insertOffset);

            /// create a code completion window on demand
            if (codeCompletionWindow == null)
            {
                codeCompletionWindow = new CodeCompletionWindow(this);
            }

            /// move to caret position
            codeCompletionWindow.Move(cursorPos.X, cursorPos.Y);
            codeCompletionWindow.TextEditor = textEditor;
            codeCompletionWindow.ParentWindow = textEditor.GdkWindow;
            // One past insertOffset, because the '.' typed by the user lands at insertOffset and
            // chosen members go after it.
            codeCompletionWindow.InsertOffset = insertOffset+1;
            codeCompletionWindow.Fill(codeCompletionList, null, CodeCompletionWindow.ListTypes.Default);
            codeCompletionWindow.NavigateTo(navigateTo ?? string.Empty);
            codeCompletionWindow.Show();
            return true;
        }

        /// <summary>
        /// Walks from the context up through every parent and yields each Reduction child whose
        /// search expression is a Function call with more than one child, the first child being a
        /// variable named "self" whose type complies with typeInfo. Being an iterator, it runs only
        /// when enumerated, which AddRange does inside the caller's try block.
        /// </summary>
        IEnumerable<Tuple<ICodeStructure, string>> ListReductionMethods(ICodeStructure context, QTypeInfo typeInfo)
        {
            ICodeStructure current = context;
            while (current != null)
            {
                foreach (Reduction node in current.Children.OfType<Reduction>())
                {
                    if (node.SearchExpr.symbol.type == SymbolTypes.Function &&
                        node.SearchExpr.children.Length > 1 &&
                        node.SearchExpr.children[0].symbol.type == SymbolTypes.Variable &&
                        node.SearchExpr.children[0].GetVariableName() == "self" &&
                        node.SearchExpr.children[0].TypeInfo.SpecificationMatches(typeInfo) == TypeComparisonResult.Comply)
                    {
                        yield return new Tuple<ICodeStructure, string>(node, node.SearchExpr.GetVariableName());
                    }
                }
                current = current.Parent;
            }
        }



        /// <summary>
        /// Lists importable modules when the text before the caret is optional whitespace,
        /// "import", whitespace and an opening quote. Candidates are the configured default
        /// libraries plus files with the listed extensions found in the runtime module folders and
        /// in the document's folder; for an untitled document, the directory browser's folder is
        /// used instead.
        /// </summary>
        public bool AutoImportCompletion(int insertOffset, string navigateTo = null)
        {
            var position = textEditor.OffsetToLocation(insertOffset);
            int column = position.Column - 1;

            /**
             * The tool tip does not work in multi-line expressions - the first line has a trailing underscore.
             * This code fragment collects all substrings that are concatenated by underscores
            **/
            string line = PreprocessLine(position.Line, ref column);

            if (!Enabled || column > line.Length)
                return false;

            // \G anchors at the start of the substring and $ at the caret, so nothing may follow
            // the quote before the caret.
            if (!Regex.IsMatch(line.Substring(0, column), @"\G\s*(import)\s+\""$"))
                return false;

            DataStructure allStructs = DataStructure.Empty;

            ScalarTypes scalarType = Quasar.Redshift.Core.RedshiftCore.Debugger.ScalarType;
            // The native library extension is looked up for ScalarTypes.Any and used as one of the
            // file patterns.
            string nativeDllExt = RuntimeSystem.GetNativeDllExtension(ScalarTypes.Any);

            List<string> dirs = new List<string>(RuntimeSystem.EnumModuleDirs());
            List<string> filenames = new List<string>();

            if (document != null && !document.IsUntitled)
                dirs.Add(Path.GetDirectoryName(document.Filename));
            else if (!dirs.Contains(RedshiftCore.DirectoryBrowser.Directory))
                dirs.Add(RedshiftCore.DirectoryBrowser.Directory);

            // Configured default libraries are added by name as written, ahead of any scanned
            // files.
            filenames.AddRange(ConfigurationSystem.Redshift["DEFAULT_IMPORTED_LIBRARIES"].ToString().Split(';'));

            foreach (string dirname in dirs)
            {
                // Relative module folders are resolved against the runtime base directory; folders
                // that do not exist are skipped.
                string dir = Path.IsPathRooted(dirname) ? dirname : Path.Combine(RuntimeSystem.BaseDirectory, dirname);

                if (Directory.Exists(dir))
                {
                    filenames.AddRange(Directory.GetFiles(dir, "*.q"));
                    filenames.AddRange(Directory.GetFiles(dir, "*.qlib"));
                    filenames.AddRange(Directory.GetFiles(dir, "*.dll"));
                    filenames.AddRange(Directory.GetFiles(dir, "*.cpp"));
                    filenames.AddRange(Directory.GetFiles(dir, "*.cu"));
                    filenames.AddRange(Directory.GetFiles(dir, "*" + nativeDllExt));
                }
            }

            // Repeated strings are removed before one ModuleImport entry is made per name.
            foreach (string name in filenames.Distinct())
            {
                allStructs.Children.Add(new ModuleImport(allStructs, name, false));
            }

            Cairo.Point cursorPos = GetCursorPos(insertOffset);

            /// create a code completion window on demand
            if (codeCompletionWindow == null)
            {
                codeCompletionWindow = new CodeCompletionWindow(this);
            }

            /// move to caret position
            codeCompletionWindow.Move(cursorPos.X, cursorPos.Y);
            codeCompletionWindow.TextEditor = textEditor;
            codeCompletionWindow.ParentWindow = textEditor.GdkWindow;
            codeCompletionWindow.InsertOffset = insertOffset;
            codeCompletionWindow.Fill(allStructs, CodeCompletionWindow.ListTypes.ImportList);
            codeCompletionWindow.NavigateTo(navigateTo ?? string.Empty);
            codeCompletionWindow.Show();
            return true;
        }

        /// <summary>
        /// Lists every directive in the catalogue when the caret line up to the caret, trimmed of
        /// spaces and tabs, is exactly "!" or "{!", which is the state right after ProcessKey
        /// inserts '!'. The caret line is read directly; insertOffset only places the window and
        /// sets where insertion starts.
        /// </summary>
        public bool AutoDirectiveCompletion(int insertOffset, string navigateTo = null)
        {
            string lineStr = textEditor.GetLineText(textEditor.Caret.Line).Substring(0, textEditor.Caret.Column - 1).Trim(new char[] { '\t', ' ' });

            if (lineStr != "!" && lineStr != "{!")
                return false;

            DataStructure allStructs = DataStructure.Empty;
            // Each directive element under quasar/directives becomes a Macro entry whose comment
            // is the text of its desc child, if there is one.
            var properties = directivesXmlDoc.SelectNodes("quasar/directives/directive");
            foreach (XmlElement node in properties)
            {
                string name = node.GetAttribute("name");
                string comment = node.SelectSingleNode("desc") != null ? node.SelectSingleNode("desc").InnerText : null;

                allStructs.Children.Add(new Macro(null, allStructs, default(LineNumberRange), new Computations.MacroDescriptor(name)) { UserComment = comment });
            }

            Cairo.Point cursorPos = GetCursorPos(insertOffset);

            /// create a code completion window on demand
            if (codeCompletionWindow == null)
            {
                codeCompletionWindow = new CodeCompletionWindow(this);
            }

            /// move to caret position
            codeCompletionWindow.Move(cursorPos.X, cursorPos.Y);
            codeCompletionWindow.TextEditor = textEditor;
            codeCompletionWindow.ParentWindow = textEditor.GdkWindow;
            codeCompletionWindow.InsertOffset = insertOffset;
            codeCompletionWindow.Fill(allStructs, CodeCompletionWindow.ListTypes.MacroList);
            codeCompletionWindow.NavigateTo(navigateTo ?? string.Empty);
            codeCompletionWindow.Show();
            return true;
        }

        /// <summary>
        /// Lists the attributes of the directive written on the current line. After leading blanks,
        /// the line must start with '!' or be wrapped as "{!...}". That text is parsed as an
        /// attribute expression, and the value of its last symbol is used as the directive name in
        /// the catalogue lookup. An unknown name still opens the window, with no entries, and
        /// returns true.
        /// </summary>
        public bool AutoDirectiveAttributeCompletion(int insertOffset, string navigateTo = null)
        {
            var position = textEditor.OffsetToLocation(insertOffset);
            int column = position.Column - 1;

            /**
             * The tool tip does not work in multi-line expressions - the first line has a trailing underscore.
             * This code fragment collects all substrings that are concatenated by underscores
            **/
            string line = PreprocessLine(position.Line, ref column);
            // Keeps column in step with the text removed by the trim.
            column -= LeftTrimWhitespace(ref line);

            if (line.StartsWith("!"))
            {
                line = line.Substring(1);
                column--;
            }
            else if (line.StartsWith("{!") && line.EndsWith("}"))
            {
                // Removes "{!" and the final '}'; for example, "{!x}" becomes "x".
                line = line.Substring(2, line.Length - 3);
                column--;
            }
            else
                 return false;

            Compiler.Compiler.ParseAttributeExpression(line, symbolCache, out PostFixExpression expr, out Range[] _, true);

            // Requires at least one parsed symbol; the last one's value is cast to string as the
            // directive name.
            string directiveName = (string)expr.symbols.Last().value;

            DataStructure directiveAttrs = DataStructure.Empty;
            // The name is placed inside a double-quoted XPath literal to pick that directive's
            // attr elements.
            var properties = directivesXmlDoc.SelectNodes($"quasar/directives/directive[@name=\"{directiveName}\"]/attr");
            foreach (XmlElement node in properties)
            {
                string name = node.GetAttribute("name");

                // Unlike directives, attribute descriptions come from a desc attribute, not a
                // child element.
                string comment = node.GetAttribute("desc");

                directiveAttrs.Children.Add(new Macro(null, directiveAttrs, default(LineNumberRange), new Computations.MacroDescriptor(name)) { UserComment = comment });
            }

            Cairo.Point cursorPos = GetCursorPos(insertOffset);

            /// create a code completion window on demand
            if (codeCompletionWindow == null)
            {
                codeCompletionWindow = new CodeCompletionWindow(this);
            }

            /// move to caret position
            codeCompletionWindow.Move(cursorPos.X, cursorPos.Y);
            codeCompletionWindow.TextEditor = textEditor;
            codeCompletionWindow.ParentWindow = textEditor.GdkWindow;
            codeCompletionWindow.InsertOffset = insertOffset;
            codeCompletionWindow.Fill(directiveAttrs, CodeCompletionWindow.ListTypes.MacroList);
            codeCompletionWindow.NavigateTo(navigateTo ?? string.Empty);
            codeCompletionWindow.Show();
            return true;
        }

        /// <summary>
        /// Removes leading spaces and tabs only and returns how many were removed; a tab followed
        /// by two spaces before "!x" gives 3.
        /// </summary>
        private static int LeftTrimWhitespace(ref string line)
        {
            int direktive = 0;
            while (direktive < line.Length && (line[direktive] == ' ' || line[direktive] == '\t'))
                direktive++;
            line = line.Substring(direktive);
            return direktive;
        }

        /// <summary>
        /// Turns a document offset into screen coordinates: the editor-relative point of that
        /// location plus the origin of the editor's window, moved down one line height so popups
        /// sit below the text. Without a GdkWindow the origin counts as 0,0, and the line height is
        /// taken from the caret line.
        /// </summary>
        private Cairo.Point GetCursorPos(int insertOffset)
        {
            /// get current cursor position in pixel
            Cairo.Point cursorPos = textEditor.LocationToPoint(textEditor.OffsetToLocation(insertOffset));

            /// get window's origin
            int x = 0, y = 0;
            var window = textEditor.GdkWindow;
            if (window != null)
                window.GetOrigin(out x, out y);

            /// transform local cursor position to global cursor position
            cursorPos.X += x;
            cursorPos.Y += y + (int)textEditor.GetLineHeight(textEditor.Caret.Line);
            return cursorPos;
        }

        /// <summary>
        ///     Shows a code completion with all given types.
        /// </summary>
        public bool ShowNewFunctionCompletionList()
        {
            // Handles '(' typed after the runtime's 'new' function. The logical line is parsed and
            // the token at or before the caret is found; if it is a variable naming the 'new'
            // function whose parent is Quasar.Runtime.dll, "()" is inserted, the caret moves
            // between the parentheses and the class list opens. Every other case, including parse
            // errors, returns false and leaves the text unchanged.
            var position = textEditor.Caret.Location;
            int insertOffset = textEditor.Caret.Offset;

            var column = position.Column - 1;
            string line = PreprocessLine(textEditor.Caret.Line, ref column);

            /// parse the line.
            var exprParser = new PostFixExpressionParser() { acceptInternalVars = false };

            GetProgramStructure(out ProgramStructure programStructure);

            try
            {
                PostFixExpression postfixExpr;
                Range[] charRanges;
                exprParser.Parse(line, out postfixExpr, out charRanges);

                // Index of the token at or left of the caret, adjusted for a trailing comma.
                int i = BacktrackLocation(line, charRanges, column);
                if (i < 0)
                    return false;

                ICodeStructure userContext = GetCurrentFunctionContext(programStructure);
                if (userContext == null)
                    return false;

                PostFixExpressionTypeInfo typeInfo = new PostFixExpressionTypeInfo(postfixExpr);
                HelperCompiler.SynchronizeContext(RedshiftCore.ReflectionServices.GetVariablesForContext(userContext));
                HelperCompiler.TypeInferenceForExpression(postfixExpr, typeInfo);

                // The index found in charRanges is used directly as an index into the postfix
                // symbols.
                Symbol function = postfixExpr.symbols[i];

                Cairo.Point cursorPos = GetCursorPos(insertOffset);

                FunctionStructure function_structure;
                /// location at "new" ?
                if (function.type == SymbolTypes.Variable
                    && programStructure.FindFunctionByName((Computations.QFunctionKey)(string)function.value, out function_structure, new HashSet<ModuleImport>(), true, true)
                    && function_structure.Name == "new"
                    && function_structure.Parent.Name == "Quasar.Runtime.dll")
                {
                    textEditor.InsertAtCaret("()");
                    --textEditor.Caret.Offset;
                    return ShowCodeCompletionWindow(false, CodeCompletionWindow.Filters.Classes);                    
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return false;
        }


        /// <summary>
        /// Shows information about the symbol at or before the caret. A function or variable name
        /// with one FunctionStructure overload gets a function tooltip; with any other overloads it
        /// gets an overload tooltip. Otherwise the expression tree is built with the context's type
        /// resolver, and the node for the symbol is shown in an expression tooltip. Returns false
        /// when the open tooltip already shows the same function, overload set or node.
        /// </summary>
        public bool ShowTooltipInfo()
        {
            var position = textEditor.Caret.Location;
            int insertOffset = textEditor.Caret.Offset;

            var column = position.Column - 1;
            string line = PreprocessLine(textEditor.Caret.Line, ref column);

            /// parse the line.
            var exprParser = new PostFixExpressionParser() { acceptInternalVars = false };

            GetProgramStructure(out ProgramStructure programStructure);

            try
            {
                PostFixExpression postfixExpr;
                Range[] charRanges;
                exprParser.Parse(line, out postfixExpr, out charRanges);

                int i = BacktrackLocation(line, charRanges, column);
                if (i < 0)
                    return false;

                ICodeStructure userContext = GetCurrentFunctionContext(programStructure);

                if (userContext == null)
                    return false;

                PostFixExpressionTypeInfo typeInfo = new PostFixExpressionTypeInfo(postfixExpr);
                HelperCompiler.SynchronizeContext(RedshiftCore.ReflectionServices.GetVariablesForContext(userContext));
                HelperCompiler.TypeInferenceForExpression(postfixExpr, typeInfo);

                Symbol function = postfixExpr.symbols[i];

                Cairo.Point cursorPos = GetCursorPos(insertOffset);

                /// overload function found?
                switch (function.type)
                {
                    case SymbolTypes.Function:
                    case SymbolTypes.Variable:
                        HashSet<ICodeStructure> overloads = new HashSet<ICodeStructure>();
                        if (programStructure.FindFunctionOverloadsByName((Computations.QFunctionKey)(string)function.value, overloads, new HashSet<ModuleImport>(), false))
                        {
                            if (overloads.Count == 1)
                            {
                                // A single overload that is not a FunctionStructure falls through
                                // to the overload window below.
                                if (overloads.SingleOrDefault() is FunctionStructure function_ref)
                                {
                                    // An open tooltip of the same kind is reused and moved; a
                                    // tooltip of another kind is destroyed first.
                                    FunctionTooltipWindow currentTooltip = TooltipWindow as FunctionTooltipWindow;
                                    if (TooltipWindow != null)
                                    {
                                        if (currentTooltip != null && currentTooltip.function == function_ref)
                                            return false;
                                        if (currentTooltip == null)
                                            HideTooltipWindow();
                                    }

                                    var tooltip = currentTooltip ?? new FunctionTooltipWindow(function_ref);
                                    tooltip.Move(cursorPos.X, cursorPos.Y);
                                    tooltip.ParentWindow = textEditor.GdkWindow;
                                    tooltip.ShowAll();
                                    TooltipWindow = tooltip;
                                    TooltipWindowLocation = position;
                                    return true;
                                }
                            }
                            if (overloads.Count > 0)
                            {
                                FunctionOverloadTooltipWindow currentTooltip = TooltipWindow as FunctionOverloadTooltipWindow;
                                if (TooltipWindow != null)
                                {
                                    // Reuse requires the same overloads in the same enumeration
                                    // order.
                                    if (currentTooltip != null && currentTooltip.overloads.SequenceEqual(overloads))
                                            return false;
                                    if (currentTooltip == null)
                                        HideTooltipWindow();
                                }

                                var tooltip = currentTooltip ?? new FunctionOverloadTooltipWindow(overloads.ToList());
                                tooltip.Move(cursorPos.X, cursorPos.Y);
                                tooltip.ParentWindow = textEditor.GdkWindow;
                                tooltip.ShowAll();
                                TooltipWindow = tooltip;
                                TooltipWindowLocation = position;
                                return true;
                            }
                        }
                                // A name with no overloads found falls through to the expression
                                // tooltip.
                                break;
                }
                ExpressionTreeNode rootNode = ExpressionTree.Build(postfixExpr, typeInfo, RedshiftCore.ReflectionServices.GetTypeResolverForContext(userContext), new TypeCache());
                // Calls are matched by name as a member function or member reference; any other
                // symbol is matched by reference identity with the parsed symbol.
                ExpressionTreeNode target = function.type == SymbolTypes.Function || function.type == SymbolTypes.MemberFunction ? rootNode.Find(p => p.IsMemberFunction((string)function.value) || p.IsMemberReference((string)function.value)).FirstOrDefault() : rootNode.Find(p => object.ReferenceEquals(p.symbol, function)).FirstOrDefault();

                if (target != null)
                {
                    // The tooltip gets a deep copy, so the metadata added below stays off the
                    // freshly built tree. For a child, the parent is copied and the child at the
                    // same index taken, so the node keeps its surrounding call.
                    if (target.parent == null)
                        target = target.DeepCopy();
                    else
                    {
                        var index = Array.IndexOf(target.parent.children, target);
                        target = target.parent.DeepCopy().children[index];
                    }

                    if (target.metadata == null)
                        target.metadata = new Dictionary<string, object>();
                    // Attaches the program structure to the copied node under the key "program".
                    target.metadata["program"] = programStructure;

                    ExpressionTooltipWindow currentTooltip = TooltipWindow as ExpressionTooltipWindow;
                    if (TooltipWindow != null)
                    {
                        // While a tooltip is open, the new one appears at the old window's screen
                        // origin rather than below the caret.
                        if (currentTooltip != null && currentTooltip.Node.Equals(target))
                            return false;
                        int x, y;
                        TooltipWindow.GdkWindow.GetOrigin(out x, out y);

                        if (currentTooltip == null)
                            HideTooltipWindow();

                        cursorPos = new Cairo.Point(x, y);
                    }

                    if (currentTooltip == null)
                        currentTooltip = new ExpressionTooltipWindow(target, position.Line);
                    else
                        currentTooltip.Node = target;
                    
                    currentTooltip.Move(cursorPos.X, cursorPos.Y);
                    currentTooltip.ParentWindow = textEditor.GdkWindow;
                    currentTooltip.ShowAll();
                    TooltipWindow = currentTooltip;
                    TooltipWindowLocation = position;
                    return true;
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Walks left from cursorPos one column per step and returns the index of the first token
        /// whose range contains that column; column 0 is never examined, and -1 means nothing was
        /// found. Columns at or past the line end are only tested against charRanges. If a comma
        /// was passed and no non-blank character was passed on earlier steps, the index is raised
        /// by one to point at the token after the comma.
        /// </summary>
        private int BacktrackLocation(string line, Range[] charRanges, int cursorPos)
        {
            bool commaFound = false, charFound = false, previousCharFound = false;
            for (int i = 0; i < cursorPos; ++i)
            {
                if (cursorPos - i < line.Length)
                {
                    if (line[cursorPos - i] == ',')
                        commaFound = true;
                    else if (!Char.IsWhiteSpace(line[cursorPos - i]))
                        charFound = true;
                }
                int index = Array.FindIndex(charRanges, range =>
                {
                    return range.Contains(cursorPos - i);
                });

                if (index >= 0)
                {
                    return index + (commaFound && !previousCharFound ? 1 : 0);
                }
                previousCharFound |= charFound;
            }
            return -1;
        }
        

        

        

        /// <summary>
        /// Shows msg in a label tooltip below the caret. An open label tooltip is reused by
        /// changing its text; a tooltip of any other kind is destroyed.
        /// </summary>
        public void ShowTooltipLabel(string msg)
        {
            Cairo.Point cursorPos = GetCursorPos(textEditor.Caret.Offset);

            LabelTooltipWindow currentTooltip = TooltipWindow as LabelTooltipWindow;
            if (currentTooltip == null)
            {
                currentTooltip = new LabelTooltipWindow(msg);
                HideTooltipWindow();
            }
            else
            {
                currentTooltip.Text = msg;
            }

            currentTooltip.Move(cursorPos.X, cursorPos.Y);
            currentTooltip.ParentWindow = textEditor.GdkWindow;
            currentTooltip.ShowAll();
            TooltipWindow = currentTooltip;
            TooltipWindowLocation = textEditor.Caret.Location;
        }


        /// <summary>
        /// Destroys whatever tooltip is open, then shows window below the caret and stores it as
        /// the shared tooltip with the caret location.
        /// </summary>
        public void ShowTooltipWindow(SourceTooltipWindow window)
        {
            Cairo.Point cursorPos = GetCursorPos(textEditor.Caret.Offset);
            HideTooltipWindow();

            window.Move(cursorPos.X, cursorPos.Y);
            window.ParentWindow = textEditor.GdkWindow;
            window.ShowAll();
            TooltipWindow = window;
            TooltipWindowLocation = textEditor.Caret.Location;
        }


        /// <summary>
        /// Destroys and forgets the shared tooltip; with none open it does nothing.
        /// </summary>
        public void HideTooltipWindow()
        {
            if (TooltipWindow != null)
            {
                TooltipWindow.Destroy();
                TooltipWindow = null;
            }
        }

        public bool LocationHasChanged(DocumentLocation location)
        {
            // Compares against the location saved when the last tooltip was shown.
            return !location.Equals(TooltipWindowLocation);
        }

        /// <summary>
        /// Held weakly, so the garbage collector may reclaim the helper compiler between uses and
        /// the property then builds a fresh one. Callers therefore synchronise the variable context
        /// right before each type inference.
        /// </summary>
        protected static System.WeakReference<Compiler.Compiler> helperCompiler = null;
        /// <summary>
        /// Returns the live helper compiler, or creates one with a new type environment,
        /// diagnostics written to the console and phase two initialised.
        /// </summary>
        private static Compiler.Compiler HelperCompiler
        {
            get
            {
                Compiler.Compiler compiler = null;
                if (helperCompiler != null && helperCompiler.TryGetTarget(out compiler))
                    return compiler;

                compiler = new Compiler.Compiler(new CompilerSettings() { typeEnvironment = new TypeEnvironment() }, Console.Out);
                compiler.InitializePhaseTwo();

                helperCompiler = new System.WeakReference<Compiler.Compiler>(compiler);
                return compiler;
            }
        }

        /// <summary>
        /// Parses and type-checks one document line. A leading ":: " becomes three spaces instead
        /// of being removed, so the character ranges still match editor columns. The function
        /// context is taken from the caret line, not from documentLine. Returns false if parsing or
        /// inference throws, or if no context is found.
        /// </summary>
        public bool CompileDocumentLine(DocumentLine documentLine, ProgramStructure programStructure, out PostFixExpression postfixExpr, out PostFixExpressionTypeInfo postfixExprTypeInfo, out Range[] charRanges)
        {
            postfixExpr = null;
            postfixExprTypeInfo = null;
            charRanges = null;

            try
            {
                var exprParser = new PostFixExpressionParser() { acceptInternalVars = false };
                string line = textEditor.GetLineText(documentLine.LineNumber);

                if (line.StartsWith(":: "))
                    line = new string(' ', ":: ".Length) + line.Substring(":: ".Length);

                exprParser.Parse(line, out postfixExpr, out charRanges);
            }
            catch (Exception e)
            {
                return false;
            }

            ICodeStructure userContext = GetCurrentFunctionContext(programStructure);
            if (userContext == null)
                return false;

            postfixExprTypeInfo = new PostFixExpressionTypeInfo(postfixExpr);
            HelperCompiler.SynchronizeContext(RedshiftCore.ReflectionServices.GetVariablesForContext(userContext));
            try
            {
                HelperCompiler.TypeInferenceForExpression(postfixExpr, postfixExprTypeInfo);
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        public bool IsTooltipActive()
        {
            // True only for function and expression tooltips; label and overload tooltips do not
            // count.
            return TooltipWindow != null && (TooltipWindow is FunctionTooltipWindow || TooltipWindow is ExpressionTooltipWindow);
        }
        #endregion
    }
}
