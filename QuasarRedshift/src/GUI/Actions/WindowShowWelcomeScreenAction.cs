using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Welcome screen: shows the welcome screen with the recent files, samples and templates.
	/// </summary>
	internal class WindowShowWelcomeScreenAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.ShowWelcomeScreen.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.ShowWelcomeScreen.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var welcome = new WelcomeScreen();
			try
			{
				welcome.TransientFor = RedshiftCore.MainWindow.Window;
				welcome.Run();
			}
			finally
			{
				welcome.Destroy();
			}
		}
	}
}
