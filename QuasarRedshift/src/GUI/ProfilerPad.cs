/*
 * Builds the docked profiler pad: it registers named icons, puts a tabbed notebook of profiler
 * pages inside a dock item, keeps a menu toggle and the dock item's visibility in step, and
 * creates the Save, Open and Export actions. Opening and comparing go through OpenFile and
 * CompareFiles. Both show a progress window when the file is large, load the profile data and add
 * it as a notebook page. Static helpers build text for GPU commands and manage one tooltip window
 * per container, which is torn down by container events. The first Initialize overload must run
 * before the actions are used, because it creates them, subscribes to debugger events, and
 * publishes this instance as RedshiftCore.Profiler.Pad.
 */
using System;
using System.Linq;
using Gdk;
using Gtk;
using Mono.Unix;

using MonoDevelop.Components.Docking;

using Quasar.Redshift.Core;

using Quasar;
using Quasar.Profiler;
using Quasar.Compiler;
using Quasar.Utils.Compress;


namespace Quasar.Redshift.GUI
{
public sealed partial class ProfilerPad : IDockPad
{
    /// <summary>
    /// Holds the pad's icons under their resource names; once AddDefault runs, those names work as
    /// stock ids, as in the ExportPdf and ExportTable actions.
    /// </summary>
    Gtk.IconFactory fact;
    
               /// <summary>
               /// Tabs of profiler pages; the button-press handler casts this to
               /// Widgets.DragNotebook, which is true of the notebook created in the first
               /// Initialize.
               /// </summary>
               Gtk.Notebook notebook;
    MonoDevelop.Components.Docking.DockItem               profilerwindow_item;
    MonoDevelop.Components.Docking.DockItemToolbar        toolbar;
    Gtk.Label                                             progressLabel;
    Gtk.ProgressBar                                       progressBar;
    /// <summary>
    /// ExportPdf and ExportTable are created insensitive; each action's Name is passed as the title
    /// of its file dialog.
    /// </summary>
    public Gtk.Action Save, Open, ExportPdf, ExportTable;
    
    /// <summary>
    /// Builds the icons, the notebook, the dock item, the menu toggle and the actions, then
    /// subscribes to debugger events; calling it again would subscribe the handlers a second time.
    /// </summary>
    public void Initialize(MonoDevelop.Components.Docking.DockFrame workspace, Gtk.Menu padMenu, string location)
    {
        fact = new Gtk.IconFactory();
        fact.Add("Icon.Field.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Field.png")));
        fact.Add("Icon.Function.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Function.png")));
        fact.Add("Icon.Import.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Import.png")));
        fact.Add("Icon.Export.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Export.png")));
        fact.Add("Icon.CPU.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.CPU.png")));
        fact.Add("Icon.GPU.CUDA.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.GPU.CUDA.png")));
        fact.Add("Icon.GPU.Hyperion.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.GPU.Hyperion.png")));
        fact.Add("Icon.Thread.CPU.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Thread.CPU.png")));
        fact.Add("Icon.Thread.GPU.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Thread.GPU.png")));
        fact.Add("Icon.Device.Sync.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Device.Sync.png")));
        fact.Add("Icon.Memory.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Memory.png")));
        fact.Add("Icon.Plot.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Plot.png")));
        fact.Add("Icon.Grid.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Grid.png")));
        fact.Add("Icon.Export.Pdf.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Export.Pdf.png")));
        fact.Add("Icon.Export.Table.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Export.Table.png")));
        fact.Add("Icon.Folder.png", new Gtk.IconSet(RedshiftCore.Resources.GetIcon("Icon.Folder.png")));
        // Adds the factory to the default search list, so the icon names given to the actions
        // below resolve.
        fact.AddDefault();
        
        // Create content

        var vp = new Viewport() { ShadowType = ShadowType.None };
        // Scrollable lets the tab strip scroll when there are more tabs than fit in the notebook's
        // width.
        notebook = new Widgets.DragNotebook();
        notebook.Scrollable = true;
        notebook.SwitchPage += notebook_SwitchPage;
        notebook.VisibilityNotifyEvent += notebook_VisibilityNotifyEvent;
        notebook.ButtonPressEvent += notebook_ButtonPressEvent;


        // Create the profiler pad and register it within the MonoDevelop.Components.Docking framework

        profilerwindow_item = workspace.AddItem("ProfilerWnd");
        profilerwindow_item.Icon            = RedshiftCore.Resources.GetIcon("Icon.Profiler.png");
        profilerwindow_item.DrawFrame       = true;
        profilerwindow_item.Label           = Catalog.GetString("Profiler");
        profilerwindow_item.DefaultLocation = location;
        profilerwindow_item.Content         = vp;
        profilerwindow_item.Visible         = true;

        // Gets the toolbar docked at the top edge of the dock item.
        toolbar = profilerwindow_item.GetToolbar(Gtk.PositionType.Top);        
        vp.Add(notebook);


        // Register GtkAction

        vp.ShowAll();
        // Menu toggle for the pad, with the shortcut Ctrl+Mod1+F.
        var show_profilerwindow = padMenu.AppendToggleAction(
            "ProfilerWnd",
            Catalog.GetString("Profiler Window"),
            null,
            "Icon.Profiler.png",
            Gdk.Key.F,
            ModifierType.ControlMask | ModifierType.Mod1Mask,
            PositionType.Left);

        // Toggling the menu item sets the dock item's visibility and brings it forward when it is
        // shown; the VisibleChanged handler below copies the visibility back, so both stay in step
        // whichever side changes.
        show_profilerwindow.Activated += (a, b) => {
            profilerwindow_item.Visible = show_profilerwindow.Active;
            if (profilerwindow_item.Visible) profilerwindow_item.Present(true);
        };
        var profilerw_reg = new EventHandler((a, b) => {
            show_profilerwindow.Active = profilerwindow_item.Visible;
        });
        
        
        profilerwindow_item.VisibleChanged += profilerw_reg;
        profilerwindow_item.Behavior        = MonoDevelop.Components.Docking.DockItemBehavior.NoGrip;

        // Syncs the toggle with the dock item's current visibility once at startup.
        show_profilerwindow.Active          = profilerwindow_item.Visible;


        Save  = new Gtk.Action("Save",  Catalog.GetString("Save profiler data"), null, Gtk.Stock.SaveAs);
        Open  = new Gtk.Action("Open",  Catalog.GetString("Open profiler data"), null, Gtk.Stock.Open);

        ExportPdf   = new Gtk.Action("ExportPdf", Catalog.GetString("Export PDF"), null, "Icon.Export.Pdf.png")    { Sensitive = false };
        ExportTable = new Gtk.Action("ExportTable", Catalog.GetString("Export table"), null, "Icon.Export.Table.png")    { Sensitive = false };

        Save.Activated += OnSave;
        Open.Activated += OnOpen;
        ExportPdf.Activated += OnExportPdf;
        ExportTable.Activated += OnExportTable;

        // When the content is destroyed, the debugger subscriptions made by RegisterHandlers are
        // removed, so the debugger stops calling into a pad that no longer exists.
        vp.Destroyed += (a, b) => {
            UnregisterHandlers();
        };

        // Runs the page-switch handler once with empty args, so whatever it derives from the
        // current page is set before the user switches any tab.
        notebook_SwitchPage(this, new SwitchPageArgs());
        RegisterHandlers();

        // Publishes this instance so the core profiler can reach the pad.
        RedshiftCore.Profiler.Pad = this;
    }

    /// <summary>
    /// Only swaps in a different notebook; it creates no dock item, actions or event hookups.
    /// </summary>
    public void Initialize(Gtk.Notebook notebook)
    {
        this.notebook = notebook;
    }


    /// <summary>
    /// Double-clicking a tab toggles the canvas full-view mode. The hit test uses root coordinates,
    /// and a negative index means the click was not on a tab, so the click is ignored.
    /// </summary>
    void notebook_ButtonPressEvent (object o, ButtonPressEventArgs args)
    {
        var dp = (Widgets.DragNotebook)notebook;

        int tabIndex = dp.FindTabAtPosition(args.Event.XRoot, args.Event.YRoot);
        if (tabIndex < 0)
            return;

        if (args.Event.Type == EventType.TwoButtonPress)
        {
            // Pass the double-click to the viewer, which toggles maximum mode
            RedshiftCore.Canvas.ToggleFullViewMode();
        }
    }

    /// <summary>
    /// Redraws the current page once it becomes partly or fully visible again; an event that leaves
    /// it fully obscured causes no redraw.
    /// </summary>
    void notebook_VisibilityNotifyEvent(object o, VisibilityNotifyEventArgs args)
    {
        if (args.Event.State == Gdk.VisibilityState.Partial || args.Event.State == Gdk.VisibilityState.Unobscured)
        {
            if (CurrentPage != null)
                CurrentPage.Invalidate();
        }
    }


    // Creates the progress bar that is needed when reading big files, and wraps it within a fancy window.
    // Returns the progress object if a window was created, otherwise null (e.g. no GTK support or the file is too small)

    static ICodeProgress ShowOptionalProgressDialog(ref Gtk.Window wnd, string title, long fileSize, string shortDesc)
    {
        // The threshold is 2 MiB, or 2,097,152 bytes; for example, a 1.5 MB file gets no window
        // and the method returns null, so the load runs without progress reports.
        const long limit = 1 * 1024 * 1024 * 2;

        bool A = fileSize >= limit;

        ICodeProgress ret = null;
        // The window is also skipped when GTK is not supported, so callers must accept a null
        // progress object and a still-null wnd.
        if (A && RuntimeSystem.SupportsGTK())
        {
            // An undecorated, centred popup that stays off the taskbar; the caller owns wnd
            // through the ref and must destroy it.
            wnd = new Gtk.Window(Gtk.WindowType.Toplevel);
            wnd.Resizable = false;
            wnd.Title = string.Empty;
            wnd.BorderWidth = 0;
            wnd.Decorated = false;
            wnd.TypeHint = Gdk.WindowTypeHint.PopupMenu;
            wnd.WindowPosition = WindowPosition.CenterAlways;
            wnd.SkipTaskbarHint = true;

            var lay = new VBox(false, 5);
            lay.BorderWidth = 10;
            wnd.Add(lay);

            var label = new Label();
            label.Text = title;
            lay.Add(label);

            var layout = new Alignment(1.0f, 1.0f, 0.0f, 0.0f);
            lay.PackStart(layout, false, false, 5);

            var pbar = new ProgressBar();
            pbar.Text = string.Empty;
            layout.Add(pbar);

            var dataSizeLabel = new Label();
            dataSizeLabel.Text = string.Empty;
            dataSizeLabel.SetAlignment(0.5f, 0.5f);
            lay.Add(dataSizeLabel);

            // Captured by the progress callback below, so a Cancel click is seen on the next
            // report.
            bool cancel = false;
            var Clb = new Button();
            Clb.Label = "_Cancel";
            Clb.UseUnderline = true;
            Clb.Show();
            Clb.Clicked += (a, b) => {
                cancel = true;
            };
            lay.Add(Clb);

            wnd.ShowAll();
            
            // Processes pending events so the window draws before the load starts and keeps the UI
            // thread busy.
            RuntimeSystem.HandleMessageLoop(false);

            // Each report sets the fraction to input bytes over the file size; for example, 1 MiB
            // read from a 4 MiB file gives 0.25. 3,670,016 output bytes show as "Decoded 3.5 MB".
            // Pumping events here lets the Cancel click run, and the thrown ApplicationException
            // ends the load and reaches the caller's catch.
            ret = new CodeProgressWrapper((inSize, outSize) => {
                pbar.Fraction = (double)inSize / (double)fileSize;
                dataSizeLabel.Text = string.Format("{0} {1:0.0} MB", shortDesc, (double)outSize / (1024.0 * 1024.0));

                RuntimeSystem.HandleMessageLoop(false);

                if (cancel)
                    throw new ApplicationException("Operation was canceled by the user.");
            });
        }

        return ret;
    }


    // File open and save operations

    private void OnOpen(object sender, EventArgs e)
    {
        // Asks for a .qprof file and hands the chosen path to OpenFile; cancelling the dialog does
        // nothing.
        string fileName = null;

        var FilterR = new Gtk.FileFilter() { Name = "Quasar profiler data files (*.qprof)" };
        FilterR.AddPattern("*.qprof");

        if(RedshiftCore.System.ShowOpenFileDialog(Open.Name, new Gtk.FileFilter[] { FilterR }, ".qprof", ref fileName))
            OpenFile(fileName);
    }

    /// <summary>
    /// First looks for an open page that holds the same profiler object or the same file name, then
    /// switches to it. Otherwise it shows a given in-memory profiler directly, or loads the file
    /// from disk and shows it.
    /// </summary>
    public void OpenFile(ProfileIdentifier identifier)
    {
        Gtk.Window Wnd = null;

        // Switch to the page when already loaded
        for (int i = 0; i < notebook.NPages; ++i)
        {
            var CurrentPage = notebook.GetNthPage(i) as ProfilerPage;
            if (CurrentPage == null)
                continue;

            // A page matches on either field, so a profile that is already open gets a single tab.
            if ((identifier.ProfilerSpecified && CurrentPage.Profiler == identifier.profiler) ||
                (identifier.FileNameSpecified && CurrentPage.FileName == identifier.fileName))
            {
                notebook.Page = i;
                Present(true);
                return;
            }
        }

        string fileName = identifier.fileName;

        if (identifier.ProfilerSpecified)
        {
            // The in-memory profiler must be an ExtendedProfiler with at least one program; its
            // first module name is used as the tab title and as the base of a ".qprof" file name.
            var profiler = (ExtendedProfiler)identifier.profiler;
            var moduleName = profiler.Programs.First().module_name;

            OpenProfilerPages(profiler, moduleName, moduleName + ".qprof");
            return;
        }

        try
        {
            RedshiftCore.System.WaitCursor();

            // FileInfo.Length supplies the size for the 2 MiB progress threshold; a missing file
            // throws here, and the general catch reports it.
            var file = new System.IO.FileInfo(fileName);
            var progress = ShowOptionalProgressDialog(ref Wnd, string.Format("Loading {0}...", System.IO.Path.GetFileName(fileName)),
                file.Length, "Decoded");

            var profiler = ExtendedProfiler.Load(fileName, progress);

            // Make sure the source files exist
            var missingFiles_ = new System.Text.StringBuilder();

            // For each program whose source file is missing, it tries to resolve the module by
            // bare file name; a hit rewrites source_filename and module_path in the loaded data,
            // and a miss records the name.
            profiler.Programs.ForEach(p =>
                {
                    if (!System.IO.File.Exists(p.source_filename))
                    {
                        var altFile = RuntimeSystem.ResolveModule(p, System.IO.Path.GetFileName(p.source_filename), false);

                        if (altFile != null)
                        {
                            // Assign new filename
                            p.source_filename = altFile;
                            p.module_path = System.IO.Path.GetDirectoryName(altFile);
                        }
                        else
                        {
                            missingFiles_.Append(System.IO.Path.GetFileName(p.source_filename));
                            // The length is already above zero after the append, so every recorded
                            // name is followed by a newline.
                            if (missingFiles_.Length > 0) missingFiles_.Append("\n");
                        }
                    }
                }
            );

            // Missing sources only produce a message; the pages are still opened afterwards.
            if (missingFiles_.Length > 0)
            {
                RedshiftCore.System.ShowErrorMsg(string.Format("Loading {0}...", System.IO.Path.GetFileName(fileName)), string.Format(
                    Catalog.GetString("Some modules could not be found on disk:\n\n{0}\n\nNote: it may help to change the current directory first."), missingFiles_.ToString()));
            }

            // Finally, display the profiler widget
            OpenProfilerPages(profiler, System.IO.Path.GetFileName(fileName), fileName);
        }
        catch (AltSerialize.AltSerializeException exc)
        {
            // A serializer exception means the file could not be decoded, so this message adds a
            // format hint; any other error, including a user cancel, goes to the general handler.
            RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile opening \"{0}\"."), System.IO.Path.GetFileName(fileName)),
                                             "The file format is not recognized or possibly generated using an older version of Redshift!\n\nDescription for the cassowarry: " + exc.Message);
        }
        catch (Exception exc)
        {
            RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile opening \"{0}\"!"), System.IO.Path.GetFileName(fileName)), exc.Message);
        }
        finally
        {
            // Runs on success, error and cancel alike, so the progress window never outlives the
            // load and the cursor is always restored.
            if (Wnd != null)
                Wnd.Destroy();

            RedshiftCore.System.DefaultCursor();
        }
    }

    /// <summary>
    /// Loads or takes each profile, requires them all to be of one type, and shows them side by
    /// side in one comparison page. With no identifiers, the profiles[0] access throws and the
    /// general catch reports it.
    /// </summary>
    public void CompareFiles(params ProfileIdentifier[] fileNames)
    {
        // One Wnd is shared across the loop. An earlier progress window is destroyed before the
        // next file is loaded, and the last one is destroyed in finally.
        Gtk.Window Wnd = null;

        // Holds the entry now being loaded, so error messages name the file that failed.
        string current = string.Empty;
        var profiles = new ProfilerBase[fileNames.Length];
        try
        {
            RedshiftCore.System.WaitCursor();

            for (int index = 0; index < fileNames.Length; ++index)
            {
                current = fileNames[index].fileName;
                // An entry with a file name is loaded from disk; otherwise its in-memory profiler
                // is used as given.
                if (current != null)
                {
                    var file = new System.IO.FileInfo(current);
                    // Only one progress window is kept; the previous one is closed before the next
                    // file gets its own.
                    if (Wnd != null)
                    {
                        Wnd.Destroy();
                        Wnd = null;
                    }
                    var progress = ShowOptionalProgressDialog(ref Wnd, string.Format("Loading {0}...", System.IO.Path.GetFileName(current)),
                        file.Length, "Decoded");

                    // Lower-casing lets ".QPROF" match; any extension other than .qprof or .qacc
                    // aborts the whole comparison.
                    var fileExt = System.IO.Path.GetExtension(current).ToLower();
                    switch(fileExt)
                    {
                    case ".qprof":
                        profiles[index] = ExtendedProfiler.Load(current, progress);
                        break;
                    case ".qacc":
                        profiles[index] = AccuracyProfiler.Load(current, progress);
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Invalid file extension: {0}!", fileExt));
                    }
                }
                else
                {
                    profiles[index] = fileNames[index].profiler;
                }
            }

            // For example, mixing one .qprof and one .qacc file throws here, and no page is added.
            if (profiles.Any(p => p.GetType() != profiles[0].GetType()))
                throw new InvalidOperationException("Comparison not possible: all profiler input files must be of the same file type!");

            var mainTab = new ProfilerPage();

            // The first profile's type chooses the widget; after the check above, OfType keeps
            // every entry.
            if (profiles[0] is ExtendedProfiler)
            {
                var profilerWidget = new Widgets.ProfilerComparisonWidget();
                profilerWidget.Initialize(
                    profiles.OfType<ExtendedProfiler>().ToArray()
                );
    
                mainTab.Child = profilerWidget;
            }
            else
            {
                var profilerWidget = new Widgets.ProfilerAccuracyComparisonWidget();
                profilerWidget.Initialize(
                    profiles.OfType<AccuracyProfiler>().ToArray()
                );
    
                mainTab.Child = profilerWidget;
            }
            
            mainTab.Show();

            // Adds the comparison as a page under a fixed title.
            AddPage(mainTab, "Profiler comparison");
        }
        catch (AltSerialize.AltSerializeException exc)
        {
            RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile opening \"{0}\"."), System.IO.Path.GetFileName(current)),
                                             "The file format is not recognized or possibly generated using an older version of Redshift!\n\nDescription for the cassowarry: " + exc.Message);
        }
        catch (Exception exc)
        {
            RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile opening \"{0}\"!"), System.IO.Path.GetFileName(current)), exc.Message);
        }
        finally
        {
            if (Wnd != null)
                Wnd.Destroy();

            RedshiftCore.System.DefaultCursor();
        }
    }

    /// <summary>
    /// Saves the current page's profiler as .qprof, with errors shown in a message box.
    /// </summary>
    private void OnSave(object sender, EventArgs e)
    {
        string fileName = null;

        var FilterR = new Gtk.FileFilter() { Name = "Quasar profiler data files (*.qprof)" };
        FilterR.AddPattern("*.qprof");

        if (RedshiftCore.System.ShowSaveFileDialog(Save.Name, new Gtk.FileFilter[] {
            FilterR
            }, ".qprof", ref fileName))
        {
            Gtk.Window Wnd = null;
            try
            {
                // Save gets a factory rather than a progress object, so the window is created once
                // the encoded size is known. The lambda captures Wnd, so a window it creates is
                // visible to the finally block. With no current page, the call throws and the
                // catch reports it.
                CurrentPage.Profiler.Save(fileName,
                    size => ShowOptionalProgressDialog(ref Wnd, string.Format("Saving {0}...", System.IO.Path.GetFileName(fileName)), size, "Encoded")
                );
            }
            catch (Exception exc)
            {
                RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"),
                                                 System.IO.Path.GetFileName(fileName)), exc.Message);
            } 
            finally
            {
                if(Wnd != null)
                    Wnd.Destroy();
            }
        }
    }

    /// <summary>
    /// Exports the current page as PDF, with any exception shown as a message box.
    /// </summary>
    private void OnExportPdf(object sender, EventArgs e)
    {
        string fileName = null;

        var FilterR = new Gtk.FileFilter() { Name = "PDF files (*.pdf)" };
        FilterR.AddPattern("*.pdf");

        if (RedshiftCore.System.ShowSaveFileDialog(ExportPdf.Name, new Gtk.FileFilter[] { FilterR }, ".pdf", ref fileName))
        {
            try
            {
                CurrentPage.ExportPdf(fileName);
            }
            catch (Exception exc)
            {
                RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile exporting PDF \"{0}\"!"),
                                                 System.IO.Path.GetFileName(fileName)), exc.Message);
            }
        }
    }

    /// <summary>
    /// Exports the current page's table as CSV, with any exception shown as a message box.
    /// </summary>
    private void OnExportTable(object sender, EventArgs e)
    {
        string fileName = null;

        var FilterR = new Gtk.FileFilter() { Name = "Comma separated value files (*.csv)" };
        FilterR.AddPattern("*.csv");

        if (RedshiftCore.System.ShowSaveFileDialog(ExportTable.Name, new Gtk.FileFilter[] { FilterR }, ".csv", ref fileName))
        {
            try
            {
                CurrentPage.ExportTable(fileName);
            }
            catch (Exception exc)
            {
                RedshiftCore.System.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile exporting CSV \"{0}\"!"),
                                                 System.IO.Path.GetFileName(fileName)), exc.Message);
            }
        }
    }


    // Code (static code below)

    #region Code

    private static void GetCmdDescription(System.Text.StringBuilder sb, GPUCommandTypes commandType, string kernelName, string moduleName,
                                          ExtendedProfiler.MemTransferTypes memTransferType, long memTransferBytes,
                                          bool shortVersion, bool showKernelName)
    {
        // The low byte of commandType picks the command kind, and bit 0x100 marks it asynchronous.
        // For example, a kernel launch with that bit set writes "kernel_lnch_async\n" and, when
        // showKernelName is true, "name [module]". The short version writes only the kernel name,
        // with no newline.
        switch((GPUCommandTypes)((int)commandType & 0xFF))
        {
        case GPUCommandTypes.KernelLaunch:
            {
                if (shortVersion)
                {
                    sb.Append(kernelName);
                    break;
                }

                sb.Append(((int)commandType & 0x100) == 0 ? "kernel_lnch_sync\n"
                                                          : "kernel_lnch_async\n");
                
                if (showKernelName) // Add the name of the underlying kernel name
                {
                    sb.Append(kernelName);
                    sb.Append(" [");
                    sb.Append(moduleName);
                    sb.Append("]");
                }

                break;
            }
        case GPUCommandTypes.DeviceFunctionCall:
            {
                if (shortVersion)
                {
                    sb.Append(kernelName);
                    break;
                }

                sb.Append(((int)commandType & 0x100) == 0 ? "device_func_call_sync\n"
                                                          : "device_func_call_async\n");

                if (showKernelName) // Add the name of the underlying kernel name
                {
                    sb.Append(kernelName);
                    sb.Append(" [");
                    sb.Append(moduleName);
                    sb.Append("]");
                }

                break;
            }

        // The three transfer directions share this case; the sync/async suffix comes only from
        // bit 0x100.
        case GPUCommandTypes.MemoryTransferDeviceToHost:
        // Transfers ignore shortVersion and moduleName; the text comes out as "memtransfer <type>
        // sync (name)\n".
        case GPUCommandTypes.MemoryTransferHostToDevice:
        case GPUCommandTypes.MemoryTransferDeviceToDevice:
            {
                sb.Append("memtransfer ");
                sb.Append(memTransferType.GetDescription());

                sb.Append(((int)commandType & 0x100) == 0 ? " sync" : " async");

                sb.Append(" (");
                sb.Append(kernelName);
                sb.Append(")\n");
                break;
            }

        // Writes the name on its own line.
        case GPUCommandTypes.DeviceSynchronization:
            {
                sb.AppendFormat("{0}\n", kernelName);
                break;
            }
        // Writes "sync_event(name)\n", or only "sync_event\n" when the name is null or empty.
        case GPUCommandTypes.Sync:
            {
                sb.Append("sync_event");

                if (!string.IsNullOrEmpty(kernelName))
                    sb.AppendFormat("({0})", kernelName);

                sb.Append("\n");
                break;
            }
        // Writes "zero_mem" with no trailing newline.
        case GPUCommandTypes.ZeroMemory:
            {
                sb.Append("zero_mem");
                break;
            }
        // API and function calls write "name (module)" in both versions, with no newline.
        case GPUCommandTypes.APICall:
        case GPUCommandTypes.FunctionCall:
        {
            sb.Append(kernelName);

            sb.Append(" (");
            sb.Append(moduleName);
            sb.Append(")");

            break;
        }
        default:
            {
                // Unknown kinds fall back to the enum name of the low byte, followed by a line
                // break.
                sb.AppendLine(((GPUCommandTypes)((int)commandType & 0xFF)).ToString());
                break;
            }
        }
    }


    /// <summary>
    /// Converts the container-relative cursor to screen coordinates; for example, a cursor at
    /// (10,20) with the window origin at (300,200) gives (310,220). It creates one tooltip per
    /// container or moves the existing one, and returns null if the container's tooltip is of
    /// another type.
    /// </summary>
    static ProfilerEventTooltipWindow SetupTooltipWindow(Gtk.Widget container, Gdk.Point cursorPos)
    {
        ProfilerEventTooltipWindow wnd;

        int originX, originY;
        container.GdkWindow.GetOrigin(out originX, out originY);
        cursorPos = new Gdk.Point(cursorPos.X + originX, cursorPos.Y + originY);

        if (container.TooltipWindow == null)
        {
            container.TooltipWindow = wnd = new ProfilerEventTooltipWindow();
            // timeOut stays true while the window is set up and shown, so the leave handler, which
            // checks it, cannot destroy the window halfway through creation.
            wnd.timeOut = true;
            wnd.Move(cursorPos.X, cursorPos.Y);
            wnd.ParentWindow = container.GdkWindow;
            wnd.Events |= Gdk.EventMask.ButtonPressMask;

            wnd.ButtonPressEvent += (a, b) =>
            {
                wnd.Destroy();
            };

            // Destroying the window by any route removes the three hookups and clears
            // TooltipWindow, so the next call builds a fresh window.
            wnd.Destroyed += (a, b) => {
                container.Unmapped -= TooltipWindowContainer_Unmapped;
                container.FocusOutEvent -= TooltipWindowContainer_FocusOutEvent;
                wnd.LeaveNotifyEvent -= TooltipWindowContainer_LeaveNotifyEvent;
                container.TooltipWindow = null;
            };

            wnd.ShowAll();

            container.Unmapped += TooltipWindowContainer_Unmapped;
            container.FocusOutEvent += TooltipWindowContainer_FocusOutEvent;
            wnd.LeaveNotifyEvent += TooltipWindowContainer_LeaveNotifyEvent;

            wnd.timeOut = false;
        }
        else
        {
            wnd = container.TooltipWindow as ProfilerEventTooltipWindow;
            if (wnd != null)
            {
                wnd.Move(cursorPos.X, cursorPos.Y);
                wnd.ShowAll();
            }
        }

        return wnd;
    }

    /// <summary>
    /// ConnectBefore makes this handler run before the default handlers for the event.
    /// </summary>
    [GLib.ConnectBefore]
    static void TooltipWindowContainer_LeaveNotifyEvent(object o, Gtk.LeaveNotifyEventArgs args)
    {
        // Reacts only when the pointer leaves into a subwindow that is not a tooltip; the sender
        // is the tooltip window itself, or a widget whose tooltip window is used instead.
        if (args.Event.Type == Gdk.EventType.LeaveNotify && args.Event.Subwindow != null && args.Event.Subwindow.TypeHint != WindowTypeHint.Tooltip)
        {
            var wnd = o as ProfilerEventTooltipWindow ?? ((Widget)o).TooltipWindow as ProfilerEventTooltipWindow;
            if (wnd != null && wnd.GdkWindow != null && !wnd.timeOut)
            {
                // Check that the mouse is still inside the window area - it might be a child window that has the pointer instead
                int originX, originY;
                wnd.GdkWindow.GetOrigin(out originX, out originY);
                int bx = (int)args.Event.XRoot - originX;
                int by = (int)args.Event.YRoot - originY;

                // The 2-pixel margin keeps the window when the pointer sits on or near its edge;
                // for a window 200 pixels wide, bx from -2 to 201 counts as inside.
                if (bx >= -2 && bx < wnd.Allocation.Width + 2 && by >= -2 && by < wnd.Allocation.Height + 2)
                    return;
                
                wnd.Destroy();
            }
        }
    }

    /// <summary>
    /// Losing focus closes the tooltip the same way unmapping does.
    /// </summary>
    [GLib.ConnectBefore]
    static void TooltipWindowContainer_FocusOutEvent(object o, Gtk.FocusOutEventArgs args)
    {
        TooltipWindowContainer_Unmapped(o, EventArgs.Empty);
    }


    /// <summary>
    /// Destroys the container's tooltip, if any, and clears the reference; the Destroyed handler
    /// also clears it and removes the hookups.
    /// </summary>
    static void TooltipWindowContainer_Unmapped(object o, EventArgs e)
    {
        var parent = (Widget)o;
        var wnd = parent.TooltipWindow as ProfilerEventTooltipWindow;
        if (wnd != null)
        {
            wnd.Destroy();
            parent.TooltipWindow = null;
        }
    }

    #endregion

    #region Redshift callback registration functions

    /// <summary>
    /// Subscribes the pad to the debugger's profile begin, profile end and state-change events;
    /// Initialize calls it once, and the matching UnregisterHandlers runs when the content is
    /// destroyed.
    /// </summary>
    void RegisterHandlers()
    {
        RedshiftCore.Debugger.OnBeginProfile    += Debugger_OnBeginProfile;
        RedshiftCore.Debugger.OnEndProfile      += Debugger_OnEndProfile;
        RedshiftCore.Debugger.OnStateChanged    += Debugger_OnStateChanged;
    }

    #endregion
}

}
