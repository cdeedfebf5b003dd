/*
 * Shows a modal popup listing completion candidates for a text editor: symbols gathered from a
 * code structure and its enclosing scopes, plus language keywords. Fill gathers candidates from a
 * lazy source, keeps those that pass Filter, then sorts and deduplicates them into sourceNodeList.
 * QuickUpdate copies that list, optionally narrowed by the typed text, into actualNodeList and the
 * NodeView. While the popup is open, its key handler edits the document directly, and Enter, Tab
 * or a double click replace the word with the selected node's insertedText. TextEditor and
 * InsertOffset must be set before typing.
 */
using System;
using System.Collections.Generic;
using Gdk;
using Gtk;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Providers;
using Quasar.Redshift.Reflection;
using Pango;
using Quasar.TypeSystem;
using System.Text;
using System.Linq;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI
{
    public class CodeCompletionWindow : Gtk.Window
    {
        /// <summary>
        /// Shows actualNodeList, in the same order, so a row index from NavigateTo maps straight to
        /// a tree row.
        /// </summary>
        protected Gtk.NodeView list;
        protected VBox vbox;
        protected Toolbar toolbar;
        protected ScrolledWindow sw;
        /// <summary>
        /// Candidates from the last Fill, sorted by SymbolNode.CompareTo and deduplicated by
        /// nameMarkup; keyboard narrowing never changes it.
        /// </summary>
        protected List<SymbolNode> sourceNodeList = new List<SymbolNode>();
        /// <summary>
        /// Rows currently displayed: a copy of sourceNodeList or an order-preserving subset of it,
        /// so it stays sorted for the binary search in NavigateTo.
        /// </summary>
        protected List<SymbolNode> actualNodeList = new List<SymbolNode>();
        /// <summary>
        /// Set by Show and read by the focus-out handler to ignore focus loss during the first 0.2
        /// seconds.
        /// </summary>
        protected DateTime displayTime;

        protected ICodeStructure codeStructure;
        /// <summary>
        /// The word typed so far after InsertOffset; SendKeystroke and RemoveKeyStroke edit it and
        /// mirror it into the document.
        /// </summary>
        protected String text;

        #region Filters and data sources
        /// <summary>
        /// Bit flags for the toolbar toggles. Default (0) and Keep are not toggles: Fill reads
        /// Default as "restore lastState" and Keep as "leave the toggles alone", and the FilterMask
        /// getter never returns Keep.
        /// </summary>
        [Flags]
        public enum Filters
        {
            Default     = 0x0,
            Variables   = 0x1,
            Functions   = 0x2,
            Keywords    = 0x4,
            Classes     = 0x8,
            Reductions  = 0x10,
            Keep        = 0x100
        }

        /// <summary>
        /// When true, QuickUpdate shows only entries whose markup contains text; SendKeystroke and
        /// RemoveKeyStroke turn it on whenever text is non-empty.
        /// </summary>
        protected bool filterAccordingToKeyboard = false;
        /// <summary>
        /// Chooses which kinds of symbol Filter lets through: modules only in ImportList, macros
        /// only in MacroList, everything else only in Default.
        /// </summary>
        protected ListTypes listType = ListTypes.Default;
        public enum ListTypes
        {
            Default,
            ImportList,
            MacroList
        }

        protected Gtk.ToggleAction filterVariables = new Gtk.ToggleAction("Variables", Catalog.GetString("Variables"), "Variables", "Icon.Field.png");
        protected Gtk.ToggleAction filterFunctions = new Gtk.ToggleAction("Functions", Catalog.GetString("Functions"), "Functions", "Icon.Function.png");
        protected Gtk.ToggleAction filterKeywords = new Gtk.ToggleAction("Keywords", Catalog.GetString("Keywords"), "Keywords", "Icon.Keyword.png");
        protected Gtk.ToggleAction filterClasses = new Gtk.ToggleAction("Classes", Catalog.GetString("Classes"), "Classes", "Icon.Struct.png");
        protected Gtk.ToggleAction filterReductions = new Gtk.ToggleAction("Reductions", Catalog.GetString("Reductions"), "Reductions", "Icon.Reduction.png");
        /// <summary>
        /// Toggle state saved when Fill applies an explicit filter mask, and restored when Fill is
        /// later called with Filters.Default. It starts with every filter on.
        /// </summary>
        protected Filters lastState = Filters.Variables | Filters.Functions | Filters.Keywords | Filters.Classes | Filters.Reductions;
        protected AutoCompletionProvider autoCompletionProvider;
        #endregion        

        /// <summary>
        /// Uses a popup-type window on Windows and a toplevel window elsewhere; either way it is
        /// undecorated, kept off the taskbar and pager, and modal over the main window.
        /// </summary>
        public CodeCompletionWindow(AutoCompletionProvider autoCompletionProvider) : base(SystemManager.GetOperatingSystem() == OS.Windows ? 
            Gtk.WindowType.Popup : Gtk.WindowType.Toplevel)
        {
            this.TypeHint = Gdk.WindowTypeHint.Menu;
            this.BorderWidth = 2;
            this.Decorated = false;
            this.SkipPagerHint = true;
            this.SkipTaskbarHint = true;

            this.ParentWindow = RedshiftCore.MainWindow.Window.GdkWindow;
            this.Modal = true;
            this.autoCompletionProvider = autoCompletionProvider;

            vbox = new VBox();

            list = new NodeView();
            list.WidthRequest = 300;
            list.HeightRequest = 208;
            list.CanFocus = true;
            this.CanFocus = true;
        
            toolbar = new Toolbar();
            toolbar.IconSize = IconSize.SmallToolbar;
            toolbar.ToolbarStyle = ToolbarStyle.BothHoriz;
            toolbar.Add(filterVariables.CreateToolBarItem());
            toolbar.Add(filterFunctions.CreateToolBarItem());
            toolbar.Add(filterKeywords.CreateToolBarItem());
            toolbar.Add(filterClasses.CreateToolBarItem());
            toolbar.Add(filterReductions.CreateToolBarItem());

            filterVariables.Active = true;
            filterFunctions.Active = true;
            filterKeywords.Active = true;
            filterClasses.Active = true;
            filterReductions.Active = true;

            // Each toggle rebuilds the list from the stored source with Filters.Keep, so a click
            // only re-filters the data and does not touch lastState.
            filterVariables.Toggled += (a, b) => Fill();
            filterFunctions.Toggled += (a, b) => Fill();
            filterKeywords.Toggled += (a, b) => Fill();
            filterClasses.Toggled += (a, b) => Fill();
            filterReductions.Toggled += (a, b) => Fill();

            vbox.PackStart(toolbar, false, false, 0);

            sw = new ScrolledWindow();
            sw.VscrollbarPolicy = Gtk.PolicyType.Automatic;
            sw.Add(list);

            var column = new TreeViewColumn();
            column.Title ="Name";

            var iconRenderer = new CellRendererPixbuf ();
            column.PackStart(iconRenderer, false);
            // Column 0 of SymbolNode (iconName) supplies the icon's stock id.
            column.AddAttribute(iconRenderer, "stock-id", 0);

            var textRenderer = new CellRendererText ();
            column.PackStart(textRenderer, true);
            // Column 1 (nameMarkup) is rendered as Pango markup, so the bold and italic tags from
            // GetFormattedName take effect.
            column.AddAttribute(textRenderer, "markup", 1);

            textRenderer.Ellipsize = EllipsizeMode.End;
            list.AppendColumn(column);

            GtkWorkarounds.SetNodeViewStore (list, typeof (SymbolNode));
            list.HeadersVisible = false;
          
            // The key and button handlers are attached with ConnectBefore, so they see events
            // before the NodeView's own handling and can stop it by setting RetVal.
            list.Events |= EventMask.ButtonPressMask | EventMask.KeyPressMask;
            list.KeyPressEvent += list_KeyPressEvent;
            list.ButtonPressEvent += list_ButtonPressEvent;
            list.NodeSelection.Changed += list_NodeSelection_Changed;

            this.Events |= EventMask.FocusChangeMask;
            this.FocusOutEvent += CodeCompletionWindow_FocusOutEvent;

            vbox.PackEnd(sw, true, true, 0);

            this.Add(vbox);

            this.ShowAll();
        }

        private void CodeCompletionWindow_FocusOutEvent(object o, Gtk.FocusOutEventArgs args)
        {
            // The focus gets stolen by the window manager for 0.1 sec after the window is opened
            if (DateTime.UtcNow > displayTime.AddSeconds(0.2))
                this.Hide();
        }

        public Mono.TextEditor.TextEditor TextEditor
        {
            get;
            set;
        }

        public int InsertOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Maps between the five toolbar toggles and Filters bits. Each assignment in the setter
        /// can raise Toggled and so call Fill() once per changed toggle.
        /// </summary>
        public Filters FilterMask
        {
            get
            {
                Filters filterMask = Filters.Default;

                if (filterKeywords.Active) filterMask |= Filters.Keywords;
                if (filterClasses.Active) filterMask |= Filters.Classes;
                if (filterFunctions.Active) filterMask |= Filters.Functions;
                if (filterVariables.Active) filterMask |= Filters.Variables;
                if (filterReductions.Active) filterMask |= Filters.Reductions;

                return filterMask;
            }
            set
            {
                filterKeywords.Active = (value & Filters.Keywords) > 0;
                filterClasses.Active = (value & Filters.Classes) > 0;
                filterFunctions.Active = (value & Filters.Functions) > 0;
                filterVariables.Active = (value & Filters.Variables) > 0;
                filterReductions.Active = (value & Filters.Reductions) > 0;
            }
        }

        /// <summary>
        /// Source of the last Fill, kept so that toggle clicks can rebuild. A ListCodeStructure
        /// iterator is lazy, so each rebuild walks the code structure again.
        /// </summary>
        protected IEnumerable<Tuple<ICodeStructure, String>> contentProvider;

        /// <summary>
        /// Rebuilds with the same source, scope and filters. The current list type is kept.
        /// </summary>
        private void Fill()
        {
            Fill(contentProvider, codeStructure, listType, Filters.Keep);
        }

        /// <summary>
        /// Lazily yields each child of codeStructure, then each child of every ancestor up to the
        /// root, each paired with its display markup. A first-appearance import also yields the
        /// first-appearance imports found by ReflectionServices.ListAll, with their children. If
        /// the starting structure is a DataStructure, only its own children are listed. Names can
        /// repeat; Fill removes duplicates.
        /// </summary>
        public static IEnumerable<Tuple<ICodeStructure, String>> ListCodeStructure(ICodeStructure codeStructure)
        {
            ICodeStructure currStructure = codeStructure;
            while (currStructure != null)
            {
                foreach (ICodeStructure node in currStructure.Children)
                {
                    yield return new Tuple<ICodeStructure, String>(node, GetFormattedName(node));

                    if (CodeStructurePredicates.IsImport(node) && node.IsFirstAppearance)
                    {
                        foreach (ICodeStructure def in RedshiftCore.ReflectionServices.ListAll(node, SearchModes.ChildrenLast,
                                                                CodeStructurePredicates.IsImport))
                        {
                            if (CodeStructurePredicates.IsImport(def) && def.IsFirstAppearance)
                            {
                                yield return new Tuple<ICodeStructure, String>(def, GetFormattedName(def));

                                foreach (ICodeStructure nodeChild in def.Children)
                                    yield return new Tuple<ICodeStructure, String>(nodeChild, GetFormattedName(nodeChild));
                            }
                        }
                    }
                }

                // The test reads the starting structure, not currStructure, so it either stops
                // after the first level or never stops early.
                if (codeStructure.Type == CodeStructureTypes.DataStructure)
                    break;

                currStructure = currStructure.Parent;
            }
        }

        /// <summary>
        /// Builds the Pango markup shown in the list. Dynamic fields are italic, and an import
        /// shows its name in bold, then a tab, then its full path. Any other structure uses its
        /// plain name.
        /// </summary>
        static String GetFormattedName(ICodeStructure codeStructure)
        {
            Variable var = (codeStructure as Variable);
            if (var != null)
                return string.Format(var.IsDynamicField ? "<i>{0}</i>" : "{0}", var.Name);

            ModuleImport imp = (codeStructure as ModuleImport);
            if (imp != null)
                return string.Format("<b>{0}</b>\t{1}", imp.Name, imp.FullPath);

            return codeStructure.Name;
        }

        /// <summary>
        /// Lists the symbols visible from codeStructure and its parents, then rebuilds through the
        /// main Fill overload.
        /// </summary>
        internal void Fill(ICodeStructure codeStructure, ListTypes listType = ListTypes.Default, Filters filters = Filters.Default)
        {
            Fill(ListCodeStructure(codeStructure), codeStructure, listType, filters);
        }

        internal void Fill(IEnumerable<Tuple<ICodeStructure, String>> contentProvider, ICodeStructure codeStructure, 
            ListTypes listType = ListTypes.Default, Filters filters = Filters.Default)
        {
            // Source, scope and list type are stored before the toggles change, so a nested Fill()
            // raised by Toggled uses the new values.
            this.contentProvider = contentProvider;
            this.codeStructure = codeStructure;
            sourceNodeList.Clear();

            this.listType = listType;

            // hide filter box if in import list mode
            toolbar.Visible = listType != ListTypes.ImportList;

            // Keep leaves the toggles as they are, and Default restores lastState. Any other mask
            // first saves the current toggles into lastState, so a later Default call brings them
            // back.
            if (filters != Filters.Keep)
            {
                if (filters == Filters.Default)
                    FilterMask = lastState;
                else
                {
                    lastState = FilterMask;
                    FilterMask = filters;
                }
            }

            // Add keywords
            if (filterKeywords.Active && codeStructure != null && codeStructure.Type != CodeStructureTypes.DataStructure)
                foreach (String keyword in Compiler.Compiler.FullKeywordList)
                    sourceNodeList.Add(new SymbolNode("Icon.Keyword.png", keyword, keyword));            

            foreach (Tuple<ICodeStructure, String> nodeTuple in contentProvider)
            {
                string iconName;
                if (Filter(nodeTuple.Item1, out iconName))
                    sourceNodeList.Add(new SymbolNode(iconName, nodeTuple.Item2, nodeTuple.Item1));
            }

            // sort the results
            sourceNodeList.Sort();

            // remove duplicates from the pile
            SymbolNode last = null;
            // k is the write index; the list is compacted in place, keeping the first node of each
            // run of equal nameMarkup. For sorted names [a, a, b], the second "a" lowers k back,
            // then "b" is written at slot 1, so k ends at 2 and the trailing slot is removed.
            int k = 0;
            for (int i = 0; i < sourceNodeList.Count; i++, k++)
            {
                SymbolNode node = sourceNodeList[i];
                sourceNodeList[k] = node;

                if (last != null && node.nameMarkup == last.nameMarkup)
                    k--;
                else
                    last = node;
            }
            while (sourceNodeList.Count > k)
                sourceNodeList.RemoveAt(sourceNodeList.Count - 1);

            QuickUpdate();
        }

        void QuickUpdate()
        {
            // Rebuilds the visible rows from sourceNodeList every time, so rows no longer match an
            // older NavigateTo selection.
            list.NodeStore.Clear();

            if (!filterAccordingToKeyboard)
            {
                actualNodeList = new List<SymbolNode>(sourceNodeList);
            }
            else
            {
                // A case-sensitive substring match against the markup, not just the plain name.
                var filtered = from n in sourceNodeList
                               where n.nameMarkup.Contains(text)
                               select n;

                // If nothing matches, actualNodeList keeps its previous contents, so the list
                // still shows the last non-empty result instead of going blank.
                if (filtered.Any())
                    actualNodeList = new List<SymbolNode>(filtered);
            }

            foreach (SymbolNode node in actualNodeList)
            {
                list.NodeStore.AddNode(node);
            }
        }

        /// <summary>
        /// Stores the typed text, refreshes the rows, and selects the row nearest to text in sort
        /// order. The probe node has only a name, so it sorts as a non-reduction.
        /// </summary>
        public void NavigateTo(string text, bool filterAccordingToKeyboard = false)
        {
            this.text = text;
            this.filterAccordingToKeyboard = filterAccordingToKeyboard;

            QuickUpdate();
            
            bool exactMatch;
            int idx = Misc.BinarySearchNearest<SymbolNode>(actualNodeList, new SymbolNode(text, text), Comparer<SymbolNode>.Default, out exactMatch);

            // A row whose markup starts with the typed text counts as a match, even when the
            // search did not land on an equal entry.
            if (idx >= 0 && idx < actualNodeList.Count)
                exactMatch = exactMatch || (actualNodeList[idx].nameMarkup.StartsWith(text));

            // Without a match, a row is still selected when idx is strictly between the first and
            // last rows; a nearest position at either end selects nothing.
            if (exactMatch || (idx > 0 && idx < actualNodeList.Count - 1))
            {
                TreeIter iter;
                if (list.Model.IterNthChild(out iter, idx))
                {
                    using (TreePath path = list.Model.GetPath(iter))
                    {
                        list.ScrollToCell(path, list.Columns[0], false, 0, 0);
                        list.Selection.SelectPath(path);
                    }
                }
            }
        }

        /// <summary>
        /// Records the time for the focus-out grace period, then gives the list keyboard focus,
        /// which it needs because every key handler is attached to the list.
        /// </summary>
        public new void Show()
        {
            this.displayTime = DateTime.UtcNow;

            base.Show();
            list.GrabFocus();
            this.Present();
        }

        [GLib.ConnectBefore]
        void list_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            // Only a double click with the left button completes; single clicks fall through to
            // normal row selection.
            if (args.Event.Button == 1)
            {
                if (args.Event.Type == EventType.TwoButtonPress)
                {
                    Complete();
                    args.RetVal = true;
                }
            }
        }

        /// <summary>
        /// Does nothing when no row is selected. Otherwise it finds the word around InsertOffset
        /// and replaces key.Length characters at the adjusted offset with the node's insertedText,
        /// then hides the popup.
        /// </summary>
        void Complete()
        {
            SymbolNode node = list.NodeSelection.SelectedNode as SymbolNode;
            if (node != null)
            {
                int selIter = this.InsertOffset;
                string word, key, key2;
                TextEditor.DetectWord(ref selIter, out word, out key, out key2,
                    this.listType == ListTypes.ImportList ? new GtkExtensions.CharacterMatchDelegate(GtkExtensions.IsLetterOrDot) : new GtkExtensions.CharacterMatchDelegate(GtkExtensions.IsLetter));

                TextEditor.Replace(selIter, key.Length, node.insertedText);

                this.Hide();
            }
        }

        [GLib.ConnectBefore]
        void list_KeyPressEvent(object o, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return || args.Event.Key == Gdk.Key.KP_Enter
                || args.Event.Key == Gdk.Key.ISO_Enter || args.Event.Key == Gdk.Key.Tab
                || args.Event.Key == Gdk.Key.KP_Tab)
            {
                Complete();
                args.RetVal = true;
            }
            else if (args.Event.Key == Gdk.Key.Escape)
            {
                this.Hide();
                args.RetVal = true;
            }
            else if (args.Event.Key == Gdk.Key.BackSpace)
            {
                RemoveKeyStroke();
                args.RetVal = true;
            }
            else if (args.Event.Key == Gdk.Key.Home || args.Event.Key == Gdk.Key.KP_Home || 
                args.Event.Key == Gdk.Key.End || args.Event.Key == Gdk.Key.KP_End)
            {
                // Home and End close the popup and are replayed into the editor, so the caret
                // moves there.
                SendTerminatingKeystroke(args);
            }
            else
            {
                // Ctrl and Alt combinations always close the popup and go on to the editor as
                // shortcuts.
                if ((args.Event.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask)) == 0)
                {
                    // Keys without a Unicode character map to 0, which fails both tests below and
                    // so falls through to the list.
                    char c = (char)Gdk.Keyval.ToUnicode(args.Event.KeyValue);
                    if (char.IsLetterOrDigit(c) || c == '_')
                    {
                        // text
                        SendKeystroke(c);
                        args.RetVal = true;
                    }
                    else
                    {
                        // terminating key
                        if (c == '.' || c == ' ' || c == ',' || c == ':' || c == '(' || c == '[' || char.IsSymbol(c))
                            SendTerminatingKeystroke(args);
                    }
                }
                else
                {
                    SendTerminatingKeystroke(args);
                }
            }
        }

        /// <summary>
        /// Hides the popup, then offers the key to the completion provider. If the provider leaves
        /// RetVal unset or false, the key is replayed into the editor. Setting RetVal afterwards
        /// keeps the list from also handling it.
        /// </summary>
        void SendTerminatingKeystroke(KeyPressEventArgs args)
        {
            Hide();
            if (autoCompletionProvider != null)
                autoCompletionProvider.ProcessKey(args);
            // Convert.ToBoolean returns false for a null RetVal, so an untouched event is treated
            // as unhandled.
            if (!Convert.ToBoolean(args.RetVal))
                TextEditor.SimulateKeyPress(args.Event.Key, args.Event.KeyValue, args.Event.State);

            // don't pass through
            args.RetVal = true;
        }

        /// <summary>
        /// Rebuilds the list's tooltip for the selected symbol. Keyword nodes and nodes whose
        /// CodeStructure is null return early and leave the current tooltip as it is.
        /// </summary>
        void list_NodeSelection_Changed(object sender, EventArgs e)
        {
            SymbolNode node = list.NodeSelection.SelectedNode as SymbolNode;
            if (node == null || node.CodeStructure == null)
                return;

            var currStructure = node.CodeStructure;
            String tooltipMarkup;

            switch (currStructure.Type)
            {
                case CodeStructureTypes.Variable:
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("<b>{0}</b> : <i>{1}</i>", currStructure.Name, 
                        ((Variable)currStructure).TypeInfo ?? QTypeInfo.Unspecified);

                    Variable var = (Variable)currStructure;
                    if (var.UserComment != null)
                    {
                        sb.AppendLine();
                        var.FormatUserComment(sb);
                    }

                    tooltipMarkup = sb.ToString(); 
                    break;
                case CodeStructureTypes.Function:
                    sb = new StringBuilder();
                    FunctionStructure func = (FunctionStructure)currStructure;
                    func.FormatFunctionSignature(sb);

                    if (func.UserComment != null)
                    {
                        sb.AppendLine();
                        func.FormatUserComment(sb);
                    }

                    tooltipMarkup = sb.ToString();
                    break;
                case CodeStructureTypes.DataStructure:
                    sb = new StringBuilder();
                    sb.AppendFormat("<b>{0}</b>", currStructure.Name);

                    DataStructure ds = (DataStructure)currStructure;
                    if (ds.UserComment != null)
                    {
                        sb.AppendLine();
                        ds.FormatUserComment(sb);
                    }

                    tooltipMarkup = sb.ToString();
                    break;
                case CodeStructureTypes.Macro:
                    sb = new StringBuilder();
                    sb.AppendFormat("<b>{0}</b>", currStructure.Name);

                    Macro macro = (Macro)currStructure;
                    if (macro.UserComment != null)
                    {
                        sb.AppendLine();
                        macro.FormatUserComment(sb);
                    }

                    tooltipMarkup = sb.ToString();
                    break;
                // Any other type, reductions and imports included, gets empty markup, which clears
                // the tooltip below.
                default:
                    tooltipMarkup = String.Empty;
                    break;
            }

            if (String.IsNullOrEmpty(tooltipMarkup))
                list.TooltipMarkup = null;
            else
                list.TooltipMarkup = String.Format("<span size=\"large\">{0}</span>", tooltipMarkup.TrimEnd('\r', '\n'));
        }

        /// <summary>
        /// Relies on NavigateTo having set text. With typed text, it drops the last character and
        /// rewrites the document span: for "abc" it replaces 3 characters at InsertOffset with "ab"
        /// and puts the caret at InsertOffset + 2. With no typed text, it deletes the character
        /// before InsertOffset and closes the popup.
        /// </summary>
        void RemoveKeyStroke()
        {
            if (text.Length > 0)
            {
                text = text.Substring(0, text.Length - 1);

                TextEditor.Document.Replace(this.InsertOffset, text.Length + 1, text);
                TextEditor.Caret.Offset = this.InsertOffset + text.Length;

                // Narrowing stays on while text remains; an emptied text shows the full list
                // again.
                this.NavigateTo(text, !String.IsNullOrEmpty(text) && !(text.Length < 1));
            }
            else if (this.InsertOffset > 0)
            {
                TextEditor.Document.Replace(this.InsertOffset-1, 1, String.Empty);
                this.Hide();
            }
        }

        /// <summary>
        /// Appends the character and rewrites the previously typed span: with text "ab", typing 'c'
        /// replaces 2 characters at InsertOffset with "abc" and sets the caret to InsertOffset + 3.
        /// </summary>
        void SendKeystroke(char val)
        {
            text += val;
            TextEditor.Document.Replace(this.InsertOffset, text.Length - 1, text);
            TextEditor.Caret.Offset = this.InsertOffset + text.Length;
            TextEditor.StartCaretPulseAnimation();

            // text is never empty after appending, so keyboard narrowing is always on here.
            this.NavigateTo(text, !String.IsNullOrEmpty(text) && !(text.Length < 1));
        }

        /// <summary>
        /// Returns whether a structure belongs in the current list and sets the icon shown for its
        /// kind. The toolbar toggles gate functions, data structures, variables and reductions, and
        /// only in Default lists. Modules appear only in import lists and macros only in macro
        /// lists, whatever the toggles say. Every other type is hidden and gets a null icon.
        /// </summary>
        bool Filter(ICodeStructure node, out string iconName)
        {
            bool visible = true;

            switch (node.Type)
            {
                case CodeStructureTypes.Function:
                    iconName = "Icon.Function.png";

                    if (!filterFunctions.Active || (listType != ListTypes.Default)) visible = false;

                    // Filter non-public functions
                    if (node.IsAutoGenerated || node.Name.StartsWith("_") || node.Name.StartsWith("$")) visible = false;

                    FunctionStructure func = (FunctionStructure)node;
                    // remove private functions coming from other programs
                    if ((func.Descriptor.flags & Quasar.Computations.FunctionFlags.Concealed) > 0 && func.Program != codeStructure)
                        visible = false;
                        

                    break;
                case CodeStructureTypes.DataStructure:
                    iconName = "Icon.Struct.png";

                    if (!filterClasses.Active || (listType != ListTypes.Default)) visible = false;
                    break;
                case CodeStructureTypes.Variable:
                    iconName = "Icon.Field.png";

                    if (!filterVariables.Active || (listType != ListTypes.Default)) visible = false;
                    break;
                case CodeStructureTypes.ModuleImport:
                    iconName = "Icon.Module.png";

                    if (listType != ListTypes.ImportList) visible = false;
                    break;
                case CodeStructureTypes.Reduction:
                    iconName = "Icon.Reduction.png";

                    if (!filterReductions.Active || (listType != ListTypes.Default)) visible = false;
                    break;
                case CodeStructureTypes.Macro:
                    iconName = "Icon.Macro.png";
                    if (listType != ListTypes.MacroList) visible = false;
                    break;
                default:
                    iconName = null;
                    visible = false;
                    break;
            }

            return visible;
        }

        [TreeNode (ListOnly=true)]
        protected class SymbolNode : TreeNode, IComparable
        {
            [TreeNodeValue (Column=0)]
            public String iconName;

            [TreeNodeValue (Column=1)]
            public String nameMarkup;

            /// <summary>
            /// Text written into the document on completion. For keywords it is the keyword; for
            /// symbols it is the plain Name, without markup.
            /// </summary>
            public String insertedText;

            WeakRef<ICodeStructure> codeStructure;
            public String commentMarkup;
            /// <summary>
            /// Copied at construction so that CompareTo can order rows without dereferencing the
            /// stored structure.
            /// </summary>
            CodeStructureTypes codeStructureType;

            /// <summary>
            /// Only used to build search probes for NavigateTo; it has no icon or structure.
            /// </summary>
            public SymbolNode(String key, String insertedText)
            {
                this.nameMarkup = key;
                this.insertedText = insertedText;
            }

            public SymbolNode(String iconName, String nameMarkup, String insertedText)
            {
                this.iconName = iconName;
                this.insertedText = insertedText;
                this.nameMarkup = nameMarkup;
            }

            public SymbolNode(String iconName, String nameMarkup, ICodeStructure codeStructure)
            {
                this.iconName = iconName;
                this.nameMarkup = nameMarkup;
                this.insertedText = codeStructure.Name;
                this.codeStructure = new WeakRef<ICodeStructure>(codeStructure);
                this.codeStructureType = codeStructure.Type;
            }

            public ICodeStructure CodeStructure
            {
                get
                {
                    // Null for nodes built from strings, and whenever the stored reference yields
                    // no value.
                    return codeStructure != null ? codeStructure.Value : null;
                }
            }

            /// <summary>
            /// Orders rows with a non-null name before a null one, then non-reductions before
            /// reductions, then by name using culture-sensitive string comparison. Passing anything
            /// other than a SymbolNode throws on the cast.
            /// </summary>
            public int CompareTo(object obj)
            {
                var o = (SymbolNode)obj;
                var result = (nameMarkup == null).CompareTo(o.nameMarkup == null);

                if (result == 0)
                    result = (codeStructureType == CodeStructureTypes.Reduction).CompareTo(o.codeStructureType == CodeStructureTypes.Reduction);
                if (result == 0)
                    result = nameMarkup.CompareTo(o.nameMarkup);

                return result;
            }


            public override bool Equals(object obj)
            {
                // Identity equality, so two rows with the same name remain separate entries in the
                // NodeStore.
                return object.ReferenceEquals(this, obj);
            }

            public override int GetHashCode()
            {
                // Hashes by name, which stays consistent with identity equality because the same
                // instance always has the same name.
                return nameMarkup == null ? 0 : nameMarkup.GetHashCode();
            }
        }
    }
}
