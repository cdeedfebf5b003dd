/*
 * Shows a dockable tree of files and folders. The first top-level row gathers the documents open
 * in the workspace, and the later top-level rows are folders whose paths are also kept in
 * mainDirectories. Every row holds a FileNode. A folder is loaded two levels deep when added and
 * one more level whenever a row is expanded. A file appears only when the first enabled FileFilter
 * in the ordered fileFilters list matches it, and that filter also sets its icon. Initialize must
 * run first: it registers the icons, builds the columns, menus and drag source, and wires the
 * pad's actions and workspace events to the handlers below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;

using Gtk;
using Mono.Unix;

using MonoDevelop.Components.Docking;

using Quasar.Runtime.GUI;
using Quasar.Runtime.GUI.Widgets;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Actions;

using QuickFont;
using Quasar.Computations;
using Quasar.Computations.Runtime;

namespace Quasar.Redshift.GUI
{
	public class DirectoryBrowserPad : IDockPad
	{
#pragma warning disable 108,114
		/// <summary>
		/// One tree row. The four TreeNodeValue fields feed columns 0 to 3, and the other fields
		/// keep the raw values and the path used by every file operation. fullPath is rewritten in
		/// place when the row or one of its ancestors is renamed.
		/// </summary>
		[TreeNode(ListOnly=true)]
		public class FileNode: TreeNode {
			[TreeNodeValue (Column=0)]
			public string icon;

			[TreeNodeValue (Column=1)]
			public string fileName;
			
			[TreeNodeValue (Column=2)]
			public string timeModifiedString;

			[TreeNodeValue (Column=3)]
			public string fileSizeString;

			public string fullPath;
			public bool isFile;
			public DateTime timeModified;
			public long fileSize;

			/// <summary>
			/// A directory row gets the stock folder icon whatever icon is passed, an empty time
			/// string, the current time and no size text. The open-documents root is built as such
			/// a directory, with its label as fullPath.
			/// </summary>
			public FileNode (string fullPath, bool isFile, string icon = null)
			{
				this.isFile = isFile;
				this.fullPath = fullPath;

				if (isFile) {
					var info = new FileInfo (fullPath);
					fileName = Path.GetFileName (fullPath);
					timeModified = info.LastWriteTime;
					timeModifiedString = timeModified.ToString ();
					// info.Length throws when the path no longer exists, so file rows can only be
					// built for files present on disk.
					fileSize = info.Length;
					fileSizeString = Quasar.Runtime.GUI.Misc.FormatBytes (fileSize);
					this.icon = icon;
				}
				else {
					fileName = Path.GetFileName (fullPath);
					timeModifiedString = String.Empty;
					timeModified = DateTime.Now;
					this.icon = Stock.Directory;
				}
			}
		}

		/// <summary>
		/// Groups extension patterns under a menu name, together with the icon their files show and
		/// the Editors value that OpenDocument_Activated uses to open them. enabled is flipped by
		/// the filter menu.
		/// </summary>
		class FileFilter {
			public HashSet<String> extensions;
			public String name;
			public String icon;
			public bool enabled;
			public Editors editor;

			public FileFilter () {}

			/// <summary>
			/// Builds a pattern from the extension and compares it case-insensitively with each
			/// stored pattern. For example "model.cpp" gives "*.cpp", which matches "*.CPP". A name
			/// without an extension gives "*", which matches only a set holding "*.*", and "*.*"
			/// matches every name.
			/// </summary>
			public bool Matches (String fileName)
			{
				String ext = "*" + Path.GetExtension (fileName);
				if (extensions.Contains (ext, StringComparer.CurrentCultureIgnoreCase) ||
					extensions.Contains ("*.*", StringComparer.CurrentCultureIgnoreCase))
					return true;
				return false;
			}
		}

		/// <summary>
		/// Chooses how OpenDocument_Activated opens a file: as a workspace document, through imread
		/// and imshow, or with Process.Start.
		/// </summary>
		enum Editors {
			Workspace,
			ImageViewer,
			Shell
		}

		/// <summary>
		/// Kept as a field so RenameDocument_Activated can make it editable and nameRenderer_Edited
		/// can turn that off again.
		/// </summary>
		CellRendererText nameRenderer;

		readonly TreeView files	= new TreeView ();
		/// <summary>
		/// Has a single column holding FileNode objects, and every renderer reads its row through a
		/// cell data function.
		/// </summary>
		readonly TreeStore fileStore = new TreeStore (typeof(FileNode));
		readonly ScrolledWindow sw = new ScrolledWindow ();

		/// <summary>
		/// Paths of the tracked top-level folders, seeded with the start directory in Initialize.
		/// The Directory setter searches it to decide whether a path already has a row.
		/// </summary>
		List<String> mainDirectories = new List<string> ();
		/// <summary>
		/// Order matters: the first enabled filter that matches a file decides whether the file is
		/// shown and which icon it gets, so the catch-all "All files" entry is added last.
		/// </summary>
		readonly List<FileFilter> fileFilters = new List<FileFilter> ();
		/// <summary>
		/// Last path assigned through Directory; the row with this path is drawn in bold.
		/// </summary>
		String currentDirectory;

		/// <summary>
		/// Pad-local actions. Their Activated handlers are attached near the end of Initialize, and
		/// their sensitivity is set in Files_Selection_Changed.
		/// </summary>
		public Gtk.Action OpenDocument = new Gtk.Action ("Open document", Catalog.GetString ("Open"), 
			null, Stock.Open);
		public Gtk.Action CloseDocument = new Gtk.Action ("Close document", Catalog.GetString ("Close"), 
			null, Stock.Close);
		public Gtk.Action RenameDocument = new Gtk.Action ("Rename document", 
			Catalog.GetString ("Rename"), null, null);
		public Gtk.Action DeleteDocument = new Gtk.Action ("Delete document", 
			Catalog.GetString ("Delete"), null, Stock.Delete);
		public Gtk.Action SelectDirectory = new Gtk.Action ("Select folder", 
			Catalog.GetString ("Select folder as the current folder"), null, "Icon.Sync.png");
		public Gtk.Action RunProgram = new Gtk.Action ("Run program", Catalog.GetString ("Run program externally"), null, "Icon.Playback.Start.png");
		public Gtk.Action CopyFilePath = new Gtk.Action ("Copy full path", Catalog.GetString ("Copy full path"), null, Stock.Copy);
#pragma warning restore 108,114
		
		#region IDockPad methods
		public DirectoryBrowserPad ()
		{
		}

		/// <summary>
		/// Builds the dock item, toolbar, columns, context menu and drag source, and wires every
		/// handler. RedshiftCore.InitializeDirectoryBrowser receives this pad only after the
		/// widgets exist, and the action and workspace handlers are attached last.
		/// </summary>
		public void Initialize (DockFrame workspace, Menu padMenu, String location)
		{
			DockItem dirbrowser_item = workspace.AddItem ("DirectoryBrowser");
			DockItemToolbar dock_toolbar = dirbrowser_item.GetToolbar (PositionType.Top);
			
			dirbrowser_item.Label = Catalog.GetString ("Workspace Browser");
			dirbrowser_item.DefaultLocation = location;
						
			dirbrowser_item.Content = sw;
			dirbrowser_item.Visible = true;
			
			sw.Add (files);
			sw.ShowAll ();
			
			// Registering the icons under their file names and adding the factory as a default
			// lets the renderers and actions below refer to them by stock id.
			IconFactory icon_factory = new IconFactory ();
			icon_factory.Add ("Icon.QuasarFile.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.QuasarFile.png")));
			icon_factory.Add ("Icon.CppFile.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.CppFile.png")));
			icon_factory.Add ("Icon.PythonFile.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.PythonFile.png")));
			icon_factory.Add ("Icon.Module.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Module.png")));
			icon_factory.Add ("Icon.Image.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Image.png")));
			icon_factory.Add ("Icon.Collapse.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Collapse.png")));
			icon_factory.Add ("Icon.Sync.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Sync.png")));
			icon_factory.Add ("Icon.Playback.Start.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Playback.Start.png")));
			icon_factory.Add ("Icon.View.Columns.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.View.Columns.png")));
			icon_factory.Add ("Icon.Folder.Add.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Folder.Add.png")));
			icon_factory.Add ("Icon.Folder.Delete.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Folder.Delete.png")));
			icon_factory.Add ("Icon.Home.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Home.png")));
            icon_factory.Add ("Icon.Terminal.png", new IconSet (RedshiftCore.Resources.GetIcon ("Icon.Terminal.png")));
			icon_factory.AddDefault ();

			// Built before the context menu so it can become the "Show files of type" submenu. It
			// also fills fileFilters, which every directory scan reads.
			Menu menuFileFilters = CreateMenuFileFilters ();

			// The start directory becomes the first mainDirectories entry, but no tree row is
			// added for it here.
			currentDirectory = RuntimeSystem.CurrentDirectory;
			mainDirectories.Add (currentDirectory);


			DirectoryBrowserActions actions = RedshiftCore.Actions.Workspace.DirectoryBrowser;
			
			ToolbarDropdownMenu toolbarDropDown = new ToolbarDropdownMenu ("Go to");
			// Clicking the dropdown button itself goes to the home directory, the same as the
			// first menu item.
			toolbarDropDown.Clicked += delegate {
				actions.Home.Activate ();
			};

			MenuItem menuItemHome = new MenuItem (Catalog.GetString ("Home directory"));
			MenuItem menuItemSamples = new MenuItem (Catalog.GetString ("Tutorials/samples directory"));
			MenuItem menuItemFile = new MenuItem (Catalog.GetString ("Current file directory"));
			MenuItem menuItemTemplates = new MenuItem (Catalog.GetString ("Template directory"));

			toolbarDropDown.Menu.Append (menuItemHome);
			toolbarDropDown.Menu.Append (menuItemSamples);
			toolbarDropDown.Menu.Append (menuItemFile);
			toolbarDropDown.Menu.Append (menuItemTemplates);

			menuItemHome.Activated += delegate {
				actions.Home.Activate();
			};

			menuItemSamples.Activated += delegate {
				// Samples and templates read their paths from the configuration and go straight
				// through the Directory setter, which adds or selects the folder.
				Directory = RedshiftCore.System.GetDirectory ((String)ConfigurationSystem.Redshift ["SAMPLES_PATH"], false);
			};

			menuItemTemplates.Activated += delegate {
				Directory = RedshiftCore.System.GetDirectory ((String)ConfigurationSystem.Redshift ["TEMPLATE_FILES_PATH"], false);
			};

			menuItemFile.Activated += delegate {
				actions.FileDirectory.Activate ();
			};

			toolbarDropDown.Menu.ShowAll ();
			toolbarDropDown.ShowAll ();

			dock_toolbar.Add (GtkExtensions.CreateDockToolBarItem (actions.CollapseAll));
			dock_toolbar.Add (toolbarDropDown);
			dock_toolbar.Add (GtkExtensions.CreateDockToolBarItem (actions.Refresh));
			dock_toolbar.Add (new SeparatorToolItem ());
			dock_toolbar.Add (GtkExtensions.CreateDockToolBarItem (actions.AddDirectory));
			dock_toolbar.Add (GtkExtensions.CreateDockToolBarItem (actions.RemoveDirectory));
			dock_toolbar.Add (new SeparatorToolItem ());
			dock_toolbar.Add (GtkExtensions.CreateDockToolBarItem (actions.ViewColumns));
			

			// The pad menu toggle and the dock item's visibility keep each other in sync in both
			// directions.
			ToggleAction show_directory_browser = GtkExtensions.AppendToggleAction (
				padMenu, "DirectoryBrowser",
				Catalog.GetString ("Workspace Browser"), null,
				"Icon.FileExplorer.png", Gdk.Key.D,
				Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask, PositionType.Left);
			
			show_directory_browser.Activated += (a, b) => {
				dirbrowser_item.Visible = show_directory_browser.Active;
			};
			
			dirbrowser_item.VisibleChanged += (a, b) => {
				show_directory_browser.Active = dirbrowser_item.Visible;
			};
			
			dirbrowser_item.Widget.SizeAllocated += (a, b) => {
			};

			dirbrowser_item.Icon = RedshiftCore.Resources.GetIcon ("Icon.FileExplorer.png");

			show_directory_browser.Active = dirbrowser_item.Visible;
			
			TreeViewColumn locationsColumn = GtkExtensions.NewColumn ("Locations", 160);
			
			CellRendererPixbuf imageRenderer = new CellRendererPixbuf ();			
			locationsColumn.PackStart (imageRenderer, false);

			// The cell data functions set below override these attribute mappings and read the
			// FileNode directly.
			locationsColumn.AddAttribute (imageRenderer, "stock-id", 0);
						
			nameRenderer = new CellRendererText ();
			nameRenderer.Ellipsize = Pango.EllipsizeMode.End;			
			nameRenderer.Edited += nameRenderer_Edited;

			locationsColumn.PackStart (nameRenderer, true);
			locationsColumn.AddAttribute (nameRenderer, "text", 1);

			locationsColumn.SetCellDataFunc (imageRenderer, delegate (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter)
			{
				FileNode node = (FileNode)model.GetValue (iter, 0);

				CellRendererPixbuf renderer = cell as CellRendererPixbuf;
				if (renderer != null) {
					renderer.StockId = node.icon;
				}
			});

			
			// Bolds the row whose path equals the current directory or the active document's file
			// name. The name is escaped first, so characters such as & do not break the markup.
			locationsColumn.SetCellDataFunc (nameRenderer, delegate (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter)
			{				
				FileNode node = (FileNode)model.GetValue (iter, 0);

				CellRendererText renderer = cell as CellRendererText;
				if (renderer != null)
				{
					if (node.fullPath == currentDirectory || node.fullPath == RedshiftCore.Workspace.ActiveDocument?.Filename)
						renderer.Markup = "<b>" + GLib.Markup.EscapeText (node.fileName) + "</b>";
					else
						renderer.Markup = GLib.Markup.EscapeText (node.fileName);
				}
			});

			files.EnableGridLines = TreeViewGridLines.None;
			files.Events |= Gdk.EventMask.ButtonPressMask;
			files.AppendColumn (locationsColumn);
			
			CellRendererText cell_renderer = new CellRendererText ();

			// Columns 1 and 2 start hidden. ViewColumns_Activated shows or hides them by index, so
			// the order of the AppendColumn calls matters.
			locationsColumn = files.AppendColumn ("Date modified", cell_renderer, "text", 2);
			locationsColumn.SetCellDataFunc (cell_renderer, delegate (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter)
			{
				FileNode node = (FileNode)model.GetValue (iter, 0);
				CellRendererText renderer = cell as CellRendererText;
				if (renderer != null)
					renderer.Text = node.timeModifiedString;
			});
			locationsColumn.Visible = false;
					
			cell_renderer = new CellRendererText ();			
			locationsColumn = files.AppendColumn ("File size", cell_renderer, "text", 3);
			
			locationsColumn.SetCellDataFunc (cell_renderer, delegate (TreeViewColumn col, CellRenderer cell, TreeModel model, TreeIter iter)
			{
				FileNode node = (FileNode)model.GetValue (iter, 0);
				CellRendererText renderer = cell as CellRendererText;
				if (renderer != null)
					renderer.Text = node.fileSizeString;				
			});
			locationsColumn.Visible = false;

			files.ButtonPressEvent += new ButtonPressEventHandler (files_ButtonPressEvent);			
			files.RowActivated += new RowActivatedHandler (Files_RowActivated);
			files.Selection.Changed += new EventHandler (Files_Selection_Changed);
			files.RowExpanded += new RowExpandedHandler (Files_RowExpanded);
			files.DragDataGet += files_DragDataGet;

			// Type-ahead search. GTK treats a false return as a match, so a row matches when its
			// name begins with the typed key, compared case-sensitively.
			files.EnableSearch = true;
			files.SearchColumn = 1;
			files.SearchEqualFunc = delegate(TreeModel model, int _column, string key, TreeIter iter) {
				FileNode node = (FileNode)model.GetValue (iter, 0);
				return !node.fileName.StartsWith (key);
			};
			// The model is assigned only after the columns and search function exist.
			files.Model = fileStore;
			

			Menu contextMenu = new Menu ();
			contextMenu.Append (actions.CreateNewFile.CreateMenuItem());
			contextMenu.Append (actions.CreateDirectory.CreateMenuItem());
			contextMenu.Append (actions.OpenInFileExplorer.CreateMenuItem());
			contextMenu.Append (actions.OpenTerminal.CreateMenuItem ());
			contextMenu.Append (SelectDirectory.CreateMenuItem ());
			contextMenu.AppendSeparator ();
			contextMenu.Append (OpenDocument.CreateMenuItem ());
			contextMenu.Append (CloseDocument.CreateMenuItem ());			
			contextMenu.Append (RunProgram.CreateMenuItem ());
			contextMenu.AppendSeparator ();
			contextMenu.Append (new MenuItem (Catalog.GetString ("Show files of type")) {
				Submenu = menuFileFilters
			});
			contextMenu.AppendSeparator ();
			contextMenu.Append (DeleteDocument.CreateMenuItem ());
			contextMenu.Append (RenameDocument.CreateMenuItem ());
			contextMenu.Append (CopyFilePath.CreateMenuItem ());
			contextMenu.AppendSeparator ();
			contextMenu.Append (actions.ClearDirectories.CreateMenuItem ());			
			contextMenu.Append (actions.AddDirectory.CreateMenuItem ());
			contextMenu.Append (actions.FileDirectory.CreateMenuItem ());

			// files_DragDataGet sends the dragged row's full path as text. The mask lists every
			// button and modifier flag, so any combination can start a drag.
			List<TargetEntry> dragEntries = new List<TargetEntry> ();
			dragEntries.Add (new TargetEntry ("STRING", TargetFlags.Widget, 0));
            dragEntries.Add (new TargetEntry ("text/plain", TargetFlags.Widget, 0));
            dragEntries.Add (new TargetEntry ("application/x-rootwindow-drop", TargetFlags.App, 0));
			Drag.SourceSet (files,
				Gdk.ModifierType.ShiftMask | Gdk.ModifierType.LockMask | Gdk.ModifierType.ControlMask |
				Gdk.ModifierType.Mod1Mask | Gdk.ModifierType.Mod2Mask | Gdk.ModifierType.Mod3Mask |
				Gdk.ModifierType.Mod4Mask | Gdk.ModifierType.Mod5Mask | Gdk.ModifierType.Button1Mask |
				Gdk.ModifierType.Button2Mask | Gdk.ModifierType.Button3Mask | Gdk.ModifierType.Button4Mask |
				Gdk.ModifierType.Button5Mask | Gdk.ModifierType.ReleaseMask,
				dragEntries.ToArray (), Gdk.DragAction.Copy|Gdk.DragAction.Move);
			
			SelectDirectory.Activated += SelectDirectory_Activated;
			OpenDocument.Activated += OpenDocument_Activated;
			CloseDocument.Activated += CloseDocument_Activated;
			RunProgram.Activated += RunProgram_Activated;
			RenameDocument.Activated += RenameDocument_Activated;
			DeleteDocument.Activated += DeleteDocument_Activated;
			CopyFilePath.Activated += CopyFilePath_Activated;

			// Right-click shows the same menu for every row; Files_Selection_Changed has already
			// decided which items are usable.
			GtkExtensions.AddContextMenu (files, (sender, e) => {
				contextMenu.Popup ();
				contextMenu.ShowAll ();
			});

			dirbrowser_item.Widget.Realized += Widget_Realized;
			
			RedshiftCore.InitializeDirectoryBrowser (this);

			RegisterActionHandlers ();
		}

		/// <summary>
		/// Recomputes which actions apply to the new selection. isEnabled is false when nothing is
		/// selected and for rows under the open-documents root, so creating files or folders,
		/// opening a terminal and selecting a folder need a row under a tracked folder. Open,
		/// delete and run need a file row, and close needs a path that FindDocument knows.
		/// </summary>
		void Files_Selection_Changed (object sender, EventArgs e)
		{
			bool isEnabled = GetParentFolder () != null;
			FileNode fileNode = GetSelectedFile ();
			DirectoryBrowserActions actions = RedshiftCore.Actions.Workspace.DirectoryBrowser;
			actions.CreateNewFile.Sensitive = isEnabled;
			actions.CreateDirectory.Sensitive = isEnabled;
			actions.OpenInFileExplorer.Sensitive = fileNode != null;

			actions.OpenTerminal.Sensitive = isEnabled;
			SelectDirectory.Sensitive = isEnabled;

			OpenDocument.Sensitive = fileNode != null && fileNode.isFile;
			DeleteDocument.Sensitive = fileNode != null && fileNode.isFile;
			RenameDocument.Sensitive = fileNode != null;
			CopyFilePath.Sensitive = fileNode != null;
			CloseDocument.Sensitive = (fileNode != null) && (RedshiftCore.Workspace.FindDocument(fileNode.fullPath) != null);
			RunProgram.Sensitive = fileNode != null && fileNode.isFile;
		}

		/// <summary>
		/// A file row selects its containing folder and a folder row selects itself. QueueDraw
		/// repaints so the bold marking moves.
		/// </summary>
		void SelectDirectory_Activated (object sender, EventArgs e)
		{
			FileNode fileNode = GetSelectedFile ();
			if (fileNode != null)
			{
				string dir = fileNode.isFile ? Path.GetDirectoryName (fileNode.fullPath) : fileNode.fullPath;
				Directory = dir;
				files.QueueDraw ();
			}
		}

		/// <summary>
		/// Fills fileFilters in priority order and builds one toggle per filter in the same order.
		/// The "All files" handler relies on that order when it indexes menuFileFilters.Children.
		/// </summary>
		Menu CreateMenuFileFilters ()
		{
			// Every extension Gdk.Pixbuf can load becomes a pattern, for example "png" becomes
			// "*.png", so the image filter follows the installed loaders.
			HashSet<String> imageCodecFilters = new HashSet<String> (Gdk.Pixbuf.Formats.SelectMany (f => f.Extensions).Select (ext => "*." + ext));
						
			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.Q" },
				name = Catalog.GetString ("Quasar source files"),
				icon = "Icon.QuasarFile.png",
				enabled = true,
				editor = Editors.Workspace
			});

			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.QD", "*.QPROF", "*.QACC", "*.QFIG" },
				name = Catalog.GetString ("Quasar data files"),
				icon = Stock.File,
				enabled = true,
				editor = Editors.Workspace
			});

			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.C", "*.H", "*.CPP", "*.HPP", "*.CXX", "*.HXX", "*.CU", "*.CUH" },
				name = Catalog.GetString ("C/C++/CUDA files"),
				icon = "Icon.CppFile.png",
				enabled = true,
				editor = Editors.Workspace
			});
			
			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.PY" },
				name = Catalog.GetString ("Python files"),
				icon = "Icon.PythonFile.png",
				enabled = true,
				editor = Editors.Workspace
			});
			
			fileFilters.Add (new FileFilter() {
				extensions = imageCodecFilters,
				name = Catalog.GetString ("Image files"),
				icon = "Icon.Image.png",
				enabled = true,
				editor = Editors.ImageViewer
			});
			
			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.TXT" },
				name = Catalog.GetString ("Text files"),
				icon = Stock.File,
				enabled = true,
				editor = Editors.Workspace
			});
			
			// Disabled by default. Being last, it only claims files that no earlier enabled filter
			// matches. OpenDocument_Activated also falls back to it, whether enabled or not, for
			// files no other filter matches, and opens them with Process.Start.
			fileFilters.Add (new FileFilter () {
				extensions = new HashSet<string> () { "*.*" },
				name = Catalog.GetString ("All files"),
				icon = Stock.File,
				enabled = false,
				editor = Editors.Shell
			});


			Menu menuFileFilters = new Menu ();
			foreach (FileFilter ff in fileFilters)
			{
				// Each toggle handler captures its own filter through this local.
				FileFilter localCopy = ff;

				
				ToggleAction toggleItem = GtkExtensions.AppendToggleAction (menuFileFilters, ff.name, ff.name, null, null);
				toggleItem.Active = ff.enabled;

				// A toggle updates the filter and refreshes without refill, which adds newly
				// matching files to the loaded folders. Rows are removed only when their entry is
				// gone from disk, not because of the filters.
				toggleItem.Toggled += delegate {
					localCopy.enabled = toggleItem.Active;
					RefreshFolder ();

					// While "All files" is active the other toggles are greyed out. index counts
					// filters, which match the menu's children one to one.
					if (localCopy.extensions.Contains ("*.*")) {
						int index = 0;
						foreach (FileFilter f in fileFilters)
						{
							if (f != localCopy)
								menuFileFilters.Children [index].Sensitive = !toggleItem.Active;
							index++;
						}
					}
				};				
			}

			return menuFileFilters;
		}


		void Widget_Realized (object sender, EventArgs e)
		{
		}

		#endregion

		/// <summary>
		/// Compares by name for column 0, modification time for column 1 and size for column 2. Any
		/// other column gives 0, meaning equal.
		/// </summary>
		int FileComparer (FileNode a, FileNode b, int column)
		{
			int compareResult = 0;

			switch (column)
			{
				case 0:
					compareResult = a.fileName.CompareTo (b.fileName);
					break;

				case 1:
					compareResult = a.timeModified.CompareTo (b.timeModified);
					break;

				case 2:
					compareResult = a.fileSize.CompareTo (b.fileSize);
					break;
			}

			return compareResult;
		}

		/// <summary>
		/// Supplies the selected row's full path as the drag text. With nothing selected, the
		/// selection data is left unset.
		/// </summary>
		void files_DragDataGet (object o, DragDataGetArgs args) {
			FileNode fileNode = GetSelectedFile ();
			if (fileNode != null)
            {
                args.SelectionData.Text = fileNode.fullPath;
                args.RetVal = true;
            }
		}
		
		/// <summary>
		/// Renames on disk first and updates the row only when the move succeeds. For example,
		/// renaming "old" in /a/b to "x" moves /a/b/old to /a/b/x, then rewrites child paths such
		/// as /a/b/old/c.q to /a/b/x/c.q. A failure shows a message and leaves the row as it was.
		/// Editing is switched off in every case, so the name becomes editable again only through
		/// RenameDocument.
		/// </summary>
		void nameRenderer_Edited (object o, EditedArgs args)
		{
			TreeIter iter;
			if (fileStore.GetIter (out iter, new TreePath (args.Path)))
			{
				FileNode node = (FileNode)fileStore.GetValue (iter, 0);
				if (node.fileName != args.NewText)
				{					
					string newPath = Path.Combine (Path.GetDirectoryName (node.fullPath), args.NewText);
					try
					{
						if (node.isFile)
							File.Move (node.fullPath, newPath);
						else
							System.IO.Directory.Move (node.fullPath, newPath);

						node.fileName = args.NewText;
						node.fullPath = newPath;
						if (!node.isFile)
							UpdateChildPaths (iter, newPath);
					} catch (Exception ex) {
						RedshiftCore.System.ShowErrorMsg ("Error while renaming file!", ex.Message);
					}
				}

				nameRenderer.Editable = false;
			}
		}

		/// <summary>
		/// Recursively rebuilds fullPath for every loaded descendant from the new parent path and
		/// the child's unchanged fileName. Rows not yet loaded need nothing, since they are built
		/// from disk later.
		/// </summary>
		void UpdateChildPaths (TreeIter parent, string parentPath)
		{
			if (fileStore.IterChildren (out TreeIter child, parent)) {
				do {
					FileNode childNode = (FileNode)fileStore.GetValue (child, 0);
					childNode.fullPath = Path.Combine (parentPath, childNode.fileName);
					UpdateChildPaths (child, childNode.fullPath);
				} while (fileStore.IterNext (ref child));
			}
		}

		[GLib.ConnectBefore]
		void files_ButtonPressEvent (object o, ButtonPressEventArgs args)
		{
		}
		
		/// <summary>
		/// Activating a file row goes through OpenDocument, so it uses the same filter-based
		/// dispatch as the menu.
		/// </summary>
		void Files_RowActivated (object o, RowActivatedArgs args)
		{
			TreeIter iter;
			if (fileStore.GetIter (out iter, args.Path))
			{
				FileNode node = (FileNode)fileStore.GetValue (iter, 0);
				if (node.isFile)
					OpenDocument.Activate ();
			}
		}

		/// <summary>
		/// Loads one level ahead. Each child without children of its own is scanned with depth 1,
		/// so its entries exist and it shows an expander before it is opened. File rows and empty
		/// folders stay childless and are checked again on every later expansion; ExpandDirectory
		/// returns at once for files.
		/// </summary>
		void Files_RowExpanded (object o, RowExpandedArgs args)
		{
			TreeIter iter;
			if (fileStore.GetIter (out iter, args.Path))
			{
				TreeIter childIter;
				if (fileStore.IterChildren (out childIter, iter))
				{
					do
					{
						if (!fileStore.IterHasChild (childIter))
						{
							FileNode node = (FileNode)fileStore.GetValue (childIter, 0);
							ExpandDirectory (childIter, node.fullPath, 1);							
						}
					} while (fileStore.IterNext (ref childIter));
				}
			}
		}

		/// <summary>
		/// Connects the shared toolbar actions and the workspace document events; the document
		/// events keep the open-documents root current.
		/// </summary>
		void RegisterActionHandlers ()
		{
			DirectoryBrowserActions actions = RedshiftCore.Actions.Workspace.DirectoryBrowser;
			
			actions.CollapseAll.Activated += CollapseAll_Activated;
			actions.Refresh.Activated += Refresh_Activated;
			actions.ClearDirectories.Activated += ClearDirectories_Activated;
			actions.AddDirectory.Activated += AddDirectory_Activated;
			actions.RemoveDirectory.Activated += RemoveDirectory_Activated;
			actions.FileDirectory.Activated += FileDirectory_Activated;
			actions.Home.Activated += Home_Activated;
            actions.ViewColumns.Activated += ViewColumns_Activated;
			actions.CreateDirectory.Activated += CreateDirectory_Activated;
			actions.CreateNewFile.Activated += CreateNewFile_Activated;
			actions.OpenInFileExplorer.Activated += OpenInFileExplorer_Activated;
			actions.OpenTerminal.Activated += OpenTerminal_Activated;

			RedshiftCore.Workspace.OnDocumentAdded += Workspace_OnAddDocument;
			RedshiftCore.Workspace.OnDocumentRemoved += Workspace_OnRemoveDocument;
			RedshiftCore.Workspace.OnDocumentActivate += Workspace_OnActivateDocument;
			RedshiftCore.Workspace.OnDocumentRenamed += Workspace_OnDocumentRenamed;
		}

		#region Directory Browser Toolbar Event Handlers

		/// <summary>
		/// Columns 1 and 2 are the date and size columns appended in Initialize.
		/// </summary>
		void ViewColumns_Activated (object sender, EventArgs e)
		{
			DirectoryBrowserActions actions = RedshiftCore.Actions.Workspace.DirectoryBrowser;
			bool visible = actions.ViewColumns.Active;
			files.Columns [1].Visible = visible;
			files.Columns [2].Visible = visible;
		}
		
		void CollapseAll_Activated (object sender, EventArgs e)
		{
			files.CollapseAll ();
		}

		void Home_Activated (object sender, EventArgs e) {
			Directory = (String)ConfigurationSystem.Redshift ["HOME_DIR"];
		}

		/// <summary>
		/// Nothing happens when no document is active or the active one is untitled, since neither
		/// has a folder.
		/// </summary>
		void FileDirectory_Activated (object sender, EventArgs e)
		{
			if (RedshiftCore.Workspace.ActiveDocument != null && 
				!RedshiftCore.Workspace.ActiveDocument.IsUntitled)
				Directory = Path.GetFullPath (Path.GetDirectoryName (RedshiftCore.Workspace.ActiveDocument.Filename));			
		}

		/// <summary>
		/// The folder dialog starts at the current directory. On confirmation the folder gets a
		/// top-level row loaded two levels deep and is recorded in mainDirectories.
		/// </summary>
		void AddDirectory_Activated (object sender, EventArgs e)
		{
			string msg = Catalog.GetString ("Add folder");
			string newDirectory = currentDirectory;

			if (RedshiftCore.System.ShowBrowseFolderDialog (msg, ref newDirectory))
			{
				AddFolder (newDirectory);
				mainDirectories.Add (newDirectory);
			}
		}

		/// <summary>
		/// Climbs from the selected row to its top-level ancestor and removes that whole folder.
		/// Index 0 is the open-documents root, which is never removed here.
		/// </summary>
		void RemoveDirectory_Activated (object sender, EventArgs e)
		{
			TreeIter iter;
			TreeModel model;
			
			if (files.Selection.GetSelected (out model, out iter))
			{
				while (model.IterParent (out TreeIter parent, iter))
					iter = parent;
				
				if (model.GetPath (iter).Indices [0] > 0)
				{
					FileNode node = (FileNode)model.GetValue (iter, 0);
					// The mainDirectories entry is dropped too, so the Directory setter adds the
					// folder again if it is navigated to later.
					mainDirectories.Remove (node.fullPath);

					TreePath path = model.GetPath (iter);
					if (fileStore.GetIter (out iter, path))
						fileStore.Remove (ref iter);
				}
			}
		}

		void Refresh_Activated (object sender, EventArgs e)
		{
			RefreshFolder ();
		}

		/// <summary>
		/// With refill the store is rebuilt from scratch: the open-documents root, one child per
		/// open document, and a row for every mainDirectories entry after the first. Without
		/// refill, existing rows are reconciled in place. The root's children are matched against
		/// the workspace documents, and every later top-level row is passed to UpdateFolder.
		/// </summary>
		void RefreshFolder (bool refill = false)
		{
			if (refill)
			{
				fileStore.Clear ();
				TreeIter root = fileStore.AppendValues (new FileNode ("(Open documents)", false));
				foreach (Document document in RedshiftCore.Workspace.Documents)
					Workspace_OnAddDocument (document);

				foreach (string mainDir in mainDirectories.Skip (1))
					AddFolder (mainDir);
			}
			else
			{
				TreeIter root;
				if (fileStore.GetIterFirst (out root))
				{
					TreeIter child;
					if (fileStore.IterChildren (out child, root))
					{
						// Each open document starts as false and is set to true when a row for it
						// is found; those still false afterwards get a new row. Rows whose path is
						// no longer an open document are removed.
						Dictionary<Document, bool> documents = new Dictionary<Document, bool> ();
						foreach (Document document in RedshiftCore.Workspace.Documents)
							documents [document] = false;
						
						bool valid;
						// Remove advances the iterator to the next row and returns false after the
						// last one, so the loop moves forward in both branches.
						do {
							FileNode node = (FileNode)fileStore.GetValue (child, 0);
							Document document;
							if ((document = RedshiftCore.Workspace.FindDocument (node.fullPath)) != null) {
								documents [document] = true;
								valid = fileStore.IterNext (ref child);
							} else
								valid = fileStore.Remove (ref child);
						} while (valid);
					
						foreach (KeyValuePair <Document, bool> missingDoc in documents.Where (d => !d.Value))
							Workspace_OnAddDocument (missingDoc.Key);
					}
				}
				else
				{
					// An empty store gets its open-documents root here, so top-level row 0 is that
					// root after this branch.
					root = fileStore.AppendValues (new FileNode ("(Open documents)", false));
					foreach (Document document in RedshiftCore.Workspace.Documents)
						Workspace_OnAddDocument (document);
				}

				// root still points at row 0, so this walks only the folder rows after it.
				while (fileStore.IterNext (ref root)) {
					FileNode node = (FileNode)fileStore.GetValue (root, 0);
					UpdateFolder (root, node);
				}
			}
		}

		/// <summary>
		/// Brings a loaded folder row in line with the disk. Paths that are not directories, or
		/// whose attributes cannot be read, are skipped, and so are folders without loaded
		/// children, which expansion fills later. Surviving subfolders are updated recursively
		/// before new entries are appended.
		/// </summary>
		void UpdateFolder (TreeIter parent, FileNode parentNode)
		{
			string path = parentNode.fullPath;

			try {
				if (!File.GetAttributes (path).HasFlag (FileAttributes.Directory))
					return;
			} catch (Exception) {
				return;
			}

			if (fileStore.IterChildren (out TreeIter parentFirstChild, parent)) {

				HashSet<String> currentEntries = new HashSet<string> ();
				bool valid;

				// Remove all entries that no longer belong to this directory.
				do {
					FileNode node = (FileNode)fileStore.GetValue (parentFirstChild, 0);

					// An entry stays only while something of the same kind still exists at its
					// path, so a file replaced by a folder of the same name is removed.
					if ((node.isFile && File.Exists (node.fullPath)) ||
						    (!node.isFile && System.IO.Directory.Exists (node.fullPath))) {
						currentEntries.Add (node.fullPath);

						if (!node.isFile)
							UpdateFolder (parentFirstChild, node);
						valid = fileStore.IterNext (ref parentFirstChild);
					} else
						valid = fileStore.Remove (ref parentFirstChild);
				} while (valid);

				try {
					// Add all missing files and directories.
					foreach (string dir in System.IO.Directory.GetDirectories (path)) {
						// Names starting with a dot are skipped, as in ExpandDirectory. New
						// folders are loaded two levels deep, like those added by AddFolder.
						if (!Path.GetFileName (dir).StartsWith ("."))
							if (!currentEntries.Contains (dir)) {
								parentFirstChild = fileStore.AppendValues (parent, new FileNode (dir, false));

								ExpandDirectory (parentFirstChild, dir, 2);
							}
					}

					// Only files matched by an enabled filter are added. A listing error, such as
					// a folder that vanished or denied access, ends the additions without a
					// message.
					foreach (string file in System.IO.Directory.GetFiles (path, "*.*")) {
						if (!currentEntries.Contains (file)) {
							FileFilter fileFilter = fileFilters.FirstOrDefault (
							                            f => f.enabled && f.Matches (file));
							if (fileFilter != null)
								fileStore.AppendValues (parent, new FileNode (file, true, fileFilter.icon));
						}
					}
				} catch (Exception) {}
			}
		}

		/// <summary>
		/// Removes every row, including the open-documents root, and forgets all tracked folders.
		/// </summary>
		void ClearDirectories_Activated (object sender, EventArgs e)
		{
			mainDirectories.Clear ();
			fileStore.Clear ();
			files.QueueDraw ();
		}
		
		/// <summary>
		/// Appends a top-level row, fills two levels beneath it and expands it. The callers record
		/// the path in mainDirectories themselves.
		/// </summary>
		TreeIter AddFolder (String newDirectory)
		{
			TreeIter iter = fileStore.AppendValues (new FileNode (newDirectory, false));
			ExpandDirectory (iter, newDirectory);
			GtkExtensions.ExpandRow (files, fileStore, iter, false);
			
			return iter;
		}

		/// <summary>
		/// Appends the entries of directory under parent, recursing into subfolders with one less
		/// depth. With the default 2, the folder's own entries and those of each subfolder are
		/// added, and the subfolders' subfolders get rows without content. Hidden folders are
		/// skipped and files need an enabled filter. Any exception stops the scan quietly, leaving
		/// the rows already appended.
		/// </summary>
		void ExpandDirectory (TreeIter parent, String directory, int depth = 2)
		{
			// Depth 0 returns before any disk access, which ends the recursion.
			if (depth == 0)
				return;
			
			
			try {
				if (!File.GetAttributes (directory).HasFlag (FileAttributes.Directory))
					return;

				foreach (string dir in System.IO.Directory.GetDirectories (directory)) {
					if (!Path.GetFileName (dir).StartsWith ("."))
					{
						TreeIter iter = fileStore.AppendValues (parent, new FileNode (dir, false));
						ExpandDirectory (iter, dir, depth - 1);
					}
				}

				foreach (string file in System.IO.Directory.GetFiles (directory, "*.*")) {
					FileFilter fileFilter = fileFilters.FirstOrDefault (
                        f => f.enabled && f.Matches (file));

					if (fileFilter != null)
						fileStore.AppendValues (parent, new FileNode (file, true, fileFilter.icon));
				}
			} catch (Exception) {

			}
		}

		/// <summary>
		/// Uses the same enabled-filter test as the scans. Matches takes the extension of its
		/// argument, so both a bare extension such as ".q" and a full file name work.
		/// </summary>
		public bool IsExtensionVisible (String ext)
		{
			return fileFilters.Any (f => f.enabled && f.Matches (ext));
		}

		/// <summary>
		/// A folder row navigates to that folder. A file is dispatched by the first filter that
		/// matches it, enabled or not. A successful workspace open also adds the path to the recent
		/// files, and an error from any of the three ways of opening is shown as a message.
		/// </summary>
		private void OpenDocument_Activated (object o, EventArgs args)
		{
			FileNode node = GetSelectedFile ();
			if (node == null)
				return;

			if (!node.isFile)
				Directory = node.fullPath;
			else {
				FileFilter ff = fileFilters.FirstOrDefault (f => f.Matches (node.fullPath));
				if (ff != null) {
					try {
						switch (ff.editor) {
							case Editors.Workspace:
								if (RedshiftCore.Workspace.OpenDocument (node.fullPath))
									RedshiftCore.RecentFiles.Add (node.fullPath);
								break;
							case Editors.ImageViewer:
								QValue im = CoreLibrary.imread (node.fullPath);
								UILibrary.imshow (im);
								CoreLibrary.Release (im);
								break;
							case Editors.Shell:
								Process.Start (node.fullPath);
								break;
						}
					} catch (Exception ex) {
						RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("Opening file"), ex.Message);
					}
				}
			}
		}
		
		/// <summary>
		/// Closes the document only when the selected path is open in the workspace; for a folder
		/// or an unopened file nothing happens.
		/// </summary>
		private void CloseDocument_Activated (object sender, EventArgs e)
		{
			FileNode node = GetSelectedFile ();
			if (node != null)
			{
				Document document;
				if ((document = RedshiftCore.Workspace.FindDocument (node.fullPath)) != null)
					RedshiftCore.Workspace.CloseMultipleDocuments (new[] { document });
			}
		}

		private void CopyFilePath_Activated (object sender, EventArgs e)
		{
			FileNode node = GetSelectedFile ();
			if (node != null)
				RedshiftCore.System.CopyTextToClipboard (node.fullPath);
		}


		/// <summary>
		/// Only a redraw is needed, because the bold marking is computed from the active document
		/// each time a row is drawn.
		/// </summary>
		void Workspace_OnActivateDocument (Document previousDoc, Document document)
		{
			files.QueueDraw ();
		}

		/// <summary>
		/// A rename changes the document's path, so the open-documents list is reconciled again.
		/// </summary>
		void Workspace_OnDocumentRenamed (Document document, string oldFileName)
		{
			RefreshFolder ();
		}

		/// <summary>
		/// Removes every child of the open-documents root that has the document's path, duplicates
		/// included, and leaves the folder rows alone.
		/// </summary>
		void Workspace_OnRemoveDocument (Document document)
		{
			TreeIter root;
			if (fileStore.GetIterFirst (out root) && fileStore.IterChildren (out TreeIter child, root))
			{
				bool valid;
				do {
					FileNode node = (FileNode)fileStore.GetValue (child, 0);
					if (node.fullPath == document.Filename)
						valid = fileStore.Remove (ref child);
					else
						valid = fileStore.IterNext (ref child);
				} while (valid);
			}
			
			files.QueueDraw ();
		}

		/// <summary>
		/// Adds the document under the open-documents root only when the root exists and the file
		/// is on disk, so untitled documents get no row. The icon comes from the first enabled
		/// filter matching ShortFilename; when none matches, the row has no icon.
		/// </summary>
		void Workspace_OnAddDocument (Document document)
		{
			TreeIter root;
			if (fileStore.GetIterFirst (out root) && File.Exists (document.Filename))
			{
				FileFilter fileFilter = fileFilters.FirstOrDefault (
                    f => f.enabled && f.Matches (document.ShortFilename));
				fileStore.AppendValues (root, new FileNode (document.Filename, true, fileFilter == null 
				                        ? null : fileFilter.icon));
			}
			files.QueueDraw ();
		}

		#region Directory Properties

		/// <summary>
		/// Setting it changes the runtime's current directory and then shows the folder. A path
		/// inside no tracked folder gets its own top-level row; a tracked one is selected and
		/// scrolled to.
		/// </summary>
		public String Directory
		{
			get { return currentDirectory; }
			set {
				// Trailing separators are dropped so the value can match row paths, which carry
				// none. For example "/home/u/proj/" becomes "/home/u/proj", while a one-character
				// value such as "/" is kept.
				value = value.Length > 1 ? value.TrimEnd (Path.DirectorySeparatorChar) : value;
				
				currentDirectory = value;
				// Only IOException is caught. When it occurs an error is shown and the tree is
				// left unchanged.
				try {
					RuntimeSystem.CurrentDirectory = value;
				} catch (IOException e) {
					RedshiftCore.System.ShowErrorMsg ("Changing directory not possible!", e.Message);
					return;
				}

				// A tracked folder counts when it equals the value or contains it according to
				// IsSubdirectory.
				var parentDirectory = mainDirectories.FirstOrDefault (dir => dir == value || IsSubdirectory (dir, value));

				if (parentDirectory == null) {
					TreeIter iter = AddFolder (value);
					mainDirectories.Add (value);
					
					GtkExtensions.EnsureVisible (files, fileStore, iter);
				}
				else {
					// Searches the loaded rows breadth-first for an exact path match. A folder
					// deeper than the rows loaded so far has no row yet and is not selected.
					GtkExtensions.Visit<FileNode> (fileStore, GtkExtensions.VisitorStrategy.BreadthFirst, (_iter, node) => {
						if (node.fullPath == value)
						{
							files.Selection.SelectIter (_iter);
							GtkExtensions.EnsureVisible (files, fileStore, _iter);
							return true;
						}
						return false;
					});
				}
			}
		}

		/// <summary>
		/// Walks up from the child through its parents, comparing full names with the parent, so
		/// equal paths also count. For /a and /a/b/c the walk checks /a/b/c, /a/b and /a, and
		/// returns true. Both folders must exist, and the comparison is exact, case included.
		/// </summary>
		static bool IsSubdirectory (String parentDirName, String childDirName)
		{
			if (!System.IO.Directory.Exists (parentDirName) ||
			    !System.IO.Directory.Exists (childDirName))
				return false;
			
			DirectoryInfo parentDir = new DirectoryInfo (parentDirName);
			for (DirectoryInfo childDir = new DirectoryInfo (childDirName);
			    childDir != null;
			    childDir = childDir.Parent)
			{
				if (parentDir.FullName == childDir.FullName)
					return true;
			}

			return false;
		}
		
		/// <summary>
		/// Reading returns a copy of the tracked folders. Assigning replaces them, rebuilds the
		/// whole store with refill (which skips the first entry), then collapses every row.
		/// </summary>
		public string[] Directories {
			get {
				return mainDirectories.ToArray ();
			}
			set {
				mainDirectories.Clear ();
				mainDirectories.AddRange (value);
				RefreshFolder (true);
				files.CollapseAll ();
			}
		}

		#endregion

		/// <summary>
		/// Only file rows can be deleted, after a confirmation whose first line is the file name in
		/// bold. Windows goes through Recycle.DeleteFileOperation and other platforms through
		/// File.Delete. The folder is refreshed afterwards even when the confirmation is declined
		/// or the delete fails.
		/// </summary>
		private void DeleteDocument_Activated (object sender, EventArgs e)
		{
			FileNode fileNode = GetSelectedFile ();
			if (fileNode == null || !fileNode.isFile)
				return;

			StringBuilder question = new StringBuilder ();
			question.AppendFormat ("<b>{0}</b>\n", fileNode.fileName);
			question.AppendLine ();
			question.Append (Catalog.GetString ("Are you absolutely sure you want to delete this file? "));

			if (RedshiftCore.System.ConfirmWithDialog (question.ToString ()))
				try {
					if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
						Recycle.DeleteFileOperation (fileNode.fullPath);
					else
						File.Delete (fileNode.fullPath);
				} catch (Exception ex) {
					RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("Delete"), ex.Message);
				}
			
			RefreshFolder ();
		}
		
		/// <summary>
		/// Returns the selected row's FileNode and its iterator, or null when nothing is selected.
		/// </summary>
		FileNode GetSelectedFile (out TreeIter iter)
		{
			if (!files.Selection.GetSelected (out TreeModel model, out iter))
				return null;
			
			return (FileNode)model.GetValue (iter, 0);
		}
		
		FileNode GetSelectedFile ()
		{
			return GetSelectedFile (out _);
		}

		/// <summary>
		/// Turns on editing for the name renderer and puts the cursor in the selected row's name
		/// cell with editing started. nameRenderer_Edited does the rename and turns editing off
		/// again.
		/// </summary>
		private void RenameDocument_Activated (object sender, EventArgs e)
		{
			FileNode node = GetSelectedFile ();
			if (node == null)
				return;

			nameRenderer.Editable = true;
			if (files.Selection.GetSelected (out TreeIter iter))
			{
				TreePath path = files.Model.GetPath (iter);
				files.SetCursorOnCell (path, files.Columns [0], nameRenderer, true);
			}
		}

		/// <summary>
		/// Hands the selected file to a new ExternalDebugSessionManager to run outside the editor.
		/// </summary>
		private void RunProgram_Activated (object sender, EventArgs e)
		{
			FileNode node = GetSelectedFile ();
			if (node == null || !node.isFile)
				return;
			
			ExternalDebugSessionManager manager = new ExternalDebugSessionManager ();
			Process process = manager.Run (node.fullPath);
		}

		/// <summary>
		/// Returns the folder a new entry would go into: a folder row itself, or a file's
		/// containing folder. Rows under top-level row 0, the open documents, give null unless
		/// allowOpenDocuments is set.
		/// </summary>
		String GetParentFolder (bool allowOpenDocuments = false)
		{
			FileNode fileNode = GetSelectedFile (out TreeIter iter);
			if (fileNode == null)
				return null;

			if (!allowOpenDocuments && fileStore.GetPath (iter).Indices [0] == 0)
				return null;
			else
				return fileNode.isFile ? Path.GetDirectoryName (fileNode.fullPath) : fileNode.fullPath;
		}
		
		/// <summary>
		/// Creates a uniquely named folder inside a selected folder or next to a selected file,
		/// adds its row, selects it and starts a rename. Names run "New folder", then "New folder
		/// (1)", "New folder (2)" and so on until one is free.
		/// </summary>
		private void CreateDirectory_Activated (object sender, EventArgs e)
		{
			FileNode fileNode = GetSelectedFile ();
			if (fileNode == null)
				return;

			string parent = fileNode.isFile ? Path.GetDirectoryName (fileNode.fullPath) : fileNode.fullPath;
			string newDirectory = Path.Combine (parent, "New folder");
			
			int count = 1;
			while (System.IO.Directory.Exists (newDirectory))
			{
				newDirectory = String.Format ("{0} ({1})", Path.Combine (parent, "New folder"), count++);
			}
			
			try {
				System.IO.Directory.CreateDirectory (newDirectory);
				
				// For a file row the new folder is appended to the file's parent row; otherwise it
				// goes under the selected folder row.
				files.Selection.GetSelected (out TreeIter iter);
				if (fileNode.isFile)
					fileStore.IterParent (out iter, iter);

				iter = fileStore.AppendValues (iter, new FileNode (newDirectory, false));
				GtkExtensions.ExpandRow (files, fileStore, iter, false);
				GtkExtensions.SelectRow (files, iter);

				// Starting the rename lets the new folder be named right away through
				// nameRenderer_Edited.
				RedshiftCore.DirectoryBrowser.RenameDocument.Activate ();
			} catch (IOException e2) {
				RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("New folder"), e2.Message, 
				                       RedshiftCore.MainWindow.Window);
			}
		}

		/// <summary>
		/// Same flow for an empty Quasar source file: "new.q", then "new_1.q", "new_2.q" and so on
		/// until one is free, shown with the Quasar icon and selected for renaming. GetParentFolder
		/// returns null under the open-documents root, where Files_Selection_Changed keeps this
		/// action disabled.
		/// </summary>
		private void CreateNewFile_Activated (object sender, EventArgs e)
		{
			FileNode fileNode = GetSelectedFile ();
			if (fileNode == null)
				return;

			string parent = GetParentFolder ();
			string newFile = Path.Combine (parent, "new.q");
			
			int count = 1;
			while (File.Exists (newFile))
			{
				newFile = String.Format ("{0}_{1}.q", Path.Combine (parent, "new"), count++);
			}
			
			try {
				File.WriteAllText (newFile, string.Empty);
				
				files.Selection.GetSelected (out TreeIter iter);
				if (fileNode.isFile)
					fileStore.IterParent (out iter, iter);

				TreeIter newFileIter = fileStore.AppendValues (iter, new FileNode (newFile, true, "Icon.QuasarFile.png"));
				GtkExtensions.ExpandRow (files, fileStore, iter, false);
				GtkExtensions.SelectRow (files, newFileIter);

				RedshiftCore.DirectoryBrowser.RenameDocument.Activate ();
			} catch (IOException e2) {
				RedshiftCore.System.ShowErrorMsg (Catalog.GetString ("New file"), e2.Message, 
					RedshiftCore.MainWindow.Window);
			}
		}
		
		/// <summary>
		/// Accepts rows under the open-documents root too and opens the folder that holds the
		/// document.
		/// </summary>
		private void OpenInFileExplorer_Activated (object sender, EventArgs e)
		{
			String parentDir = GetParentFolder (true);

			if (parentDir == null)
				return;

			RedshiftCore.System.OpenFileExplorer (parentDir);
		}
		
		/// <summary>
		/// As with the file explorer, the folder of an open document is accepted.
		/// </summary>
		private void OpenTerminal_Activated (object sender, EventArgs e)
		{
			String parentDir = GetParentFolder (true);

			if (parentDir == null)
				return;

			RedshiftCore.System.OpenTerminal (parentDir);
		}

		
		#endregion
	}
}
