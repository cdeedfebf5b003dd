// Stands in for MonoDevelop.Components.Docking.DockItemBehavior: what a dock item allows.
using System;

namespace MonoDevelop.Components.Docking
{
	[Flags]
	public enum DockItemBehavior
	{
		/// <summary>The item is never placed beside another one (Left/Right locations stack it below instead).</summary>
		NeverHorizontal = 2,
		/// <summary>The item has no title bar (e.g. the documents area).</summary>
		NoGrip = 32
	}
}
