using System;
using System.Linq;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Document = Quasar.Redshift.Core.Document;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Print: prints the text of the active document in a monospace font, with
	/// the file name and page number at the top of every page.
	/// </summary>
	internal class FilePrintAction : IActionHandler
	{
		const string PrintFont = "Monospace 9";

		public void Initialize()
		{
			RedshiftCore.Actions.File.Print.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.Print.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			if (RedshiftCore.Workspace.ActiveDocument != null)
				PrintDocument(RedshiftCore.Workspace.ActiveDocument, PrintOperationAction.PrintDialog);
		}

		/// <summary>
		/// Prints the document, or shows its print preview, with a GTK print operation.
		/// </summary>
		internal static void PrintDocument(Document document, PrintOperationAction action)
		{
			var textDocument = document.GetEditorTextDocument();
			string text = textDocument != null ? textDocument.Text : document.InitialText;
			string[] lines = text.Replace("\t", "    ").Split('\n');
			int linesPerPage = 1;

			var operation = new PrintOperation { JobName = document.ShortFilename, Unit = Unit.Points };
			operation.BeginPrint += (o, args) =>
			{
				Pango.Layout layout = args.Context.CreatePangoLayout();
				layout.FontDescription = Pango.FontDescription.FromString(PrintFont);
				layout.SetText("X");
				int width, height;
				layout.GetPixelSize(out width, out height);
				// Two lines are kept for the header and the blank line below it.
				linesPerPage = Math.Max(1, (int)(args.Context.Height / Math.Max(1, height)) - 2);
				operation.NPages = Math.Max(1, (lines.Length + linesPerPage - 1) / linesPerPage);
			};
			operation.DrawPage += (o, args) =>
			{
				Pango.Layout layout = args.Context.CreatePangoLayout();
				layout.FontDescription = Pango.FontDescription.FromString(PrintFont);
				layout.Width = Pango.Units.FromPixels((int)args.Context.Width);
				string header = string.Format("{0} - {1} {2}/{3}", document.Filename, Catalog.GetString("page"),
					args.PageNr + 1, operation.NPages);
				layout.SetText(header + "\n\n" + string.Join("\n", lines.Skip(args.PageNr * linesPerPage).Take(linesPerPage)));
				Cairo.Context cr = args.Context.CairoContext;
				cr.MoveTo(0, 0);
				Pango.CairoHelper.ShowLayout(cr, layout);
			};

			try
			{
				operation.Run(action, RedshiftCore.MainWindow.Window);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Printing failed"), ex.Message);
			}
		}
	}
}
