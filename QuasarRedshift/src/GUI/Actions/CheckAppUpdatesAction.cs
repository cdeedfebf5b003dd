/*
 * Starts an update check, passing true, whenever the CheckAppUpdates action of
 * RedshiftCore.Actions.Help fires; Initialize subscribes the handler and Uninitialize removes that
 * same subscription.
 */
using System;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.Core;
using Gtk;
using Quasar.Redshift;

namespace Quasar.Redshift.GUI.Actions
{
	internal class CheckAppUpdatesAction: IActionHandler
	{		
		public CheckAppUpdatesAction()
		{}

		public void Initialize()
		{
			RedshiftCore.Actions.Help.CheckAppUpdates.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Help.CheckAppUpdates.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			RedshiftCore.AutomaticUpdates.CheckUpdates(true);			
		}
	}
}
