/*
 * Lets the user edit a computation-engine XML configuration: a device name, a short name and a
 * list of sub-devices, each with a target type, device ordinal, maximum concurrency and
 * command-queue size. The constructor builds four node-view columns and attaches edit handlers
 * that write straight into the fields of the row's SubDeviceNode. It then resolves the file path
 * and loads the XML into the node store. Commit rejects rows that repeat a target and ordinal
 * pair, then rewrites the whole file from the node store. Loading and deleting enable the Delete
 * button only while more than one row remains.
 */
using System;
using System.Linq;
using System.Xml;

using Gtk;

using Mono.Unix;
using System.IO;

using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;

namespace Quasar.Redshift
{
	public partial class EditDeviceDialog : Gtk.Dialog
	{
		/// <summary>
		/// Full path resolved in the constructor; LoadDeviceConfiguration reads it and Commit
		/// overwrites it.
		/// </summary>
		private string fileName;

		/// <summary>
		/// Order matters: the columns are built first, then the node store is set, and only then is
		/// the file loaded, because loading adds nodes to nodeView.NodeStore.
		/// </summary>
		public EditDeviceDialog (string deviceName)
		{
			Build ();

			var column = GtkExtensions.NewColumn (Catalog.GetString ("Type"), 150);
			var typeRenderer = new CellRendererText ();
			column.PackStart (typeRenderer, true);
			// Shows the node's type string from column 0, for example "cpu-device".
			column.AddAttribute (typeRenderer, "text", 0);

			var ordinalColumn = GtkExtensions.NewColumn (Catalog.GetString ("Device"), 350);
			var ordinalRenderer = new CellRendererCombo ();
			ordinalColumn.PackStart (ordinalRenderer, true);
			ordinalRenderer.Editable = true;
			// Column 0 of the combo model is the display text and column 1 is the
			// ComputationDeviceInfo. TextColumn 0 makes that display text the value the Edited
			// handler receives as NewText.
			ordinalRenderer.Model = new ListStore(typeof(string), typeof(ComputationDeviceInfo));
			ordinalRenderer.TextColumn = 0;
            foreach (ComputationDeviceInfo comp in RedshiftCore.Debugger.ComputationDevices) {
                // Generic targets are never offered as choices.
                if (comp.target != ModuleTargets.Generic)
                    ((ListStore)ordinalRenderer.Model).AppendValues(string.Format("[{0}] {1}", comp.target, comp.name), comp);
            }
			ordinalColumn.AddAttribute (ordinalRenderer, "active", 1);
            // The shown text is derived from the row's ordinal (column 1) and target (column 4).
            // The ordinal indexes the Debugger's devices of that target, in list order. For
            // example, ordinal 1 with target CUDA shows the second CUDA device. An out-of-range
            // ordinal shows empty text.
            ordinalColumn.SetCellDataFunc(ordinalRenderer, (CellLayout layout, CellRenderer cell, TreeModel model, TreeIter iter) =>
            {
                int ordinal = (int)model.GetValue(iter, 1);
                var target = (ModuleTargets)model.GetValue(iter, 4);
                var devicesOfTarget = RedshiftCore.Debugger.ComputationDevices.Where(d => d.target == target).ToList();
                if (ordinal < 0 || ordinal >= devicesOfTarget.Count) {
                    ((CellRendererText)ordinalRenderer).Text = string.Empty;
                    return;
                }
                ComputationDeviceInfo comp = devicesOfTarget[ordinal];
                ((CellRendererText)ordinalRenderer).Text = string.Format("[{0}] {1}", comp.target, comp.name);
            });

			// Add the event handler.
			((CellRendererText) ordinalRenderer).Edited += (o, args) => {
				int index = 0;
				TreeIter iter, comboIter;
				TreePath path = new TreePath(args.Path);
				// Scans the combo entries for one whose display text equals NewText. The first
				// match copies its ordinal and target into the row's node. If nothing matches, the
				// node is left unchanged.
				if (nodeView.Model.GetIter(out iter, path) && ordinalRenderer.Model.GetIterFirst(out comboIter))
				{
					var subdev = (SubDeviceNode)nodeView.Model.GetValue(iter, 5);
					do {
						string model = (string)ordinalRenderer.Model.GetValue(comboIter, 0);
						var selectedDevice = (ComputationDeviceInfo)ordinalRenderer.Model.GetValue(comboIter, 1);
						if (model == args.NewText)
						{
							subdev.ordinal = selectedDevice.ordinal;
							subdev.moduleTargets = selectedDevice.target;
							// Commit uses this string as the element name. Any target other than
							// CPU, CUDA or OpenCL yields an empty string.
							subdev.type = subdev.moduleTargets == ModuleTargets.CPU ? "cpu-device" : 
									subdev.moduleTargets == ModuleTargets.CUDA ? "cuda-device" : 
									subdev.moduleTargets == ModuleTargets.OpenCL ? "opencl-device" : string.Empty;
							break;
						}
						index++;
					} while (ordinalRenderer.Model.IterNext(ref comboIter));
				}
			};

			var maxConcurrencyColumn = GtkExtensions.NewColumn (Catalog.GetString ("Max concurrency"), 100);
			var maxConcurrencyRenderer = new CellRendererSpin();
			maxConcurrencyRenderer.Editable = true;
			// The spin button's bounds are 1 to 8 in steps of 1.
			maxConcurrencyRenderer.Adjustment= new Adjustment(0, 1, 8, 1,1,1);
			maxConcurrencyColumn.PackStart (maxConcurrencyRenderer, true);
			maxConcurrencyColumn.AddAttribute (maxConcurrencyRenderer, "text", 2);

			((CellRendererText) maxConcurrencyRenderer).Edited += (o, args) => {
				TreeIter iter;
				TreePath path = new TreePath(args.Path);
				if (nodeView.Model.GetIter(out iter, path))
				{
					var subdev = (SubDeviceNode)nodeView.Model.GetValue(iter, 5);
					int maxConcurrency;
					// Text that does not parse as an integer is ignored, so the previous value is
					// kept.
					if (int.TryParse(args.NewText, out maxConcurrency))
						subdev.maxConcurrency = maxConcurrency;
				}
			};
			
			var maxCmdQueueSizeColumn = GtkExtensions.NewColumn (Catalog.GetString ("Max command queue size"), 100);
			var maxCmdQueueSizeRenderer = new CellRendererSpin();
			maxCmdQueueSizeRenderer.Editable = true;
			// The spin button's bounds are 1 to 64.
			maxCmdQueueSizeRenderer.Adjustment= new Adjustment(0, 1, 64, 1,1,1);
			maxCmdQueueSizeColumn.PackStart (maxCmdQueueSizeRenderer, true);
			maxCmdQueueSizeColumn.AddAttribute (maxCmdQueueSizeRenderer, "text", 3);

			((CellRendererText) maxCmdQueueSizeRenderer).Edited += (o, args) => {
				TreeIter iter;
				TreePath path = new TreePath(args.Path);
				if (nodeView.Model.GetIter(out iter, path))
				{
					var subdev = (SubDeviceNode)nodeView.Model.GetValue(iter, 5);
					int maxCmdQueueSize;
					if (int.TryParse(args.NewText, out maxCmdQueueSize))
						subdev.maxCmdQueueSize = maxCmdQueueSize;
				}
			};

			nodeView.AppendColumn (column);
			nodeView.AppendColumn (ordinalColumn);
			nodeView.AppendColumn (maxConcurrencyColumn);
			nodeView.AppendColumn (maxCmdQueueSizeColumn);

			GtkWorkarounds.SetNodeViewStore (nodeView, typeof(SubDeviceNode));

			// A bare name such as "gpu" becomes "gpu.device.xml" in the application directory, or
			// in the assembly's directory when GetApplicationDir returns null. A name with an
			// extension is used as given.
			if (System.IO.Path.GetExtension(deviceName) == string.Empty) {
				var mydir = RuntimeSystem.GetApplicationDir ();
				var quasardir = System.IO.Path.GetDirectoryName (GetType ().Assembly.Location);
				this.fileName = System.IO.Path.Combine(mydir ?? quasardir, string.Format("{0}.device.xml", deviceName));
			} else {
				this.fileName = deviceName;
			}

			this.LoadDeviceConfiguration (this.fileName);
		}

		/// <summary>
		/// Its public fields are bound to model columns 0 to 5 through the TreeNodeValue
		/// attributes. The edit handlers change these fields directly.
		/// </summary>
		[TreeNode(ListOnly=true)]
		private class SubDeviceNode : TreeNode {
			[TreeNodeValue(Column=0)]
			public string type;
			[TreeNodeValue(Column=1)]
			public int ordinal;
			[TreeNodeValue(Column=2)]
			public int maxConcurrency;
			[TreeNodeValue(Column=3)]
			public int maxCmdQueueSize;
			[TreeNodeValue(Column=4)]
            public ModuleTargets moduleTargets;
			/// <summary>
			/// Column 5 lets the handlers get the node object back with GetValue(iter, 5).
			/// </summary>
			[TreeNodeValue(Column=5)]
			public SubDeviceNode self; // We use this for unboxing the selected tree node

            public SubDeviceNode(string type, int ordinal, int maxConcurrency, int maxCmdQueueSize, ModuleTargets moduleTargets)
			{
				this.type = type;
				this.ordinal = ordinal;
				this.maxConcurrency = maxConcurrency;
				this.maxCmdQueueSize = maxCmdQueueSize;
				this.moduleTargets = moduleTargets;
				this.self = this;
			}

			/// <summary>
			/// Identity is the target plus the ordinal, and the type and limits are ignored. Two
			/// rows for the same physical device therefore compare equal, which is what the
			/// distinct count in Commit relies on.
			/// </summary>
			public override int GetHashCode ()
			{
				return moduleTargets.GetHashCode () ^ ordinal.GetHashCode ();
			}
	
			public override bool Equals (object _obj)
			{
				SubDeviceNode obj = (SubDeviceNode)_obj;
				return obj.moduleTargets == this.moduleTargets && obj.ordinal == this.ordinal;
			}
		}

		/// <summary>
		/// Throws if the file has no /quasar/computation-engine element. Each child element
		/// supplies an ordinal, a concurrency ("num-threads" for cpu-device, otherwise
		/// "max-concurrency") and a queue size. Any attribute that is missing or does not parse
		/// gives 0.
		/// </summary>
		private void LoadDeviceConfiguration(string fileName)
		{
			var xml = new XmlDocument ();
			xml.Load (fileName);

			var deviceElement = xml.SelectSingleNode ("/quasar/computation-engine") as XmlElement;
			if (deviceElement == null)
				throw new InvalidOperationException (
					string.Format (
						"XML Config file '{0}' does not contain a valid <computation-engine> tag!",
						fileName));
			
			txtDeviceName.Text = deviceElement.GetAttribute ("name");
			txtShortDeviceName.Text = deviceElement.GetAttribute ("short-name");

            // Clearing first means a reload replaces the rows instead of appending to them.
            nodeView.NodeStore.Clear();
            foreach (XmlElement el in deviceElement.SelectNodes ("*").OfType<XmlElement>()) {
                int ordinal;
                int.TryParse (el.GetAttribute ("ordinal"), out ordinal);
                int maxConcurrency;
                int.TryParse ((el.Name == "cpu-device") ? el.GetAttribute ("num-threads") :
                    el.GetAttribute ("max-concurrency"), out maxConcurrency);
                int maxCmdQueueSize;
                int.TryParse (el.GetAttribute ("max-cmdqueue-size"), out maxCmdQueueSize);
                
                ModuleTargets moduleTarget;
                switch (el.Name) {
                case "cpu-device":
                    moduleTarget = ModuleTargets.CPU;
                    break;
                case "cuda-device":
                    moduleTarget = ModuleTargets.CUDA;
                    break;
                case "opencl-device":
                    moduleTarget = ModuleTargets.OpenCL;
                    break;
                default:
                    // Elements with any other name are skipped and produce no row.
                    continue;
                }

                var node = new SubDeviceNode (el.Name, ordinal, maxConcurrency, maxCmdQueueSize, moduleTarget);
                nodeView.NodeStore.AddNode (node);
            }

			// Delete stays enabled only when more than one row is present.
			btDeleteDevice.Sensitive = nodeView.NodeStore.GetCount() > 1;
		}

		/// <summary>
		/// Returns false after showing an error when duplicates exist. Otherwise it saves the file
		/// and returns true. The saved file contains only what the rows hold.
		/// </summary>
		internal bool Commit()
		{
			// Check that no duplicate (target and ordinal) in tree
			int count = this.nodeView.NodeStore.GetCount();
			// Distinct uses SubDeviceNode's Equals and GetHashCode. For example, two rows for CUDA
			// ordinal 0 give count 2 and distinctCount 1, so the save is refused.
			int distinctCount = this.nodeView.NodeStore
				.OfType<SubDeviceNode>()
				.Select(s => s.self)
				.Distinct()
				.Count();
			
			if (distinctCount < count)
			{
				RedshiftCore.System.ShowErrorMsg(this.Title, Catalog.GetString("Each physical device can only be selected once in the computation engine configuration!"), this);
				return false;
			}

			var document = new XmlDocument ();
			XmlElement root = document.CreateElement ("quasar");
			document.AppendChild (root);
			var deviceElement = document.CreateElement ("computation-engine");
			deviceElement.SetAttribute ("name", txtDeviceName.Text);
			deviceElement.SetAttribute ("short-name", txtShortDeviceName.Text);
			root.AppendChild (deviceElement);
			// The attribute names match the ones LoadDeviceConfiguration reads, so the saved rows
			// load back the same. OpenCL rows also get type="*", which the loader does not read.
			foreach (SubDeviceNode node in this.nodeView.NodeStore) {
				var subNode = document.CreateElement (node.type);
				deviceElement.AppendChild (subNode);
				if (node.moduleTargets == ModuleTargets.CPU)
					subNode.SetAttribute ("num-threads", node.maxConcurrency.ToString ());
				else
					subNode.SetAttribute ("max-concurrency", node.maxConcurrency.ToString ());
                subNode.SetAttribute ("max-cmdqueue-size", node.maxCmdQueueSize.ToString ());
				if (node.moduleTargets == ModuleTargets.OpenCL)
					subNode.SetAttribute ("type", "*");
				subNode.SetAttribute ("ordinal", node.ordinal.ToString ());
			}

			document.Save (this.fileName);
			return true;
		}

		protected void btAdd_Clicked (object sender, System.EventArgs e)
		{
			// A new row starts as CPU ordinal 0, with concurrency 4 and queue size 16.
			var newNode = new SubDeviceNode ("cpu-device", 0, 4, 16, ModuleTargets.CPU);
			this.nodeView.NodeStore.AddNode (newNode);
			this.nodeView.NodeSelection.SelectNode (newNode);
			btDeleteDevice.Sensitive = true;
		}

		protected void btDelete_Clicked (object sender, System.EventArgs e)
		{
			foreach (var node in nodeView.NodeSelection.SelectedNodes) {
				this.nodeView.NodeStore.RemoveNode (node);
			}

			// After a deletion, the last remaining row is selected.
			if (this.nodeView.NodeStore.GetCount () > 0)
				this.nodeView.NodeSelection.SelectNode (this.nodeView.NodeStore.ElementAt (this.nodeView.NodeStore.GetCount () - 1));
			btDeleteDevice.Sensitive = this.nodeView.NodeStore.GetCount() > 1;
		}
	}
}
