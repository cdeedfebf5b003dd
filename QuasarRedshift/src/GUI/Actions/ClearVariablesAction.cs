using System;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Clears all variables of the debugging session's workspace, after asking the user.
	/// </summary>
	internal class ClearVariablesAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Workspace.ClearVariables.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Workspace.ClearVariables.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var session = RedshiftCore.Debugger.GetCurrentSession();
			if (session == null || !ActionManager.QueryFinishDebuggingSession(Catalog.GetString("All workspace variables will be cleared.")))
				return;

			try
			{
				session.SendCmd("clear", null, true);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Clear all variables"), ex.Message);
			}
			RedshiftCore.Debugger.RaiseUpdateVariables();
		}
	}
}
