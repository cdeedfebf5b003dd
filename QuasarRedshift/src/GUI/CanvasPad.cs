/*
 * Shows open documents as tabs of a notebook inside a dock item, one SourceCodeEditor page per
 * document, each with a custom tab header made of an icon, a markup label and a close button.
 * Initialize builds the notebook, dock item and context menu, registers the pad with RedshiftCore,
 * then subscribes to workspace and debugger events. Only the pad that RedshiftCore.Canvas points
 * to takes newly added documents, while every pad handles removal, activation and debugger
 * changes. A page switch makes the selected editor's document the workspace's active one, and the
 * activation event selects the tab and redraws labels through UpdateDocumentLabel. A pad whose
 * dock item id is AuxCanvas removes itself once its last page is gone, and full-view mode swaps
 * the dock to a layout whose name ends in a tag.
 */
using System;
using System.Collections.Generic;
using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI
{
    public class CanvasPad : IDockPad
    {
        /// <summary>
        /// Tab header widget. It is stored in the editor's Data under "box" so a page can be mapped
        /// back to its header, and selected mirrors whether its document is active, which the hover
        /// handlers read.
        /// </summary>
        private class TabBox : EventBox
        {
            public Gtk.Image tabImage;
            public Label tabLabel = new Label();
            public bool selected;
            public ImageButton btnClose = new ImageButton();
            public HBox hbox = new HBox(false, 0);
        }

        DragNotebook tabControl;
        DockItem documentDockItem;
        /// <summary>
        /// Close icon, shown only on the active tab or on a tab under the pointer.
        /// </summary>
        Gdk.Pixbuf pixClose;
        Gdk.Pixbuf pixIcon;
        ToggleAction SetAsStartupProgram;
        Gtk.Action CopyFullPath;

        public CanvasPad()
        {
        }

        public Gtk.Notebook TabControl
        {
            get { return tabControl; }
        }

        public DockItem DockItem
        {
            get { return documentDockItem; }
        }

        public event EventHandler OnFullViewModeChanged;

        /// <summary>
        /// Must run before any other member, since tabControl and documentDockItem stay null until
        /// then. A null or empty location makes the main "Canvas" item; any other value makes an
        /// "AuxCanvas" item placed at that location.
        /// </summary>
        public void Initialize(DockFrame workspace, string location = null)
        {
            tabControl = new DragNotebook();
            tabControl.Scrollable = true;


            bool canvasexist = String.IsNullOrEmpty(location);

            pixClose = Gdk.Pixbuf.LoadFromResource("Quasar.Redshift.src.DockLibrary.stock-close-12.png");
            pixIcon = RedshiftCore.Resources.GetIcon("Icon.QuasarFile.png");

            documentDockItem = workspace.AddItem(canvasexist ? "Canvas" : "AuxCanvas");
            documentDockItem.Behavior = DockItemBehavior.NoGrip;

            documentDockItem.Expand = true;
            documentDockItem.Widget.WidthRequest = 420;
            documentDockItem.DrawFrame = true;

            documentDockItem.Label = Catalog.GetString("Documents");
            documentDockItem.Content = tabControl;
            documentDockItem.Icon = RedshiftCore.Resources.GetIcon(@"Icon.Documents.png");

            if (!canvasexist) {
                documentDockItem.DefaultLocation = location;
            }

            SetAsStartupProgram = new ToggleAction("SetAsStartupProgram", Catalog.GetString("Set as startup program"), null, null);
            SetAsStartupProgram.Activated += new EventHandler(SetAsStartupProgram_Activated);

            CopyFullPath = new Gtk.Action("CopyFullPath", Catalog.GetString("Copy full path"), null, null);
            CopyFullPath.Activated += CopyFullPath_Activated;

            Menu contextMenu = new Menu();
            contextMenu.Append(RedshiftCore.Actions.File.Save.CreateAcceleratedMenuItem(Gdk.Key.S, Gdk.ModifierType.ControlMask));
            contextMenu.Append(RedshiftCore.Actions.File.Close.CreateAcceleratedMenuItem(Gdk.Key.W, Gdk.ModifierType.ControlMask));
            contextMenu.Append(RedshiftCore.Actions.Window.CloseAll.CreateAcceleratedMenuItem(Gdk.Key.W, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask));
            contextMenu.Append(RedshiftCore.Actions.Window.CloseAllButThis.CreateMenuItem());
            contextMenu.Append(new SeparatorMenuItem());
            contextMenu.Append(CopyFullPath.CreateMenuItem());
            contextMenu.Append(SetAsStartupProgram.CreateMenuItem());
            contextMenu.Append(new SeparatorMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Window.NewHorizontalTabGroup.CreateMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Window.NewVerticalTabGroup.CreateMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Window.MoveToNextTabGroup.CreateMenuItem());
            contextMenu.Append(RedshiftCore.Actions.Window.MoveToPreviousTabGroup.CreateMenuItem());

            // The pointer is made relative to the notebook window, and the menu only opens when
            // the pointer's Y lies within the height of the first tab label, i.e. on the tab
            // strip, and at least one page exists.
            tabControl.AddContextMenu((sender, args) =>
            {
                int pointerX = args.MousePosition.X;
                int pointerY = args.MousePosition.Y;
                args.Window.GetOrigin(out pointerX, out pointerY);
                int tX, tY;
                tabControl.GdkWindow.GetOrigin(out tX, out tY);
                // convert to canvas coordinate system
                pointerX -= tX;
                pointerY -= tY;
                if (tabControl.NPages > 0)
                {
                    if (pointerY < tabControl.GetTabLabel(tabControl.GetNthPage(0)).Allocation.Height)
                    {
                        if (RedshiftCore.Workspace.ActiveDocument != null)
                        {
                            // Syncs the toggle's check mark with the active document before the
                            // menu is shown.
                            SetAsStartupProgram.Active = RedshiftCore.Workspace.ActiveDocument.IsStartupProgram;
                        }
                        // SetContextMenuPosition places the menu just below the active document's
                        // tab.
                        contextMenu.Popup(null, null, SetContextMenuPosition, 1, Gtk.Global.CurrentEventTime);
                        contextMenu.ShowAll();
                    }
                }
            });

            tabControl.SwitchPage += canvas_SwitchPage;
            tabControl.Destroyed += canvas_Destroyed;
            // FindTabAtPosition works in root coordinates and returns a negative index when the
            // click is not on a tab, so clicks on page content are ignored. A double click on a
            // tab toggles full-view mode.
            tabControl.ButtonPressEvent += (object sender, ButtonPressEventArgs e) =>
            {
                int index = tabControl.FindTabAtPosition(e.Event.XRoot, e.Event.YRoot);
                if (index < 0)
                    return;
                tabControl.CurrentPage = index;
                if (e.Event.Type == Gdk.EventType.TwoButtonPress)
                    ToggleFullViewMode();
            };

            // RegisterEventHandlers compares RedshiftCore.Canvas with this pad to decide whether
            // to take new documents, so it runs after InitializeCanvas.
            RedshiftCore.InitializeCanvas(this);
            RegisterEventHandlers();
        }

        /// <summary>
        /// x is the tab window origin plus the tab's left edge; y adds the tab height plus 4
        /// pixels, so the menu opens just under the tab strip.
        /// </summary>
        void SetContextMenuPosition(Menu menu, out int x, out int y, out bool push_in)
        {
            Gtk.Widget tab = tabControl.GetTabLabel(tabControl.GetNthPage(GetIndexFromDocument(RedshiftCore.Workspace.ActiveDocument)));
            push_in = false;
            tab.ParentWindow.GetOrigin(out x, out y);
            x += tab.Allocation.Left;
            y += tab.Allocation.Height + 4;
        }

        void canvas_Destroyed(object sender, EventArgs e)
        {
            // Detaches from the workspace and debugger so they stop calling into a pad whose
            // notebook is gone.
            UnregisterEventHandlers();
        }

        void canvas_SwitchPage(object o, SwitchPageArgs args)
        {
            // Pages that are not SourceCodeEditor leave the active document unchanged.
            SourceCodeEditor edit = tabControl.GetNthPage((int)args.PageNum) as SourceCodeEditor;
            if (edit != null)
            {
                RedshiftCore.Workspace.ActiveDocument = edit.Document;
            }
        }

        void RegisterEventHandlers()
        {
            // Only the main canvas receives new documents; an aux pad gets its pages in other
            // ways, such as TransferDocument.
            if (RedshiftCore.Canvas == this)
            {
                RedshiftCore.Workspace.OnDocumentAdded += OnDocumentAdded;
            }
            RedshiftCore.Workspace.OnDocumentRemoved += OnDocumentRemoved;
            RedshiftCore.Workspace.OnDocumentActivate += OnDocumentActivate;
            RedshiftCore.Debugger.OnStateChanged += OnDebuggerStateChanged;
        }


        /// <summary>
        /// Builds the editor and its tab header, appends and selects the page, shows the dock item,
        /// renders the label, then hooks document events and saves the session.
        /// </summary>
        void OnDocumentAdded(Document document)
        {
            // Create/add the editor
            SourceCodeEditor editor = new SourceCodeEditor(this, document)
            {
                Name = "editor",
                CanDefault = true,
                CanFocus = true
            };


            // Create tab with close button
            TabBox tab = new TabBox();
            tab.tabImage = new Gtk.Image(pixIcon);
            tab.btnClose.Image = this.pixClose;
            // Fixes the close button width to its own requested size, so hiding the image does not
            // make the tab width jump.
            tab.btnClose.WidthRequest = tab.btnClose.SizeRequest().Width;
            tab.btnClose.TooltipText = Catalog.GetString("Close");
            tab.btnClose.CanFocus = false;
            tab.btnClose.Clicked += new EventHandler(tabCloseButton_Clicked);
            tab.hbox.Spacing = 0;
            tab.hbox.PackStart(tab.tabImage);
            tab.hbox.PackStart(tab.tabLabel);
            // Packed at the end without expanding, with 4 pixels of padding.
            tab.hbox.PackEnd(tab.btnClose, false, false, 4);
            tab.Add(tab.hbox);
            // Hover event don't work without this event
            tab.Events |= Gdk.EventMask.EnterNotifyMask | Gdk.EventMask.LeaveNotifyMask;
            tab.EnterNotifyEvent += tabBox_EnterNotifyEvent;
            tab.LeaveNotifyEvent += tabBox_LeaveNotifyEvent;
            // Without its own visible window the event box paints no background, so the header
            // looks like a plain notebook label.
            tab.VisibleWindow = false;
            tab.ShowAll();
            tab.tabLabel.UseMarkup = true;

            // Lets GetTabBoxForDocument go from the page back to this header.
            editor.Data["box"] = tab;
            tabControl.AppendPage(editor, tab);
            tabControl.Page = tabControl.NPages - 1; // activates SwitchPage event
            documentDockItem.Present(true);
            // Called after AppendPage because the label lookup searches the notebook's pages.
            UpdateDocumentLabel(document);
            document.IsDirtyChanged += document_IsDirtyChanged;
            // A rename goes through the same label refresh as a dirty-state change.
            document.Renamed += document_IsDirtyChanged;
            document.OnStartupProgramChanged += document_OnStartupProgramChanged;
            RedshiftCore.Sessions.Save();
        }

        /// <summary>
        /// Hovering an inactive tab shows its close icon; the active tab already shows it.
        /// </summary>
        [GLib.ConnectBefore]
        void tabBox_EnterNotifyEvent(object o, EnterNotifyEventArgs args)
        {
            TabBox tab = (TabBox)o;
            if (!tab.selected)
            {
                tab.btnClose.Image = this.pixClose;
            }
        }

        [GLib.ConnectBefore]
        void tabBox_LeaveNotifyEvent(object o, LeaveNotifyEventArgs args)
        {
            // Leave-notify also fires when the pointer moves onto the close button itself. The
            // event position is moved into the parent's coordinates by adding the tab's
            // allocation: a tab at x 100 with event x 60 gives 160, and if the button's allocation
            // holds that point the icon stays.
            TabBox tab = (TabBox)o;
            if (!tab.selected)
            {
                Gdk.Rectangle rect = tab.btnClose.Allocation;
                if (!rect.Contains(new Gdk.Point((int)args.Event.X + tab.Allocation.X, (int)args.Event.Y + tab.Allocation.Y)))
                {
                    tab.btnClose.Image = null;
                }
            }
        }

        void document_OnStartupProgramChanged(object sender, EventArgs e)
        {
            Document document = (Document)sender;
            UpdateDocumentLabel(document);
        }

        void document_IsDirtyChanged(object sender, EventArgs e)
        {
            Document document = (Document)sender;
            UpdateDocumentLabel(document);
        }

        void UnregisterEventHandlers()
        {
            RedshiftCore.Workspace.OnDocumentAdded -= OnDocumentAdded;
            RedshiftCore.Workspace.OnDocumentRemoved -= OnDocumentRemoved;
            RedshiftCore.Workspace.OnDocumentActivate -= OnDocumentActivate;
            RedshiftCore.Debugger.OnStateChanged -= OnDebuggerStateChanged;
        }

        /// <summary>
        /// Documents not in this pad find no index and are ignored. The previous document is
        /// redrawn too so it loses its close icon and wide label; if it is in another pad, no tab
        /// is found and nothing changes.
        /// </summary>
        void OnDocumentActivate(Document previousDoc, Document document)
        {
            int index = GetIndexFromDocument(document);
            if (index >= 0)
            {
                // Activate corresponding canvas tab
                tabControl.Page = index;
                UpdateDocumentLabel(previousDoc);
                UpdateDocumentLabel(document);
                documentDockItem.Present(true);
            }
        }

        void OnDocumentRemoved(Document document)
        {
            int page_num = GetIndexFromDocument(document);
            if (page_num >= 0)
            {
                Gtk.Widget current_tab = tabControl.GetNthPage(page_num);
                // The page is removed from the notebook before the editor widget is destroyed.
                tabControl.RemovePage(page_num);
                current_tab.Destroy();
            }

            // Close Aux canvas if no more documents left
            if (tabControl.NPages == 0 && documentDockItem.Id == "AuxCanvas")
            {
                // Destroying the notebook fires canvas_Destroyed, which unhooks this pad's
                // handlers. With one tab group left, creating new groups is enabled again and
                // moving between groups is disabled.
                documentDockItem.Close();
                RedshiftCore.MainWindow.Dock.RemoveItem(documentDockItem);
                tabControl.Destroy();
                RedshiftCore.AuxCanvas = null;
                RedshiftCore.Actions.Window.NewVerticalTabGroup.Sensitive = true;
                RedshiftCore.Actions.Window.NewHorizontalTabGroup.Sensitive = true;
                RedshiftCore.Actions.Window.MoveToNextTabGroup.Sensitive = false;
                RedshiftCore.Actions.Window.MoveToPreviousTabGroup.Sensitive = false;
            }

            // Also reached from TransferDocument after the page has already moved; then the index
            // is -1 and only the aux-pad check and the session save run.
            RedshiftCore.Sessions.Save();
        }

        /// <summary>
        /// Linear search by document reference over the editor pages; -1 when the document is not
        /// in this pad.
        /// </summary>
        int GetIndexFromDocument(Document document)
        {
            int size = tabControl.NPages;
            for (int i = 0; i < size; i++)
            {
                SourceCodeEditor edit = tabControl.GetNthPage(i) as SourceCodeEditor;
                if (edit != null && edit.Document == document)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same search, comparing page widgets by identity.
        /// </summary>
        int GetIndexFromEditor(SourceCodeEditor editor)
        {
            int count = tabControl.NPages;
            for (int i = 0; i < count; i++)
            {
                if (tabControl.GetNthPage(i) == editor)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Null when the document has no tab in this pad, which callers use to skip work.
        /// </summary>
        TabBox GetTabBoxForDocument(Document document)
        {
            int index = GetIndexFromDocument(document);
            if (index < 0)
            {
                return null;
            }
            Gtk.Widget widget = this.tabControl.GetNthPage(index);
            return (TabBox)widget.Data["box"];
        }

        public Gtk.Label GetTabLabelForDocument(Document document)
        {
            TabBox tb = GetTabBoxForDocument(document);
            return tb == null ? null : tb.tabLabel;
        }

        /// <summary>
        /// Moves the same page and header widgets to the other notebook without destroying them, so
        /// the editor keeps its state. from.OnDocumentRemoved then finds no page and only closes an
        /// empty aux pad and saves the session. Nothing happens if the editor is not in from, as
        /// the index is -1.
        /// </summary>
        public static void TransferDocument(SourceCodeEditor editor, CanvasPad from, CanvasPad to)
        {
            int index = from.GetIndexFromEditor(editor);
            Gtk.Widget page = from.tabControl.GetNthPage(index);
            Gtk.Widget tab = from.tabControl.GetTabLabel(page);
            from.tabControl.RemovePage(index);
            to.tabControl.AppendPage(page, tab);
            from.OnDocumentRemoved(editor.Document);
            RedshiftCore.Workspace.ActiveDocument = editor.Document;
            editor.GrabFocus();
        }

        void tabCloseButton_Clicked(object sender, EventArgs e)
        {
            Gtk.Widget button = (Gtk.Widget)sender;
            // The button sits in the hbox, the hbox in the TabBox and the TabBox in the notebook.
            // Walking up the parents finds the notebook that holds the tab now, which keeps
            // working after TransferDocument moves the tab to another pad.
            Gtk.Notebook tabControl = (Gtk.Notebook)button.Parent.Parent.Parent;

            // handle close only if the close button clicked is belonging to the active tab. 
            if ((TabBox)tabControl.GetTabLabel(tabControl.GetNthPage(tabControl.Page)) == (TabBox)(button.Parent.Parent))
            {
                SourceCodeEditor editor = (tabControl.GetNthPage(tabControl.Page) as SourceCodeEditor);
                if (editor != null)
                {
                    RedshiftCore.Workspace.ActiveDocument = editor.Document;
                }
                // Closing goes through the shared File.Close action, which acts on the active
                // document set just above.
                RedshiftCore.Actions.File.Close.Activate();
            }
        }

        void OnDebuggerStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts)
        {
            // The XOR keeps the state bits that changed, and the mask keeps only Paused and
            // Running. A nonzero result means the debugger entered or left one of them, e.g.
            // Running to Paused sets both bits, so every label is redrawn; documents in other pads
            // find no tab and are skipped.
            if (((newState ^ oldState) & (DebuggerManager.States.Paused | DebuggerManager.States.Running)) > 0)
            {
                foreach (Document document in RedshiftCore.Workspace.Documents)
                {
                    UpdateDocumentLabel(document);
                }
            }
        }

        void UpdateDocumentLabel(Document document)
        {
            TabBox tb = GetTabBoxForDocument(document);
            Gtk.Label tabLabel = tb == null ? null : tb.tabLabel;
            if (tabLabel == null) return;

            // A startup document gets a bold name followed by a green startup tag.
            string label = document.Filetitle;
            if (document.IsStartupProgram)
            {
                label = string.Format("<b>{0}</b> [<span color=\"darkgreen\">startup</span>]", label);
            }

            // The do/while(false) block exists so break can leave it. An untitled document, no
            // session, or a file with no loaded module falls through to normal rendering.
            do
            {
                if (RedshiftCore.Debugger.State == DebuggerManager.States.Paused
                    || RedshiftCore.Debugger.State == DebuggerManager.States.Running)
                {
                    IDebugger session = RedshiftCore.Debugger.GetCurrentSession();
                    if (document.IsUntitled || session == null || session.FindModule(null, document.Filename, false) == null)
                    {
                        break;
                    }

                    // While debugging, a document whose module is loaded gets a red Debug tag. The
                    // early return skips the icon, width, close button, selected flag and tooltip
                    // updates below.
                    tabLabel.Markup = string.Format("{0} [<span color=\"red\"><i>Debug</i></span>]", label);
                    tabLabel.QueueDraw();
                    return;
                }
            }
            while (false);

            ImageButton tabCloseButton = tb.btnClose;
            // The icon is chosen from the file name, with the QuasarFile icon as the fallback
            // name.
            Gdk.Pixbuf iconPixBuf = RedshiftCore.Resources.GetIcon(RedshiftCore.System.GetIconNameForFile(document.Filename, @"Icon.QuasarFile.png"));
            tb.tabImage.Pixbuf = iconPixBuf;
            tabLabel.Markup = label;

            // The active tab may show up to 256 characters and keeps its close icon; selected
            // stops the leave handler from hiding it.
            if (document == RedshiftCore.Workspace.ActiveDocument)
            {
                tabLabel.MaxWidthChars = 256;
                tabCloseButton.Image = this.pixClose;
                tb.selected = true;
            }
            else
            {
                // Inactive tabs are limited to 26 characters, with the middle of the name
                // ellipsized, and hide the close icon until hovered.
                tabLabel.MaxWidthChars = 26;
                tabLabel.Ellipsize = Pango.EllipsizeMode.Middle;
                tabCloseButton.Image = null;
                tb.selected = false;
            }

            tabLabel.QueueDraw();
            tabLabel.TooltipText = document.Filename;
        }

        void SetAsStartupProgram_Activated(object sender, EventArgs e)
        {
            Document document = RedshiftCore.Workspace.ActiveDocument;

            // Checking the toggle makes the active document the only startup program by clearing
            // every other document; unchecking only clears the active one.
            if (SetAsStartupProgram.Active)
            {
                foreach (Document doc in RedshiftCore.Workspace.Documents)
                {
                    doc.IsStartupProgram = doc == document;
                }
            }
            else
            {
                document.IsStartupProgram = false;
            }
        }

        void CopyFullPath_Activated(object sender, EventArgs e)
        {
            // Does nothing when no document is active.
            Document document = RedshiftCore.Workspace.ActiveDocument;
            if (document != null)
                RedshiftCore.System.CopyTextToClipboard(document.Filename);
        }

        public void Present()
        {
            documentDockItem.Present(true);
        }

        #region Full View Mode

        protected DockFrame Dock
        {
            get { return RedshiftCore.MainWindow.Dock; }
        }

        public bool IsInFullViewMode
        {
            // Full view is detected from the dock's layout name ending in the tag.
            get { return Dock.CurrentLayout.EndsWith(fullViewModeTag); }
        }

        // Destroys all layouts for full mode view
        private void DestroyFullViewLayouts(string oldLayout)
        {
            // Deletes the layout only if its name carries the tag, so base layouts are never
            // removed.
            if (oldLayout != null && oldLayout.EndsWith(fullViewModeTag))
            {
                Dock.DeleteLayout(oldLayout);
            }
        }

        public void ToggleFullViewMode()
        {
            // Any tab drag in progress is ended before the layout changes.
            tabControl.LeaveDragMode(0);
            if (IsInFullViewMode)
            {
                // Leaving switches to the base layout, with any prefix and tag stripped by
                // CurrentLayout, then deletes the full-view layout, so the next entry creates it
                // fresh.
                string oldLayout = Dock.CurrentLayout;
                Dock.CurrentLayout = CurrentLayout;
                DestroyFullViewLayouts(oldLayout);
            }
            else
            {
                // For a base layout "Default" the full-view layout is "Default[FullViewMode]",
                // created on first use.
                string newLayout = CurrentLayout + fullViewModeTag;
                if (!Dock.HasLayout(newLayout))
                {
                    Dock.CreateLayout(newLayout, true);
                }
                Dock.CurrentLayout = newLayout;
                foreach (DockItem item in Dock.GetItems())
                {
                    // Every visible item that has a grip is auto-hidden; NoGrip items, such as
                    // this pad's document item, stay visible.
                    if (item.Behavior != DockItemBehavior.NoGrip && item.Visible)
                        item.Status = DockItemStatus.AutoHide;
                }
            }
            // Raised after each toggle in either direction.
            if (OnFullViewModeChanged != null)
                OnFullViewModeChanged(this, EventArgs.Empty);
        }

        // Gets the layout without the fullview mode suffix
        public string CurrentLayout
        {
            get
            {
                if (Dock != null && Dock.CurrentLayout != null)
                {
                    string currentLayout = Dock.CurrentLayout;
                    // Drops everything up to and including the first '.'; with no '.', IndexOf
                    // gives -1 and the whole name is kept. "x.Default[FullViewMode]" yields
                    // "Default". An empty string is returned when there is no dock or layout.
                    currentLayout = currentLayout.Substring(currentLayout.IndexOf(".") + 1);
                    if (currentLayout.EndsWith(fullViewModeTag))
                    {
                        return currentLayout.Substring(0, currentLayout.Length - fullViewModeTag.Length);
                    }
                    return currentLayout;
                }
                return string.Empty;
            }
        }

        #endregion

        const string fullViewModeTag = "[FullViewMode]";

        public IEnumerable<Widget> Pages
        {
            get
            {
                // NPages is read again on each step, so the enumeration reflects the notebook at
                // the time it is iterated.
                for (int i = 0; i < tabControl.NPages; i++)
                {
                    yield return tabControl.GetNthPage(i);
                }
            }
        }

        public Widget SelectedPage
        {
            get
            {
                // Null for an empty notebook; otherwise the current page, which may not be a
                // SourceCodeEditor.
                if (tabControl.NPages == 0)
                    return null;
                else
                    return tabControl.GetNthPage(tabControl.Page);
            }
        }
    }
}
