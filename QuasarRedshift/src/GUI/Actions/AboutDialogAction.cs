/*
 * Shows a modal about dialog each time the About action of RedshiftCore.Actions.Help fires;
 * Initialize attaches the handler, Uninitialize detaches it, and the finally block destroys each
 * dialog even if Run throws.
 */
using System;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.Core;
using Gtk;
using Quasar.Redshift;

namespace Quasar.Redshift.GUI.Actions
{
	internal class AboutDialogAction: IActionHandler
	{		
		public AboutDialogAction()
		{}

		public void Initialize()
		{
			RedshiftCore.Actions.Help.About.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Help.About.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			Dialogs.AboutDialog ad=new Dialogs.AboutDialog();
			
			try
			{
				ad.Run();
			}
			finally
			{
				ad.Destroy();
			}
		}
	}
}
