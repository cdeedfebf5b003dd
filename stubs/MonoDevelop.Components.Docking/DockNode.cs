// Part of the MonoDevelop.Components.Docking stand-in: the placement tree the frame builds from DefaultLocation.
using System.Collections.Generic;

namespace MonoDevelop.Components.Docking
{
	/// <summary>A node of the placement tree: a group of items shown as tabs, or a split of two nodes.</summary>
	class DockNode
	{
		public DockNode Parent;

		// group
		public readonly List<DockItem> Items = new List<DockItem>();

		// split
		public bool IsSplit, Horizontal;
		public DockNode First, Second;

		public static DockNode Group(DockItem item)
		{
			DockNode node = new DockNode();
			node.Items.Add(item);
			return node;
		}

		public static DockNode Split(bool horizontal, DockNode first, DockNode second)
		{
			DockNode node = new DockNode { IsSplit = true, Horizontal = horizontal, First = first, Second = second };
			first.Parent = node;
			second.Parent = node;
			return node;
		}
	}
}
