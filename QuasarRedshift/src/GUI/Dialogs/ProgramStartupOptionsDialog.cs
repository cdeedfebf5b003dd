using System.Linq;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Edits the command line arguments the startup program gets (Debug > Command line
	/// arguments).
	/// </summary>
	public class ProgramStartupOptionsDialog : Dialog
	{
		readonly Entry arguments;

		public ProgramStartupOptionsDialog()
		{
			Title = Catalog.GetString("Program startup options");
			TransientFor = RedshiftCore.MainWindow;
			Modal = true;
			WindowPosition = WindowPosition.CenterOnParent;
			BorderWidth = 6;
			VBox.Spacing = 6;
			VBox.PackStart(new Label(Catalog.GetString("Command line arguments of the program:")) { Xalign = 0 }, false, false, 0);
			arguments = new Entry { Text = RedshiftCore.Debugger.CommandLineArgs ?? string.Empty, ActivatesDefault = true, WidthChars = 60 };
			VBox.PackStart(arguments, false, false, 0);
			AddButton(Stock.Cancel, ResponseType.Cancel);
			AddButton(Stock.Ok, ResponseType.Ok);
			DefaultResponse = ResponseType.Ok;
			VBox.ShowAll();
		}

		/// <summary>
		/// Takes the arguments over; refuses (with a message) arguments with an unclosed quote.
		/// </summary>
		public bool Commit()
		{
			string text = arguments.Text.Trim();
			if (text.Count(c => c == '"') % 2 != 0)
			{
				RedshiftCore.System.ShowErrorMsg(Title, Catalog.GetString("A quote in the arguments is not closed."), this);
				return false;
			}
			RedshiftCore.Debugger.CommandLineArgs = text;
			return true;
		}
	}
}
