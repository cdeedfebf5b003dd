using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Save all: saves every document with unsaved changes.
	/// </summary>
	internal class WindowSaveAllAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.SaveAll.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.SaveAll.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			RedshiftCore.Workspace.SaveAllDocuments();
		}
	}
}
