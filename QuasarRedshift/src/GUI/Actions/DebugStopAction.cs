/*
 * Routes the debug Stop action to the session manager: Initialize subscribes to its Activated
 * event, Uninitialize detaches it, and each activation stops the session.
 */
using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Event handler for debug stop action.
	/// </summary>
	class DebugStopAction : IActionHandler
	{

		public void Initialize ()
		{
			RedshiftCore.Actions.Debug.Stop.Activated += Activated;
		}

		public void Uninitialize ()
		{
			RedshiftCore.Actions.Debug.Stop.Activated -= Activated;
		}

		void Activated (object sender, EventArgs e)
		{
			try
			{
				RedshiftCore.DebugSessionManager.Stop();
			}
			catch (Exception ex)
			{
				// Exceptions become an error dialog titled with the localized word Stop rather
				// than escaping the handler.
				RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Stop"), ex.Message);
			}
		}
				
	}
}
