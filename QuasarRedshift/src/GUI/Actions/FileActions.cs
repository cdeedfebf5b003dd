using System;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Key = Gdk.Key;
using Action = Gtk.Action;
using Document = Quasar.Redshift.Core.Document;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// The actions of the File menu. CreateMainMenu creates them, so it runs before
	/// RegisterHandlers and before the toolbar and the handlers use them. The handlers that do
	/// the work are the File*Action classes.
	/// </summary>
	public class FileActions
	{
		public Action New { get; private set; }

		public Action Open { get; private set; }

		public Action OpenRecent { get; private set; }

		public Action Save { get; private set; }

		public Action SaveAs { get; private set; }

		public Action RevertToSaved { get; private set; }

		public Action SessionManager { get; private set; }

		public Action Print { get; private set; }

		public Action PrintPreview { get; private set; }

		public Action ExportPackage { get; private set; }

		public Action Close { get; private set; }

		public Action Quit { get; private set; }

		/// <summary>
		/// The item whose submenu lists the recently opened files.
		/// </summary>
		internal MenuItem RecentMenuItem { get; private set; }

		public void CreateMainMenu(Menu menu)
		{
			var iconFactory = new IconFactory();
			iconFactory.Add("Icon.SessionManager.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.SessionManager.png")));
			iconFactory.Add("Icon.Package.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Package.png")));
			iconFactory.AddDefault();

			New = new Action("New", Catalog.GetString("_New"), Catalog.GetString("New document"), Stock.New);
			Open = new Action("Open", Catalog.GetString("_Open..."), Catalog.GetString("Open document"), Stock.Open);
			OpenRecent = new Action("OpenRecent", Catalog.GetString("Recent files"), null, null);
			Save = new Action("Save", Catalog.GetString("_Save"), Catalog.GetString("Save document"), Stock.Save);
			SaveAs = new Action("SaveAs", Catalog.GetString("Save _as..."), null, Stock.SaveAs);
			RevertToSaved = new Action("RevertToSaved", Catalog.GetString("_Revert to saved"), null, Stock.RevertToSaved);
			SessionManager = new Action("SessionManager", Catalog.GetString("Session _manager..."), null, "Icon.SessionManager.png");
			Print = new Action("Print", Catalog.GetString("_Print..."), Catalog.GetString("Print document"), Stock.Print);
			PrintPreview = new Action("PrintPreview", Catalog.GetString("Print pre_view"), null, Stock.PrintPreview);
			ExportPackage = new Action("ExportPackage", Catalog.GetString("_Export package..."), null, "Icon.Package.png");
			Close = new Action("Close", Catalog.GetString("_Close"), null, Stock.Close);
			Quit = new Action("Quit", Catalog.GetString("_Quit"), null, Stock.Quit);

			menu.Append(New.CreateAcceleratedMenuItem(Key.N, Gdk.ModifierType.ControlMask));
			menu.Append(Open.CreateAcceleratedMenuItem(Key.O, Gdk.ModifierType.ControlMask));
			RecentMenuItem = (MenuItem)OpenRecent.CreateMenuItem();
			menu.Append(RecentMenuItem);

			menu.AppendSeparator();
			menu.Append(Save.CreateAcceleratedMenuItem(Key.S, Gdk.ModifierType.ControlMask));
			menu.Append(SaveAs.CreateAcceleratedMenuItem(Key.S, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask));
			menu.Append(RevertToSaved.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(SessionManager.CreateMenuItem());
			menu.Append(ExportPackage.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(Print.CreateAcceleratedMenuItem(Key.P, Gdk.ModifierType.ControlMask));
			menu.Append(PrintPreview.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(Close.CreateAcceleratedMenuItem(Key.W, Gdk.ModifierType.ControlMask));
			menu.Append(Quit.CreateAcceleratedMenuItem(Key.Q, Gdk.ModifierType.ControlMask));

			// Nothing is open yet, so the document commands start disabled.
			UpdateSensitivity(null);
		}

		public void RegisterHandlers()
		{
			RedshiftCore.Workspace.OnDocumentActivate += (Document previousDoc, Document document) => UpdateSensitivity(document);
			RedshiftCore.Workspace.OnDocumentRemoved += (Document document) =>
				UpdateSensitivity(RedshiftCore.Workspace.NumDocuments > 0 ? RedshiftCore.Workspace.ActiveDocument : null);
		}

		/// <summary>
		/// Enables the commands that act on a document only while one is active.
		/// </summary>
		void UpdateSensitivity(Document document)
		{
			bool hasDocument = document != null;
			Save.Sensitive = hasDocument;
			SaveAs.Sensitive = hasDocument;
			RevertToSaved.Sensitive = hasDocument;
			Print.Sensitive = hasDocument;
			PrintPreview.Sensitive = hasDocument;
			Close.Sensitive = hasDocument;
		}
	}
}
