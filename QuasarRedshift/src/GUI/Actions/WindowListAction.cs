using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Windows: shows the list of open documents, where documents are activated, saved and closed.
	/// </summary>
	internal class WindowListAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.WindowList.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.WindowList.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var dialog = new WindowDialog();
			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				dialog.Run();
			}
			finally
			{
				dialog.Destroy();
			}
		}
	}
}
