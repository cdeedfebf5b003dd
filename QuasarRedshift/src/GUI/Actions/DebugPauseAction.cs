/*
 * Routes the debug Pause action to the session manager: Initialize subscribes to its Activated
 * event, Uninitialize detaches it, and each activation asks the manager to pause.
 */
using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Event handler for debug pause action.
	/// </summary>
	class DebugPauseAction : IActionHandler
	{

		public void Initialize ()
		{
			RedshiftCore.Actions.Debug.Pause.Activated += Activated;
		}

		public void Uninitialize ()
		{
			RedshiftCore.Actions.Debug.Pause.Activated -= Activated;
		}

		void Activated (object sender, EventArgs e)
		{
			try
			{
				RedshiftCore.DebugSessionManager.Pause();
			}
			catch (Exception ex)
			{
				// Exceptions are shown in an error dialog with the localized title instead of
				// escaping the event handler.
				RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Pause"), ex.Message);
			}
		}
				
	}
}
