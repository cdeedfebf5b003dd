using System;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Quasar.Remoting;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Shows the machine (host, CPU, CUDA) and the computation devices of this computer or of
	/// the remote debugging server.
	/// </summary>
	public class DeviceInfoDialog : Dialog
	{
		/// <param name="remote">Whether to show the remote server's machine.</param>
		/// <param name="server">The remote server; null takes the debugger's remote server.</param>
		public DeviceInfoDialog(bool remote, IServer server = null)
		{
			Title = remote ? Catalog.GetString("Remote device information") : Catalog.GetString("Device information");
			Modal = true;
			BorderWidth = 6;
			SetDefaultSize(640, 420);
			AddButton(Stock.Close, ResponseType.Close);

			var store = new TreeStore(typeof(string), typeof(string));
			try
			{
				MachineInfo info = remote ? (server ?? RedshiftCore.Debugger.RemoteServer).GetMachineInfo() : Server.LocalHostInfo();
				Fill(store, info);
			}
			catch (Exception ex)
			{
				store.AppendValues(Catalog.GetString("Error"), ex.Message);
			}

			var view = new TreeView(store) { HeadersVisible = true };
			view.AppendColumn(Catalog.GetString("Property"), new CellRendererText(), "text", 0);
			view.AppendColumn(Catalog.GetString("Value"), new CellRendererText(), "text", 1);
			view.ExpandAll();
			var scrolled = new ScrolledWindow { ShadowType = ShadowType.In };
			scrolled.Add(view);
			VBox.PackStart(scrolled, true, true, 0);
			VBox.ShowAll();
		}

		/// <summary>The window the dialog belongs to.</summary>
		public new Window Parent
		{
			get { return TransientFor; }
			set { TransientFor = value; }
		}

		static void Fill(TreeStore store, MachineInfo info)
		{
			TreeIter machine = store.AppendValues(Catalog.GetString("Machine"), info.hostName);
			store.AppendValues(machine, Catalog.GetString("Domain"), info.domainName);
			store.AppendValues(machine, Catalog.GetString("IP address"), info.ipAddress);
			TreeIter cpu = store.AppendValues(Catalog.GetString("CPU"), info.cpu.cpuName);
			store.AppendValues(cpu, Catalog.GetString("Cores"), info.cpu.numCPUcores.ToString());
			store.AppendValues(cpu, Catalog.GetString("Architecture"), string.Format("{0}-bit", info.cpu.archBits));
			store.AppendValues(cpu, Catalog.GetString("Memory"), Misc.FormatBytes(info.cpu.totalMemory));
			store.AppendValues(cpu, Catalog.GetString("Platform"), string.Format("{0} {1}", info.cpu.platform, info.cpu.platformVersion));
			TreeIter cuda = store.AppendValues("CUDA", info.cuda.installed ? Catalog.GetString("installed") : Catalog.GetString("not installed"));
			if (info.cuda.installed)
			{
				store.AppendValues(cuda, Catalog.GetString("Driver version"), Convert.ToString(info.cuda.driverVersion));
				store.AppendValues(cuda, Catalog.GetString("Runtime version"), Convert.ToString(info.cuda.runtimeVersion));
			}
			var devices = info.computationDevices ?? new ComputationDeviceInfo[0];
			TreeIter list = store.AppendValues(Catalog.GetString("Computation devices"), devices.Length.ToString());
			foreach (ComputationDeviceInfo dev in devices)
			{
				TreeIter d = store.AppendValues(list, string.Format("[{0}] {1}", dev.target, dev.ordinal), dev.name);
				store.AppendValues(d, Catalog.GetString("Vendor"), dev.vendor);
				store.AppendValues(d, Catalog.GetString("Driver"), dev.driverVersion);
				store.AppendValues(d, Catalog.GetString("Memory"), Misc.FormatBytes(dev.totalMemory));
				store.AppendValues(d, Catalog.GetString("Available"), dev.available ? Catalog.GetString("yes") : Catalog.GetString("no"));
			}
		}
	}
}
