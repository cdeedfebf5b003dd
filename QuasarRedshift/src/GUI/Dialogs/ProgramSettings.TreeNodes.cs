/*
 * Node types for the flat Gtk.NodeView lists in the program settings dialog. Each class is a
 * list-only tree node, and members tagged with TreeNodeValue become its visible columns, while
 * untagged members are stored on the node but not displayed.
 */
using System.Runtime.CompilerServices;

using Quasar.Redshift.Core;
using Quasar.Compiler;
using Quasar.Redshift.GUI.Managers;
using Quasar.Hardware;

using Mono.Unix;

namespace Quasar.Redshift.GUI.Dialogs
{
	public partial class ProgramSettings : Gtk.Dialog
	{
		[Gtk.TreeNode(ListOnly = true)]
		public class ModuleDirNode : Gtk.TreeNode
		{
			[Gtk.TreeNodeValue(Column = 0)]
			public string path;

			public ModuleDirNode(string path){
				this.path = path;
			}
		}

		[Gtk.TreeNode(ListOnly = true)]
		public class CompilerNode : Gtk.TreeNode
		{
			[Gtk.TreeNodeValue(Column = 0)]
			public readonly string Description;
			/// <summary>
			/// Not a column; holds the number that goes with the displayed description.
			/// </summary>
			public readonly int Value;
			public readonly string EnvironmentVar;
			/// <summary>
			/// Null when the entry has no operating system requirement, which is the constructor's
			/// default.
			/// </summary>
			public readonly OS? RequiredOS;

			public CompilerNode(string description, int value, string envVar = null, OS? requiredOS = null){
				this.Description = description;
				this.Value = value;
				this.EnvironmentVar = envVar;
				this.RequiredOS = requiredOS;
			}
		}

		[Gtk.TreeNode(ListOnly = true)]
		public class EnumNode : Gtk.TreeNode
		{
			[Gtk.TreeNodeValue(Column = 0)]
			public readonly string Description;
			public readonly int Value;

			public EnumNode(string description, int value){
				this.Description = description;
				this.Value = value;
			}
		}

		[Gtk.TreeNode(ListOnly = true)]
		class ProfilingMetricNode : Gtk.TreeNode {

			/// <summary>
			/// Public and mutable, and the Active column reads it on each fetch, so changing it
			/// changes what column 0 reports.
			/// </summary>
			public bool active;
			public ResourceCategory resourceCategory;
			public string description;

			public ProfilingMetricNode (bool active, ResourceCategory resourceCategory, string description)
			{
				this.active = active;
				this.resourceCategory = resourceCategory;
				this.description = description;
			}

			[Gtk.TreeNodeValue (Column = 0)]
			public bool Active {
				get { return this.active; }
			}

			[Gtk.TreeNodeValue (Column = 1)]
			public string Description {
				get { return this.description; }
			}
		}
	}
}
