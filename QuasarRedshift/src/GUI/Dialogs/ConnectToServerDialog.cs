using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Asks for the host name and port of a remote Quasar debugging server. Answers are OK,
	/// Help (the remoting manual) and Cancel.
	/// </summary>
	public class ConnectToServerDialog : Dialog
	{
		/// <summary>A server: host name and port (as typed).</summary>
		public class HostNode
		{
			public string hostName;
			public string port;
		}

		readonly Entry host, port;

		public ConnectToServerDialog()
		{
			Title = Catalog.GetString("Connect to remote server");
			Modal = true;
			BorderWidth = 6;
			var table = new Table(2, 2, false) { RowSpacing = 6, ColumnSpacing = 6 };
			host = new Entry { Text = RedshiftCore.Debugger.RemoteHostName ?? "localhost", ActivatesDefault = true };
			int defaultPort = RedshiftCore.Debugger.RemoteHostPort > 0 ? RedshiftCore.Debugger.RemoteHostPort
				: (int)ConfigurationSystem.Compiler["SERVER_DEBUGGING_PORT"];
			port = new Entry { Text = defaultPort.ToString(), ActivatesDefault = true, WidthChars = 8 };
			table.Attach(new Label(Catalog.GetString("Host name:")) { Xalign = 0 }, 0, 1, 0, 1, AttachOptions.Fill, AttachOptions.Fill, 0, 0);
			table.Attach(host, 1, 2, 0, 1);
			table.Attach(new Label(Catalog.GetString("Port:")) { Xalign = 0 }, 0, 1, 1, 2, AttachOptions.Fill, AttachOptions.Fill, 0, 0);
			table.Attach(port, 1, 2, 1, 2, AttachOptions.Fill, AttachOptions.Fill, 0, 0);
			VBox.PackStart(table, false, false, 0);
			AddButton(Stock.Help, ResponseType.Help);
			AddButton(Stock.Cancel, ResponseType.Cancel);
			AddButton(Stock.Connect, ResponseType.Ok);
			DefaultResponse = ResponseType.Ok;
			VBox.ShowAll();
		}

		/// <summary>The window the dialog belongs to.</summary>
		public new Window Parent
		{
			get { return TransientFor; }
			set { TransientFor = value; }
		}

		/// <summary>The server entered.</summary>
		public HostNode SelectedHostNode
		{
			get { return new HostNode { hostName = host.Text.Trim(), port = port.Text.Trim() }; }
		}
	}
}
