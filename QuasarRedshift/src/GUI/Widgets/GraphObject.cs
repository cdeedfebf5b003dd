using System.Collections.Generic;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A directed graph of named nodes (e.g. the optimization passes of a function), shown by a
	/// <see cref="GraphEditorWidget"/>.
	/// </summary>
	public class GraphObject
	{
		/// <summary>
		/// A node: its name, the object it stands for and how it is drawn.
		/// </summary>
		public class Node
		{
			public string name;
			/// <summary>The object the node stands for (e.g. the XML element of a pass).</summary>
			public object data;
			/// <summary>Drawn in strong colours (an active pass) rather than greyed out.</summary>
			public bool highlighted;
			/// <summary>Drawn beside its parent rather than in the main chain.</summary>
			public bool sideDisplay;
			public string tooltipMarkup;
			internal readonly List<Node> parentList = new List<Node>();
			internal readonly List<Node> childList = new List<Node>();

			public Node(string name, object data = null)
			{
				this.name = name;
				this.data = data;
			}

			/// <summary>The nodes with a link to this one.</summary>
			public IEnumerable<Node> parents { get { return parentList; } }
		}

		/// <summary>The nodes in the order they were added.</summary>
		public readonly List<Node> nodes = new List<Node>();

		public void Add(Node node)
		{
			nodes.Add(node);
		}

		/// <summary>Adds a link from <paramref name="from"/> to <paramref name="to"/> (once).</summary>
		public void AddLink(Node from, Node to)
		{
			if (from.childList.Contains(to))
				return;
			from.childList.Add(to);
			to.parentList.Add(from);
		}
	}
}
