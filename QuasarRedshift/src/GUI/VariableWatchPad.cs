/*
 * Shows one notebook tab per watch expression inside a dockable pad. Each tab is a WatchPane that
 * holds a combobox entry for the expression, a scrolled container, and a widget built by the first
 * visualizer in a fixed list that accepts both the value and the chosen view (grid, image or
 * plot); VisualizationAssistant is used when none does. Initialize must run before anything else:
 * it registers icons, builds the dock item and notebook, hooks the watch actions and debugger
 * events, and adds an empty watch. Expressions committed by Enter, drag-and-drop or a history pick
 * are evaluated again through the debugger. The watchPanes list is kept in the same order as the
 * notebook pages, and CurrentPane relies on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Gtk;
using MonoDevelop.Components.Docking;
using Mono.Unix;

using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.Visualization;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Redshift.GUI.Widgets;


namespace Quasar.Redshift.GUI
{
    public class VariableWatchPad : IDockPad
    {
        /// <summary>
        /// Order matters: GetVisualizer returns the first entry whose CanHandle accepts the value,
        /// so earlier visualizers win over later ones.
        /// </summary>
        private static readonly IVisualizer[] visualizers = new IVisualizer[] {
            new MatrixVisualizer(),
            new StringVisualizer(),
            new FunctionVisualizer(),
            new UntypedObjectVisualizer(),
            new TypeVisualizer(),
            new ImageVisualizer(),
            new FuncPlotVisualizer(),
        };
        
        /// <summary>
        /// Internally one pane contains:
        /// 1. comboBox - Watch expression input combobox.
        /// 2. visualizer - A visualizer which handles visualization for the QValue currently represented
        ///    in the watch pane.
        /// 3. container - A Scrolled window, which is always present and which contains
        ///    the visualized widget created by the visualizer.
        /// 4. widget - The widget created by the visualizer. Once the visualization type has changed,
        ///    this widget is replaced. The visualizer paradigm relies on the fact, that there will always
        ///    be only one widget per visualizer per watch pane, which the visualizer keeps updated
        ///    when requested. If the visualizer cannot handle the data anymore, the paradigm
        ///    has a system called the VisualizationAssistant, which in this case takes over the
        ///    visualization process.
        /// A WatchPane holds apart from those four objects also a link back to the WatchPad.
        /// </summary>
        private class WatchPane
        {
            /// <summary>
            /// The watched text, shown on the tab label. AddWatch also compares it to find a
            /// duplicate tab.
            /// </summary>
            public string expression;
            /// <summary>
            /// Result of the last evaluation; Update replaces it each time it runs.
            /// </summary>
            QValue value;
            public ComboBoxEntry combobox;
            public Widget content;
            public Label tabLabel;
            public ScrolledWindow container;
            public IVisualizer visualizer;
            public VariableWatchPad pad;
            /// <summary>
            /// Suggested suffix that Entry_ExposeEvent draws after the entry text while the entry
            /// is unfocused; a click past the text appends it.
            /// </summary>
            public string autoCompletionText = String.Empty;
            /// <summary>
            /// Set on background tabs when the debugger context changes; notebook_SwitchPage checks
            /// it and Update clears it.
            /// </summary>
            public bool requiresUpdate;
            /// <summary>
            /// True while RecreateContent activates ImageView from code, so
            /// VisualizationType_Changed does not start a nested Update.
            /// </summary>
            bool switchingView;
            
            /// <summary>
            /// The three views share one radio group. The values 0, 1 and 2 passed to the
            /// constructors are what GridView.CurrentValue returns, and that value is cast to
            /// VisualizerTypes.
            /// </summary>
            public readonly RadioAction GridView;
            public readonly RadioAction ImageView;
            public readonly RadioAction PlotView;
            
            /// <summary>
            /// While active, a 100 ms GLib timer refreshes the pane whenever the debugger is
            /// running.
            /// </summary>
            public readonly ToggleAction Probe;
            
            public WatchPane(string expression, QValue value)
            {
                this.expression = expression;
                this.value = value;

                value.Retain();
                
                var probe_label = Catalog.GetString("Probe");
                
                GridView = new RadioAction("Grid view", Catalog.GetString("Grid view"), null, "Icon.Grid.png", 0);
                ImageView = new RadioAction("Image view", Catalog.GetString("Image view"), null, "Icon.Image.png", 1);
                PlotView = new RadioAction("Plot view", Catalog.GetString("Plot view"), null, "Icon.Plot.png", 2);
                Probe = new ToggleAction("Probe", probe_label, null, "Icon.Probe.png");
                // Putting all three in GridView's group makes them mutually exclusive.
                ImageView.Group = GridView.Group;
                PlotView.Group = GridView.Group;

                GridView.Active = true;

                GridView.Sensitive = GetVisualizer(value, VisualizerTypes.Default) != null;
                ImageView.Sensitive = GetVisualizer(value, VisualizerTypes.Image) != null;
                PlotView.Sensitive = GetVisualizer(value, VisualizerTypes.Plot) != null;
                Probe.Sensitive = true;
                
                // Handlers are attached only after GridView.Active is set. Update reads tabLabel
                // and combobox, and AddWatch assigns those only after construction.
                ImageView.Changed += VisualizationType_Changed;
                GridView.Changed += VisualizationType_Changed;
                PlotView.Changed += VisualizationType_Changed;
                
                Probe.Toggled += Probe_Toggled;
            }
            
            /// <summary>
            /// Changed fires on the group and Current is the newly chosen action. Update(false)
            /// keeps the user's explicit choice instead of switching large matrices to image view
            /// automatically.
            /// </summary>
            void VisualizationType_Changed(object o, ChangedArgs args)
            {
                if (args.Current.IsSelected() && !switchingView)
                    Update(false);
            }
            
            /// <summary>
            /// Turning the probe on forces image view, starts Probe_Timer and takes the expression
            /// from the entry's current text even if it was never committed; toggling in either
            /// direction then refreshes the pane.
            /// </summary>
            void Probe_Toggled(object sender, EventArgs e)
            {
                if (Probe.Active) {
                    ImageView.Activate();
                    ImageView.Select();
                    GLib.Timeout.Add(100, Probe_Timer);
                    
                    expression = combobox.Entry.Text;
                }
                
                Update();
            }
            
            public QValue Value
            {
                get { return value; }
                set { this.value = value; }
            }
            
            /// <summary>
            /// Evaluates the expression again without starting a debug session. View buttons are
            /// disabled while the debugger runs or the probe is on. The current widget is kept when
            /// its visualizer still accepts the value and the chosen view and UpdateWidget reports
            /// success; otherwise the content is rebuilt.
            /// </summary>
            public void Update(bool allowAutoVisualizerChange = true)
            {
                this.tabLabel.Text = expression;
                Value = RedshiftCore.VariableWatch.Evaluate(expression, false);
                
                // Every action in the group reports the same CurrentValue, so reading it from
                // GridView gives the selected view.
                var type = (VisualizerTypes)GridView.CurrentValue;
                
                var running = RedshiftCore.Debugger.State == DebuggerManager.States.Running;
                
                var probe_active = Probe.Active;
                
                GridView.Sensitive = GetVisualizer(value, VisualizerTypes.Default) != null && !(running || probe_active);
                ImageView.Sensitive = GetVisualizer(value, VisualizerTypes.Image) != null && !(running || probe_active);
                PlotView.Sensitive = GetVisualizer(value, VisualizerTypes.Plot) != null && !(running || probe_active);
                
                // Because of the short-circuit, UpdateWidget is only called once CanHandle has
                // accepted the value.
                if (visualizer == null)
                    RecreateContent(allowAutoVisualizerChange);
                else 
                    if ( !visualizer.CanHandle(value, type) || !visualizer.UpdateWidget(content, value, expression))
                        RecreateContent(allowAutoVisualizerChange);
                    
                requiresUpdate = false;
            }
            
            /// <summary>
            /// Tears down the old widget, chooses a visualizer for the current value and view, and
            /// installs the new widget in the container with suitable scrolling.
            /// </summary>
            void RecreateContent(bool allowAutoVisualizerChange = true)
            {
                /* Destroying widgets in the pane frees memory which would otherwise leak due to a memory leak in gtk#. */
                if (visualizer != null) {
                    // The container's child may be a viewport wrapping the content, so the child
                    // and the content are destroyed separately.
                    Widget child = container.Child;
                    container.Remove(child);
                    if (child != null)
                        child.Destroy();
                    if (content != null)
                    content.Destroy();
                }

                var type = (VisualizerTypes)GridView.CurrentValue;
                // Only in the default view with auto-switching allowed: a 512x300 matrix that
                // ImageVisualizer accepts switches to image view, while a 512x200 one stays in
                // grid view.
                if (allowAutoVisualizerChange && type == VisualizerTypes.Default && IsLargeImageMatrix(value)) {
                    switchingView = true;
                    try { ImageView.Activate(); }
                    finally { switchingView = false; }
                    type = VisualizerTypes.Image;
                }
                
                // With no visualizer for this view, the assistant is given the value to explain or
                // handle it.
                visualizer = GetVisualizer(value, type) ?? new VisualizationAssistant(value);

                // If building the widget throws, an assistant built from the exception message is
                // shown instead, so the pane always gets some content.
                try { content = visualizer.CreateWidget(value, expression, new QObject()); }
                catch (Exception ex) {
                    visualizer = new VisualizationAssistant(ex.Message);
                    if (content != null)
                        content.Destroy();
                    content = visualizer.CreateWidget(value, expression, new QObject());
                }
                
                // Only widgets that implement IWatchAutoCompletionProvider are subscribed; other
                // widgets are ignored.
                pad.SetupAutoCompletionProvider(content);
                
                // Widgets that scroll on their own go straight into the ScrolledWindow; any other
                // widget is wrapped in a viewport.
                if (IsScrollable(content)) container.Add(content);
                else                       container.AddWithViewport(content);

                // Content wrapped in a viewport gets no scrollbars, so it is shown at its natural
                // size.
                PolicyType policy = IsScrollable(content) ? PolicyType.Automatic : PolicyType.Never;
                
                container.SetPolicy(policy, policy);
                container.VScrollbar.Visible = IsScrollable(content);
                
                container.ShowAll();
            }
            
            /// <summary>
            /// The dim fields are read only after ImageVisualizer has accepted the value for image
            /// view; both dimensions must be at least 256.
            /// </summary>
            bool IsLargeImageMatrix(QValue value)
            {
                var matrix = value.value as Matrix;
                return new ImageVisualizer().CanHandle(value, VisualizerTypes.Image) 
                                    && matrix.dim2 >= 256 && matrix.dim1 >= 256;
            }
            
            /// <summary>
            /// GLib stops the timeout as soon as this returns false, which happens when the probe
            /// is turned off or the container is no longer realized.
            /// </summary>
            bool Probe_Timer()
            {
                if (RedshiftCore.Debugger.State == DebuggerManager.States.Running)
                    Update();
                    
                return Probe.Active && container.IsRealized;
            }
        }
        
        
        /// <summary>
        /// Its pages line up index for index with watchPanes.
        /// </summary>
        DragNotebook notebook;
        DockItem dockItem;
        Menu contextMenu;
        /// <summary>
        /// Chooses the colour of the drawn suggestion: the Active text colour while the pointer is
        /// over the entry, the Insensitive one otherwise.
        /// </summary>
        bool entryMouseHovering;
        /// <summary>
        /// Written by Entry_ExposeEvent and read by Entry_ButtonPressEvent, so a click only accepts
        /// a suggestion that was actually drawn.
        /// </summary>
        bool entryAutoCompletionVisible;
        /// <summary>
        /// Index i holds the pane for notebook page i; adding, removing and clearing keep the two
        /// in step.
        /// </summary>
        readonly List<WatchPane> watchPanes = new List<WatchPane>();
        
        public VariableWatchPad()
        {
        }
        
        public Notebook Canvas
        {
            get { return this.notebook; }
        }

        /// <summary>
        /// Icons are registered before any watch is added, because the view actions refer to these
        /// stock ids. The default watch is added after the handlers are registered.
        /// </summary>
        public void Initialize(DockFrame workspace, Menu padMenu, string location)
        {
            //
            // Icons
            //

            var icons = new IconFactory();
            icons.Add("Icon.Grid.png",       new IconSet(RedshiftCore.Resources.GetIcon("Icon.Grid.png")));
            icons.Add("Icon.Image.png",      new IconSet(RedshiftCore.Resources.GetIcon("Icon.Image.png")));
            icons.Add("Icon.Plot.png",       new IconSet(RedshiftCore.Resources.GetIcon("Icon.Plot.png")));
            icons.Add("Icon.Probe.png",      new IconSet(RedshiftCore.Resources.GetIcon("Icon.Probe.png")));
            icons.Add("Icon.Tab.Add.png",    new IconSet(RedshiftCore.Resources.GetIcon("Icon.Tab.Add.png")));
            icons.Add("Icon.Tab.Remove.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Tab.Remove.png")));
            
            // AddDefault makes the stock ids above resolvable across the application.
            icons.AddDefault();


            //
            // Panel
            //
            
            var area = new Viewport() { ShadowType = ShadowType.None };
            
            dockItem = workspace.AddItem("VariableWatch");
            dockItem.DefaultLocation = location;
            dockItem.Label = Catalog.GetString("Data window");
            dockItem.Content = area;
            dockItem.Icon = RedshiftCore.Resources.GetIcon("Icon.Watch.png");

            notebook = new DragNotebook();
            notebook.Scrollable = true;
            
            area.Add(notebook);
            area.ShowAll();
            
            
            //
            // Extra menu entries
            //
            
            var show_variablewatch = padMenu.AppendToggleAction("VariableWatch", Catalog.GetString("Data window"), null, "Icon.Watch.png", global::Gdk.Key.W, global::Gdk.ModifierType.ControlMask | global::Gdk.ModifierType.Mod1Mask, PositionType.Left);
            // These two handlers keep the menu toggle and the dock item's visibility in sync in
            // both directions.
            show_variablewatch.Activated += (a, b) => dockItem.Visible = show_variablewatch.Active;
            dockItem.VisibleChanged      += (a, b) => show_variablewatch.Active = dockItem.Visible;
            
            // The starting state of the toggle is copied from the dock item.
            show_variablewatch.Active = dockItem.Visible;
            
            contextMenu = new Menu();
            
            RedshiftCore.Actions.WatchActions.CreateMainMenu(contextMenu);
            
            // A context menu of watch actions pops up over the notebook.
            var contextMenuHelper = new ContextMenuHelper(notebook, (a, b) => { contextMenu.Popup(); contextMenu.ShowAll(); } ) ;
            
            
            //
            // Notebook events & handlers
            //

            notebook.SwitchPage += notebook_SwitchPage;

            RegisterEventHandlers();
            
            
            //
            // Add default watch pane
            //

            AddWatch(String.Empty, QValue.Empty);
            
            // Called only after the default pane exists, so at least one tab is present.
            RedshiftCore.InitializeVariableWatch(this);
        }

        /// <summary>
        /// A single empty watch is added after clearing so the notebook is never left without a
        /// page.
        /// </summary>
        void ClearAllWatches_Activated(object sender, EventArgs e)
        {
            Clear();
            AddWatch(String.Empty, QValue.Empty);
        }

        void DeleteWatch_Activated(object sender, EventArgs e)
        {
            RemoveCurrentWatch();
        }
        
        void AddWatch_Activated(object sender, EventArgs e)
        {
            AddWatch(String.Empty, QValue.Empty);
        }
        
        /// <summary>
        /// Trims the expression; if a tab already watches the same text, that tab is selected and
        /// no new one is added. For example, while the default empty tab exists, adding an empty
        /// expression just selects it.
        /// </summary>
        public void AddWatch(string expression, QValue data)
        {
            expression = expression.Trim();
            
            var existingWatchIndex = watchPanes.FindIndex(watch => watch.expression == expression);
            if (existingWatchIndex >= 0) {
                notebook.Page = existingWatchIndex;
                dockItem.Present(true);
                return;
            }
            
            var headerbox = new HBox(false, 2);
            
            var typeImage = new Image(RedshiftCore.Resources.GetIcon("Icon.Field.png"));
            var titleLabel = Label.New(expression);
            
            var closeButtonImage = new Image(RedshiftCore.Resources.GetIcon("Button.Close.png"));
            var closeButton = new ToolButton(closeButtonImage, String.Empty);

            headerbox.PackStart(typeImage);
            headerbox.PackStart(titleLabel);
            headerbox.PackEnd(closeButton, false, false, 0);
            headerbox.ShowAll();
            
            // The expose handler hides the close button on every tab except the current one.
            closeButton.ExposeEvent += tabCloseButton_ExposeEvent;
            closeButton.Clicked += tabCloseButton_Clicked;
            
            // Zero thickness removes the button padding inside the tab header.
            var closeButtonStyle = new RcStyle();
            closeButtonStyle.Xthickness = 0;
            closeButtonStyle.Ythickness = 0;
            closeButton.ModifyStyle(closeButtonStyle);

            
            var combo = ComboBoxEntry.NewText();
            
            // A non-empty expression becomes the first history row and the active item.
            if (expression != String.Empty) {
                combo.AppendText(expression);
                TreeIter first;
                combo.Model.GetIterFirst(out first);
                combo.SetActiveIter(first);
            }
            
            var ev = combo.Entry;
            // Without these mask bits the hover, focus and click handlers below would not receive
            // events.
            ev.Events |= Gdk.EventMask.KeyPressMask | Gdk.EventMask.ButtonPressMask
                | Gdk.EventMask.EnterNotifyMask | Gdk.EventMask.LeaveNotifyMask | Gdk.EventMask.FocusChangeMask;
            ev.KeyPressEvent += combo_KeyPressEvent;

            ev.DragDrop += combo_DragDrop;
            ev.DragDataReceived += combo_DragDataReceived;
            
            ev.ExposeEvent += Entry_ExposeEvent;
            ev.EnterNotifyEvent += Entry_EnterNotifyEvent;
            ev.LeaveNotifyEvent += Entry_LeaveNotifyEvent;
            
            ev.ButtonPressEvent += Entry_ButtonPressEvent;
            
            // Focus changes whether the suggestion is drawn, so the entry is redrawn on both.
            ev.FocusInEvent  += (a, b) => ev.QueueDraw();
            ev.FocusOutEvent += (a, b) => ev.QueueDraw();
            
            combo.Changed += combo_Changed;

            // A small natural width; the entry still grows because it is packed with expand and
            // fill.
            combo.Entry.WidthChars = 2;

            var watchBox = new VBox(false, 4);
            var upperBox = new HBox(false, 4);

            var toolbar = new Toolbar();
            
            upperBox.PackStart(new Image(RedshiftCore.Resources.GetBitmap("Icon.Sum.png")), false, false, 0);
            upperBox.PackStart(combo, true, true, 2);
            upperBox.PackEnd(toolbar, false, false, 0);
            
            watchBox.PackStart(upperBox, false, false, 0);

            var watch = new ScrolledWindow();

            // The first widget always uses the default view, so a large matrix is not switched to
            // image view here.
            var visualizer = GetVisualizer(data, VisualizerTypes.Default) ?? new VisualizationAssistant(data);

            var watch_data = new QObject();
            var content = visualizer.CreateWidget(data, expression, watch_data);

            watchBox.PackStart(watch, true, true, 0);
            
            if (content != null) {
                if (IsScrollable(content)) watch.Add(content);
                else                       watch.AddWithViewport(content);
            }
            
            SetupAutoCompletionProvider(content);
            
            watch.ShowAll();
            
            PolicyType policy = IsScrollable(content) ? PolicyType.Automatic : PolicyType.Never;
            watch.SetPolicy(policy, policy);

            // The pane is appended to watchPanes before notebook.Page is set, so the SwitchPage
            // handler finds it at the new index.
            notebook.AppendPage(watchBox, headerbox);
            watchBox.ShowAll();
            
            var pane = new WatchPane(expression, data);
            pane.combobox = combo;
            pane.container = watch;
            pane.content = content;
            pane.tabLabel = titleLabel;
            pane.visualizer = visualizer;
            pane.pad = this;

            watchPanes.Add(pane);

            notebook.Page = notebook.NPages - 1;
            
            dockItem.Present(true);

            
            toolbar.ToolbarStyle = ToolbarStyle.Icons;
            
            // Each tab's toolbar gets its own copies of that pane's actions.
            toolbar.Add(pane.GridView.CreateToolBarItem());
            toolbar.Add(pane.ImageView.CreateToolBarItem());
            toolbar.Add(pane.PlotView.CreateToolBarItem());
            toolbar.Add(new SeparatorToolItem());
            toolbar.Add(pane.Probe.CreateToolBarItem());
            
            toolbar.WidthRequest = 142;
            toolbar.IconSize = IconSize.SmallToolbar;
            
            toolbar.ShowAll();
            
            // Deleting is disabled while only one tab remains.
            RedshiftCore.Actions.WatchActions.DeleteWatch.Sensitive = notebook.NPages > 1;
        }
                
        void SetupAutoCompletionProvider(Widget widget)
        {
            var provider = widget as IWatchAutoCompletionProvider;
            
            if (provider != null)
                provider.AutoCompletionTextChanged += AutoCompletionProvider_AutoCompletionTextChanged;
        }
        
        /// <summary>
        /// Events from widgets that are not the current pane's content are ignored. The entry is
        /// reset to the committed expression and redrawn so the new suggestion appears after it.
        /// </summary>
        void AutoCompletionProvider_AutoCompletionTextChanged(object sender, EventArgs e)
        {
            Widget provider = (Widget)sender;

            if (CurrentPane.content != provider)
                return;

            CurrentPane.autoCompletionText = ((IWatchAutoCompletionProvider)provider).AutoCompletionText;

            CurrentPane.combobox.Entry.Text = CurrentPane.expression;
            CurrentPane.combobox.QueueDraw();
        }
        
        #region ComboBox drawing event handlers


        /// <summary>
        /// ConnectBefore lets this run before the entry's own click handling. The text width comes
        /// from Pango units divided by the scale; an empty entry is measured as "_" so the
        /// clickable area starts after one character.
        /// </summary>
        [GLib.ConnectBefore]
        void Entry_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            var comboEntry = (Entry)o;

            int width;
            int height;
            
            using (var layout = new Pango.Layout(comboEntry.PangoContext)) {
                layout.FontDescription = comboEntry.Style.FontDescription;
                layout.SetText(comboEntry.Text.Length == 0 ? "_" : comboEntry.Text);
                layout.GetSize(out width, out height);
                width /= (int)Pango.Scale.PangoScale;
                
                // Example: with text 40 px wide, a left click at x = 55 while the suggestion is
                // drawn replaces the text with the expression plus the suggestion and clears it.
                if (args.Event.Button == 1 && args.Event.X > width && entryAutoCompletionVisible) {
                    comboEntry.Text = CurrentPane.expression + CurrentPane.autoCompletionText;
                    CurrentPane.autoCompletionText = string.Empty;
                }
            }
        }

        void Entry_LeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
        {
            entryMouseHovering = false;
            
            ((Entry)o).QueueDraw();
        }

        void Entry_EnterNotifyEvent(object o, EnterNotifyEventArgs args)
        {
            entryMouseHovering = true;
            
            ((Entry)o).QueueDraw();
        }

        /// <summary>
        /// When the entry is unfocused, the suggestion is drawn 2 px right of the text and centred
        /// vertically in the exposed area, and the visible flag is set. Focus clears the flag
        /// without drawing.
        /// </summary>
        void Entry_ExposeEvent(object o, ExposeEventArgs args)
        {
            var comboEntry = (Entry)o;
            if (!comboEntry.HasFocus) {

                var win = args.Event.Window;
                int width;
                int height;

                using (var layout = new Pango.Layout(comboEntry.PangoContext)) {
                    layout.FontDescription = comboEntry.Style.FontDescription;
                    layout.SetText(comboEntry.Text.Length == 0 ? "_" : comboEntry.Text);
                    layout.GetSize(out width, out height);
                    width /= (int)Pango.Scale.PangoScale;
                    height /= (int)Pango.Scale.PangoScale;
                    layout.SetText(CurrentPane.autoCompletionText);
                    win.DrawLayout(comboEntry.Style.TextGC(entryMouseHovering ? StateType.Active : StateType.Insensitive), width + 2,
                        args.Event.Area.Y + (args.Event.Area.Height - height) / 2, layout);
                }

                entryAutoCompletionVisible = true;

            } else {
                entryAutoCompletionVisible = false;
            }
        }
        #endregion

        #region Button events
        /// <summary>
        /// TreeView, TextView and Viewport scroll on their own inside a ScrolledWindow; any other
        /// widget needs a viewport around it.
        /// </summary>
        static bool IsScrollable(Widget widget)
        {
            return widget is TreeView || widget is TextView || widget is Viewport ;
        }
        
        
        /// <summary>
        /// Acts only when the clicked button sits in the current tab's header and more than one tab
        /// exists; the current page is then removed.
        /// </summary>
        void tabCloseButton_Clicked(object sender, EventArgs e)
        {
            var tabCloseButton = (Widget)sender;
            if (notebook.GetTabLabel(notebook.GetNthPage(notebook.Page)) == tabCloseButton.Parent && notebook.NPages > 1) {
                RemoveCurrentWatch();
            }
        }

        /// <summary>
        /// Setting RetVal to true skips normal drawing, which hides the button on other tabs and on
        /// a lone tab.
        /// </summary>
        [GLib.ConnectBefore]
        void tabCloseButton_ExposeEvent(object sender, ExposeEventArgs args)
        {
            var tabCloseButton = (Widget)sender;
            if (notebook.GetTabLabel(notebook.GetNthPage(notebook.Page)) != tabCloseButton.Parent || notebook.NPages == 1)
                args.RetVal = true;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Pages are removed from the end, then every pane's content is destroyed and the list
        /// emptied; the notebook is left with no pages.
        /// </summary>
        public void Clear()
        {
            while (notebook.NPages > 0) {
                notebook.RemovePage(notebook.NPages - 1);
            }

            watchPanes.ForEach(pane => { var c = pane.content; if (c != null) c.Destroy(); });
            
            watchPanes.Clear();
        }

        public void AddWatch(string expression, bool allowStartDebugSession)
        {
            AddWatch(expression, Evaluate(expression, allowStartDebugSession));
        }

        public QValue Evaluate(string expression, bool allowStartDebugSession)
        {
            if (String.IsNullOrEmpty(expression))
                return QValue.Empty;
                
            try {
                if (RedshiftCore.Debugger.GetCurrentSession() == null) {
                    if (allowStartDebugSession) {
                        RedshiftCore.Debugger.BeginSession();
                    } else {
                        return new QValue("The debugger has stopped!");
                    }
                }
                return RedshiftCore.Debugger.EvaluateExpression(expression);
            } catch (Exception ex) {
                var builder = new StringBuilder();
                var context = RedshiftCore.Debugger.ActiveContext;
                if (context != null)
                    builder.AppendFormat("{0} line {1} - ", context.SourceFileName, context.LineNumber);

                builder.Append(ex.Message);
                
                return new QValue(builder.ToString());
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Runs before the entry's default handling so Enter or keypad Enter commits the
        /// expression.
        /// </summary>
        [GLib.ConnectBefore]
        void combo_KeyPressEvent(object o, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return || args.Event.Key == Gdk.Key.KP_Enter) {
                UpdateWatchExpression();
            }
        }

        /// <summary>
        /// Dropped text replaces the entry contents and is committed at once.
        /// </summary>
        void combo_DragDataReceived(object o, DragDataReceivedArgs args)
        {
            var entry = (Entry)o;
            entry.Text = args.SelectionData.Text;

            UpdateWatchExpression();
            args.RetVal = true;
        }

        void combo_DragDrop(object o, DragDropArgs args)
        {
        }
        #endregion

        /// <summary>
        /// Commits the active text, evaluates it, then moves it to the top of the history: matching
        /// rows are removed before it is inserted at position 0.
        /// </summary>
        void UpdateWatchExpression()
        {
            var pane = CurrentPane;
            
            pane.expression = pane.combobox.ActiveText;
            pane.Update();
            
            TreeIter iter;
            if (pane.combobox.Model.GetIterFirst(out iter)) {
                do {
                    string str = (string)pane.combobox.Model.GetValue(iter, 0);
                    if (str == pane.expression) {
                        ((ListStore)pane.combobox.Model).Remove(ref iter);
                    }
                } while (pane.combobox.Model.IterNext(ref iter));
            }
            
            pane.combobox.InsertText(0, pane.expression);
        }

        /// <summary>
        /// Returns null when no visualizer accepts the value and view; callers then fall back to
        /// VisualizationAssistant.
        /// </summary>
        public static IVisualizer GetVisualizer(QValue data, VisualizerTypes type)
        {
            return visualizers.FirstOrDefault(vis => vis.CanHandle(data, type));
        }


        /// <summary>
        /// The page and its pane are removed together to keep indexes aligned, and the old content
        /// widget is destroyed.
        /// </summary>
        public void RemoveCurrentWatch()
        {
            WatchPane pane = CurrentPane;
            
            notebook.RemovePage(notebook.Page);
            watchPanes.Remove(pane);
            
            Widget c = pane.content;
            if (c != null) c.Destroy();
            
            RedshiftCore.Actions.WatchActions.DeleteWatch.Sensitive = notebook.NPages > 1;
        }
        
        /// <summary>
        /// Depends on watchPanes lining up with the pages; it indexes the list with notebook.Page.
        /// </summary>
        WatchPane CurrentPane
        {
            get { return watchPanes[notebook.Page]; }
        }

        /// <summary>
        /// Changed also fires while typing, when Active is -1. Only picking a history row from
        /// index 1 onward evaluates again; row 0 is the most recently committed expression.
        /// </summary>
        void combo_Changed(object sender, EventArgs e)
        {
            ComboBoxEntry combobox = (ComboBoxEntry)sender;
            WatchPane currentWatch = CurrentPane;
            
            if (currentWatch.expression != combobox.Entry.Text && combobox.Active > 0) {
                // User clicked an item
                currentWatch.expression = combobox.Entry.Text;
                currentWatch.Update();
            }
        }

        /// <summary>
        /// Background tabs flagged by a context change are refreshed only when shown. The count
        /// check covers switches that happen before any pane is in the list.
        /// </summary>
        void notebook_SwitchPage(object o, SwitchPageArgs args)
        {
            if (watchPanes.Count > 0 && watchPanes[(int)args.PageNum].requiresUpdate)
                watchPanes[(int)args.PageNum].Update();
        }
        
        void RegisterEventHandlers()
        {
            var actions = RedshiftCore.Actions.WatchActions;

            actions.AddWatch.Activated += AddWatch_Activated;
            actions.DeleteWatch.Activated += DeleteWatch_Activated;
            actions.ClearAllWatches.Activated += ClearAllWatches_Activated;
            
            RedshiftCore.Debugger.OnActiveContextChanged += Debugger_OnActiveContextChanged;
        }
        
        /// <summary>
        /// Ignored while the debugger runs. Otherwise every tab except the current one is marked
        /// stale, and the current tab is updated at once.
        /// </summary>
        void Debugger_OnActiveContextChanged(IDebugger debugger, IContext context, bool isUserSwitch)
        {
            if (RedshiftCore.Debugger.State == DebuggerManager.States.Running)
                return;
                
            for (int i = 0; i < notebook.NPages; i++)
                watchPanes[i].requiresUpdate = (notebook.Page != i);
                
            // Page is -1 when the notebook has no pages.
            if (notebook.Page >= 0)
                watchPanes[notebook.Page].Update();
        }
        
        /// <summary>
        /// Lazily yields expressions in tab order and reflects the list at the time it is
        /// enumerated.
        /// </summary>
        public IEnumerable<String> WatchExpressions
        {
            get { return watchPanes.Select(pane => pane.expression); }
        }
        
        public void Present(bool giveFocus)
        {
            dockItem.Present(giveFocus);
        }

    }
}
