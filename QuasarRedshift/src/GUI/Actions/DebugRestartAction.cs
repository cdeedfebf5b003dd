using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Event handler for debug restart action: stops the program and starts it again. With
	/// nothing running the program just starts.
	/// </summary>
	class DebugRestartAction : IActionHandler
	{
		bool restarting;

		public void Initialize ()
		{
			RedshiftCore.Actions.Debug.Restart.Activated += Activated;
		}

		public void Uninitialize ()
		{
			RedshiftCore.Actions.Debug.Restart.Activated -= Activated;
		}

		void Activated (object sender, EventArgs e)
		{
			IDebugSessionManager manager = RedshiftCore.DebugSessionManager;
			if (restarting)
				return;
			try
			{
				if (manager.IsButtonSensitive(StateButtons.Stop))
					manager.Stop();
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Restart"), ex.Message);
				return;
			}
			// A stopped program ends at its next statement and unwinds out of the nested main
			// loops it paused or ran in; the new run starts from the main loop itself (depth 1)
			// once nothing runs any more.
			restarting = true;
			GLib.Timeout.Add(50, () =>
			{
				if (manager.IsButtonSensitive(StateButtons.Stop) || GLib.MainContext.Depth > 1)
					return true;
				restarting = false;
				try
				{
					manager.StartContinue();
				}
				catch (Exception ex)
				{
					RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Restart"), ex.Message);
				}
				return false;
			});
		}
	}
}
