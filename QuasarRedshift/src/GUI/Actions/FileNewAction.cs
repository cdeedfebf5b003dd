using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; New: opens an empty untitled Quasar document.
	/// </summary>
	internal class FileNewAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.New.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.New.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			RedshiftCore.Workspace.NewDocument();
		}
	}
}
