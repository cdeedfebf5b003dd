using Gtk;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// The shell window of Redshift: a top-level window whose content is a vertical stack of the
	/// main menu bar, the main toolbar and the workspace that holds the dock frame. Each Create
	/// method adds its part below the previous one, so they are called in that order.
	/// </summary>
	public class MDIContainer : Window
	{
		readonly VBox layout = new VBox(false, 0);

		/// <summary>
		/// Creates the shell window.
		/// </summary>
		/// <param name="name">Widget name, used by GTK theming.</param>
		/// <param name="title">Window title.</param>
		/// <param name="width">Default width in pixels.</param>
		/// <param name="height">Default height in pixels.</param>
		/// <param name="maximize">Whether the window opens maximized.</param>
		public MDIContainer(string name, string title, int width, int height, bool maximize)
			: base(WindowType.Toplevel)
		{
			Name = name;
			Title = title;
			SetDefaultSize(width, height);
			WindowPosition = WindowPosition.Center;
			if (maximize)
				Maximize();

			Add(layout);
			layout.Show();
		}

		/// <summary>
		/// Creates the main menu bar and packs it at the top of the window.
		/// </summary>
		public MenuBar CreateMainMenu(string name)
		{
			var menuBar = new MenuBar { Name = name };
			layout.PackStart(menuBar, false, false, 0);
			menuBar.Show();
			return menuBar;
		}

		/// <summary>
		/// Creates the main toolbar and packs it below the menu bar.
		/// </summary>
		public Toolbar CreateToolBar(string name)
		{
			var toolbar = new Toolbar { Name = name };
			layout.PackStart(toolbar, false, false, 0);
			toolbar.Show();
			return toolbar;
		}

		/// <summary>
		/// Creates the workspace box that takes all the remaining space of the window.
		/// </summary>
		public HBox CreateWorkspace()
		{
			var workspace = new HBox(false, 0);
			layout.PackStart(workspace, true, true, 0);
			workspace.Show();
			return workspace;
		}
	}
}
