using Gtk;
using Mono.Unix;
using Action = Gtk.Action;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// The actions of the workspace browser's toolbar and context menu. The browser pad registers
	/// their icons and handles them; they exist from the start, so the pad finds them whenever it
	/// is initialized.
	/// </summary>
	public class DirectoryBrowserActions
	{
		public DirectoryBrowserActions()
		{
			CollapseAll = new Action("CollapseAll", Catalog.GetString("Collapse all"), null, "Icon.Collapse.png");
			Refresh = new Action("Refresh", Catalog.GetString("Refresh"), null, Stock.Refresh);
			ClearDirectories = new Action("ClearDirectories", Catalog.GetString("Remove all folders"), null, Stock.Clear);
			AddDirectory = new Action("AddDirectory", Catalog.GetString("Add folder..."), null, "Icon.Folder.Add.png");
			RemoveDirectory = new Action("RemoveDirectory", Catalog.GetString("Remove folder"), null, "Icon.Folder.Delete.png");
			FileDirectory = new Action("FileDirectory", Catalog.GetString("Go to the folder of the current file"), null, "Icon.Sync.png");
			Home = new Action("Home", Catalog.GetString("Home directory"), null, "Icon.Home.png");
			ViewColumns = new ToggleAction("ViewColumns", Catalog.GetString("Show date and size"), null, "Icon.View.Columns.png");
			CreateDirectory = new Action("CreateDirectory", Catalog.GetString("New folder..."), null, Stock.Directory);
			CreateNewFile = new Action("CreateNewFile", Catalog.GetString("New file..."), null, Stock.New);
			OpenInFileExplorer = new Action("OpenInFileExplorer", Catalog.GetString("Open in file manager"), null, Stock.Open);
			OpenTerminal = new Action("OpenTerminal", Catalog.GetString("Open terminal here"), null, "Icon.Terminal.png");
		}

		public Action CollapseAll { get; private set; }

		public Action Refresh { get; private set; }

		public Action ClearDirectories { get; private set; }

		public Action AddDirectory { get; private set; }

		public Action RemoveDirectory { get; private set; }

		public Action FileDirectory { get; private set; }

		public Action Home { get; private set; }

		public ToggleAction ViewColumns { get; private set; }

		public Action CreateDirectory { get; private set; }

		public Action CreateNewFile { get; private set; }

		public Action OpenInFileExplorer { get; private set; }

		public Action OpenTerminal { get; private set; }
	}
}
