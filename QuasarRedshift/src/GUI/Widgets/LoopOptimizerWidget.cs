/*
 * Shows how the compiler transformed each function of a module, as recorded in an XML compile log:
 * a tree of functions, a graph of the optimization passes for the selected function, a code
 * preview of the selected pass and a table of its tuning parameters. Load parses the log, merges
 * duplicate function elements and fills one TreeStore that both the toolbar combo box and the
 * function tree view use. ComboBox_Changed rebuilds the pass graph with ExpandNode and fills the
 * tuning table, and graphView_OnSelectionChanged renders the chosen pass, either as plain text or
 * as a line diff against the pass before it. Debugger and workspace events keep a map from source
 * files to logs and reload when the program is recompiled or another document is activated, while
 * a 500 ms timer follows the editor cursor into the function under it. Toggle states live in
 * static fields, so a new instance starts with the choices of the last one.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Gdk;
using GLib;
using Gtk;
using Mono.TextEditor;
using Mono.TextEditor.Highlighting;
using Mono.Unix;
using Pango;
using Cairo;
using Action = Gtk.Action;
using Alignment = Pango.Alignment;
using Range = Quasar.Compiler.Range;
using RG = System.Text.RegularExpressions;
using Color = Cairo.Color;

using Quasar.Compiler;
using Quasar.Computations;
using static Quasar.ConfigurationSystem;
using Quasar.Redshift.Core;
using DocNode = Quasar.Redshift.DocSystem.DocNode;
using DocNodeTypes = Quasar.Redshift.DocSystem.DocNodeTypes;
using Quasar.Redshift.DocSystem;
using Quasar.Compiler.CodeFactory;
using CodeAttribute = Quasar.Compiler.CodeFactory.CodeAttribute;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Runtime.GUI.Widgets;
using Quasar.Spectroscope;
using Quasar.Compiler.ModularTransforms;
using Quasar.Compiler.Expressions;
using Quasar.Tools.Algorithms;
using Document = Quasar.Redshift.Core.Document;
using FileMappings = System.Collections.Generic.Dictionary<string, string>;
using ParsedCodeFile = Quasar.Compiler.Frontends.Cpp.ParsedCodeFile;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.GUI;
using Quasar.Redshift.Reflection;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.Widgets
{
    [ToolboxItem(true)]
    public partial class LoopOptimizerWidget : Gtk.Bin
    {
        protected CodeListingView codeListingView                                 = null;
        protected GraphEditorWidget graphView                                     = null;
        protected SchematicsViewerWidget schematicsView                           = null;
        /// <summary>
        /// Pass graph drawn by graphView; ComboBox_Changed replaces this field and graphView.Graph
        /// with a fresh GraphObject each time a function is selected, so nodes never carry over
        /// between functions.
        /// </summary>
        protected GraphObject graph                                               = null;
        protected DocFormatter docFormatter                                       = null;
        protected ToolbarComboBox combobox                                        = null;
        protected ToolbarLinkButton sourceLinkButton                              = null;
        protected ToolbarLabel functionLabel                                      = null;
        /// <summary>
        /// Taken from the module-info element in Load; ShowKernelDetails_Activated uses the module
        /// and source names to find the profiler page, and sourceFileName also drives the link
        /// button and the tuning-parameter update.
        /// </summary>
        protected string moduleName                                               = null;
        protected string sourceFileName                                           = null;
        /// <summary>
        /// Path of the loaded log; Empty sets it to an empty string, and LoadFileAtLineNumber
        /// compares it with the mapped path to decide whether a reload is needed.
        /// </summary>
        protected string xmlFileName                                              = null;
        /// <summary>
        /// UTC last write time of the log, read in Load right after parsing and exposed through
        /// XmlTimeStamp.
        /// </summary>
        protected DateTime xmlTimeStamp;
        /// <summary>
        /// Source line range of the selected function, set in ComboBox_Changed; UpdateTimer skips
        /// reloading while the editor cursor stays inside it, and FindFunctionIp matches its start
        /// line against function entry instructions.
        /// </summary>
        protected LineNumberRange currentLineNumberRange;
        /// <summary>
        /// Navigation history of tree rows: ComboBox_Changed pushes each newly active row onto
        /// selectionBwHistory, so its top is the current row, and BackAction_Activated moves that
        /// top onto selectionFwHistory before going to the row beneath it.
        /// </summary>
        protected Stack<Gtk.TreeIter> selectionFwHistory                          = new Stack<Gtk.TreeIter>();
        protected Stack<Gtk.TreeIter> selectionBwHistory                          = new Stack<Gtk.TreeIter>();
        /// <summary>
        /// Maps each source file name to the compile log path of the program that compiled it;
        /// filled in Debugger_OnProgramCompiled and read by OnDocumentActivate and
        /// LoadFileAtLineNumber.
        /// </summary>
        protected FileMappings fileMapping                                        = new FileMappings();
        protected ToggleAction functionOverview                                   = null;
        protected ToggleAction toggleFilter                                       = null;
        protected ToggleAction toggleSchematicsView                               = null;
        protected ToggleAction showDifference                                     = null;
        protected ToggleAction showCodeAttributes                                 = null;
        protected ToggleAction groupFunctions                                     = null;
        protected ToggleAction sortFunctions                                      = null;
        protected Gtk.Action expandAll                                            = null;
        protected Gtk.Action collapseAll                                          = null;
        protected Gtk.Action oneLevelUpAction                                     = null;
        protected Gtk.Action backAction                                           = null;
        protected Gtk.Action forwardAction                                        = null;
        /// <summary>
        /// Set together with functionIps in Debugger_OnProgramCompiled and cleared together when
        /// compilation yields no program; ComboBox_Changed reads tuning parameters only while it is
        /// not null.
        /// </summary>
        protected ICompiledProgram program                                        = null;
        /// <summary>
        /// Instruction indices at which functions start (local jumps carrying the function
        /// keyword), searched by FindFunctionIp.
        /// </summary>
        protected List<int> functionIps                                           = null;
        /// <summary>
        /// Background markers of the diff currently shown; CompareFragments adds them, and every
        /// new rendering first removes them from the listing and clears the list.
        /// </summary>
        protected List<DifferenceMarker> markers                                  = new List<DifferenceMarker>();
        /// <summary>
        /// tuning_param attributes of the selected function, in the same order as the rows of
        /// tableIterativeOpt below its header row.
        /// </summary>
        protected List<CodeAttribute> tuningParams                                = new List<CodeAttribute>();
        protected ToolbarComboBox codeListingTypeComboBox                         = null;
        protected XmlDocument xmlDoc                                              = null;
        /// <summary>
        /// Gates both the parsing of the .cpp, .cu and .cl files next to the log in Load and the
        /// "Generated ... code" vertices in ComboBox_Changed.
        /// </summary>
        protected bool displayBackendSourceModules                                = true;
        /// <summary>
        /// Parsed backend source per platform, written by Load and read by LookupBackendCode;
        /// entries are only overwritten, so a platform whose file is absent on a later load keeps
        /// its earlier entry.
        /// </summary>
        protected Dictionary<PlatformTargets, ParsedCodeFile> parsedCodeFiles     = new Dictionary<PlatformTargets, ParsedCodeFile>();
        protected Menu kernelContextMenu                                          = null;
        protected Gtk.Action showKernelDetails                                    = null;
        /// <summary>
        /// Last debugger state seen while the widget was mapped; UpdateCodeListingView switches to
        /// the intermediate listing only when it is Paused.
        /// </summary>
        protected DebuggerManager.States debuggerState;

        /// <summary>
        /// Mime types handed to the code listing: Quasar is the default for a pass without a
        /// mime-type attribute, C++ is used for generated backend code and plain text for the
        /// logging-disabled notice.
        /// </summary>
        public const string QUASAR_MIMETYPE     = "text/x-quasar";
        public const string CPP_MIMETYPE        = "text/x-c++src";
        public const string TEXT_MIMETYPE       = "text/plain";

        /// <summary>
        /// Static, so toggle choices are shared by all instances in the process and a newly created
        /// widget starts with the values the last one left.
        /// </summary>
        private static bool functionOverviewStored      = true;
        private static bool toggleFilterStored          = true;
        private static bool toggleSchematicsViewStored  = true;
        private static bool showDifferenceStored        = true;
        private static bool showCodeAttributesStored    = false;
        private static bool groupFunctionsStored        = false;
        private static bool sortFunctionsStored         = false;
        /// <summary>
        /// Last editor line that triggered a lookup in UpdateTimer, so the same cursor line is not
        /// looked up again on every tick.
        /// </summary>
        private int lastLineNumber                      = 0;
        /// <summary>
        /// Last allocations seen by the size handlers; the clamping only runs when an allocation
        /// actually changes, so user drags inside an unchanged allocation are left alone.
        /// </summary>
        private Gdk.Rectangle previousVpaned1Allocation = new Gdk.Rectangle();
        private Gdk.Rectangle previousVpaned2Allocation = new Gdk.Rectangle();
        private Gdk.Rectangle previousHpaned2Allocation = new Gdk.Rectangle();
        /// <summary>
        /// Pane limits in pixels: the bottom pane of vpaned1 is kept between 320 and 480, the
        /// notebook below the function list at most 150 high, and the right pane of hpaned2 between
        /// 240 and 320 wide; minHPaned2Size is also the width of the function combo box and name
        /// column.
        /// </summary>
        private const int minVPaned1Size   = 320;
        private const int maxVPaned1Size   = 480;
        private const int maxVPaned2Size   = 150;
        private const int minHPaned2Size   = 240;
        private const int maxHPaned2Size   = 320;

        /// <summary>
        /// Background marker for one line of a diff listing built by CompareFragments: a line whose
        /// text starts with '-' is tinted red, any other marked line (those starting with '+')
        /// green.
        /// </summary>
        public class DifferenceMarker : TextMarker, IBackgroundMarker, IExtendingTextMarker, IHasLineNumber
        {
            private int lineNumber;

            public DifferenceMarker(int lineNumber)
            {
                this.lineNumber = lineNumber;
            }

            public int LineNumber
            {
                get { return lineNumber; }
            }

            /// <summary>
            /// Nothing is drawn in the foreground; all painting happens in DrawBackground.
            /// </summary>
            public void Draw(TextEditor editor, Cairo.Context cr, int lineNr, Cairo.Rectangle lineArea)
            {
            }

            
            /// <summary>
            /// Fills the line's span from startXPos to endXPos with one editor line height of
            /// colour and reports the background as drawn through both drawBg and the return value.
            /// </summary>
            public bool DrawBackground(TextEditor Editor, Cairo.Context cr, TextViewMargin.LayoutWrapper layout,
                                              int selectionStart, int selectionEnd, int startOffset, int endOffset,
                                              double y, double startXPos, double endXPos, ref bool drawBg)
            {
                // LineNumber is the 0-based index of the line in the diff text plus one, as set by
                // CompareFragments.
                string lineText = Editor.GetLineText(LineNumber);
                // Light red (1, 0.75, 0.75) for removed lines, light green (0.75, 1, 0.75) for
                // added ones.
                cr.Color = lineText.StartsWith("-") ? new Color(1, 0.75, 0.75) : new Color(0.75, 1, 0.75);
                GtkExtensions.DrawRectangle(cr, startXPos, y, endXPos - startXPos, Editor.LineHeight);
                cr.Fill();
                drawBg = true;
                return true;
            }

            public double GetLineHeight(TextEditor editor)
            {
                return editor.LineHeight;
            }
        }

        /// <summary>
        /// Builds the designer layout, then adds the code listing, pass graph and a hidden
        /// schematics view, registers icons and toolbar actions, puts one function model behind
        /// both the combo box and the tree view, and subscribes to workspace and debugger events
        /// that are dropped again on Destroyed.
        /// </summary>
        public LoopOptimizerWidget()
        {
            Build();

            graph = new GraphObject();
            codeListingView = new CodeListingView();
            schematicsView = new SchematicsViewerWidget();
            docFormatter = new DocFormatter(new TextViewDocFormatterProvider(txtDescription));
            vbox1.Add(codeListingView);
            // Unsubscribing on Destroyed keeps the global RedshiftCore events from calling into a
            // destroyed widget.
            Destroyed += LoopOptimizerWidget_Destroyed;

            graphView = new GraphEditorWidget(graph);
            graphView.OnSelectionChanged += graphView_OnSelectionChanged;
            graphView.OnNodeDblClick += graphView_OnNodeDblClick;
            vbox6.Add(graphView);

            // Starting sizes only; the SizeAllocated handlers registered further down clamp the
            // pane positions once real allocations arrive.
            WidthRequest = 1024;
            vpaned1.Position = 400;
            hpaned2.Position = 400;
            ShowAll();

            // Added after ShowAll and hidden, so it only appears when ToggleSchematicsView_Toggled
            // swaps it in for the code listing.
            vbox1.Add(schematicsView);
            schematicsView.Visible = false;

            // Register the icons used by the toolbars and the function list
            var iconFactory = new IconFactory();
            string[] iconNames =
            {
                "Icon.Filter.png", "Icon.Function.png", "Icon.Function.Generated.png", "Icon.Kernel.png",
                "Icon.PageDiff.png", "Icon.GroupFunctions.png", "Icon.Collapse.png", "Icon.Expand.png",
                "Icon.Interactive.png", "Icon.Callstack.png", "Icon.Locals.png", "Icon.Watch.png",
                "Icon.Exclamation.png", "Icon.Breakpoints.png", "Icon.Bookmark.Toggle.png", "Icon.Profiler.png",
                "Icon.Help.png", "Icon.Graph.png"
            };
            // Each icon is registered under its resource name, which lets the actions below pass
            // that name as their stock id.
            foreach (var iconName in iconNames)
            {
                iconFactory.Add(iconName, new IconSet(RedshiftCore.Resources.GetIcon(iconName)));
            }
            // AddDefault makes the factory part of the default lookup, so every widget can resolve
            // these names.
            iconFactory.AddDefault();

            // Each toggle starts from its static stored value, and its handler writes the new
            // value back.
            functionOverview = new ToggleAction("FunctionOverview", "Function overview", Catalog.GetString("Shows the function list on the left side"), "Icon.Function.png") { Active = functionOverviewStored };
            functionOverview.Toggled += FunctionOverview_Toggled;
            toggleFilter = new ToggleAction("ToggleFilter", "Filter", Catalog.GetString("Only show the active optimization passes"), "Icon.Filter.png") { Active = toggleFilterStored };
            toggleFilter.Toggled += ToggleFilter_Toggled;
            showDifference = new ToggleAction("ShowDifference", "Show difference", Catalog.GetString("Shows the difference between two subsequent optimization passes"), "Icon.PageDiff.png") { Active = showDifferenceStored };
            showDifference.Toggled += ShowDifference_Toggled;
            showCodeAttributes = new ToggleAction("ShowCodeAttributes", "Display code attributes", Catalog.GetString("Shows the code attributes"), Gtk.Stock.Bold) { Active = showCodeAttributesStored };
            showCodeAttributes.Toggled += ShowCodeAttributes_Toggled;
            // Starts insensitive and is not restored from its stored value;
            // graphView_OnSelectionChanged enables it only when the selected pass has a schematics
            // child.
            toggleSchematicsView = new ToggleAction("ToggleGraphView", "Toggles schematics", Catalog.GetString("Toggles the schematics view"), "Icon.Graph.png") { Sensitive = false };
            toggleSchematicsView.Toggled += ToggleSchematicsView_Toggled;

            oneLevelUpAction = new Gtk.Action("OneLevelUp", Catalog.GetString("One level up"), null, Gtk.Stock.GoUp);
            backAction = new Gtk.Action("Back", Catalog.GetString("Back"), null, Gtk.Stock.GoBack);
            forwardAction = new Gtk.Action("Forward", Catalog.GetString("Forward"), null, Gtk.Stock.GoForward);
            // groupFunctions and sortFunctions react through Activated rather than Toggled, and
            // both end up rebuilding the function store.
            groupFunctions = new ToggleAction("GroupFunctions", Catalog.GetString("Group functions"), null, "Icon.GroupFunctions.png") { Active = groupFunctionsStored };
            sortFunctions = new ToggleAction("SortFunctions", Catalog.GetString("Sort functions alphabetically (otherwise they are placed in order of occurrence)"), null, Gtk.Stock.SortAscending) { Active = sortFunctionsStored };
            expandAll = new Gtk.Action("Expand all", Catalog.GetString("Expand all"), null, "Icon.Expand.png");
            collapseAll = new Gtk.Action("Collapse all", Catalog.GetString("Collapse all"), null, "Icon.Collapse.png");
            expandAll.Activated += ExpandAll_Activated;
            collapseAll.Activated += CollapseAll_Activated;
            groupFunctions.Activated += GroupFunctions_Activated;
            sortFunctions.Activated += SortFunctions_Activated;

            var showCommandWnd = new Gtk.Action("ShowCommandWnd", Catalog.GetString("Show immediate window"), null, "Icon.Interactive.png");
            var showCallstack = new Gtk.Action("ShowCallstack", Catalog.GetString("Show call stack"), null, "Icon.Callstack.png");
            var showVariables = new Gtk.Action("ShowVariables", Catalog.GetString("Show variable window"), null, "Icon.Locals.png");
            var showWatches = new Gtk.Action("ShowWatches", Catalog.GetString("Show watch window"), null, "Icon.Watch.png");
            var showErrorList = new Gtk.Action("ShowErrorList", Catalog.GetString("Show error list"), null, "Icon.Exclamation.png");
            var showBreakPoints = new Gtk.Action("ShowBreakPoints", Catalog.GetString("Show breakpoints"), null, "Icon.Breakpoints.png");
            var showBookmarks = new Gtk.Action("ShowBookmarks", Catalog.GetString("Show bookmarks"), null, "Icon.Bookmark.Toggle.png");
            var showProfiler = new Gtk.Action("ShowProfiler", Catalog.GetString("Show profiler"), null, "Icon.Profiler.png");
            // These buttons only bring existing global pads to the front; they keep no state in
            // this widget.
            showCommandWnd.Activated += (a, b) => RedshiftCore.CommandWindow.Present(true);
            showCallstack.Activated += (a, b) => RedshiftCore.CallstackPad.Present(true);
            showVariables.Activated += (a, b) => RedshiftCore.Variables.Present(true);
            showWatches.Activated += (a, b) => RedshiftCore.VariableWatch.Present(true);
            showErrorList.Activated += (a, b) => RedshiftCore.ErrorList.Present(true);
            showBreakPoints.Activated += (a, b) => RedshiftCore.BreakpointsPad.Present(true);
            showBookmarks.Activated += (a, b) => RedshiftCore.BookmarkPad.Present(true);
            showProfiler.Activated += (a, b) => RedshiftCore.Profiler.Pad.Present(true);
            var showHelp = new Gtk.Action("ShowHelp", Catalog.GetString("Help"), null, "Icon.Help.png");

            // Function selection combo box and function list share the same tree store
            combobox = new ToolbarComboBox(minHPaned2Size, new TreeStore(typeof(XmlElement)));
            // Every change of the active row rebuilds the pass graph, the tuning table and the
            // code listing for that function.
            combobox.ComboBox.Changed += ComboBox_Changed;

            // Each row holds a single XmlElement in column 0; these data functions derive the
            // icon, name and description from its attributes and are shared by the combo box and
            // the tree view columns.
            CellLayoutDataFunc iconDataFunc = (layout, cell, model, iter) =>
            {
                var elem = (XmlElement)model.GetValue(iter, 0);
                // Rows with no element leave the cell as it was rendered last.
                if (elem != null)
                    ((CellRendererPixbuf)cell).StockId = GetIconName(elem);
            };
            CellLayoutDataFunc nameDataFunc = (layout, cell, model, iter) =>
            {
                var elem = (XmlElement)model.GetValue(iter, 0);
                if (elem != null)
                    ((CellRendererText)cell).Markup = elem.GetAttribute("name");
            };
            // An element without a desc attribute gets empty markup, so the cell does not keep an
            // earlier row's text.
            CellLayoutDataFunc descDataFunc = (layout, cell, model, iter) =>
            {
                var elem = (XmlElement)model.GetValue(iter, 0);
                if (elem != null)
                {
                    var txt = new StringBuilder();
                    var desc = elem.GetAttribute("desc");
                    if (!string.IsNullOrEmpty(desc))
                        Misc.FormatMessageColorHighlighting(txt, desc);
                    ((CellRendererText)cell).Markup = txt.ToString();
                }
            };

            var iconRenderer = new CellRendererPixbuf();
            combobox.ComboBox.PackStart(iconRenderer, false);
            combobox.ComboBox.SetCellDataFunc(iconRenderer, iconDataFunc);
            var nameRenderer = new CellRendererText();
            nameRenderer.Xalign = 0f;
            nameRenderer.Alignment = Pango.Alignment.Left;
            combobox.ComboBox.PackStart(nameRenderer, true);
            combobox.ComboBox.SetCellDataFunc(nameRenderer, nameDataFunc);

            tvFunctions.HeadersVisible = true;
            tvFunctions.EnableGridLines = TreeViewGridLines.Both;
            // The tree view and the combo box share one model, so a TreePath from one is valid in
            // the other; TvFunctions_SelectionChanged and ComboBox_Changed rely on that to keep
            // both selections in step.
            tvFunctions.Model = combobox.Model;
            // Pointer motion events are requested so TvFunctions_MotionNotifyEvent can set
            // per-cell tooltips.
            tvFunctions.Events |= EventMask.PointerMotionMask;
            tvFunctions.MotionNotifyEvent += TvFunctions_MotionNotifyEvent;
            tvFunctions.Selection.Changed += TvFunctions_SelectionChanged;
            tvFunctions.SizeAllocated += TvFunctions_SizeAllocated;
            tvFunctions.EnableSearch = true;
            tvFunctions.SearchColumn = 0;
            // GTK treats a false return as a match, so a row matches when its name attribute
            // starts with the typed text, compared case-sensitively.
            tvFunctions.SearchEqualFunc = (model, column, key, iter) =>
            {
                var elem = (XmlElement)model.GetValue(iter, 0);
                return !elem.GetAttribute("name").StartsWith(key);
            };
            // Horizontal scrolling is turned off for the function list; the description column
            // wraps its text by word instead.
            GtkScrolledWindow.HscrollbarPolicy = PolicyType.Never;

            var nameColumn = GtkExtensions.NewColumn("Name", minHPaned2Size);
            nameColumn.PackStart(iconRenderer, false);
            nameColumn.PackStart(nameRenderer, true);
            nameColumn.SetCellDataFunc(iconRenderer, iconDataFunc);
            nameColumn.SetCellDataFunc(nameRenderer, nameDataFunc);
            tvFunctions.AppendColumn(nameColumn);

            var descColumn = GtkExtensions.NewColumn("Description", 580);
            var descRenderer = new CellRendererText();
            descRenderer.Xalign = 0f;
            descRenderer.Alignment = Pango.Alignment.Left;
            descRenderer.WrapMode = Pango.WrapMode.Word;
            descColumn.PackStart(descRenderer, true);
            descColumn.SetCellDataFunc(descRenderer, descDataFunc);
            tvFunctions.AppendColumn(descColumn);

            sourceLinkButton = new ToolbarLinkButton(string.Empty);
            sourceLinkButton.LinkButton.Clicked += LinkButton_Clicked;

            // The order of these entries must equal the order of the ListingTypes values, because
            // the active index is cast to ListingTypes in CodeListingTypeComboBox_Changed and back
            // in CodeListingView_OnListingTypeChanged.
            codeListingTypeComboBox = new ToolbarComboBox(180, 0, false, true, new string[]
            {
                Catalog.GetString("Quasar transform stage code"),
                Catalog.GetString("Quasar final intermediate code"),
                Catalog.GetString("C++ code"),
                Catalog.GetString("CUDA code"),
                Catalog.GetString("OpenCL code"),
                Catalog.GetString("Nvidia CUDA PTX code"),
                Catalog.GetString("Nvidia OpenCL PTX code"),
                Catalog.GetString("Nvidia SASS")
            });
            codeListingTypeComboBox.WidthRequest = 180;
            codeListingTypeComboBox.ComboBox.Changed += CodeListingTypeComboBox_Changed;

            functionLabel = new ToolbarLabel(Catalog.GetString(" Function: "));

            GtkExtensions.AppendItem(leftToolbar, GtkExtensions.CreateToolBarItem(groupFunctions), true);
            GtkExtensions.AppendItem(leftToolbar, GtkExtensions.CreateToolBarItem(sortFunctions), true);
            GtkExtensions.AppendItem(leftToolbar, GtkExtensions.CreateToolBarItem(expandAll), true);
            GtkExtensions.AppendItem(leftToolbar, GtkExtensions.CreateToolBarItem(collapseAll), true);
            GtkExtensions.AppendItem(leftToolbar, new ToolbarLabel(Catalog.GetString(" Source: ")), true);
            GtkExtensions.AppendItem(leftToolbar, sourceLinkButton, true);

            // Inserted at positions 0 to 2, so the function label, combo box and a separator come
            // before the zoom items the designer already put in middleToolbar; the remaining items
            // are appended after them.
            GtkExtensions.InsertItem(middleToolbar, functionLabel, 0);
            GtkExtensions.InsertItem(middleToolbar, combobox, 1);
            GtkExtensions.InsertItem(middleToolbar, new SeparatorToolItem(), 2);
            GtkExtensions.AppendItem(middleToolbar, GtkExtensions.CreateToolBarItem(functionOverview), true);
            GtkExtensions.AppendItem(middleToolbar, GtkExtensions.CreateToolBarItem(toggleFilter), true);
            GtkExtensions.AppendItem(middleToolbar, new SeparatorToolItem(), true);
            GtkExtensions.AppendItem(middleToolbar, GtkExtensions.CreateToolBarItem(oneLevelUpAction), true);
            GtkExtensions.AppendItem(middleToolbar, GtkExtensions.CreateToolBarItem(backAction), true);
            GtkExtensions.AppendItem(middleToolbar, GtkExtensions.CreateToolBarItem(forwardAction), true);

            GtkExtensions.AppendItem(topToolbar, new ToolbarLabel(Catalog.GetString("View: ")), true);
            GtkExtensions.AppendItem(topToolbar, codeListingTypeComboBox, true);
            GtkExtensions.AppendItem(topToolbar, new SeparatorToolItem(), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showDifference), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showCodeAttributes), true);
            GtkExtensions.AppendItem(topToolbar, new SeparatorToolItem(), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(toggleSchematicsView), true);
            GtkExtensions.AppendItem(topToolbar, new SeparatorToolItem(), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showCommandWnd), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showCallstack), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showVariables), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showWatches), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showBreakPoints), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showErrorList), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showBookmarks), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showProfiler), true);
            GtkExtensions.AppendItem(topToolbar, new SeparatorToolItem(), true);
            GtkExtensions.AppendItem(topToolbar, GtkExtensions.CreateToolBarItem(showHelp), true);

            // Each time the widget is mapped a new 500 ms poll starts; UpdateTimer ends it once
            // the widget is no longer mapped.
            Mapped += LoopOptimizerWidget_Mapped;

            // Zoom in multiplies by 1.5 up to 100 and zoom out divides by 1.5 down to 0.05; for
            // example 1.0 becomes 1.5 and then 2.25, or 0.667 going the other way.
            zoomInAction.Activated += (a, b) => graphView.Zoom = Math.Min(100.0, graphView.Zoom * 1.5);
            zoomOutAction.Activated += (a, b) => graphView.Zoom = Math.Max(0.05f, graphView.Zoom / 1.5);
            zoomFitAction.Activated += (a, b) => graphView.FitToWindow();

            oneLevelUpAction.Activated += OneLevelUpAction_Activated;
            backAction.Activated += BackAction_Activated;
            forwardAction.Activated += ForwardAction_Activated;

            btItOptReset.Clicked += BtItOptReset_Clicked;
            btItOptUpdate.Clicked += BtItOptUpdate_Clicked;

            // Subscriptions to global workspace and debugger events; UnregisterEventHandlers
            // removes the same set on Destroyed.
            RegisterEventHandlers();

            codeListingView.SetTextEditorOptions();
            codeListingView.OnListingTypeChanged += CodeListingView_OnListingTypeChanged;

            // Setting Active on a GTK toggle action activates it when the value changes, so with a
            // stored value of false this runs GroupFunctions_Activated, which rebuilds the still
            // empty store and records true as the stored value.
            groupFunctions.Active = true;

            // Pane limits are enforced whenever an allocation changes, in addition to the fixed
            // positions set above.
            vpaned1.SizeAllocated += Vpaned1_SizeAllocated;
            vpaned2.SizeAllocated += Vpaned2_SizeAllocated;
            hpaned2.SizeAllocated += Hpaned2_SizeAllocated;

            // Context menu of the function list
            showKernelDetails = new Gtk.Action("ShowKernelDetails", Catalog.GetString("Show kernel details in profiler"), null, null);
            kernelContextMenu = new Menu();
            kernelContextMenu.Append(showKernelDetails.CreateMenuItem());
            // The kernel-details entry is enabled only when the selected row's element has
            // is_kernel set to "true", an attribute that FillTreeStore adds while filling the
            // model.
            GtkExtensions.AddContextMenu(tvFunctions, new EventHandler<ContextMenuEventArgs>((a, b) =>
            {
                Gtk.TreeIter selectedIter;
                XmlElement elem;
                if (tvFunctions.Selection.GetSelected(out selectedIter) && (elem = tvFunctions.Model.GetValue(selectedIter, 0) as XmlElement) != null)
                    showKernelDetails.Sensitive = elem.GetAttribute("is_kernel") == "true";
                else
                    showKernelDetails.Sensitive = false;

                kernelContextMenu.Popup();
                kernelContextMenu.ShowAll();
            }));
            showKernelDetails.Activated += ShowKernelDetails_Activated;
        }

        public CodeListingView CodeListingView
        {
            get { return codeListingView; }
        }

        /// <summary>
        /// Keeps the listing-type combo box in step with the listing view when the type changes
        /// from elsewhere; the diff and attribute toggles only apply to pass code, so they are
        /// disabled for any other listing type.
        /// </summary>
        private void CodeListingView_OnListingTypeChanged(object sender, EventArgs e)
        {
            codeListingTypeComboBox.Active = (int)codeListingView.ListingType;
            showDifference.Sensitive = codeListingView.ListingType == ListingTypes.QuasarTransform;
            showCodeAttributes.Sensitive = codeListingView.ListingType == ListingTypes.QuasarTransform;

            // Diff markers belong to a pass rendering, so they are removed for every listing type
            // except the final intermediate code.
            if (codeListingView.ListingType != ListingTypes.QuasarIntermediate)
            {
                codeListingView.RemoveMarkers(markers);
                markers.Clear();
            }

            // Returning to the pass-code view renders the selected pass again through the same
            // path the graph selection uses.
            if (codeListingView.ListingType == ListingTypes.QuasarTransform)
            {
                graphView_OnSelectionChanged(sender, new GraphEditorWidget.SelectionChangedArgs(true));
            }
        }

        private void CodeListingTypeComboBox_Changed(object sender, EventArgs e)
        {
            // The active index is cast straight to ListingTypes, which relies on the entry order
            // given in the constructor.
            var listingType = (ListingTypes)codeListingTypeComboBox.Active;
            codeListingView.ListingType = listingType;
        }

        /// <summary>
        /// Opens the profiler's details for the selected kernel row; a message is shown instead
        /// when there is no profiling page for this module or no summary entry for the kernel.
        /// </summary>
        private void ShowKernelDetails_Activated(object sender, EventArgs e)
        {
            Gtk.TreeIter iter;
            if (tvFunctions.Selection.GetSelected(out iter))
            {
                XmlElement elem;
                // Only function rows qualify; any other element leaves the action without effect.
                if ( (elem = tvFunctions.Model.GetValue(iter, 0) as XmlElement) != null && elem.Name == "function")
                {
                    var funcName = elem.GetAttribute("name");
                    var ctxName = elem.GetAttribute("context-name");

                    var page = RedshiftCore.Profiler.Pad.FindPage<ProfilerPad.ProfilerPage>(moduleName, sourceFileName);
                    if (page == null)
                    {
                        RedshiftCore.System.ShowInfoMsg(showKernelDetails.Label, Catalog.GetString("Could not show the kernel details in the profiler - no profiling session is currently active. Click Profile/Start profiling to begin a new profiling session."));
                        return;
                    }

                    // Two spellings are tried, for example context "c" and function "k" give "c_k"
                    // and "c_k_1".
                    string combinedName = BuildKernelName(ctxName, funcName);
                    string alternativeKernelName = BuildKernelName(ctxName, funcName, 1);

                    // Every kernel summary is requested (int.MaxValue as the limit) and the first
                    // entry is taken whose first GPU event carries either name; entries with no
                    // GPU events are skipped.
                    var entry = page.Profiler.CollectKernelSummary(int.MaxValue)
                        .FirstOrDefault(p => p.gpuEvents.Length > 0 && (p.gpuEvents[0].kernelName == combinedName || p.gpuEvents[0].kernelName == alternativeKernelName) );

                    // The summary entry is a value type, so "not found" shows up as the default
                    // value rather than null.
                    if (entry.Equals(default(Quasar.Profiler.ExtendedProfiler.KernelSummaryEntry)))
                    {
                        RedshiftCore.System.ShowInfoMsg(showKernelDetails.Label, string.Format(Catalog.GetString("Could not find profiling information for kernel '{0}'." + "The kernel may not have executed during profiling."), funcName));
                        return;
                    }

                    var node = ProfilerPad.KernelNode.ForKernelSummaryEntry(entry, page.Profiler);

                    RedshiftCore.Profiler.Pad.ShowKernelDetails(page, node);
                }
            }
        }

        /// <summary>
        /// Drops the values picked for the tuning parameters: the selected function is shown
        /// again, which reads its parameters and their defaults from the compiled program.
        /// </summary>
        private void BtItOptReset_Clicked(object sender, EventArgs e)
        {
            ComboBox_Changed(combobox, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the values picked in the tuning table back into the source as annotation lines
        /// above the lines they belong to, inside one undo group. Each parameter's desc must start
        /// with "Line N"; the previous tuning_param annotations above that line are removed before
        /// the new one is inserted.
        /// </summary>
        private void BtItOptUpdate_Clicked(object sender, EventArgs e)
        {
            var lines = new List<Tuple<int, string, string>>();
            var affectedTuningParams = new HashSet<string>();
            foreach (var tuningParam in tuningParams)
            {
                var desc = (string)tuningParam.@params["desc"];
                // Parameters whose default is "false" are left out entirely, so they are neither
                // removed nor rewritten.
                if (tuningParam.@params["default"] != "false")
                {
                    var match = RG.Regex.Match(desc, @"^Line (?<line>\d+)");
                    int line;
                    if (match.Success && int.TryParse(match.Groups["line"].Value, out line))
                    {
                        lines.Add(new Tuple<int, string, string>(line, tuningParam.ToString(), (string)tuningParam.@params["name"]));
                        affectedTuningParams.Add((string)tuningParam.@params["name"]);
                    }
                }
            }

            lines.Sort((a,b) =>
                       {
                           var res = -a.Item1.CompareTo(b.Item1);
                           if (res == 0)
                               res = -a.Item3.CompareTo(b.Item3);
                           return res;
                       });

            // Nothing happens when the source file is not open as a workspace document.
            var doc = RedshiftCore.Workspace.FindDocument(sourceFileName);
            if (doc != null)
            {
                var txtDoc = doc.GetEditorTextDocument();
                // The undo group lets all removals and insertions be undone as one step.
                using (txtDoc.OpenUndoGroup())
                {
                    // line1 holds the line where the previous entry was inserted; int.MaxValue
                    // means none yet.
                    int line1 = int.MaxValue;
                    SymbolCache symbolCache = new SymbolCache();
                    foreach (var elem in lines)
                    {
                        // The stored number is shifted by one before it is used as a line of the
                        // text document.
                        var lineNumber = elem.Item1+1;

                        // The new annotation takes the indentation of the line it is placed above.
                        var indent = txtDoc.GetLineIndent(lineNumber);

                        //Remove previous annotations
                        try
                        {
                            // Walks down from the target line: a tuning_param annotation is
                            // deleted and the same line number is checked again, blank lines are
                            // stepped over and anything else stops the walk. The walk is skipped
                            // when the previous entry was inserted at this very line, so
                            // annotations just written for that line are not removed again.
                            while (line1 != lineNumber)
                            {
                                var lineSegment = txtDoc.GetLine(lineNumber);
                                var lineText = txtDoc.GetLineText(lineNumber).TrimLeadingSpace();
                                // An annotation line either starts with "!" or is wrapped in "{!"
                                // and "}".
                                if (lineText.StartsWith("!") || lineText.StartsWith("{!"))
                                {
                                    //Extract the attributes text
                                    if (lineText.StartsWith("!"))
                                        lineText = lineText.Substring(1);
                                    else if (lineText.EndsWith("}"))
                                        lineText = lineText.Substring(2, lineText.Length - 3);

                                    // Parse the code attribute and check whether it is the 'tuning_param' attribute

                                    PostFixExpression expr;
                                    Range[] exprRange;
                                    // A line that does not parse as an attribute expression falls
                                    // through to the break and ends the walk.
                                    if (Compiler.Compiler.ParseAttributeExpression(lineText, symbolCache, out expr, out exprRange))
                                    {
                                        var codeAttribute = new CodeAttribute(expr);

                                        // If it is the case, remove the code
                                        if (codeAttribute.name == "tuning_param")
                                        {
                                            // The whole line including its line break is removed,
                                            // so the next line takes this line number and continue
                                            // examines it.
                                            txtDoc.Remove(lineSegment.Offset, lineSegment.EndOffsetIncludingDelimiter - lineSegment.Offset);
                                            continue;
                                        }
                                    }
                                }
                                else if (lineText.Length == 0)
                                {
                                    lineNumber += 1;
                                    continue;
                                }

                                // Any other annotation or code line ends the walk; only
                                // tuning_param annotations are removed.
                                break;
                            }
                        }
                        catch (Exception) {}

                        // The inserted text is the attribute's string form, which already carries
                        // the value chosen in the table.
                        var text = elem.Item2;
                        var offset = txtDoc.GetLine(lineNumber).Offset;
                        // Inserted at the start of the line the walk stopped on, together with a
                        // line break, so it sits directly above that line.
                        txtDoc.Insert(offset, indent + text + Environment.NewLine);

                        line1 = lineNumber;
                    }
                }

                // The update range uses the unshifted minimum and maximum line numbers of all
                // written entries.
                if (lines.Count > 0)
                    txtDoc.CommitMultipleLineUpdate((from a in lines select a.Item1).Min(), (from a in lines select a.Item1).Max());
                txtDoc.CommitDocumentUpdate();
            }
        }

        /// <summary>
        /// Shows the function list at 320 pixels or collapses it to 0; TvFunctions_SizeAllocated
        /// sets the toggle from the list's real width, so dragging the pane shut also switches it
        /// off.
        /// </summary>
        private void FunctionOverview_Toggled(object sender, EventArgs e)
        {
            functionOverviewStored = functionOverview.Active;
            hpaned2.Position = functionOverview.Active ? 320 : 0;
        }

        /// <summary>
        /// Double-clicking a pass node selects the function whose element contains that pass; for a
        /// side node, whose data is the first pass of the side function, this jumps to that side
        /// function's row.
        /// </summary>
        void graphView_OnNodeDblClick(object sender, EventArgs e)
        {
            var selectedNodes = graphView.SelectedNodes.ToArray();
            // Only a single selected node is followed.
            if (selectedNodes.Length != 1)
                return;

            var elem = ((XmlElement)selectedNodes[0].data).ParentNode as XmlElement;
            SelectFunction(elem2 => ReferenceEquals(elem2, elem));
        }

        private void ToggleFilter_Toggled(object sender, EventArgs e)
        {
            // The filter decides which passes ExpandNode keeps, so the whole graph is rebuilt
            // through ComboBox_Changed.
            toggleFilterStored = toggleFilter.Active;
            ComboBox_Changed(sender, e);
        }

        private void ShowDifference_Toggled(object sender, EventArgs e)
        {
            showDifferenceStored = showDifference.Active;
            // Renders the selected pass again so the listing switches between diff and plain text.
            graphView_OnSelectionChanged(sender, new GraphEditorWidget.SelectionChangedArgs(true));
        }

        private void ShowCodeAttributes_Toggled(object sender, EventArgs e)
        {
            showCodeAttributesStored = showCodeAttributes.Active;
            // Renders the selected pass again because FilterCodeFragment reads this toggle.
            graphView_OnSelectionChanged(sender, new GraphEditorWidget.SelectionChangedArgs(true));
        }

        /// <summary>
        /// Swaps the code listing for the schematics view, updates the frame title to match, and
        /// renders the selected pass so the schematics are loaded when turned on.
        /// </summary>
        private void ToggleSchematicsView_Toggled(object sender, EventArgs e)
        {
            toggleSchematicsViewStored = toggleSchematicsView.Active;

            codeListingView.Visible = !toggleSchematicsView.Active;
            schematicsView.Visible = toggleSchematicsView.Active;
            GtkLabel6.LabelProp = !toggleSchematicsView.Active ? Catalog.GetString("<b>Code preview</b>") : Catalog.GetString("<b>Schematics preview</b>");
            graphView_OnSelectionChanged(sender, new GraphEditorWidget.SelectionChangedArgs(true));
        }

        /// <summary>
        /// Pops the newest forward entry and makes it the active row; the button states are
        /// refreshed even when the stack was empty.
        /// </summary>
        private void ForwardAction_Activated(object sender, EventArgs e)
        {
            if (selectionFwHistory.Count >= 1)
            {
                Gtk.TreeIter iter = selectionFwHistory.Pop();
                combobox.SetActiveIter(iter);
            }
            UpdateHistoryButtonSensitivity();
        }

        /// <summary>
        /// Needs two entries because the top of the back stack is the current row: that one moves
        /// to the forward stack and the one beneath it is popped and activated.
        /// </summary>
        private void BackAction_Activated(object sender, EventArgs e)
        {
            if (selectionBwHistory.Count >= 2)
            {
                selectionFwHistory.Push(selectionBwHistory.Pop());

                Gtk.TreeIter iter = selectionBwHistory.Pop();
                combobox.SetActiveIter(iter);

                UpdateHistoryButtonSensitivity();
            }
        }

        /// <summary>
        /// Activates the parent row of the active function; nothing happens at a top-level row,
        /// where TreePath.Up or GetIter fails.
        /// </summary>
        private void OneLevelUpAction_Activated(object sender, EventArgs e)
        {
            Gtk.TreeIter iter;
            if (combobox.GetActiveIter(out iter))
            {
                Gtk.TreePath path = combobox.Model.GetPath(iter);
                if (path.Up() && combobox.Model.GetIter(out iter, path))
                {
                    combobox.SetActiveIter(iter);
                }
            }
        }

        private void CollapseAll_Activated(object sender, EventArgs e)
        {
            tvFunctions.CollapseAll();
        }

        private void ExpandAll_Activated(object sender, EventArgs e)
        {
            tvFunctions.ExpandAll();
        }

        /// <summary>
        /// Refills the store with the current grouping and sorting; because selectFirst is false,
        /// FillTreeStore reactivates no row afterwards.
        /// </summary>
        private void GroupFunctions_Activated(object sender, EventArgs e)
        {
            XmlElement selectedElement = combobox.ComboBox.GetSelectedValue<XmlElement>(0);
            var store = (TreeStore)combobox.Model;
            FillTreeStore(store, false, selectedElement);
            groupFunctionsStored = groupFunctions.Active;
        }

        /// <summary>
        /// The stored value is written before the rebuild, and FillTreeStore reads the action
        /// itself rather than the stored value.
        /// </summary>
        private void SortFunctions_Activated(object sender, EventArgs e)
        {
            sortFunctionsStored = sortFunctions.Active;
            GroupFunctions_Activated(sender, e);
        }

        /// <summary>
        /// Starts the 500 ms poll each time the widget becomes mapped.
        /// </summary>
        private void LoopOptimizerWidget_Mapped(object sender, EventArgs e)
        {
            GLib.Timeout.Add(500, UpdateTimer);
        }

        /// <summary>
        /// Polls the editor cursor: returning false stops the GLib timeout once the widget is
        /// unmapped, and true keeps it running, also while no document is active.
        /// </summary>
        private bool UpdateTimer()
        {
            if (!IsMapped)
                return false;

            var document = RedshiftCore.Workspace.ActiveDocument;
            if (document == null)
                return true;

            var lineNumber = document.CurrentLineNumber;
            // The lookup only runs while neither the widget nor one of its children has focus, the
            // cursor line lies outside the shown function and it differs from the line handled
            // last, so browsing in this widget is not overridden by the editor.
            if ( !IsFocus && FocusChild == null && !currentLineNumberRange.Contains(lineNumber) && lineNumber != lastLineNumber)
            {
                lastLineNumber = lineNumber;
                // The cursor line becomes a single-line range; the (short) cast wraps numbers
                // above 32767 in the default unchecked context.
                LoadFileAtLineNumber(document.Filename, new LineNumberRange((short)lineNumber));
            }

            return true;
        }
        
        /// <summary>
        /// Opens the source file at the selected function's line-start; an unparsable attribute
        /// leaves lineStart at 0.
        /// </summary>
        private void LinkButton_Clicked(object sender, EventArgs e)
        {
            var elem = combobox.ComboBox.GetSelectedValue<XmlElement>(0);
            if (elem != null)
            {
                int lineStart;
                int.TryParse(elem.GetAttribute("line-start"), out lineStart);
                RedshiftCore.Workspace.OpenDocument(sourceFileName, lineStart);
            }
        }

        private void LoopOptimizerWidget_Destroyed(object sender, EventArgs e)
        {
            UnregisterEventHandlers();
        }

        private void RegisterEventHandlers()
        {
            RedshiftCore.Workspace.OnConfigurationChanged += OnConfigurationChanged;
            RedshiftCore.Workspace.OnDocumentActivate += OnDocumentActivate;
            RedshiftCore.Debugger.OnProgramCompiled += Debugger_OnProgramCompiled;
            RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
            RedshiftCore.Debugger.OnActiveContextChanged += Debugger_OnActiveContextChanged;
            RedshiftCore.Debugger.OnEndSession += Debugger_OnEndSession;
        }

        private void UnregisterEventHandlers()
        {
            RedshiftCore.Workspace.OnConfigurationChanged -= OnConfigurationChanged;
            RedshiftCore.Workspace.OnDocumentActivate -= OnDocumentActivate;
            RedshiftCore.Debugger.OnProgramCompiled -= Debugger_OnProgramCompiled;
            RedshiftCore.Debugger.OnStateChanged -= Debugger_OnStateChanged;
            RedshiftCore.Debugger.OnActiveContextChanged -= Debugger_OnActiveContextChanged;
            RedshiftCore.Debugger.OnEndSession -= Debugger_OnEndSession;
        }

        /// <summary>
        /// A finished debug session clears the loaded log and the navigation history.
        /// </summary>
        private void Debugger_OnEndSession(IDebugger debugger)
        {
            Empty();
        }

        /// <summary>
        /// Records where every compiled module's log lives, keeps the program for tuning-parameter
        /// lookup, indexes its function entry points and loads the log of the compiled program.
        /// </summary>
        private void Debugger_OnProgramCompiled(IDebugger debugger, string programName, ICompiledProgram program, Quasar.Redshift.Reflection.ProgramStructure programStructure, List<CompilerMessage> messages, CompilationMode mode)
        {
            if (program != null)
            {
                // The program itself and each of its dependencies map their source file name to
                // their compile-log path, so OnDocumentActivate can find the log for any of them.
                foreach (CompiledProgram prog in program.RecursiveDependencies.Values)
                {
                    fileMapping[prog.source_filename] = prog.GetFileName(CompiledProgram.FileTypes.CompileLog);
                }
                
                // Preserve program reference to be able to display tuning params later on and
                // collect the instruction pointers of the functions
                this.program = program;

                functionIps = new List<int>();
                // A function starts at a local jump tagged with the function keyword;
                // FindTuningParameters starts from these indices.
                for (int ip = 0; ip < program.instructions.Length; ip++)
                {
                    if (program.instructions[ip].type == InstructionTypes.II_JUMP_LOCAL && program.instructions[ip].keyword == KeywordTypes.KW_FUNCTION)
                        functionIps.Add(ip);
                }

                var prog1 = program as CompiledProgram;
                if (prog1 != null)
                {
                    // Falls back to the optimized program dump with its extension changed to .xml;
                    // when neither file exists the view is cleared and may show the
                    // logging-disabled notice.
                    string xmlFile = prog1.GetFileName(CompiledProgram.FileTypes.CompileLog);
                    if (File.Exists(xmlFile))
                    {
                        Load(xmlFile);
                    }
                    else
                    {
                        xmlFile = System.IO.Path.ChangeExtension(prog1.GetFileName(CompiledProgram.FileTypes.OptimizedProgramDump), ".xml");
                        if (File.Exists(xmlFile))
                        {
                            Load(xmlFile);
                        }
                        else
                            CheckTransformLoggingDisabled();
                    }
                }
                else
                    CheckTransformLoggingDisabled();
            }
            else
            {
                // Without a program, tuning parameters can no longer be looked up, so both fields
                // are cleared together.
                this.program = null;
                functionIps = null;
            }
        }

        /// <summary>
        /// When execution stops in another context while the widget is visible, the listing
        /// switches to intermediate code and the function with the context's name is selected,
        /// whatever its context name.
        /// </summary>
        private void Debugger_OnActiveContextChanged(IDebugger debugger, Quasar.Computations.IContext context, bool isUserSwitch)
        {
            if (context != null && IsMapped)
            {
                codeListingView.ListingType = ListingTypes.QuasarIntermediate;
                SelectFunction(context.Descriptor.contextName, context.Descriptor.name, SelectFunctionModes.FunctionNameOnly);
            }
        }

        /// <summary>
        /// Shows the log of the activated document when one is mapped and exists; otherwise the
        /// view is cleared.
        /// </summary>
        private void OnDocumentActivate(Document previousDoc, Document document)
        {
            if (IsMapped)
            {
                string xmlFile;
                if (fileMapping.TryGetValue(document.Filename, out xmlFile) && File.Exists(xmlFile))
                    Load(xmlFile);
                else
                    CheckTransformLoggingDisabled();
            }
        }

        private void OnConfigurationChanged(object sender, EventArgs e)
        {
            codeListingView.SetTextEditorOptions();
        }
        
        /// <summary>
        /// Shows the notebook below the function list only while the debugger is uninitialized or
        /// finished, and records the state for UpdateCodeListingView; both happen only while
        /// mapped.
        /// </summary>
        private void Debugger_OnStateChanged(IDebugger debugger,
                                             DebuggerEventArgs args,
                                             DebuggerManager.States oldState,
                                             DebuggerManager.States newState, 
                                             Quasar.Computations.IContext[] contexts)
        {
            if (IsMapped)
            {
                // Motivation for this: Display optimization log at least until a breakpoint is hit
                vpaned2.Child2.Visible = 
                (
                     newState == DebuggerManager.States.Uninitialized || 
                     newState == DebuggerManager.States.Finished
                );

                debuggerState = newState;
            }
        }

        /// <summary>
        /// Joins context and function names with '_' and an optional index, then turns every '$'
        /// into '_'; for example ("a$b", "f", 2) gives "a_b_f_2" and ("c", "k") gives "c_k".
        /// </summary>
        public static string BuildKernelName(string contextName, string functionName, int? index = null)
        {
            if (index == null)
                return (contextName + "_" + functionName).Replace('$', '_');
            else
                return (contextName + "_" + functionName + "_" + index).Replace('$', '_');
        }

        /// <summary>
        /// FunctionNameOnly compares only the name attribute, ContextAndFunction also requires the
        /// context-name attribute to match, and ByKernelName compares BuildKernelName of the row's
        /// context and name with the given name.
        /// </summary>
        public enum SelectFunctionModes
        {
            FunctionNameOnly, ByKernelName, ContextAndFunction
        }

        /// <summary>
        /// Normalizes a runtime function or kernel name, selects the matching row with the largest
        /// line range, selects the first graph node and refreshes the code listing for the
        /// function.
        /// </summary>
        public void SelectFunction(string contextName, string functionName, SelectFunctionModes mode)
        {
            // A trailing numeric suffix is stripped first: "f$3" becomes "f", and in ByKernelName
            // mode "c_k_2" becomes "c_k"; names without such a suffix stay as they are.
            var match = RG.Regex.Match(functionName, mode == SelectFunctionModes.ByKernelName ? @"^(?<p>.*)_(?<t>\d+)$" : @"^(?<p>.*)\$(?<t>\d+)$");
            if (match.Success)
            {
                functionName = match.Groups["p"].Value;
            }
            // A "__prime" suffix of seven characters is dropped as well, so "g__prime" becomes
            // "g".
            if (functionName.EndsWith("__prime"))
            {
                functionName = functionName.Substring(0, functionName.Length - 7);
            }

            // A null context name is compared as an empty string; among several matches the row
            // whose line range has the largest Count wins.
            var selectedIter = SelectFunction(elem => (mode == SelectFunctionModes.FunctionNameOnly &&
                                                       elem.GetAttribute("name") == functionName)
                                                    ||
                                                    (mode == SelectFunctionModes.ContextAndFunction &&
                                                       elem.GetAttribute("name") == functionName &&
                                                       elem.GetAttribute("context-name") == (contextName ?? string.Empty))
                                                    ||
                                                    (mode == SelectFunctionModes.ByKernelName &&
                                                       BuildKernelName(elem.GetAttribute("context-name"), elem.GetAttribute("name")) == functionName),
                                              tuple => GetLineNumberRange(tuple.Item2).Count);

            // When a row was found, the graph's first node is selected.
            if (!selectedIter.Equals(default(Gtk.TreeIter)))
            {
                var graphNode = graphView.Graph.nodes[0];
                graphView.Select(graphNode);
            }

            var elem1 = (XmlElement)combobox.Model.GetValue(selectedIter, 0);
            if (elem1 != null)
                UpdateCodeListingView(elem1);
        }

        /// <summary>
        /// Selects every node of the current graph whose pass element has the given name.
        /// </summary>
        public void SelectPass(string passName)
        {
            foreach (GraphObject.Node node in graphView.Graph.nodes)
            {
                // Every node's data is expected to be an XmlElement here.
                var elem = node.data as XmlElement;
                if (elem.GetAttribute("name") == passName)
                {
                    graphView.Select(node);
                }
            }
        }

        /// <summary>
        /// Turns the diff off and the attributes on, so the listing shows the pass's own lines,
        /// then selects the given line.
        /// </summary>
        public void SelectLineNumber(int lineNumber)
        {
            showDifference.Active = false;
            showCodeAttributes.Active = true;
            codeListingView.SelectLine(lineNumber);
        }

        public void ShowView(ListingTypes listingType)
        {
            codeListingView.ListingType = listingType;
        }

        /// <summary>
        /// Renders the one selected pass node: its description goes to the Info tab, its code (or a
        /// diff against the parent pass) to the listing, its log messages to the Log tab and its
        /// schematics to the schematics view. Selections of zero or several nodes are ignored.
        /// </summary>
        private void graphView_OnSelectionChanged(object sender, GraphEditorWidget.SelectionChangedArgs e)
        {
            var selectedNodes = graphView.SelectedNodes.ToArray();
            if (selectedNodes.Length != 1)
                return;

            // A selection made by the user switches the listing back to pass code.
            if (e.isUserAction)
                codeListingView.ListingType = ListingTypes.QuasarTransform;

            // Old diff markers are always removed first so they never outlive the text they were
            // made for.
            codeListingView.RemoveMarkers(markers);
            markers.Clear();
            var elem = (XmlElement) selectedNodes[0].data;

            SourceCodeEditor.InstallSyntaxMode();

            // A pass without a mime-type attribute is shown as Quasar code; the generated-code
            // vertices carry the C++ type.
            string mimeType = elem.HasAttribute("mime-type") ? elem.GetAttribute("mime-type") :  QUASAR_MIMETYPE;

            // The schematics toggle is enabled only for passes that carry a schematics element.
            toggleSchematicsView.Sensitive = !(elem.SelectSingleNode("schematics") == null);

            XmlNode description = elem.SelectSingleNode("desc");
            
            if (description != null)
            {
                docFormatter.Provider.ClearPage();
                // The pass description is rendered as a documentation section titled with the pass
                // name; a pass without desc clears the Info text instead.
                DocNode docPart = new DocNode(DocNodeTypes.Section, null, new Range(0, 0), elem.GetAttribute("name"));
                docPart.NaturalDocsMarkup = description.InnerText;
                docFormatter.FormatDocumentationNode(docPart);
            }
            else
                txtDescription.Buffer.Text = string.Empty;

            if (codeListingView.ListingType == ListingTypes.QuasarTransform)
            {
                var codeFragment = elem.SelectSingleNode("code") as XmlElement;

                if (codeFragment != null)
                {
                    var parents = selectedNodes[0].parents.ToArray();
                    // The plain fragment is shown unless the node has exactly one parent, is not a
                    // side node, the diff toggle is on and the fragment does not disable diffing;
                    // nodes with several parents (after a parallel block) are never diffed.
                    if (parents.Length != 1 || selectedNodes[0].sideDisplay || !showDifference.Active || codeFragment.GetAttribute("enable-diff") == "false")
                        codeListingView.LoadText(FilterCodeFragment(codeFragment.InnerText), mimeType);
                    else
                    {
                        XmlNode prevCodeFragment = ((XmlElement)parents[0].data).SelectSingleNode("code");
                        if (prevCodeFragment != null)
                        {
                            var text1 = FilterCodeFragment(prevCodeFragment.InnerText).Split('\n');
                            var text2 = FilterCodeFragment(codeFragment.InnerText).Split('\n');

                            // The diff text and its markers are built together by
                            // CompareFragments, so markers must be added right after loading that
                            // text.
                            codeListingView.LoadText(CompareFragments(text1, text2), mimeType);
                            codeListingView.AddMarkers(markers);

                        }
                        else
                            codeListingView.LoadText(codeFragment.InnerText.TrimStart('\n', '\r'), mimeType);
                    }
                }

                // Log messages always fill the Log tab; when the pass has no code they also fill
                // the listing, each line prefixed with "% ".
                XmlNodeList logMessages = elem.SelectNodes("log");
                if (logMessages != null)
                {
                    StringBuilder txt;

                    if (codeFragment == null)
                    {
                        txt = new StringBuilder();
                        foreach (XmlElement logMessage in logMessages.OfType<XmlElement>())
                        {
                            txt.Append("% ");
                            txt.AppendLine(logMessage.InnerText);
                        }
                        codeListingView.LoadText(txt.ToString(), mimeType);
                    }

                    txt = new StringBuilder();
                    foreach (XmlElement logMessage in logMessages.OfType<XmlElement>())
                    {
                        txt.AppendLine(logMessage.InnerText);
                    }
                    txtLog.Buffer.Text = txt.ToString();
                }
            }
            else
            {
                // For other listing types the listing shows the whole function named by the pass's
                // parent element, but only while the debugger is finished or uninitialized and the
                // widget is mapped.
                string funcName = ((XmlElement)elem.ParentNode).GetAttribute("name");
                if (RedshiftCore.Debugger.State == DebuggerManager.States.Finished || RedshiftCore.Debugger.State == DebuggerManager.States.Uninitialized)
                {
                    if (IsMapped)
                        codeListingView.DisplayFunction(funcName);
                }

            }

            // The schematics text is parsed only while the view is enabled and switched on; a
            // parse failure is logged and the previous schematics stay shown.
            if (toggleSchematicsView.Sensitive && toggleSchematicsView.Active)
            {
                try
                {
                    using (var tr = new StringReader(elem.SelectSingleNode("schematics").InnerText))
                    {
                        var data = Schematics.LoadText(tr);
                        schematicsView.Schematics = data;
                    }
                }
                catch (Exception ex)
                {
                    RedshiftCore.System.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Normalizes a pass's code: leading line breaks are trimmed and each carriage return
        /// becomes a space. With attributes hidden, each line that starts with "{!" and ends with
        /// "}" after trimming tabs and spaces is dropped, for example "  {!tuning_param x}", and
        /// every kept line ends with '\n'.
        /// </summary>
        private string FilterCodeFragment(string codeFragment)
        {
            codeFragment = codeFragment.TrimStart('\n', '\r').Replace('\r', ' ');

            if (!showCodeAttributes.Active)
            {
                // Remove all tuning params and code attribute annotations
                var txt = new StringBuilder();
                var rd  = new StringReader(codeFragment);

                char[] ws = {'\t', ' '};
                for (string line; (line = rd.ReadLine()) != null;)
                {
                    if (line.TrimStart(ws).StartsWith("{!") && line.TrimEnd(ws).EndsWith("}"))
                        continue;

                    txt.Append(line);
                    txt.Append('\n');
                }
                codeFragment = txt.ToString();
            }
            return codeFragment;
        }

        /// <summary>
        /// Turns an edit script between two line arrays into a unified listing: kept lines get two
        /// spaces, added lines "+ " and removed lines "- ", and a DifferenceMarker is queued for
        /// every added or removed line.
        /// </summary>
        private string CompareFragments(string[] fragment1, string[] fragment2)
        {
            int changes;
            // The Levenshtein alignment uses a window of 100 and plain string comparison; changes
            // receives the edit count and is not used further.
            var diff = Levenshtein.WindowedLevenshtein(fragment1, fragment2, 100, Comparer<string>.Default, out changes);

            var res = new List<string>();
            // Both indices start at the last line and count down, so the edit operations are
            // consumed from the ends of both fragments and res is built back to front.
            int i = fragment1.Length - 1;
            int j = fragment2.Length - 1;
            for (int k = 0; k < diff.Count; k++)
            {
                switch (diff[k])
                {
                    case Levenshtein.MATCH:
                        res.Add("  " + fragment1[i--]);
                        j--;
                        break;

                    case Levenshtein.INSERT:
                        res.Add("+ " + fragment2[j--]);
                        break;

                    case Levenshtein.DELETE:
                        res.Add("- " + fragment1[i--]);
                        break;

                    // A run of consecutive SUBS operations is handled at once: all new lines are
                    // added and then all old lines, so after the reversal the removed lines come
                    // before the added ones, and k jumps to the end of the run.
                    case Levenshtein.SUBS:
                        int l = k + 1;
                        for ( ; l < diff.Count && diff[l] == diff[k] ; l++) {}
                        for (int m = k ; m < l ; m++)
                        {
                            res.Add("+ " + fragment2[j--]);
                        }
                        for (int m = k ; m < l ; m++)
                        {
                            res.Add("- " + fragment1[i--]);
                        }
                        k = l - 1;
                        break;
                }
            }

            res.Reverse();

            for (i = 0; i < res.Count; i++)
            {
                if (res[i].StartsWith("+") || res[i].StartsWith("-"))
                {
                    // Markers use 1-based positions in the joined text, which is what
                    // DifferenceMarker.LineNumber receives.
                    markers.Add(new DifferenceMarker(i + 1));
                }
            }

            return string.Join(Environment.NewLine, res);
        }

        /// <summary>
        /// First element child of the list, skipping text and comment nodes, or null when there is
        /// none.
        /// </summary>
        static XmlElement FirstOrDefault(XmlNodeList xmlNodeList)
        {
            foreach (XmlNode node in xmlNodeList)
            {
                if (node is XmlElement)
                    return (XmlElement)node;
            }
            return null;
        }

        /// <summary>
        /// Adds graph nodes for the passes inside parent and links them after the nodes in last,
        /// then returns the new frontier that the next step links from. Sequences, functions and
        /// kernels chain their passes one after another; a parallel element expands each of its
        /// sequences as a separate branch. For example pass A, then a parallel of B and C, then D
        /// gives A→B, A→C, B→D and C→D.
        /// </summary>
        static GraphObject.Node[] ExpandNode(GraphObject graph,
                             XmlElement parent,
                             GraphObject.Node[] last,
                             bool addKernelPipelineInitializer = false,
                             bool filterInactiveNodes = true)
        {
            var nextLast = new List<GraphObject.Node>();

            GraphObject.Node node = null;

            switch (parent.Name)
            {
                case "sequence":
                case "kernel":
                case "function":
                    {
                        foreach (var pass in parent.ChildNodes.OfType<XmlElement>())
                        {
                            switch (pass.Name)
                            {
                                case "pass":
                                    {
                                        // A pass counts as active when it has a result child whose
                                        // text converts to true; with filtering on, inactive
                                        // passes are left out and the chain links straight past
                                        // them.
                                        XmlNode activationState = pass.SelectSingleNode("result");
                                        bool isActive = (activationState != null && Convert.ToBoolean(activationState.InnerText));
                                        if (filterInactiveNodes && !isActive)
                                            continue;

                                        var name = pass.GetAttribute("name");
                                        // The kernel pipeline's "<init>" pass is renamed so it can
                                        // be told apart from the function's own "<init>".
                                        if (name == "<init>" && addKernelPipelineInitializer)
                                            name = "Kernel pipeline initializer";
                                        node = new GraphObject.Node(name, pass)
                                        {
                                            highlighted = isActive,
                                            tooltipMarkup = Misc.FormatMessageColorHighlighting(pass.SelectSingleNode("desc")?.InnerText ?? string.Empty)
                                        };
                                        graph.Add(node);
                                        // The pass is linked from every frontier node, which joins
                                        // all branches of a preceding parallel block.
                                        if (last.Length > 0)
                                        {
                                            foreach (var item in last)
                                                graph.AddLink(item, node);
                                        }

                                        nextLast.Add(node);

                                        // Do display other side functions
                                        foreach (XmlElement pass1 in pass.SelectNodes("function"))
                                        {
                                            var name1 = pass1.GetAttribute("name");
                                            if (name1 == parent.GetAttribute("name"))
                                                continue;

                                            var pass2 = FirstOrDefault(pass1.SelectNodes("pass"));
                                            var sideNode = new GraphObject.Node(name1, pass2)
                                            {
                                                highlighted = isActive,
                                                sideDisplay = true,
                                                tooltipMarkup = Misc.FormatMessageColorHighlighting(pass.GetAttribute("desc"))
                                            };
                                            graph.Add(sideNode);
                                            graph.AddLink(node, sideNode);
                                        }
                                    }
                                    break;

                                // A function directly inside the sequence becomes a highlighted
                                // side node linked from the first frontier node only, and it does
                                // not become part of the frontier.
                                case "function":
                                    {
                                        var name = pass.GetAttribute("name");
                                        var pass1 = FirstOrDefault(pass.SelectNodes("pass"));
                                        var sideNode = new GraphObject.Node(name, pass1)
                                        {
                                            highlighted = true,
                                            sideDisplay = true,
                                            tooltipMarkup = Misc.FormatMessageColorHighlighting(pass.GetAttribute("desc"))
                                        };
                                        graph.Add(sideNode);
                                        if (last.Length > 0)
                                            graph.AddLink(last[0], sideNode);
                                    }
                                    break;

                                case "parallel":
                                    nextLast.AddRange(ExpandNode(graph, pass, last, false, filterInactiveNodes));
                                    break;
                            }

                            // After each child the frontier moves on only if that child produced
                            // nodes, so skipped passes and side functions keep the chain attached
                            // to the last real pass.
                            if (nextLast.Count > 0)
                            {
                                last = nextLast.ToArray();
                                nextLast.Clear();
                            }
                        }
                        if (node != null)
                            nextLast.Add(node);
                    }

                    break;

                // Each sequence branch starts from the single frontier node, or from the frontier
                // node at its own position when there are several; the branch ends together become
                // the new frontier.
                case "parallel":
                    int j = 0;
                    foreach (var pass1 in parent.SelectNodes("sequence").OfType<XmlElement>())
                    {
                        nextLast.AddRange(ExpandNode(graph, pass1, new[]{ last.Length == 1 ? last[0] : last[j++] }, false, filterInactiveNodes));
                    }
                    last = nextLast.ToArray();
                    break;
            }

            return last;
        }



        /// <summary>
        /// Compiled in only for DEBUG builds: opens the widget in its own window with a log file,
        /// registering the Quasar syntax mode first if it is missing, and runs the GTK main loop
        /// until the window is closed.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Demo()
        {
            var widget = new LoopOptimizerWidget();

            // Demo: Register a transform highlighter
            // --------------------------------------
            if (!SyntaxModeService.IsValidSyntaxMode(QUASAR_MIMETYPE))
            {
                var provider = new ResourceXmlProvider(typeof(ResourceManager).Assembly, "Quasar.Redshift.Resources.Syntax.xml");
                var syntaxMode = SyntaxMode.Read(provider.Open());
                SyntaxModeService.InstallSyntaxMode(QUASAR_MIMETYPE, new SyntaxModeProvider(_ => syntaxMode));
            }
            // --------------------------------------

            widget.Load(@"E:\Git\Quasar\bin\x86\Debug\Intermediate\cnn_full_LAS.log.xml");

            Gtk.Window win = new Gtk.Window("Function/kernel optimization viewer");
            win.Add(widget);

            win.DefaultWidth = 1024;
            win.DefaultHeight = 800;
            win.WindowPosition = WindowPosition.CenterAlways;

            win.ShowAll();

            // Quit if you close the main view
            win.DeleteEvent += (sender, args) => Gtk.Application.Quit();

            Gtk.Application.Run();
        }

        /// <summary>
        /// Reads line-start and line-end as 16-bit numbers; Int16.Parse throws if either attribute
        /// is missing, not numeric or outside the short range.
        /// </summary>
        static LineNumberRange GetLineNumberRange(XmlElement elem)
        {
            return new LineNumberRange(Int16.Parse(elem.GetAttribute("line-start")), Int16.Parse(elem.GetAttribute("line-end")));
        }

        /// <summary>
        /// Maps a source file to its compile log, loads that log if it is not the one shown, and
        /// selects the function whose line range contains the start of the given range, preferring
        /// the largest range when several contain it.
        /// </summary>
        public void LoadFileAtLineNumber(string filename, LineNumberRange lineNumber)
        {
            // The filename parameter is reused for the mapped log path; a source file without a
            // mapping ends the call.
            if (!fileMapping.TryGetValue(filename, out filename))
                return;

            if (this.xmlFileName != filename)
            {
                // selectFirst is false here, so loading activates no row until the line search
                // below picks one.
                if (File.Exists(filename))
                    Load(filename, false);
                else
                    CheckTransformLoggingDisabled();
            }

            // Checked again because the load above can fail and leave a different or empty file
            // name.
            if (this.xmlFileName == filename)
            {
                var selectedIter = SelectFunction(elem => GetLineNumberRange(elem).Contains(lineNumber.start),
                                                  tuple => GetLineNumberRange(tuple.Item2).Count);
            }
        }

        /// <summary>
        /// Clears the view; when transform logging is set to "None" in the compiler configuration,
        /// the listing shows a hint to enable it and rebuild.
        /// </summary>
        private void CheckTransformLoggingDisabled()
        {
            Empty();

            if ((string)Quasar.ConfigurationSystem.Compiler["TRANSFORM_LOG_VERBOSITY_LEVEL"] == "None")
            {
                codeListingView.LoadText("Code workbench logging is currently disabled. First enable this setting in Compile/Program settings, then rebuild the program.", TEXT_MIMETYPE);
            }
        }
        
        /// <summary>
        /// Collects every row in the model matching the predicate, picks the one with the highest
        /// selector value (or the first in tree order without a selector), makes it the active
        /// function in the listing, combo box and tree view, and returns its iterator. With no
        /// match it returns a default TreeIter and changes nothing.
        /// </summary>
        Gtk.TreeIter SelectFunction(Predicate<XmlElement> predicate, Func<Tuple<Gtk.TreeIter, XmlElement>, double> selector = null)
        {
            var treeStore = (TreeStore)combobox.ComboBox.Model;

            Gtk.TreeIter iter;
            var results = new List<Tuple<Gtk.TreeIter, XmlElement>>();
            if (treeStore.GetIterFirst(out iter) && SelectFunctionRecursively(predicate, treeStore, iter, results))
            {
                var maxElem = selector == null ? results.First() : results.GetMaximum(selector);
                codeListingView.ActiveFunctionName = maxElem.Item2.GetAttribute("name");

                combobox.SetActiveIter(maxElem.Item1);
                tvFunctions.Selection.UnselectAll();
                tvFunctions.Selection.SelectIter(maxElem.Item1);
                tvFunctions.EnsureVisible(maxElem.Item1);

                return maxElem.Item1;
            }

            return default(Gtk.TreeIter);
        }

        /// <summary>
        /// Pre-order walk over iter and its following siblings, descending into each row's children
        /// before moving on; every matching row is appended to results, so the result reflects all
        /// matches found so far.
        /// </summary>
        bool SelectFunctionRecursively(Predicate<XmlElement> predicate, TreeStore treeStore, Gtk.TreeIter iter, List<Tuple<Gtk.TreeIter, XmlElement>> results)
        {
            do
            {
                var elem = (XmlElement)treeStore.GetValue(iter, 0);
                if (predicate(elem))
                {
                    results.Add(new Tuple<Gtk.TreeIter, XmlElement>(iter, elem));
                }

                Gtk.TreeIter childIter;
                if (treeStore.IterChildren(out childIter, iter))
                {
                    SelectFunctionRecursively(predicate, treeStore, childIter, results);
                }
            } while (treeStore.IterNext(ref iter));

            return results.Count > 0;
        }

        /// <summary>
        /// Back is enabled only with at least two entries, because the top entry is the current
        /// row.
        /// </summary>
        void UpdateHistoryButtonSensitivity()
        {
            forwardAction.Sensitive = selectionFwHistory.Count > 0;
            backAction.Sensitive = selectionBwHistory.Count > 1;
        }

        public string XmlFileName
        {
            get { return this.xmlFileName; }
        }

        public DateTime XmlTimeStamp
        {
            get { return xmlTimeStamp; }
        }

        /// <summary>
        /// Resets the log state: file name, XML document, both history stacks, tuning parameters
        /// and the tuning table; the tree store itself is only cleared when FillTreeStore runs.
        /// </summary>
        private void Empty()
        {
            xmlFileName = string.Empty;
            xmlDoc = new XmlDocument();
            selectionFwHistory.Clear();
            selectionBwHistory.Clear();

            var store = (TreeStore)combobox.Model;

            tuningParams.Clear();

            tableIterativeOpt.Clear();
        }

        /// <summary>
        /// Replaces the shown log with inputFile: parses it, reads module info, parses backend
        /// sources lying next to it, merges duplicate function elements and refills the function
        /// model. With selectFirst the previously selected function is looked up again in the new
        /// log, otherwise the first row is activated.
        /// </summary>
        public void Load(string inputFile, bool selectFirst = true)
        {
            // The current selection is read before Empty, because FillTreeStore uses it to find
            // the same function again.
            var selectedSourceElem = combobox.ComboBox.GetSelectedValue<XmlElement>(0);

            Empty();

            xmlDoc = new XmlDocument();
            try
            {
                // I/O and XML errors are logged and end the load, leaving the view empty.
                xmlDoc.Load(inputFile);
            }
            catch(IOException ex)
            {
                RedshiftCore.System.LogException(ex);
                return;
            }
            catch(XmlException ex)
            {
                RedshiftCore.System.LogException(ex);
                return;
            }

            var moduleInfo = xmlDoc.SelectSingleNode("quasar/compile-log/module-info") as XmlElement;
            if (moduleInfo != null)
            {
                moduleName = moduleInfo.GetAttribute("module-name");
                sourceFileName = moduleInfo.GetAttribute("src");
            }

            xmlFileName = inputFile;
            xmlTimeStamp = File.GetLastWriteTimeUtc(inputFile);

            // Load backend source code files
            if (displayBackendSourceModules)
            {
                // The backend files share the log's name minus its last extension; for example
                // dir/m.log.xml gives dir/m.log, which ChangeExtension turns into dir/m.cpp,
                // dir/m.cu and dir/m.cl.
                var baseName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(inputFile), System.IO.Path.GetFileNameWithoutExtension(inputFile));

                var fileName = System.IO.Path.ChangeExtension(baseName, ".cpp");
                if (File.Exists(fileName))
                {
                    try
                    {
                        var parser = new Quasar.Compiler.Frontends.Cpp.Parser();
                        parser.LoadFile(fileName, moduleName);
                        // Each backend file is parsed separately, so a parse failure is logged and
                        // only that platform is missing.
                        parsedCodeFiles[PlatformTargets.CPU] = parser.codeFile;
                    }
                    catch (Exception ex)
                    {
                        RedshiftCore.System.LogException(ex);
                    }
                }

                fileName = System.IO.Path.ChangeExtension(baseName, ".cu");
                if (File.Exists(fileName))
                {
                    try
                    {
                        var parser = new Quasar.Compiler.Frontends.Cpp.Parser();
                        parser.LoadFile(fileName, moduleName);
                        parsedCodeFiles[PlatformTargets.GPU] = parser.codeFile;
                    }
                    catch (Exception ex)
                    {
                        RedshiftCore.System.LogException(ex);
                    }
                }

                fileName = System.IO.Path.ChangeExtension(baseName, ".cl");
                if (File.Exists(fileName))
                {
                    try
                    {
                        var parser = new Quasar.Compiler.Frontends.Cpp.Parser();
                        parser.LoadFile(fileName, moduleName);
                        parsedCodeFiles[PlatformTargets.OpenCL] = parser.codeFile;
                    }
                    catch (Exception ex)
                    {
                        RedshiftCore.System.LogException(ex);
                    }
                }
            }

            // Duplicate function elements are merged before the model is filled, so each function
            // appears once in the tree.
            MergeNodes(xmlDoc.SelectNodes("quasar/compile-log/function"));

            var store = (TreeStore) combobox.Model;
            FillTreeStore(store, selectFirst, selectedSourceElem);
        }

        /// <summary>
        /// Collects function nodes with equal names (and eventually prime suffix) and merges them into one node.
        /// </summary>
        private void MergeNodes(XmlNodeList xmlNodes)
        {
            // The list is copied with ToArray first, because duplicates are removed from their
            // parent while the loop runs. The lookup is per call and keyed by the exact name
            // attribute, so only siblings with equal names are merged.
            XmlElement[] nodes = xmlNodes.OfType<XmlElement>().ToArray();
            var lookup = new Dictionary<string, XmlElement>();
            foreach (var node in nodes)
            {
                if (node.Name == "function")
                {
                    var funcName = node.GetAttribute("name");
                    XmlElement copyToNode;
                    if (lookup.TryGetValue(funcName, out copyToNode))
                    {
                        // The duplicate's element children after its first one are imported into
                        // the first element with that name, then the emptied duplicate is
                        // detached.
                        var children = node.ChildNodes.OfType<XmlElement>().ToArray();
                        foreach (var pass in children.Skip(1))
                        {
                            copyToNode.AppendChild(copyToNode.OwnerDocument.ImportNode(pass, true));
                        }

                        node.RemoveAll();
                        copyToNode.ParentNode.RemoveChild(node);
                    }
                    else
                    { 
                        lookup[funcName] = node;
                    }
                }
                // Recursion covers nested function elements too; a removed duplicate has no
                // children left by then.
                MergeNodes(node.ChildNodes);
            }
        }

        /// <summary>
        /// True when both elements have the same tag name and the same attribute set with equal
        /// values; FillTreeStore uses it to find the previously selected function in a freshly
        /// loaded document, whose elements are new objects.
        /// </summary>
        static bool HasEqualNameAndAttributes(XmlElement a, XmlElement b)
        {
            if (a.Name != b.Name)
                return false;

            foreach (XmlAttribute attr in a.Attributes)
            {
                if (!b.HasAttribute(attr.Name))
                    return false;

                if (b.GetAttribute(attr.Name) != attr.Value)
                    return false;
            }

            foreach (XmlAttribute attr in b.Attributes)
            {
                if (!a.HasAttribute(attr.Name))
                    return false;

            }
            return true;
        }

        /// <summary>
        /// Rebuilds the function model from the top-level function elements of the log, optionally
        /// sorted by name, expands every row and, when selectFirst is set, activates the row equal
        /// to currentSelection or else the first row.
        /// </summary>
        private void FillTreeStore(TreeStore treestore, bool selectFirst, XmlElement currentSelection)
        {
            treestore.Clear();

            // Without a document the store is left empty.
            var xmlNodes =  xmlDoc == null ? null : xmlDoc.SelectNodes("quasar/compile-log/function");
            if (xmlNodes == null)
                return;


            bool groupFunctions = this.groupFunctions.Active;
            bool sortFunctions = this.sortFunctions.Active;

            var lookup = new Dictionary<string, Gtk.TreeIter>();

            IEnumerable<XmlElement> functions = xmlNodes.OfType<XmlElement>();
            if (sortFunctions)
                functions = functions.OrderBy(n => n.GetAttribute("name"));
            foreach (XmlElement node in functions)
            {
                var iter = treestore.AppendValues(node);
                // The row lookup is shared by the whole fill, so a generated function can only be
                // grouped under a row that was added before it.
                FillTreeStore(treestore, iter, node, lookup, groupFunctions, sortFunctions);
            }

            tvFunctions.ExpandAll();

            // The breadth-first visit stops at the first equal element; is_kernel was already
            // added to the new elements above, so it compares like the old selection's attributes.
            if (selectFirst && currentSelection != null)
            {
                combobox.Model.Visit<XmlElement>(GtkExtensions.VisitorStrategy.BreadthFirst, (iter, obj) =>
                {
                    if (HasEqualNameAndAttributes(currentSelection, obj))
                    {
                        combobox.SetActiveIter(iter);
                        return true;
                    }
                    return false;
                });
            }
            else
            {
                Gtk.TreeIter firstIter;
                if (selectFirst && treestore.GetIterFirst(out firstIter))
                {
                    combobox.SetActiveIter(firstIter);
                }
            }
        }

        /// <summary>
        /// Adds the children of one function element below parentIter, records the row under
        /// "context::name" for grouping and marks the element with is_kernel when the log has a
        /// kernel element with the same name and context.
        /// </summary>
        private void FillTreeStore(TreeStore treestore, Gtk.TreeIter parentIter, XmlElement node,
                                   Dictionary<string, Gtk.TreeIter> lookup, bool groupFunctions, bool sortFunctions)
        {
            var name = node.Attributes["name"].Value;
            var contextName =  node.Attributes["context-name"].Value;
            lookup[contextName + "::" + name] = parentIter;

            // The XPath is built by inserting the names into single quotes.
            var kernel = node.OwnerDocument.SelectSingleNode(string.Format("quasar/compile-log/kernel[@name='{0}' and @context-name='{1}']", name, contextName)) as XmlElement;
            if (kernel != null)
            {
                node.SetAttribute("is_kernel", "true");
            }

            // Child functions are taken both directly and from inside its passes.
            var functionNodes = node.SelectNodes("function|pass/function");
            IEnumerable<XmlElement> functions = functionNodes.OfType<XmlElement>();
            if (sortFunctions)
                functions = functions.OrderBy(n => n.GetAttribute("name"));
            foreach (XmlElement functionNode in functions)
            {
                Gtk.TreeIter iter;
                // With grouping on, a function whose ref attribute equals a recorded
                // "context::name" key, for example "ctx::f", is placed under that function's row
                // instead of its own parent.
                if (groupFunctions)
                {
                    var refr = functionNode.GetAttribute("ref");
                    Gtk.TreeIter parent;
                    if (!string.IsNullOrEmpty(refr) && lookup.TryGetValue(refr, out parent))
                        iter = treestore.AppendValues(parent, functionNode);
                    else
                        iter = treestore.AppendValues(parentIter, functionNode);
                }
                else
                    iter = treestore.AppendValues(parentIter, functionNode);

                FillTreeStore(treestore, iter, functionNode, lookup, groupFunctions, sortFunctions);
            }
        }
        
        /// <summary>
        /// Rebuilds everything that depends on the active function: the pass graph (plus the kernel
        /// pipeline and generated backend code when a kernel exists), the source link, the
        /// navigation history, the tree selection, the tuning table and the code listing.
        /// </summary>
        private void ComboBox_Changed(object sender, EventArgs e)
        {
            // Rebuild the optimization pipeline graph when selecting a function

            graphView.Graph = graph = new GraphObject();

            var selectedElem = combobox.ComboBox.GetSelectedValue<XmlElement>(0);
            if (selectedElem == null)
                return;

            // The name of the selected pass is kept so the same pass can be selected in the new
            // graph; "<init>" is used when nothing was selected.
            var selectedNodeName = graphView.SelectedNodes.Select(node => node.name).FirstOrDefault() ?? "<init>";

            GraphObject.Node[] last = ExpandNode(graph, selectedElem, new GraphObject.Node[0], false, toggleFilter.Active);

            // Display the kernel function generated for this function if there is
            // a corresponding kernel information node
            if (selectedElem.GetAttribute("is_kernel") != "false")
            {
                var name = selectedElem.GetAttribute("name");
                var contextName = selectedElem.GetAttribute("context-name");
                var kernel = selectedElem.OwnerDocument.SelectSingleNode(string.Format("quasar/compile-log/kernel[@name='{0}' and @context-name='{1}']", name, contextName)) as XmlElement;
                
                if (kernel != null)
                {
                    // Add the code pipeline of the generated kernel function graph
                    last = ExpandNode(graph, kernel, last, true, toggleFilter.Active);

                    // True when every frontier entry is the same node, in which case the flags of
                    // its platform attribute are handed out one per vertex.
                    bool forceSeqCode = last.All(node => ReferenceEquals(node, last[0]));

                    // Create a vertex for display of the generated code fragment for the final kernel function
                    for (int i = 0; displayBackendSourceModules && i < last.Length; i++)
                    {
                        // The platform attribute is parsed ignoring case; with forceSeqCode the
                        // i-th flag is used when there are more than i flags, and any value
                        // containing the GPU flag is reduced to GPU alone.
                        var platform = (PlatformTargets)Enum.Parse(typeof(PlatformTargets), ((XmlElement)last[i].data).GetAttribute("platform"), true);

                        if (forceSeqCode && platform.EnumFlags().Count() > i)
                        {
                            platform = platform.EnumFlags().ElementAt(i);
                        }

                        if ((platform & (PlatformTargets.GPU)) > 0) 
                            platform = PlatformTargets.GPU;

                        // Each frontier node gets a highlighted vertex for the generated code of
                        // its platform.
                        var vertex = new GraphObject.Node("Generated " + platform + " code") { highlighted = true };

                        graph.Add(vertex);
                        graph.AddLink(last[i], vertex);

                        // The vertex gets its own small document with a pass element, so
                        // graphView_OnSelectionChanged renders it like any pass, as C++ and with
                        // diffing disabled.
                        var doc = new XmlDocument();
                        var passNode = doc.CreateElement("pass");
                        passNode.SetAttribute("name", vertex.name);
                        passNode.SetAttribute("mime-type", CPP_MIMETYPE);

                        var descNode = doc.CreateElement("desc");
                        descNode.InnerText = "Displays the generated " + platform + " code for this kernel function";
                        var codeNode = doc.CreateElement("code");
                        
                        // The alternative name adds a 1-based index per vertex, for example
                        // "c_k_1" for the first one.
                        var codeName = BuildKernelName(contextName, name);
                        var altCodeName = BuildKernelName(contextName, name, i+1);

                        if (platform == PlatformTargets.GPU)
                        {
                            // For GPU code of a function typed KernelFunction the definition is
                            // looked up with the "__main" suffix.
                            if (kernel.GetAttribute("function-type") == "KernelFunction")
                            {
                                codeName = codeName + "__main";
                                altCodeName = altCodeName + "__main";
                            }
                        }

                        codeNode.InnerText = LookupBackendCode(platform, codeName, altCodeName);
                        codeNode.SetAttribute("enable-diff", "false");
                        passNode.AppendChild(descNode);
                        passNode.AppendChild(codeNode);

                        doc.AppendChild(passNode);

                        vertex.data = passNode;
                    }
                }
            }


            currentLineNumberRange = GetLineNumberRange(selectedElem);

            graphView.Select(node => node.name == selectedNodeName, false);
            
            sourceLinkButton.LinkButton.Label = string.Format(currentLineNumberRange.IsValid ? "{0} line {1}" : "{0} [auto-generated code]", 
                                                              System.IO.Path.GetFileName(sourceFileName), currentLineNumberRange);
            
            Gtk.TreeIter activeIter;
            if (combobox.GetActiveIter(out activeIter))
            {
                // Every activation is recorded, including those made by back and forward
                // navigation.
                selectionBwHistory.Push(activeIter);
                UpdateHistoryButtonSensitivity();
            }

            // The combo box row is mapped to the tree view through its path and selected there as
            // well.
            if (combobox.GetActiveIter(out activeIter) && tvFunctions.Model.GetIter(out activeIter, combobox.Model.GetPath(activeIter)))
            {
                tvFunctions.Selection.SelectIter(activeIter);
            }

            int functionIp;
            // The table is rebuilt only when a program is known and one of its functions starts at
            // the selected function's first line; otherwise it keeps its previous contents.
            if (program != null && FindFunctionIp(program, currentLineNumberRange, out functionIp))
            {
                tuningParams.Clear();
                FindTuningParameters(program, functionIp, tuningParams);
                tableIterativeOpt.Clear();

                // Row 0 holds the headers and parameter i takes row i + 1.
                tableIterativeOpt.NRows = (uint)tuningParams.Count + 1;
                tableIterativeOpt.Attach(new Label(Catalog.GetString("<b>Tuning parameter</b>")) {UseMarkup = true},
                                         0, 1, 0, 1);
                tableIterativeOpt.Attach(new Label(Catalog.GetString("<b>Value</b>")) { UseMarkup = true },
                                         1, 2, 0, 1);

                for (int i = 0; i < tuningParams.Count; i++)
                {
                    var tuningParam = tuningParams[i];

                    var evt = new EventBox();
                    var lbl = new Label((string)tuningParam.@params["name"]) {UseUnderline = false};
                    lbl.SetAlignment(0, 0.5f);
                    evt.Add(lbl);

                    var range = (ExpressionTreeNode)tuningParam.@params["range"];

                    ComboBox combo;
                    // Only a vector range yields choices; any other range gives an empty combo
                    // box.
                    if (range.IsVectorExpr())
                    {
                        var items = range.children.Map(elem => elem.ToString());
                        // The default is preselected by comparing string forms; an unmatched
                        // default gives index -1, which leaves nothing selected.
                        combo = new ComboBox(items) { Active = Array.IndexOf(items, tuningParam.@params["default"].ToString()) };
                    }
                    else
                    {
                        combo = new ComboBox();
                    }

                    tableIterativeOpt.Attach(evt,
                                            0, 1, (uint)i + 1, (uint)i + 2);
                    tableIterativeOpt.Attach(combo,
                                             1, 2, (uint)i + 1, (uint)i + 2);

                    evt.Events |= EventMask.ButtonPressMask;
                    // Clicking a parameter's name shows its description in the Info tab.
                    evt.ButtonPressEvent += (a,b) => txtDescription.Buffer.Text = (string) tuningParam.@params["desc"];
                    // The chosen element of the range is written into the attribute's default,
                    // which is what BtItOptUpdate_Clicked later writes into the source.
                    combo.Changed += (a, b) => tuningParam.@params["default"] = (Expression) range.children[combo.Active];
                }

                tableIterativeOpt.ShowAll();

                // Update and Reset are enabled only when the function has tuning parameters.
                btItOptReset.Sensitive = tuningParams.Count > 0;
                btItOptUpdate.Sensitive = tuningParams.Count > 0;
            }

            UpdateCodeListingView(selectedElem);
        }

        /// <summary>
        /// Refreshes the listing only when the function or its context differs from the one shown.
        /// While the debugger is paused the intermediate code is shown; otherwise a non-pass
        /// listing is reloaded in its current type, and pass code is left to the graph selection.
        /// </summary>
        private void UpdateCodeListingView(XmlElement functionElement)
        {
            if (codeListingView.ActiveFunctionName != functionElement.GetAttribute("name") 
                || codeListingView.ActiveContextName != functionElement.GetAttribute("context-name"))
            {
                codeListingView.ActiveContextName = functionElement.GetAttribute("context-name");
                codeListingView.ActiveFunctionName = functionElement.GetAttribute("name");

                // If the program is suspended in the current function update code listing
                if (debuggerState == DebuggerManager.States.Paused)
                {
                    codeListingTypeComboBox.Active = (int)ListingTypes.QuasarIntermediate;
                    codeListingView.UpdateCodeListing(ListingTypes.QuasarIntermediate, true, false);
                }
                else if (this.CodeListingView.ListingType != ListingTypes.QuasarTransform)
                {
                    codeListingView.UpdateCodeListing(this.CodeListingView.ListingType, true, false);
                }
            }
        }

        /// <summary>
        /// Extracts the function code for <see cref="backendFunctionName"/> from the platform-specific code file
        /// assigned with <see cref="LoopOptimizerWidget.parsedCodeFiles"/> which must be assigned before calling this method.
        /// </summary>
        private string LookupBackendCode(PlatformTargets platform, string backendFunctionName, string alternativeBackendFunctionName)
        {
            ParsedCodeFile codeFile;
            // Without a parsed file for the platform a comment line is returned instead of code.
            if (!parsedCodeFiles.TryGetValue(platform, out codeFile))
                return "// No code is available at this point. You may try recompiling the module.";

            // Declarations ending with ';' are skipped so only a definition with a body is taken;
            // the indexed alternative name is tried when the main name has none.
            var def = codeFile.statements.OfType<Quasar.Compiler.Frontends.Cpp.FunctionDefinitionInfo>().FirstOrDefault(
                                                    def_ => def_.name == backendFunctionName && !def_.text.TrimEnd().EndsWith(";"));
            if (def == null)
            {
                def = codeFile.statements.OfType<Quasar.Compiler.Frontends.Cpp.FunctionDefinitionInfo>().FirstOrDefault(
                                                    def_ => def_.name == alternativeBackendFunctionName && !def_.text.TrimEnd().EndsWith(";"));
                if (def == null)
                    return "// No code is available at this point. Could not find function '" + backendFunctionName + "'. You may try recompiling the module.";
            }

            var txt = new StringBuilder();
            using (var tr = new StringWriter(txt))
            {
                var writer = new IndentedWriter(tr);

                // Statements are copied from the definition onward while counting scope depth,
                // stopping after the statement that brings the depth back to 0; for example
                // definition, "{", body, "}" stops at the "}". The first statement is never a stop
                // point.
                int defLine = codeFile.statements.IndexOf(def);
                int depth = 0;
                for (int j = defLine; j < codeFile.statements.Count; j++)
                {
                    var stmt = codeFile.statements[j];
                    if (stmt.type == Quasar.Compiler.Frontends.Cpp.StatementTypes.OpenScope) depth++;
                    if (stmt.type == Quasar.Compiler.Frontends.Cpp.StatementTypes.CloseScope) depth--;

                    writer.WriteLine(stmt.text);
                    if (j > defLine && depth == 0)
                        break;
                }
            }

            return txt.ToString();
        }

        /// <summary>
        /// Finds the function whose entry instruction lies on the first line of the given range;
        /// foundIp is -1 when none does. Relies on functionIps being set, which happens together
        /// with program.
        /// </summary>
        bool FindFunctionIp(ICompiledProgram program, LineNumberRange currentLineNumberRange, out int foundIp)
        {
            var instructions = program.instructions;
            foreach (var ip in functionIps)
            {
                if (instructions[ip].linenumber == (int)currentLineNumberRange.start)
                {
                    foundIp = ip;
                    return true;
                }
            }

            foundIp = -1;
            return false;
        }

        /// <summary>
        /// Returns the set of tuning parameters of the specified function
        /// </summary>
        void FindTuningParameters(ICompiledProgram program, int ip, List<CodeAttribute> tuningParams)
        {
            int endIp;
            // The instruction two places after the function entry holds a jump whose offset marks
            // the end of the function body, and the scan starts there.
            var jmp = program.instructions[ip + 2].jump;
            endIp = jmp.offset;
            ip += 2;
            for ( ; ip < endIp; ip++)
            {
                var instr = program.instructions[ip];
                // Nested functions are jumped over using their own end offset, so only attributes
                // of this function are collected.
                if (instr.type == InstructionTypes.II_JUMP_LOCAL && instr.keyword == KeywordTypes.KW_FUNCTION)
                {
                    var dstJmp = program.instructions[ip + 2].jump;
                    ip = dstJmp.offset;
                }
                else if (instr.type == InstructionTypes.II_EXPRESSION)
                {
                    // Expression instructions carry a postfix expression; those forming a
                    // tuning_param code attribute are wrapped and appended in program order.
                    var attrExpr = (ExpressionTreeNode)(PostFixExpression)instr.data;
                    if (attrExpr.IsCodeAttribute("tuning_param"))
                    {
                        tuningParams.Add(new CodeAttribute(attrExpr));
                    }
                }
            }
        }

        /// <summary>
        /// Tree view selection drives the combo box through the shared path, so choosing a row in
        /// the list behaves like choosing it in the combo box.
        /// </summary>
        void TvFunctions_SelectionChanged(object sender, EventArgs e)
        {
            Gtk.TreeIter toolbarIter, treeViewIter;
            if (tvFunctions.Selection.GetSelected(out treeViewIter) && combobox.Model.GetIter(out toolbarIter, tvFunctions.Model.GetPath(treeViewIter)))
            {
                combobox.ComboBox.SetActiveIter(toolbarIter);
            }
        }

        /// <summary>
        /// Keeps the bottom pane of vpaned1 (the function list and pipeline) at 480 pixels whenever
        /// it would be below 320 or above 480; for example with height 1000 a position of 750
        /// leaves 250 below, so the position becomes 520.
        /// </summary>
        private void Vpaned1_SizeAllocated(object o, SizeAllocatedArgs args)
        {
            var alloc = args.Allocation;
            if (alloc != previousVpaned1Allocation)
            {
                previousVpaned1Allocation = alloc;
                if (vpaned1.Position > alloc.Height - minVPaned1Size)
                {
                    vpaned1.Position = alloc.Height - maxVPaned1Size;
                }
                if (vpaned1.Position < alloc.Height - maxVPaned1Size)
                {
                    vpaned1.Position = alloc.Height - maxVPaned1Size;
                }
            }
        }

        /// <summary>
        /// Limits the notebook under the function list to at most 150 pixels; for example with
        /// height 600 a position of 300 becomes 450.
        /// </summary>
        private void Vpaned2_SizeAllocated(object o, SizeAllocatedArgs args)
        {
            var alloc = args.Allocation;

            if (alloc != previousVpaned2Allocation)
            {
                previousVpaned2Allocation = alloc;
                if (vpaned2.Position < alloc.Height - maxVPaned2Size)
                {
                    vpaned2.Position = alloc.Height - maxVPaned2Size;
                }
            }
        }

        /// <summary>
        /// Keeps the right pane of hpaned2 between 240 and 320 pixels wide; for example with width
        /// 1024 a position of 400 leaves 624, so the position becomes 704.
        /// </summary>
        private void Hpaned2_SizeAllocated(object o, SizeAllocatedArgs args)
        {
            var alloc = args.Allocation;

            if (alloc != previousHpaned2Allocation)
            {
                previousHpaned2Allocation = alloc;
                if (hpaned2.Position < alloc.Width - maxHPaned2Size)
                {
                    hpaned2.Position = alloc.Width - maxHPaned2Size;
                }
                if (hpaned2.Position > alloc.Width - minHPaned2Size)
                {
                    hpaned2.Position = alloc.Width - minHPaned2Size;
                }
            }
        }

        /// <summary>
        /// The function-overview toggle follows the list's real width, and the function label and
        /// combo box in the middle toolbar appear only while the list is collapsed.
        /// </summary>
        private void TvFunctions_SizeAllocated(object o, SizeAllocatedArgs args)
        {
            functionOverview.Active = tvFunctions.Allocation.Width > 1;
            functionLabel.Visible = combobox.Visible = !functionOverview.Active;
        }

        /// <summary>
        /// Kernel takes precedence over generated (a row with a ref attribute), which takes
        /// precedence over a plain function.
        /// </summary>
        private string GetIconName(XmlElement node)
        {
            var isKernel = node.GetAttribute("is_kernel") == "true";
            var isGeneratedFunc = !string.IsNullOrEmpty(node.GetAttribute("ref"));

            if (isKernel) return "Icon.Kernel.png";
            if (isGeneratedFunc) return "Icon.Function.Generated.png";
            return "Icon.Function.png";
        }

        /// <summary>
        /// ConnectBefore runs this handler ahead of the tree view's own motion handling, so the
        /// tooltip is set before it is used.
        /// </summary>
        [GLib.ConnectBefore]
        private void TvFunctions_MotionNotifyEvent(object o, MotionNotifyEventArgs args)
        {
            Gtk.TreePath path;
            Gtk.TreeIter iter;
            Gtk.TreeViewColumn column;
            if (tvFunctions.GetPathAtPos((int) args.Event.X, (int) args.Event.Y, out path, out column) && 
                tvFunctions.Model.GetIter(out iter, path))
            {
                // The column under the pointer chooses the tooltip: column 0 shows the escaped
                // name, column 1 the highlighted description.
                var i = Array.IndexOf(tvFunctions.Columns, column);
                if (i >= 0)
                {
                    XmlElement elem = (XmlElement)tvFunctions.Model.GetValue(iter, 0);

                    var markup = string.Empty;
                    switch (i)
                    {
                        case 0:
                            markup = Markup.EscapeText(elem.GetAttribute("name"));
                            break;
                        case 1:
                            markup = Misc.FormatMessageColorHighlighting(elem.GetAttribute("desc"));
                            break;
                    }
                    tvFunctions.TooltipMarkup = markup;
                    return;
                }
            }

            // Outside any row the tooltip is cleared.
            tvFunctions.TooltipText = string.Empty;
        }

        #region Designer auto-generated code

        private Gtk.UIManager UIManager;
        private Gtk.Action zoomInAction;
        private Gtk.Action zoomOutAction;
        private Gtk.Action zoomFitAction;
        private Gtk.Action Action;
        private Gtk.VBox vbox2;
        private Gtk.VPaned vpaned1;
        private Gtk.VBox vbox7;
        private Gtk.Toolbar topToolbar;
        private Gtk.Frame frameCodePreview;
        private Gtk.Alignment GtkAlignment;
        private Gtk.VBox vbox1;
        private Gtk.Label GtkLabel6;
        private Gtk.HPaned hpaned2;
        private Gtk.VBox vbox4;
        private Gtk.Toolbar leftToolbar;
        private Gtk.Frame frameFunction;
        private Gtk.Alignment GtkAlignment2;
        private Gtk.VPaned vpaned2;
        private Gtk.ScrolledWindow GtkScrolledWindow;
        private Gtk.TreeView tvFunctions;
        private Gtk.Notebook notebook;
        private Gtk.TextView txtDescription;
        private Gtk.Label label3;
        private Gtk.ScrolledWindow scrolledwindow1;
        private Gtk.VBox vbox5;
        private Gtk.Table tableIterativeOpt;
        private Gtk.HBox hbox1;
        private Gtk.Button btItOptUpdate;
        private Gtk.Button btItOptReset;
        private Gtk.Label label1;
        private Gtk.ScrolledWindow GtkScrolledWindow1;
        private Gtk.TextView txtLog;
        private Gtk.Label label2;
        private Gtk.Label GtkLabel5;
        private Gtk.VBox vbox3;
        private Gtk.Toolbar middleToolbar;
        private Gtk.Frame frameOptimizationPipeline;
        private Gtk.Alignment GtkAlignment1;
        private Gtk.VBox vbox6;
        private Gtk.Label GtkLabel8;
        /// <summary>
        /// Creates the designer layout: vpaned1 puts the toolbar and code preview above hpaned2,
        /// which holds the function list with its notebook (Info, Parameter tuning, Log) on the
        /// left and the pipeline graph with the zoom toolbar on the right. The constructor adds the
        /// listing and graph widgets into vbox1 and vbox6 afterwards.
        /// </summary>
        protected virtual void Build()
        {
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer w0 = Stetic.BinContainer.Attach(this);
            this.UIManager = new Gtk.UIManager();
            Gtk.ActionGroup w1 = new Gtk.ActionGroup("Default");
            this.zoomInAction = new Gtk.Action("zoomInAction", null, Catalog.GetString("Zoom in"), "gtk-zoom-in");
            w1.Add(this.zoomInAction, null);
            this.zoomOutAction = new Gtk.Action("zoomOutAction", null, Catalog.GetString("Zoom out"), "gtk-zoom-out");
            w1.Add(this.zoomOutAction, null);
            this.zoomFitAction = new Gtk.Action("zoomFitAction", null, Catalog.GetString("Fit to window"), "gtk-zoom-fit");
            w1.Add(this.zoomFitAction, null);
            this.Action = new Gtk.Action("Action", null, null, null);
            w1.Add(this.Action, null);
            this.UIManager.InsertActionGroup(w1, 0);
            this.Name = "Quasar.Redshift.GUI.Widgets.LoopOptimizerWidget";
            this.vbox2 = new Gtk.VBox();
            this.vbox2.Name = "vbox2";
            this.vbox2.Spacing = 6;
            // Container child vbox2.Gtk.Container+ContainerChild
            this.vpaned1 = new Gtk.VPaned();
            this.vpaned1.CanFocus = true;
            this.vpaned1.Name = "vpaned1";
            // Designer positions; the constructor overrides vpaned1 and hpaned2 with 400 right
            // after Build.
            this.vpaned1.Position = 78;
            // Container child vpaned1.Gtk.Paned+PanedChild
            this.vbox7 = new Gtk.VBox();
            this.vbox7.Name = "vbox7";
            this.vbox7.Spacing = 6;
            // Container child vbox7.Gtk.Container+ContainerChild
            this.UIManager.AddUiFromString("<ui><toolbar name='topToolbar'/></ui>");
            this.topToolbar = ((Gtk.Toolbar)(this.UIManager.GetWidget("/topToolbar")));
            this.topToolbar.Name = "topToolbar";
            this.topToolbar.ShowArrow = false;
            this.topToolbar.ToolbarStyle = Gtk.ToolbarStyle.Icons;
            this.topToolbar.IconSize = Gtk.IconSize.SmallToolbar;
            this.vbox7.Add(this.topToolbar);
            Gtk.Box.BoxChild w2 = ((Gtk.Box.BoxChild)(this.vbox7[this.topToolbar]));
            w2.Position = 0;
            w2.Expand = false;
            w2.Fill = false;
            // Container child vbox7.Gtk.Container+ContainerChild
            this.frameCodePreview = new Gtk.Frame();
            this.frameCodePreview.Name = "frameCodePreview";
            this.frameCodePreview.ShadowType = Gtk.ShadowType.None;
            // Container child frameCodePreview.Gtk.Container+ContainerChild
            this.GtkAlignment = new Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment.Name = "GtkAlignment";
            // Container child GtkAlignment.Gtk.Container+ContainerChild
            this.vbox1 = new Gtk.VBox();
            this.vbox1.Name = "vbox1";
            this.vbox1.Spacing = 6;
            this.GtkAlignment.Add(this.vbox1);
            this.frameCodePreview.Add(this.GtkAlignment);
            // Label item
            this.GtkLabel6 = new Gtk.Label();
            this.GtkLabel6.Name = "GtkLabel6";
            this.GtkLabel6.LabelProp = Catalog.GetString("<b>Code preview</b>");
            this.GtkLabel6.UseMarkup = true;
            this.frameCodePreview.LabelWidget = this.GtkLabel6;
            this.vbox7.Add(this.frameCodePreview);
            Gtk.Box.BoxChild w5 = ((Gtk.Box.BoxChild)(this.vbox7[this.frameCodePreview]));
            w5.Position = 1;
            this.vpaned1.Add(this.vbox7);
            Gtk.Paned.PanedChild w6 = ((Gtk.Paned.PanedChild)(this.vpaned1[this.vbox7]));
            // Resize is false for the top pane, so the code preview does not grow when vpaned1
            // gets more room.
            w6.Resize = false;
            // Container child vpaned1.Gtk.Paned+PanedChild
            this.hpaned2 = new Gtk.HPaned();
            this.hpaned2.CanFocus = true;
            this.hpaned2.Name = "hpaned2";
            this.hpaned2.Position = 284;
            // Container child hpaned2.Gtk.Paned+PanedChild
            this.vbox4 = new Gtk.VBox();
            this.vbox4.Name = "vbox4";
            this.vbox4.Spacing = 6;
            // Container child vbox4.Gtk.Container+ContainerChild
            this.UIManager.AddUiFromString("<ui><toolbar name='leftToolbar'/></ui>");
            this.leftToolbar = ((Gtk.Toolbar)(this.UIManager.GetWidget("/leftToolbar")));
            this.leftToolbar.Name = "leftToolbar";
            this.leftToolbar.ShowArrow = false;
            this.leftToolbar.ToolbarStyle = Gtk.ToolbarStyle.Icons;
            this.leftToolbar.IconSize = Gtk.IconSize.SmallToolbar;
            this.vbox4.Add(this.leftToolbar);
            Gtk.Box.BoxChild w7 = ((Gtk.Box.BoxChild)(this.vbox4[this.leftToolbar]));
            w7.Position = 0;
            w7.Expand = false;
            w7.Fill = false;
            // Container child vbox4.Gtk.Container+ContainerChild
            this.frameFunction = new Gtk.Frame();
            this.frameFunction.Name = "frameFunction";
            this.frameFunction.ShadowType = Gtk.ShadowType.None;
            // Container child frameFunction.Gtk.Container+ContainerChild
            this.GtkAlignment2 = new Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment2.Name = "GtkAlignment2";
            // Container child GtkAlignment2.Gtk.Container+ContainerChild
            this.vpaned2 = new Gtk.VPaned();
            this.vpaned2.CanFocus = true;
            this.vpaned2.Name = "vpaned2";
            this.vpaned2.Position = 92;
            // Container child vpaned2.Gtk.Paned+PanedChild
            this.GtkScrolledWindow = new Gtk.ScrolledWindow();
            this.GtkScrolledWindow.Name = "GtkScrolledWindow";
            this.GtkScrolledWindow.ShadowType = Gtk.ShadowType.In;
            // Container child GtkScrolledWindow.Gtk.Container+ContainerChild
            this.tvFunctions = new Gtk.TreeView();
            this.tvFunctions.CanFocus = true;
            this.tvFunctions.Name = "tvFunctions";
            // Headers start hidden here; the constructor turns them on.
            this.tvFunctions.HeadersVisible = false;
            this.GtkScrolledWindow.Add(this.tvFunctions);
            this.vpaned2.Add(this.GtkScrolledWindow);
            Gtk.Paned.PanedChild w9 = ((Gtk.Paned.PanedChild)(this.vpaned2[this.GtkScrolledWindow]));
            w9.Resize = false;
            // Container child vpaned2.Gtk.Paned+PanedChild
            this.notebook = new Gtk.Notebook();
            this.notebook.CanFocus = true;
            this.notebook.Name = "notebook";
            this.notebook.CurrentPage = 0;
            // Container child notebook.Gtk.Notebook+NotebookChild
            this.txtDescription = new Gtk.TextView();
            this.txtDescription.CanFocus = true;
            this.txtDescription.Name = "txtDescription";
            this.txtDescription.Editable = false;
            this.txtDescription.WrapMode = Gtk.WrapMode.Word;
            this.notebook.Add(this.txtDescription);
            // Notebook tab
            this.label3 = new Gtk.Label();
            this.label3.Name = "label3";
            this.label3.LabelProp = Catalog.GetString("Info");
            this.notebook.SetTabLabel(this.txtDescription, this.label3);
            this.label3.ShowAll();
            // Container child notebook.Gtk.Notebook+NotebookChild
            this.scrolledwindow1 = new Gtk.ScrolledWindow();
            this.scrolledwindow1.CanFocus = true;
            this.scrolledwindow1.Name = "scrolledwindow1";
            this.scrolledwindow1.HscrollbarPolicy = Gtk.PolicyType.Never;
            this.scrolledwindow1.ShadowType = Gtk.ShadowType.In;
            // Container child scrolledwindow1.Gtk.Container+ContainerChild
            Gtk.Viewport w10 = new Gtk.Viewport();
            w10.ShadowType = Gtk.ShadowType.None;
            // Container child GtkViewport.Gtk.Container+ContainerChild
            this.vbox5 = new Gtk.VBox();
            this.vbox5.Name = "vbox5";
            this.vbox5.Spacing = 6;
            this.vbox5.BorderWidth = ((uint)(4));
            // Container child vbox5.Gtk.Container+ContainerChild
            this.tableIterativeOpt = new Gtk.Table(((uint)(1)), ((uint)(2)), false);
            this.tableIterativeOpt.Name = "tableIterativeOpt";
            this.tableIterativeOpt.RowSpacing = ((uint)(6));
            this.tableIterativeOpt.ColumnSpacing = ((uint)(6));
            this.vbox5.Add(this.tableIterativeOpt);
            Gtk.Box.BoxChild w11 = ((Gtk.Box.BoxChild)(this.vbox5[this.tableIterativeOpt]));
            w11.Position = 0;
            w11.Expand = false;
            // Container child vbox5.Gtk.Container+ContainerChild
            this.hbox1 = new Gtk.HBox();
            this.hbox1.Name = "hbox1";
            this.hbox1.Spacing = 6;
            // Container child hbox1.Gtk.Container+ContainerChild
            this.btItOptUpdate = new Gtk.Button();
            // Both buttons stay insensitive until a function with tuning parameters is selected.
            this.btItOptUpdate.Sensitive = false;
            this.btItOptUpdate.CanFocus = true;
            this.btItOptUpdate.Name = "btItOptUpdate";
            this.btItOptUpdate.UseUnderline = true;
            this.btItOptUpdate.Label = Catalog.GetString("Update");
            this.hbox1.Add(this.btItOptUpdate);
            Gtk.Box.BoxChild w12 = ((Gtk.Box.BoxChild)(this.hbox1[this.btItOptUpdate]));
            w12.Position = 0;
            w12.Expand = false;
            w12.Fill = false;
            // Container child hbox1.Gtk.Container+ContainerChild
            this.btItOptReset = new Gtk.Button();
            this.btItOptReset.Sensitive = false;
            this.btItOptReset.CanFocus = true;
            this.btItOptReset.Name = "btItOptReset";
            this.btItOptReset.UseUnderline = true;
            this.btItOptReset.Label = Catalog.GetString("Reset");
            this.hbox1.Add(this.btItOptReset);
            Gtk.Box.BoxChild w13 = ((Gtk.Box.BoxChild)(this.hbox1[this.btItOptReset]));
            w13.Position = 1;
            w13.Expand = false;
            w13.Fill = false;
            this.vbox5.Add(this.hbox1);
            Gtk.Box.BoxChild w14 = ((Gtk.Box.BoxChild)(this.vbox5[this.hbox1]));
            w14.Position = 1;
            w14.Expand = false;
            w10.Add(this.vbox5);
            this.scrolledwindow1.Add(w10);
            this.notebook.Add(this.scrolledwindow1);
            Gtk.Notebook.NotebookChild w16 = ((Gtk.Notebook.NotebookChild)(this.notebook[this.scrolledwindow1]));
            w16.Position = 1;
            // Notebook tab
            this.label1 = new Gtk.Label();
            this.label1.Name = "label1";
            this.label1.LabelProp = Catalog.GetString("Parameter tuning");
            this.notebook.SetTabLabel(this.scrolledwindow1, this.label1);
            this.label1.ShowAll();
            // Container child notebook.Gtk.Notebook+NotebookChild
            this.GtkScrolledWindow1 = new Gtk.ScrolledWindow();
            this.GtkScrolledWindow1.Name = "GtkScrolledWindow1";
            this.GtkScrolledWindow1.ShadowType = Gtk.ShadowType.In;
            // Container child GtkScrolledWindow1.Gtk.Container+ContainerChild
            this.txtLog = new Gtk.TextView();
            this.txtLog.CanFocus = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.Editable = false;
            this.GtkScrolledWindow1.Add(this.txtLog);
            this.notebook.Add(this.GtkScrolledWindow1);
            Gtk.Notebook.NotebookChild w18 = ((Gtk.Notebook.NotebookChild)(this.notebook[this.GtkScrolledWindow1]));
            w18.Position = 2;
            // Notebook tab
            this.label2 = new Gtk.Label();
            this.label2.Name = "label2";
            this.label2.LabelProp = Catalog.GetString("Log");
            this.notebook.SetTabLabel(this.GtkScrolledWindow1, this.label2);
            this.label2.ShowAll();
            this.vpaned2.Add(this.notebook);
            this.GtkAlignment2.Add(this.vpaned2);
            this.frameFunction.Add(this.GtkAlignment2);
            // Label item
            this.GtkLabel5 = new Gtk.Label();
            this.GtkLabel5.Name = "GtkLabel5";
            this.GtkLabel5.LabelProp = Catalog.GetString("<b>Function overview</b>");
            this.GtkLabel5.UseMarkup = true;
            this.frameFunction.LabelWidget = this.GtkLabel5;
            this.vbox4.Add(this.frameFunction);
            Gtk.Box.BoxChild w21 = ((Gtk.Box.BoxChild)(this.vbox4[this.frameFunction]));
            w21.Position = 1;
            this.hpaned2.Add(this.vbox4);
            Gtk.Paned.PanedChild w22 = ((Gtk.Paned.PanedChild)(this.hpaned2[this.vbox4]));
            w22.Resize = false;
            // Container child hpaned2.Gtk.Paned+PanedChild
            this.vbox3 = new Gtk.VBox();
            this.vbox3.Name = "vbox3";
            this.vbox3.Spacing = 6;
            // Container child vbox3.Gtk.Container+ContainerChild
            this.UIManager.AddUiFromString("<ui><toolbar name='middleToolbar'><toolitem name='zoomInAction' action='zoomInA" +
                    "ction'/><toolitem name='zoomOutAction' action='zoomOutAction'/><toolitem name='" +
                    "zoomFitAction' action='zoomFitAction'/></toolbar></ui>");
            this.middleToolbar = ((Gtk.Toolbar)(this.UIManager.GetWidget("/middleToolbar")));
            this.middleToolbar.Name = "middleToolbar";
            this.middleToolbar.ShowArrow = false;
            this.middleToolbar.ToolbarStyle = Gtk.ToolbarStyle.Icons;
            this.middleToolbar.IconSize = Gtk.IconSize.SmallToolbar;
            this.vbox3.Add(this.middleToolbar);
            Gtk.Box.BoxChild w23 = ((Gtk.Box.BoxChild)(this.vbox3[this.middleToolbar]));
            w23.Position = 0;
            w23.Expand = false;
            w23.Fill = false;
            // Container child vbox3.Gtk.Container+ContainerChild
            this.frameOptimizationPipeline = new Gtk.Frame();
            this.frameOptimizationPipeline.Name = "frameOptimizationPipeline";
            this.frameOptimizationPipeline.ShadowType = Gtk.ShadowType.None;
            // Container child frameOptimizationPipeline.Gtk.Container+ContainerChild
            this.GtkAlignment1 = new Gtk.Alignment(0F, 0F, 1F, 1F);
            this.GtkAlignment1.Name = "GtkAlignment1";
            // Container child GtkAlignment1.Gtk.Container+ContainerChild
            this.vbox6 = new Gtk.VBox();
            this.vbox6.Name = "vbox6";
            this.vbox6.Spacing = 6;
            this.GtkAlignment1.Add(this.vbox6);
            this.frameOptimizationPipeline.Add(this.GtkAlignment1);
            // Label item
            this.GtkLabel8 = new Gtk.Label();
            this.GtkLabel8.Name = "GtkLabel8";
            this.GtkLabel8.LabelProp = Catalog.GetString("<b>Optimization pipeline</b>");
            this.GtkLabel8.UseMarkup = true;
            this.frameOptimizationPipeline.LabelWidget = this.GtkLabel8;
            this.vbox3.Add(this.frameOptimizationPipeline);
            Gtk.Box.BoxChild w26 = ((Gtk.Box.BoxChild)(this.vbox3[this.frameOptimizationPipeline]));
            w26.Position = 1;
            this.hpaned2.Add(this.vbox3);
            this.vpaned1.Add(this.hpaned2);
            this.vbox2.Add(this.vpaned1);
            Gtk.Box.BoxChild w29 = ((Gtk.Box.BoxChild)(this.vbox2[this.vpaned1]));
            w29.Position = 0;
            this.Add(this.vbox2);
            if ((this.Child != null))
            {
                this.Child.ShowAll();
            }
            w0.SetUiManager(this.UIManager);
            // The widget starts hidden; its child tree was shown above, so showing the widget
            // reveals the whole layout.
            this.Hide();
        }
        #endregion
    }
}
