// Stands in for MonoDevelop.Components.Docking.DockLayout: a named arrangement of the dock items (which are
// shown, how, and the splitter positions), read from and written to XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace MonoDevelop.Components.Docking
{
	/// <summary>
	/// A layout: per item id its visibility and status, and the splitter positions. XML:
	/// &lt;layout name="..."&gt;&lt;item id="..." visible="True" status="Dockable"/&gt;...&lt;split path="r1" position="240"/&gt;&lt;/layout&gt;.
	/// </summary>
	public class DockLayout
	{
		internal class ItemState
		{
			public bool Visible;
			public DockItemStatus Status;
		}

		internal readonly Dictionary<string, ItemState> Items = new Dictionary<string, ItemState>();
		internal readonly Dictionary<string, int> SplitPositions = new Dictionary<string, int>();

		internal DockLayout(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		internal DockLayout Clone(string name)
		{
			DockLayout copy = new DockLayout(name);
			foreach (KeyValuePair<string, ItemState> p in Items)
				copy.Items[p.Key] = new ItemState { Visible = p.Value.Visible, Status = p.Value.Status };
			foreach (KeyValuePair<string, int> p in SplitPositions)
				copy.SplitPositions[p.Key] = p.Value;
			return copy;
		}

		/// <summary>Writes the layout as one &lt;layout&gt; element.</summary>
		public void Write(XmlWriter writer)
		{
			writer.WriteStartElement("layout");
			writer.WriteAttributeString("name", Name);
			foreach (KeyValuePair<string, ItemState> p in Items)
			{
				writer.WriteStartElement("item");
				writer.WriteAttributeString("id", p.Key);
				writer.WriteAttributeString("visible", p.Value.Visible.ToString());
				writer.WriteAttributeString("status", p.Value.Status.ToString());
				writer.WriteEndElement();
			}
			foreach (KeyValuePair<string, int> p in SplitPositions)
			{
				writer.WriteStartElement("split");
				writer.WriteAttributeString("path", p.Key);
				writer.WriteAttributeString("position", p.Value.ToString());
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>Reads a &lt;layout&gt; element; &lt;item&gt; elements may be nested (as in MonoDevelop's layouts.xml).</summary>
		internal static DockLayout Read(XElement element)
		{
			DockLayout layout = new DockLayout((string)element.Attribute("name") ?? string.Empty);
			foreach (XElement item in element.Descendants("item").Where(e => e.Attribute("id") != null))
			{
				DockItemStatus status;
				if (!Enum.TryParse((string)item.Attribute("status") ?? "Dockable", true, out status))
					status = DockItemStatus.Dockable;
				layout.Items[(string)item.Attribute("id")] = new ItemState
				{
					Visible = !string.Equals((string)item.Attribute("visible"), "false", StringComparison.OrdinalIgnoreCase),
					Status = status
				};
			}
			foreach (XElement split in element.Descendants("split"))
			{
				int position;
				if (split.Attribute("path") != null && int.TryParse((string)split.Attribute("position"), out position))
					layout.SplitPositions[(string)split.Attribute("path")] = position;
			}
			return layout;
		}
	}
}
