using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Close all but this: closes every document except the active one.
	/// </summary>
	internal class WindowCloseAllButThisAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.CloseAllButThis.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.CloseAllButThis.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			if (RedshiftCore.Workspace.ActiveDocument != null)
				RedshiftCore.Workspace.CloseAllDocumentsExcept(RedshiftCore.Workspace.ActiveDocument);
		}
	}
}
