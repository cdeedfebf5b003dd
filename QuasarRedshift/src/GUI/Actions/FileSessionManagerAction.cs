using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Session manager: shows the session manager dialog, where sessions are
	/// created, renamed, duplicated, deleted and switched, and saves the sessions afterwards.
	/// </summary>
	internal class FileSessionManagerAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.SessionManager.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.SessionManager.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var dialog = new SessionManagerDialog();
			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				dialog.Run();
				RedshiftCore.Sessions.Save();
			}
			finally
			{
				dialog.Destroy();
			}
		}
	}
}
