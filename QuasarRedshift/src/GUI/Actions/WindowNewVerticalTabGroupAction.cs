using System;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; New vertical tab group: opens a second tab group to the right of the
	/// documents and moves the active document into it.
	/// </summary>
	internal class WindowNewVerticalTabGroupAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.NewVerticalTabGroup.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.NewVerticalTabGroup.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			WindowNewHorizontalTabGroupAction.OpenTabGroup("Canvas/Right");
		}
	}
}
