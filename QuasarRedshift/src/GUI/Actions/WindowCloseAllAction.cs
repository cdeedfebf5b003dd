using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Close all: closes every document, asking once about unsaved ones.
	/// </summary>
	internal class WindowCloseAllAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.CloseAll.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.CloseAll.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			RedshiftCore.Workspace.CloseAllDocuments();
		}
	}
}
