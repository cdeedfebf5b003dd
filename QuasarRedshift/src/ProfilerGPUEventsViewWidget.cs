/*
 * Builds in code a hidden widget with an icon-only toolbar above a scrollable tree view, and
 * exposes both so callers can add toolbar items and fill the event list.
 */
using Gtk;

namespace Quasar.Redshift
{
    [System.ComponentModel.ToolboxItem (true)]
    public class ProfilerGPUEventsViewWidget : Gtk.Bin
    {
        private Gtk.UIManager UIManager;
        private VBox vbox1;
        private Toolbar toolbar;
        private ScrolledWindow scrolledWindow;
        private TreeView tvEvents;

        public ProfilerGPUEventsViewWidget()
        {
            this.Build();
        }

        public TreeView TreeView
        {
            get
            {
                return this.tvEvents;
            }
        }

        public Toolbar ToolBar
        {
            get
            {
                return this.toolbar;
            }
        }

        protected virtual void Build()
        {
            // Stetic setup must come first so that container.SetUiManager can attach the UIManager
            // at the end of Build.
            Stetic.Gui.Initialize(this);
            Stetic.BinContainer container = Stetic.BinContainer.Attach(this);
            this.UIManager = new Gtk.UIManager();
            ActionGroup defaultGroup = new ActionGroup("Default");
            // An empty "Default" action group is inserted so the UIManager has a group before the
            // UI definition is loaded.
            this.UIManager.InsertActionGroup(defaultGroup, 0);
            this.Name = "Quasar.Redshift.ProfilerGPUEventsViewWidget";

            this.vbox1 = new VBox();
            this.vbox1.Name = "vbox1";
            this.vbox1.Spacing = 6;

            // The UI string defines one empty toolbar, which is then fetched by its path
            // "/toolbar".
            this.UIManager.AddUiFromString("<ui><toolbar name='toolbar'/></ui>");
            this.toolbar = (Toolbar)this.UIManager.GetWidget("/toolbar");
            this.toolbar.Name = "toolbar";
            this.toolbar.ShowArrow = false;
            this.toolbar.ToolbarStyle = ToolbarStyle.Icons;
            this.toolbar.IconSize = IconSize.SmallToolbar;
            this.vbox1.Add(this.toolbar);
            // The toolbar is packed first and does not expand or fill, so it keeps its natural
            // height.
            Box.BoxChild toolbarChild = (Box.BoxChild)this.vbox1[this.toolbar];
            toolbarChild.Position = 0;
            toolbarChild.Expand = false;
            toolbarChild.Fill = false;

            this.scrolledWindow = new ScrolledWindow();
            this.scrolledWindow.Name = "scrolledWindow";
            this.scrolledWindow.ShadowType = ShadowType.In;

            this.tvEvents = new TreeView();
            this.tvEvents.CanFocus = true;
            this.tvEvents.Name = "tvEvents";
            this.scrolledWindow.Add(this.tvEvents);
            this.vbox1.Add(this.scrolledWindow);
            Box.BoxChild scrolledChild = (Box.BoxChild)this.vbox1[this.scrolledWindow];
            // The scrolled window comes second with the default packing, so it takes the remaining
            // space.
            scrolledChild.Position = 1;

            this.Add(this.vbox1);
            // Only the children are shown. The widget itself is hidden at the end of Build, so the
            // caller must call Show.
            if (this.Child != null)
            {
                this.Child.ShowAll();
            }
            container.SetUiManager(this.UIManager);
            this.Hide();
        }
    }
}
