using System;
using System.Linq;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Key = Gdk.Key;
using Action = Gtk.Action;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// The actions of the Window menu: closing and saving documents, moving between tabs, the
	/// second tab group and the window list. CreateMainMenu creates them, so it runs before
	/// RegisterHandlers and before the handlers and the canvas pad use them.
	/// </summary>
	public class WindowActions
	{
		public Action CloseAll { get; private set; }

		public Action CloseAllButThis { get; private set; }

		public Action SaveAll { get; private set; }

		public Action NextDocumentTab { get; private set; }

		public Action PreviousDocumentTab { get; private set; }

		public Action NewHorizontalTabGroup { get; private set; }

		public Action NewVerticalTabGroup { get; private set; }

		public Action MoveToNextTabGroup { get; private set; }

		public Action MoveToPreviousTabGroup { get; private set; }

		public Action WindowList { get; private set; }

		public Action ShowWelcomeScreen { get; private set; }

		public void CreateMainMenu(Menu menu)
		{
			var iconFactory = new IconFactory();
			iconFactory.Add("Icon.Tab.Add.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Tab.Add.png")));
			iconFactory.Add("Icon.Tab.Remove.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Tab.Remove.png")));
			iconFactory.AddDefault();

			CloseAll = new Action("CloseAll", Catalog.GetString("Close all"), null, "Icon.Tab.Remove.png");
			CloseAllButThis = new Action("CloseAllButThis", Catalog.GetString("Close all but this"), null, null);
			SaveAll = new Action("SaveAll", Catalog.GetString("Save all"), null, Stock.Save);
			NextDocumentTab = new Action("NextDocumentTab", Catalog.GetString("Next document"), null, Stock.GoForward);
			PreviousDocumentTab = new Action("PreviousDocumentTab", Catalog.GetString("Previous document"), null, Stock.GoBack);
			NewHorizontalTabGroup = new Action("NewHorizontalTabGroup", Catalog.GetString("New horizontal tab group"), null, "Icon.Tab.Add.png");
			NewVerticalTabGroup = new Action("NewVerticalTabGroup", Catalog.GetString("New vertical tab group"), null, "Icon.Tab.Add.png");
			MoveToNextTabGroup = new Action("MoveToNextTabGroup", Catalog.GetString("Move to next tab group"), null, null);
			MoveToPreviousTabGroup = new Action("MoveToPreviousTabGroup", Catalog.GetString("Move to previous tab group"), null, null);
			WindowList = new Action("WindowList", Catalog.GetString("Windows..."), null, null);
			ShowWelcomeScreen = new Action("ShowWelcomeScreen", Catalog.GetString("Welcome screen..."), null, Stock.Home);

			// Moving only makes sense once a second tab group exists.
			MoveToNextTabGroup.Sensitive = false;
			MoveToPreviousTabGroup.Sensitive = false;

			menu.Append(CloseAll.CreateAcceleratedMenuItem(Key.W, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask));
			menu.Append(CloseAllButThis.CreateMenuItem());
			menu.Append(SaveAll.CreateAcceleratedMenuItem(Key.S, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask));

			menu.AppendSeparator();
			menu.Append(NextDocumentTab.CreateAcceleratedMenuItem(Key.Page_Down, Gdk.ModifierType.ControlMask));
			menu.Append(PreviousDocumentTab.CreateAcceleratedMenuItem(Key.Page_Up, Gdk.ModifierType.ControlMask));

			menu.AppendSeparator();
			menu.Append(NewHorizontalTabGroup.CreateMenuItem());
			menu.Append(NewVerticalTabGroup.CreateMenuItem());
			menu.Append(MoveToNextTabGroup.CreateMenuItem());
			menu.Append(MoveToPreviousTabGroup.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(WindowList.CreateMenuItem());
			menu.Append(ShowWelcomeScreen.CreateMenuItem());
		}

		public void RegisterHandlers()
		{
			RedshiftCore.Workspace.OnDocumentActivate += (Core.Document previousDoc, Core.Document document) => UpdateSensitivity();
			RedshiftCore.Workspace.OnDocumentRemoved += (Core.Document document) => UpdateSensitivity();
			UpdateSensitivity();
		}

		void UpdateSensitivity()
		{
			bool hasDocuments = RedshiftCore.Workspace.NumDocuments > 0;
			CloseAll.Sensitive = hasDocuments;
			CloseAllButThis.Sensitive = hasDocuments;
			SaveAll.Sensitive = hasDocuments;
			NextDocumentTab.Sensitive = hasDocuments;
			PreviousDocumentTab.Sensitive = hasDocuments;
		}

		/// <summary>
		/// Finds the editor of the active document and the canvas pad (tab group) that holds it.
		/// Returns false when there is no active document with an editor.
		/// </summary>
		internal static bool FindActiveEditor(out SourceCodeEditor editor, out CanvasPad canvas)
		{
			var document = RedshiftCore.Workspace.ActiveDocument;
			foreach (CanvasPad pad in new[] { RedshiftCore.Canvas, RedshiftCore.AuxCanvas })
			{
				if (pad == null || document == null)
					continue;
				editor = pad.Pages.OfType<SourceCodeEditor>().FirstOrDefault(e => e.Document == document);
				if (editor != null)
				{
					canvas = pad;
					return true;
				}
			}
			editor = null;
			canvas = null;
			return false;
		}
	}
}
