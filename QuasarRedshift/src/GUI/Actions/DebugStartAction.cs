/*
 * Routes the debug Start action to the session manager: Initialize subscribes to its Activated
 * event, Uninitialize detaches it, and each activation calls StartContinue.
 */
using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Event handler for debug start action.
	/// </summary>
	class DebugStartAction : IActionHandler
	{

		public void Initialize ()
		{
			RedshiftCore.Actions.Debug.Start.Activated += Activated;
		}

		public void Uninitialize ()
		{
			RedshiftCore.Actions.Debug.Start.Activated -= Activated;
		}

		void Activated (object sender, EventArgs e)
		{
			try
			{
				RedshiftCore.DebugSessionManager.StartContinue();
			}
			catch (Exception ex)
			{
				// Exceptions are shown in an error dialog titled with the localized word Start
				// instead of leaving the handler.
				RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Start"), ex.Message);
			}
		}
				
	}
}
