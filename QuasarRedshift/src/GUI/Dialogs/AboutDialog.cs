/*
 * Builds the modal About window from a scrolling picture strip, a separator image and a notebook
 * of five tabs. The tabs cover the product version, runtime version output, the product license,
 * third-party licenses and loaded modules. Each tab is a nested VBox subclass that fills itself in
 * its constructor from resources, settings, reflection or the process module list. The first tab
 * raises an event when its license text is clicked, and the dialog answers by switching the
 * notebook to the product-license page. Callers use Run, which after the dialog returns also
 * removes the scroll box's GLib timer source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Gdk;
using Gtk;
using Mono.Unix;
using Mono.Unix.Native;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Dialogs
{
    class AboutDialog : Dialog
    {
        /// <summary>
        /// Kept as a field so Run can remove its timer once the dialog has returned.
        /// </summary>
        private ScrollBox aboutPictureScrollBox;
        private Pixbuf imageSep;
  
        /// <summary>
        /// Parents the dialog on the main window and destroys it along with that parent; the title
        /// is set afterwards through the translation catalog.
        /// </summary>
        public AboutDialog() : base(string.Empty, RedshiftCore.MainWindow.Window, DialogFlags.DestroyWithParent)
        {
            Title = Catalog.GetString("About Quasar Redshift");
            TransientFor = RedshiftCore.MainWindow;
            AllowGrow = true;
            HasSeparator = false;
            Icon = RedshiftCore.Resources.GetIcon("Redshift.png");
            base.VBox.BorderWidth = 0;

            aboutPictureScrollBox = new ScrollBox();
            VBox.PackStart(aboutPictureScrollBox, false, false, 0);

            imageSep = RedshiftCore.Resources.GetIcon("About.ImageSep.png");
            VBox.PackStart(new Gtk.Image(imageSep), false, false, 0);

            // The wait cursor is shown while the tab pages read resources, reflection data and
            // process modules; the finally block restores the default cursor even if one of these
            // constructors throws.
            try
            {
                RedshiftCore.System.WaitCursor();

                AboutRedshiftTabPage redshiftinformation = new AboutRedshiftTabPage();
                QuasarVersionInformationTabPage quasarinformation = new QuasarVersionInformationTabPage();
                ModuleInformationTabPage moduleinformation = new ModuleInformationTabPage();
                QuasarProductLicenseTabPage quasarProductLicense = new QuasarProductLicenseTabPage();
                Quasar3rdPartyLicensesTabPage quasar3rdPartyLicenses = new Quasar3rdPartyLicensesTabPage();

                Notebook notebook = new Notebook();
                notebook.BorderWidth = 6;

                // The order of the AppendPage calls fixes the page indices: 0 version, 1 runtime
                // output, 2 product license, 3 third-party licenses, 4 modules.
                notebook.AppendPage(redshiftinformation, new Label(Title));
                notebook.AppendPage(quasarinformation, new Label(Catalog.GetString("About Quasar")));
                notebook.AppendPage(quasarProductLicense, new Label(Catalog.GetString("Product License")));
                notebook.AppendPage(quasar3rdPartyLicenses, new Label(Catalog.GetString("Software licenses")));
                notebook.AppendPage(moduleinformation, new Label(Catalog.GetString("Module version Info")));

                // Depends on that order: index 2 is the Product License tab, so clicking the
                // license text in the first tab jumps there.
                redshiftinformation.OnShowProductLicense += (a, b) => notebook.Page = 2;

                VBox.PackStart(notebook, true, true, 4);

                this.AddButton(Stock.Close, ResponseType.Close);
                ShowAll();
            }
            finally
            {
                RedshiftCore.System.DefaultCursor();
            }
        }

        /// <summary>
        /// Hides Dialog.Run so callers get the same response code while the scroll box's timer
        /// source is removed after the dialog's loop ends; calling the base Run directly would skip
        /// that removal.
        /// </summary>
        public new int Run()
        {
            int result = base.Run();
            GLib.Source.Remove(aboutPictureScrollBox.TimerHandle);
            return result;
        }

        private class AboutRedshiftTabPage : VBox 
        {  
            /// <summary>
            /// Raised when the license block is clicked; the dialog subscribes to it to switch
            /// tabs.
            /// </summary>
            public event EventHandler OnShowProductLicense; 

            public AboutRedshiftTabPage()
            {
                var versionLabel = new Label();
                // The build date is followed by a git marker only when IsGitVersion is true,
                // otherwise by an empty string.
                versionLabel.Markup = string.Format("<b>{0}</b>\n    {1}   Build date: {2} {3}", 
                    Catalog.GetString("Version"),
                    RedshiftCore.System.GetRedshiftVersionString(),
                    RuntimeSystem.GetBuildDate(),
                    RedshiftCore.System.IsGitVersion() ? " (git version)" : string.Empty);

                var versionTable = new HBox();
                versionTable.PackStart(versionLabel, false, false, 5);
                PackStart(versionTable, false, true, 0);

                var platform = new Label();
                platform.Markup = string.Format("<b>{0}</b>\n    {1}", Catalog.GetString("Platform"), GetPlatformName());

                var platformTable = new HBox();
                platformTable.PackStart(platform, false, false, 5);
                PackStart(platformTable, false, true, 5);

                string licenseKey = RedshiftCore.System.QueryLicenseKey();
                // A Label has no window of its own and cannot receive button presses, so it is
                // wrapped in an EventBox with ButtonPressMask enabled; the white background is set
                // on that box.
                var licenseRef = new EventBox();
                licenseRef.Events |= EventMask.ButtonPressMask;
                licenseRef.ModifyBg(StateType.Normal, new Gdk.Color(0xFF, 0xFF, 0xFF));
                // Any button press on the box, not only a left click, raises the event; with no
                // subscriber nothing happens.
                licenseRef.ButtonPressEvent += (a, b) =>
                {
                    if (OnShowProductLicense != null)
                        OnShowProductLicense(this, EventArgs.Empty);
                };

                var license = new Label();
                // The second line is styled as a blue underlined link; an empty or null license
                // key shows an italic placeholder instead.
                license.Markup = string.Format(
                    "<b>{0}</b>\n    {1}\n    Licensed to user email: {2}\n    License key: {3}",
                    Catalog.GetString("License"),
                    Catalog.GetString("<u><span foreground=\"blue\">Westbrook QUASAR® license</span></u>"),
                    RedshiftCore.Settings["LICENSE_USER_EMAIL"],
                    string.IsNullOrEmpty(licenseKey) ? Catalog.GetString("<i>no license key obtained</i>") : licenseKey);
                license.Show();

                licenseRef.Add(license);

                var licenseTable = new HBox();
                licenseTable.PackStart(licenseRef, false, false, 5);
                PackStart(licenseTable, false, true, 5);

                var copyrightLabel = new Label();
                // The end year is the current year at the moment the dialog is built.
                copyrightLabel.Markup = string.Format(
                    "© 2012-{0} Westbrook Institute",
                    DateTime.Now.Year);

                var copyrightTable = new HBox();
                copyrightTable.PackStart(copyrightLabel, false, false, 5);
                PackStart(copyrightTable, false, true, 5);
                
                ShowAll();
            }

            /// <summary>
            /// On Unix and macOS the name comes from uname, as sysname followed by release; on any
            /// other platform it is the .NET OS version string.
            /// </summary>
            private string GetPlatformName()
            {
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix ||
                    RuntimeSystem.Platform == RuntimeSystem.Platforms.MacOS)
                {
                    Utsname name;
                    Syscall.uname(out name);
                    return string.Format("{0} {1}", name.sysname, name.release);
                }
                else
                {
                    return Environment.OSVersion.VersionString;
                }
            }
        }


        /// <summary>
        /// Module tab: a tree with two top-level rows, managed assemblies and native process
        /// modules, each child row holding name, version and full path in three string columns.
        /// </summary>
        private class ModuleInformationTabPage : VBox 
        {
            private TreeStore data;
            /// <summary>
            /// One text renderer is shared by all three columns and destroyed in OnDestroyed.
            /// </summary>
            private CellRenderer cellRenderer = new CellRendererText();

            public ModuleInformationTabPage()
            {
                TreeView treeView = new TreeView();
                var titleColumn = new TreeViewColumn(Catalog.GetString("Title"), cellRenderer, "text", 0);
                titleColumn.FixedWidth = 200;
                titleColumn.Sizing = TreeViewColumnSizing.Fixed;
                titleColumn.Resizable = true;
                treeView.AppendColumn(titleColumn);

                TreeViewColumn col2 = new TreeViewColumn(Catalog.GetString("Version"), cellRenderer, "text", 1);
                treeView.AppendColumn(col2);

                TreeViewColumn col3 = new TreeViewColumn(Catalog.GetString("Path"), cellRenderer, "text", 2);
                treeView.AppendColumn(col3);
                treeView.RulesHint = true;

                data = new TreeStore(typeof(string), typeof(string), typeof(string));
                treeView.Model = data;


                ScrolledWindow viewport = new ScrolledWindow();
                viewport.Add(treeView);
                viewport.ShadowType = ShadowType.In;
                viewport.HeightRequest = 160;
                BorderWidth = 6;
                PackStart(viewport, true, true, 0);

                // Parent rows fill only column 0; their version and path cells stay empty.
                TreeIter managedModuleParent = data.AppendValues("Managed modules");
                
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Dynamic assemblies have no file, so their Location is empty and GetFullPath
                    // would throw on it; they are skipped.
                    if (assembly.IsDynamic)
                        continue;

                    AssemblyName moduleName = assembly.GetName();

                    data.AppendValues(managedModuleParent, moduleName.Name, moduleName.Version.ToString(),
                                      System.IO.Path.GetFullPath(assembly.Location));

                }

                TreeIter nativeModuleParent = data.AppendValues("Native modules");
                
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (FilterModule(module))
                        continue;
                        
                    // FileVersion can be null for modules without version resources, so it falls
                    // back to an empty string.
                    data.AppendValues(nativeModuleParent, module.ModuleName, module.FileVersionInfo.FileVersion ?? string.Empty,
                                      System.IO.Path.GetFullPath(module.FileName));
                }

                // Sorting on column 0 orders both the parent rows and each parent's children by
                // name; "Managed modules" sorts before "Native modules", so the managed group
                // stays on top.
                data.SetSortColumnId(0, SortType.Ascending);
                treeView.ExpandAll();
            }

            /// <summary>
            /// Matches the exact file name, so only a file named mono-sgen with no extension is
            /// filtered, and only when running on Mono.
            /// </summary>
            private static bool FilterModule(ProcessModule module)
            {
                // do not show the monogcsgen library; this has no use anyway 
                // and will cause confusion to the users.
                return RuntimeSystem.IsMono() && System.IO.Path.GetFileName(module.FileName) == "mono-sgen";
            }

            /// <summary>
            /// Releases the shared renderer and the tree store before the base handler runs;
            /// setting each to null keeps a repeated call from destroying them twice.
            /// </summary>
            protected override void OnDestroyed()
            {
                if (cellRenderer != null)
                {
                    cellRenderer.Destroy();
                    cellRenderer = null;
                  
                }
                if (data != null)
                {
                    data.Dispose();
                    data = null;
                }
 	            base.OnDestroyed();
            }

        }

        /// <summary>
        /// Runtime tab: captures what RuntimeSystem.PrintVersionInfo writes and shows it read-only
        /// in a fixed-width font, so column-aligned output stays aligned.
        /// </summary>
        private class QuasarVersionInformationTabPage : VBox 
        {
            private ScrolledWindow scrolledWindow;
            private TextView textView;

            public QuasarVersionInformationTabPage()
            {
                scrolledWindow = new ScrolledWindow();
                scrolledWindow.HscrollbarPolicy = PolicyType.Automatic;
                scrolledWindow.VscrollbarPolicy = PolicyType.Automatic;
                
                textView = new TextView();
                textView.Editable = false;
                textView.ModifyFont(Pango.FontDescription.FromString("Courier New"));
                
                scrolledWindow.Add(textView);
                textView.Show();

                PackStart(scrolledWindow, true, true, 0);
                scrolledWindow.Show();
                
                // Output is collected into this builder through a StringWriter that temporarily
                // replaces Console.Out.
                StringBuilder writer = new StringBuilder();

                System.IO.TextWriter oldOutput = Console.Out;
                var textWriter = new System.IO.StringWriter(writer);

                // The value read from CoreLibrary.StdOut here is written back to thread-pool slot
                // 6 in the finally block, after slot 6 has held the capturing writer during
                // printing.
                System.IO.TextWriter previous = Quasar.Computations.CoreLibrary.StdOut;
                try
                {
                    RuntimeSystem.SetThreadPoolObj<System.IO.TextWriter>(6, textWriter);

                    Console.SetOut(textWriter);
                    RuntimeSystem.PrintVersionInfo(true);
                }
                finally
                {
                    // Both redirections are undone even if printing throws, so later console
                    // output goes back to the previous writer.
                    RuntimeSystem.SetThreadPoolObj<System.IO.TextWriter>(6, previous);
                    Console.SetOut(oldOutput);
                }

                // The captured text is appended at the end of the empty buffer once the finally
                // block has restored the writers.
                var iter = textView.Buffer.EndIter;
                textView.Buffer.Insert(ref iter, writer.ToString());
            }
        }

        /// <summary>
        /// Product license tab: the embedded license resource is assigned as Pango markup to a
        /// wrapping label, so the resource text has to parse as Pango markup.
        /// </summary>
        private class QuasarProductLicenseTabPage : VBox 
        {
            private Label textView = new Label();
            private ScrolledWindow scrolledWindow = new ScrolledWindow();

            public QuasarProductLicenseTabPage()
            {
                scrolledWindow.VscrollbarPolicy = PolicyType.Always;
                scrolledWindow.HscrollbarPolicy = PolicyType.Never;

                Add(scrolledWindow);
                // A Label cannot scroll by itself, so AddWithViewport wraps it in a viewport
                // inside the scrolled window.
                scrolledWindow.AddWithViewport(textView);

                // Word wrapping, together with no horizontal scrollbar, makes the text reflow to
                // the tab's width instead of growing sideways.
                textView.Wrap = true;
                textView.LineWrap = true;
                textView.LineWrapMode = Pango.WrapMode.Word;

                textView.Markup = RedshiftCore.Resources.GetText("Quasar.Redshift.Resources.ProductLicense.txt");
            }
        }

        /// <summary>
        /// Third-party licenses tab: the embedded HTML table is parsed as XML and shown with one
        /// row per tr element, and activating a cell that holds a link opens that link.
        /// </summary>
        private class Quasar3rdPartyLicensesTabPage : VBox 
        {
            private NodeView table;
            private ScrolledWindow scrolledWindow = new ScrolledWindow();

            public Quasar3rdPartyLicensesTabPage()
            {
                var xml = new XmlDocument();
                // LoadXml requires the resource to be well-formed XML, and its first child node is
                // treated as the table element whose tr children become rows.
                xml.LoadXml(RedshiftCore.Resources.GetText("Quasar.Redshift.Resources.Licenses.html"));

                table = CreateTable(xml.FirstChild);

                table.RowActivated += Table_RowActivated;

                Add(scrolledWindow);
                scrolledWindow.Add(table);
                
                scrolledWindow.VscrollbarPolicy = PolicyType.Always;
                scrolledWindow.HscrollbarPolicy = PolicyType.Always;
            }

            /// <summary>
            /// Finds which column was activated, reads that cell's raw HTML and opens the href of
            /// an a element directly under the cell content; a cell without such a link does
            /// nothing. Failures from Process.Start are shown to the user in an error message
            /// instead of propagating.
            /// </summary>
            void Table_RowActivated(object o, RowActivatedArgs args)
            {
                TreeIter iter;
                int index = Array.IndexOf(table.Columns, args.Column);
                if (table.Model.GetIter(out iter, args.Path))
                {
                    string text = (string)table.Model.GetValue(iter, index);

                    var doc = new XmlDocument();
                    // Wrapping the text in a root element lets a cell with plain text or several
                    // sibling nodes parse as one document; the path root/a finds only a top-level
                    // link.
                    doc.LoadXml("<root>" + text + "</root>");
                    var node = doc.SelectSingleNode("root/a");
                    if (node != null)
                    {
                        string href = node.Attributes["href"].Value;
                        try
                        {
                            Process.Start(href);
                        }
                        catch (Exception ex)
                        {
                            RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Licenses"), ex.Message);
                        }
                    }
                }               
            }


            /// <summary>
            /// The column count comes from the td cells of the first row, so three cells give a
            /// ListStore of three string columns; every row is then copied into an array of that
            /// length.
            /// </summary>
            private static NodeView CreateTable(XmlNode table)
            {
                var grid = new NodeView();

                int columns = table.SelectNodes("tr[1]/td").Count;

                grid.EnableGridLines = TreeViewGridLines.Both;
                grid.EnableTreeLines = true;
                grid.Model = new ListStore(Enumerable.Repeat(typeof(string), columns).ToArray());

                string[] titles = new string[] { 
                    "Library", "Description", "License"
                };

                for (int i = 0; i < columns; i++)
                {
                    // A for loop shares one loop variable across every closure it creates, so each
                    // column's cell function captures its own copy instead of the final value of
                    // i.
                    int columnIndex = i;
                    var gridColumn = GtkExtensions.NewColumn(titles[i], 120);
                    var renderer = new CellRendererText();
                    renderer.Ellipsize = Pango.EllipsizeMode.End;

                    gridColumn.PackStart(renderer, expand: true);
                    // Cells store raw HTML; the renderer converts it to Pango markup each time the
                    // cell is drawn, and a null cell renders as empty.
                    gridColumn.SetCellDataFunc(renderer, (TreeViewColumn column, CellRenderer cell, TreeModel model, TreeIter iter) =>
                        {
                            var value = (string)model.GetValue(iter, columnIndex);
                            if (value == null) renderer.Markup = string.Empty;
                            else renderer.Markup = HtmlToPango(value);
                        });
                    grid.AppendColumn(gridColumn);
                }

                foreach (XmlNode row in table.SelectNodes("tr"))
                {
                    // A row with fewer td cells than the first row leaves the remaining entries
                    // null; two cells in a three-column table leave index 2 null, which renders
                    // empty.
                    string[] values = new string[columns];

                    var items = row.SelectNodes("td");
                    for (int i = 0; i < items.Count; i++)
                    {
                        values[i] = items[i].InnerXml;
                    }

                    ((ListStore)grid.Model).AppendValues(values);
                }

                return grid;
            }

            /// <summary>
            /// Turns a cell's HTML into Pango markup by walking the parsed nodes: each a element
            /// becomes blue underlined text, other elements are dropped but their contents kept,
            /// and text nodes are copied. For example, "MIT, see &lt;a
            /// href=\"x\"&gt;site&lt;/a&gt;" becomes "MIT, see &lt;u&gt;&lt;span
            /// color=\"blue\"&gt;site&lt;/span&gt;&lt;/u&gt;".
            /// </summary>
            private static string HtmlToPango(string text)
            {
                StringBuilder builder = new StringBuilder();

                var doc = new XmlDocument();
                doc.LoadXml("<root>" + text + "</root>");

                // Declared null first so that the lambda can call itself through the variable.
                Action<XmlNodeList> recursiveFormatter = null;
                recursiveFormatter = (children) =>
                {
                    foreach (XmlNode child in children)
                    {
                        switch (child.Name)
                        {
                            case "a":
                                builder.Append("<u><span color=\"blue\">");
                                recursiveFormatter(child.ChildNodes);
                                builder.Append("</span></u>");
                                break;
                            default:
                                // Element nodes have a null Value, so this appends nothing for
                                // tags and only adds the content of text nodes.
                                builder.Append(child.Value);
                                recursiveFormatter(child.ChildNodes);
                                break;
                        }
                    }
                };
                recursiveFormatter(doc.ChildNodes);

                return builder.ToString();
            }

        }


    }
}
