using System;
using System.IO;
using System.Linq;
using System.Xml;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Lists the computation engine configurations (*.device.xml in the application folder) and
	/// creates, edits (with <see cref="EditDeviceDialog"/>) and deletes them.
	/// </summary>
	public class ConfigureDevicesDialog : Dialog
	{
		readonly ListStore store = new ListStore(typeof(string), typeof(string));
		readonly TreeView view;

		public ConfigureDevicesDialog()
		{
			Title = Catalog.GetString("Configure devices");
			Modal = true;
			BorderWidth = 6;
			SetDefaultSize(520, 320);

			view = new TreeView(store);
			view.AppendColumn(Catalog.GetString("Device"), new CellRendererText(), "text", 0);
			view.AppendColumn(Catalog.GetString("File"), new CellRendererText(), "text", 1);
			view.RowActivated += (o, args) => EditSelected();
			var scrolled = new ScrolledWindow { ShadowType = ShadowType.In };
			scrolled.Add(view);

			var buttons = new VButtonBox { Layout = ButtonBoxStyle.Start, Spacing = 6 };
			var add = new Button(Stock.New);
			add.Clicked += (sender, e) => AddDevice();
			var edit = new Button(Stock.Edit);
			edit.Clicked += (sender, e) => EditSelected();
			var delete = new Button(Stock.Delete);
			delete.Clicked += (sender, e) => DeleteSelected();
			buttons.Add(add);
			buttons.Add(edit);
			buttons.Add(delete);

			var hbox = new HBox(false, 6);
			hbox.PackStart(scrolled, true, true, 0);
			hbox.PackStart(buttons, false, false, 0);
			VBox.PackStart(hbox, true, true, 0);
			AddButton(Stock.Close, ResponseType.Close);
			VBox.ShowAll();
			Reload();
		}

		/// <summary>The window the dialog belongs to.</summary>
		public new Window Parent
		{
			get { return TransientFor; }
			set { TransientFor = value; }
		}

		static string DeviceDirectory
		{
			get { return RuntimeSystem.GetApplicationDir() ?? System.IO.Path.GetDirectoryName(typeof(ConfigureDevicesDialog).Assembly.Location); }
		}

		void Reload()
		{
			store.Clear();
			if (!Directory.Exists(DeviceDirectory))
				return;
			foreach (string file in Directory.GetFiles(DeviceDirectory, "*.device.xml").OrderBy(f => f))
			{
				string name;
				try
				{
					var xml = new XmlDocument();
					xml.Load(file);
					var engine = xml.SelectSingleNode("/quasar/computation-engine") as XmlElement;
					name = engine != null ? engine.GetAttribute("name") : Catalog.GetString("(invalid)");
				}
				catch (Exception)
				{
					name = Catalog.GetString("(unreadable)");
				}
				store.AppendValues(name, file);
			}
		}

		string SelectedFile
		{
			get
			{
				TreeIter iter;
				return view.Selection.GetSelected(out iter) ? (string)store.GetValue(iter, 1) : null;
			}
		}

		/// <summary>Asks for a name and creates a configuration with one CPU device, then edits it.</summary>
		void AddDevice()
		{
			string name = RedshiftCore.System.ShowInputBoxDialog(Catalog.GetString("New device"), Catalog.GetString("Name of the device configuration:"),
				(string value, out string message) =>
				{
					message = Catalog.GetString("Use letters, digits, '-' and '_' only.");
					return value.Length > 0 && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
				}, string.Empty, this);
			if (name == null)
				return;
			string file = System.IO.Path.Combine(DeviceDirectory, name + ".device.xml");
			if (!File.Exists(file))
			{
				var xml = new XmlDocument();
				XmlElement root = xml.CreateElement("quasar");
				xml.AppendChild(root);
				XmlElement engine = xml.CreateElement("computation-engine");
				engine.SetAttribute("name", name);
				engine.SetAttribute("short-name", name);
				root.AppendChild(engine);
				XmlElement cpu = xml.CreateElement("cpu-device");
				cpu.SetAttribute("num-threads", Environment.ProcessorCount.ToString());
				cpu.SetAttribute("max-cmdqueue-size", "16");
				cpu.SetAttribute("ordinal", "0");
				engine.AppendChild(cpu);
				xml.Save(file);
			}
			Edit(file);
		}

		void EditSelected()
		{
			if (SelectedFile != null)
				Edit(SelectedFile);
		}

		void Edit(string file)
		{
			EditDeviceDialog dialog;
			try
			{
				dialog = new EditDeviceDialog(file) { TransientFor = this };
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(Title, ex.Message, this);
				return;
			}
			try
			{
				while (dialog.Run() == (int)ResponseType.Ok && !dialog.Commit())
				{
				}
			}
			finally
			{
				dialog.Destroy();
			}
			Reload();
		}

		void DeleteSelected()
		{
			string file = SelectedFile;
			if (file == null || !RedshiftCore.System.ConfirmWithDialog(string.Format(Catalog.GetString("Delete the device configuration {0}?"), System.IO.Path.GetFileName(file)), Title, this))
				return;
			File.Delete(file);
			Reload();
		}
	}
}
