using System;
using System.Threading;
using Gtk;
using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;

namespace Quasar.Redshift
{
	/// <summary>
	/// Entry point of Quasar Redshift. It starts GTK and the runtime, shows the splash screen
	/// while the main window is built (the static constructor of RedshiftCore creates the
	/// managers on first use), opens the files given on the command line and runs the main loop.
	/// </summary>
	public static class MainClass
	{
		/// <summary>
		/// The thread that runs the GTK main loop. Widgets are only touched from this thread.
		/// </summary>
		public static Thread UIThread { get; private set; }

		[STAThread]
		public static void Main(string[] args)
		{
			Application.Init();
			Initialize();

			var splash = new Splashscreen();
			splash.Show();

			OpenMainWindow(status => splash.StatusText = status);
			splash.HideDelayed(1000);

			foreach (string fileName in args)
				RedshiftCore.Workspace.OpenDocument(fileName);

			Application.Run();
		}

		/// <summary>
		/// Makes the calling thread, on which GTK was initialized, the interface thread and
		/// initializes the compiler, the runtime and the IDE's settings.
		/// </summary>
		public static void Initialize()
		{
			UIThread = Thread.CurrentThread;

			CompilerSystem.Initialize();
			RuntimeSystem.Initialize();
			// The IDE's own settings (group "Redshift"), read by the managers that RedshiftCore creates.
			ConfigurationSystem.LoadConfigurationFile(typeof(MainClass).Assembly, "Quasar.Redshift.Properties", "Redshift.config.xml");
		}

		/// <summary>
		/// Builds the main window and shows it; status texts go to <paramref name="statusUpdate"/>.
		/// </summary>
		public static MainWindow OpenMainWindow(Action<string> statusUpdate)
		{
			var mainWindow = new MainWindow(statusUpdate);
			// The menus and the toolbar hold items that are added without being shown (separators,
			// the device and precision selectors); a menu bar hidden for the Mac global menu stays
			// hidden.
			if (mainWindow.MainMenu.Visible)
				mainWindow.MainMenu.ShowAll();
			mainWindow.MainToolbar.ShowAll();
			mainWindow.Window.Show();
			return mainWindow;
		}
	}
}
