/*
 * Defines the editor's Edit menu commands and the small handler classes that carry them out.
 * EditActions creates one GTK Action per command, lays them out in the Edit menu and history
 * toolbar, and switches their Sensitive flags in response to workspace and debugger events. Each
 * handler class subscribes one method to the matching action's Activated event in Initialize and
 * removes it in Uninitialize. When fired, a handler either acts on the widget that currently has
 * focus in the main window (text editor first, then entry or editable) or asks the workspace for
 * the active editor of a given type. The action properties stay null until CreateMainMenu runs, so
 * it must come before RegisterHandlers, CreateHistoryWindowToolBar and any handler's Initialize.
 */
using System;
using Mono.TextEditor;
using Mono.Unix;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.GUI.Providers;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Gdk;
using Gtk;
using Key = Gdk.Key;
using Action = Gtk.Action;
using Selection = Mono.TextEditor.Selection;
using Document = Quasar.Redshift.Core.Document;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Holds the shared Action objects for editing commands; every property is assigned only inside
	/// CreateMainMenu, so reading one earlier yields null.
	/// </summary>
	public class EditActions
	{
		public Action Undo { get; private set; }

		public Action Redo { get; private set; }

		public Action Cut { get; private set; }

		public Action Copy { get; private set; }

		public Action Paste { get; private set; }

		public Action Delete { get; private set; }

		public Action SelectAll { get; private set; }

		public Action ShowCompletionWindow { get; private set; }

		public Action ShowTooltipInfo { get; private set; }

		public Action GotoDefinition { get; private set; }

		public Action Comment { get; private set; }

		public Action Uncomment { get; private set; }

		public Action AddWatch { get; private set; }

		public Action EvaluateSelection { get; private set; }

		public Action FoldingExpandAll { get; private set; }

		public Action FoldingCollapseAll { get; private set; }

		public Action IndentSelection { get; private set; }

		public Action UnindentSelection { get; private set; }

		public Action AutoFormatSelection { get; private set; }

		public Action GenerateDocumentationHdr { get; private set; }

		public Action PreviousLocation { get; private set; }

		public Action NextLocation { get; private set; }

		public Action EditPreferences { get; private set; }

		/// <summary>
		/// Builds every action and fills the given menu in groups split by separators: history,
		/// debugger watch/evaluate, clipboard, code assistance, selection editing, a Foldings
		/// submenu and preferences.
		/// </summary>
		public void CreateMainMenu(Menu menu)
		{
			// Custom icons are loaded from resources and registered under their file names, so
			// those names can act as stock ids for the actions created below.
			var iconFactory = new IconFactory();
			iconFactory.Add("Icon.Selectall.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Selectall.png")));
			iconFactory.Add("Icon.Comment.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Comment.png")));
			iconFactory.Add("Icon.Uncomment.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Uncomment.png")));
			iconFactory.Add("Icon.Watch.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Watch.png")));
			iconFactory.Add("Icon.ToolTip.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.ToolTip.png")));
			iconFactory.Add("Icon.ShowMembers.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.ShowMembers.png")));
			iconFactory.Add("Icon.Indent.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Indent.png")));
			iconFactory.Add("Icon.Unindent.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Unindent.png")));
			iconFactory.Add("Icon.GotoDefinition.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.GotoDefinition.png")));
			iconFactory.Add("Icon.Preferences.png", new IconSet(RedshiftCore.Resources.GetIcon("Icon.Preferences.png")));
			// Adding the factory to the default list is what lets GTK resolve ids such as
			// "Icon.Selectall.png" when menu and toolbar widgets are built from these actions.
			iconFactory.AddDefault ();

			// Each Action takes an internal name, a translated label, no tooltip, and a stock id,
			// either a GTK stock item or one of the custom ids registered above.
			Undo = new Action("Undo", Catalog.GetString("Undo"), null, Stock.Undo);
			Redo = new Action("Redo", Catalog.GetString("Redo"), null, 	Stock.Redo);
			Cut = new Action("Cut", Catalog.GetString("Cut"), null,	Stock.Cut);
			Copy = new Action("Copy", Catalog.GetString("Copy"), null, 	Stock.Copy);
			Paste = new Action("Paste", Catalog.GetString("Paste"), null, Stock.Paste);
			Delete = new Action("Delete", Catalog.GetString("Delete"), null, Stock.Delete);
			SelectAll = new Action("SelectAll", Catalog.GetString("Select All"), null, "Icon.Selectall.png");
			ShowCompletionWindow = new Action("ShowCompletionWindow", Catalog.GetString("Show completion window"), null, 	"Icon.ShowMembers.png");
			ShowTooltipInfo = new Action("ShowTooltipInfo", Catalog.GetString("Show tooltip info"), null, "Icon.ToolTip.png");
			GotoDefinition = new Action("GotoDefinition", Catalog.GetString("Goto definition"), null, "Icon.GotoDefinition.png");
			Comment = new Action("Comment", Catalog.GetString("Comment selection"), null, "Icon.Comment.png");
			Uncomment = new Action("Uncomment", Catalog.GetString("Uncomment selection"), null, 	"Icon.Uncomment.png");
			AddWatch = new Action("Add watch", Catalog.GetString("Add watch"), null, "Icon.Watch.png");
			// A null stock id gives these actions a label with no icon.
			EvaluateSelection = new Action("Evaluate selection", Catalog.GetString("Evaluate selection"), null, null);
			FoldingExpandAll = new Action("Expand all", Catalog.GetString("Expand all"), null, null);
			FoldingCollapseAll = new Action("Collapse all", Catalog.GetString("Collapse all"), null, null);
			IndentSelection = new Action("Indent selection", Catalog.GetString("Indent selection"), null, "Icon.Indent.png");
			UnindentSelection = new Action("Unindent selection", Catalog.GetString("Unindent selection"), null, "Icon.Unindent.png");
			AutoFormatSelection = new Action("Auto format selection", Catalog.GetString("Auto format selection"), null, null);
			GenerateDocumentationHdr = new Action("Generate doc header", Catalog.GetString("Generate documentation header"), null, null);
			PreviousLocation = new Action("Previous location", Catalog.GetString("Previous location"), null, Stock.GoBack);
			NextLocation = new Action("Next location", Catalog.GetString("Next location"), null,	Stock.GoForward);
			EditPreferences = new Action("Edit preferences", Catalog.GetString("Edit preferences..."), null, "Icon.Preferences.png");

			// Undo and Redo start disabled because no document is active yet; the
			// OnDocumentActivate handler in RegisterHandlers turns them on. IsImportant makes a
			// toolbar show Undo's label next to its icon.
			Undo.IsImportant = true;
			Undo.Sensitive = false;
			Redo.Sensitive = false;


			// Edit menu.

			menu.Append(Undo.CreateAcceleratedMenuItem(Key.Z, Gdk.ModifierType.ControlMask));

			// Redo gets two shortcuts: Ctrl+Shift+Z through the helper, and Ctrl+Y added straight
			// to the same menu item through the shared accelerator group; the Visible flag lets it
			// appear in the menu.
			var label = Redo.CreateAcceleratedMenuItem(Key.Z, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask);
			label.AddAccelerator("activate", RedshiftCore.Actions.AccelGroup, new AccelKey(Gdk.Key.Y, Gdk.ModifierType.ControlMask, AccelFlags.Visible));
			menu.Append(label);

			menu.AppendSeparator();
			menu.Append(AddWatch.CreateMenuItem ());
			menu.Append(EvaluateSelection.CreateAcceleratedMenuItem(Key.E, Gdk.ModifierType.ControlMask));

			menu.AppendSeparator();
			menu.Append(Cut.CreateAcceleratedMenuItem(Key.X, Gdk.ModifierType.ControlMask));
			menu.Append(Copy.CreateAcceleratedMenuItem(Key.C, Gdk.ModifierType.ControlMask));
			menu.Append(Paste.CreateAcceleratedMenuItem(Key.V, Gdk.ModifierType.ControlMask));
			// Delete and Tab are bound with no modifier, so these accelerators fire on the plain
			// keys.
			menu.Append(Delete.CreateAcceleratedMenuItem(Key.Delete, Gdk.ModifierType.None));
			menu.Append(SelectAll.CreateAcceleratedMenuItem(Key.A, Gdk.ModifierType.ControlMask));

			menu.AppendSeparator();
			menu.Append(ShowCompletionWindow.CreateAcceleratedMenuItem(Key.space, Gdk.ModifierType.ControlMask));
			menu.Append(ShowTooltipInfo.CreateAcceleratedMenuItem(Key.space, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask));
			menu.Append(GotoDefinition.CreateAcceleratedMenuItem (Key.F12, Gdk.ModifierType.None));

			menu.AppendSeparator();
			menu.Append(Comment.CreateAcceleratedMenuItem (Key.K, Gdk.ModifierType.ControlMask));
			menu.Append(Uncomment.CreateAcceleratedMenuItem (Key.K, Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask));
			menu.Append(IndentSelection.CreateAcceleratedMenuItem(Key.Tab, Gdk.ModifierType.None));
			menu.Append(UnindentSelection.CreateAcceleratedMenuItem(Key.Tab, Gdk.ModifierType.ShiftMask));
			menu.Append(AutoFormatSelection.CreateMenuItem ());
			menu.Append(GenerateDocumentationHdr.CreateMenuItem ());

			// Folding menu.
			var foldingItem = (MenuItem)new Action("Foldings", Catalog.GetString("Foldings")).CreateMenuItem();
			var foldingMenu = new Menu();
			menu.Append(foldingItem);
			foldingItem.Submenu = foldingMenu;
			foldingMenu.Append(FoldingExpandAll.CreateMenuItem());
			foldingMenu.Append(FoldingCollapseAll.CreateMenuItem());

			menu.AppendSeparator();
			menu.Append(EditPreferences.CreateMenuItem());
		}

		/// <summary>
		/// The toolbar buttons are built from the same Undo and Redo actions as the menu items, so
		/// enabling or disabling an action updates both places at once.
		/// </summary>
		public void CreateHistoryWindowToolBar(Toolbar toolbar)
		{
			toolbar.AppendItem(Undo.CreateToolBarItem(), true);
			toolbar.AppendItem(Redo.CreateToolBarItem(), true);
		}

		/// <summary>
		/// Hooks three anonymous handlers onto workspace and debugger events to keep action
		/// sensitivity in step with editor and debugger state; they are never unsubscribed.
		/// </summary>
		public void RegisterHandlers()
		{
			// Activating any document enables the five document-bound actions; Paste and Delete
			// are never touched here and keep their default sensitivity.
			RedshiftCore.Workspace.OnDocumentActivate +=
				delegate(Document a, Document b)
				{
					Undo.Sensitive = true;
					Redo.Sensitive = true;
					Copy.Sensitive = true;
					Cut.Sensitive = true;
					SelectAll.Sensitive = true;
				};

			// Removing a document disables the same five actions; they stay off until the next
			// OnDocumentActivate turns them on again.
			RedshiftCore.Workspace.OnDocumentRemoved += delegate(Document document)
				{
					Undo.Sensitive = false;
					Redo.Sensitive = false;
					Copy.Sensitive = false;
					Cut.Sensitive = false;
					SelectAll.Sensitive = false;
				};

			RedshiftCore.Debugger.OnStateChanged += delegate(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, Computations.IContext[] contexts)
				{
					// Code-editing actions are enabled only when no debug session is running. For
					// example, Finished or Uninitialized gives true, Compiling gives true only
					// while the background compilation service reports it is compiling, and any
					// other state gives false.
					bool sensitive = newState == DebuggerManager.States.Finished || newState == DebuggerManager.States.Uninitialized ||
					                 (newState == DebuggerManager.States.Compiling && RedshiftCore.BackgroundCompilationService.IsCompiling);
					AutoFormatSelection.Sensitive = sensitive;
					GenerateDocumentationHdr.Sensitive = sensitive;
					Comment.Sensitive = sensitive;
					Uncomment.Sensitive = sensitive;
					IndentSelection.Sensitive = sensitive;
					UnindentSelection.Sensitive = sensitive;
					ShowCompletionWindow.Sensitive = sensitive;
				};
		}
	}

	/// <summary>
	/// Every handler below follows this pattern: Initialize and Uninitialize add and remove the
	/// same method group, which produces equal delegates, so the -= in Uninitialize really detaches
	/// it.
	/// </summary>
	internal class EditUndoAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Undo.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Undo.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			// Only acts when the main window's focused widget is a TextEditor; with any other
			// focus, Undo does nothing.
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				editor.Document.Undo();
			}
		}
	}

	internal class EditRedoAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Redo.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Redo.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				editor.Document.Redo();
			}
		}
	}

	internal class EditSelectAllAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.SelectAll.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.SelectAll.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				TextEditorData data = editor.GetTextEditorData();

				editor.Caret.PreserveSelection = true;
				CaretMoveActions.ToDocumentEnd(data);
				editor.MainSelection = new Selection(new DocumentLocation(1, 1), data.Caret.Location);
				editor.Caret.PreserveSelection = false;
			}
			else
			{
				// When no text editor has focus, a focused Entry has its whole text selected, from
				// offset 0 to Text.Length; other widgets are ignored.
				var entry = RedshiftCore.MainWindow.Window.Focus as Entry;

				if (entry != null)
				{
					entry.SelectRegion(0, entry.Text.Length);
				}
			}
		}
	}

	internal class EditCutAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Cut.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Cut.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				try
				{
					// The primary selection is cleared before cutting. Any exception from the
					// clipboard operations is swallowed, so a failure leaves the text unchanged
					// instead of escaping the event handler.
					ClipboardActions.ClearPrimary();
					ClipboardActions.Cut(editor.GetTextEditorData());
				}
				catch (Exception)
				{
				}
			}
			else
			{
				// Editable covers entry-like widgets, which carry out the cut through their own
				// clipboard support.
				var editable = RedshiftCore.MainWindow.Window.Focus as Editable;

				if (editable != null)
				{
					editable.CutClipboard();
				}
			}
		}
	}

	internal class EditCopyAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Copy.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Copy.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				try
				{
					// Same sequence as cut: clear the primary selection, copy, and swallow any
					// failure.
					ClipboardActions.ClearPrimary();
					ClipboardActions.Copy(editor.GetTextEditorData());
				}
				catch (Exception)
				{
				}
			}
			else
			{
				var editable = RedshiftCore.MainWindow.Window.Focus as Editable;

				if (editable != null)
				{
					editable.CopyClipboard();
				}
			}
		}
	}

	internal class EditPasteAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Paste.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Paste.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				// A command window pad attached to the focused editor takes over the paste; only
				// editors without one use the regular clipboard paste.
				CommandWindowPad cwin = CommandWindowPad.Get(editor);
				if (cwin != null)
					cwin.Paste();
				else
				{
					try
					{
						ClipboardActions.Paste(editor.GetTextEditorData());
					}
					catch (Exception)
					{
					}
				}
			}
			else
			{
				var editable = RedshiftCore.MainWindow.Window.Focus as Editable;

				if (editable != null)
				{
					editable.PasteClipboard();
				}
			}
		}
	}

	internal class EditDeleteAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Delete.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Delete.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			if (editor != null)
			{
				CommandWindowPad cwin = CommandWindowPad.Get(editor);

				if (cwin != null)
				{
					// The command window gets first chance at the delete key; when HandleDeleteKey
					// returns false, the ordinary delete runs on the editor data.
					if (!cwin.HandleDeleteKey())
						DeleteActions.Delete(editor.GetTextEditorData());
				}
				else
					DeleteActions.Delete(editor.GetTextEditorData());

			}
			else
			{
				var entry = RedshiftCore.MainWindow.Window.Focus as Entry;

				if (entry != null)
				{
					int selectionStart, selectionEnd;

					// With a non-empty selection, the selection is deleted. Otherwise one
					// character after the cursor is removed, if one exists. For example, with text
					// "abc", cursor at 1 and no selection, the range 1..2 ("b") is deleted; with
					// the cursor at 3, 4 <= 3 fails and nothing happens.
					if (entry.GetSelectionBounds(out selectionStart, out selectionEnd) &&
						selectionEnd > selectionStart)
					{
						entry.DeleteSelection();
					}
					else if (selectionStart + 1 <= entry.Text.Length)
					{
						entry.DeleteText(selectionStart, selectionStart + 1);
					}
				}
			}
		}
	}

	internal class EditShowCompletionWindowAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.ShowCompletionWindow.Activated += ShowCompletionWindow_Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.ShowCompletionWindow.Activated -= ShowCompletionWindow_Activated;
		}

		void ShowCompletionWindow_Activated(object sender, EventArgs e)
		{
			IAutoCompletionProvider editor;

			// The action proceeds only when the workspace reports an active editor of the
			// requested type through the out parameter; otherwise the activation is silently
			// dropped.
			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.AutoCompletionProvider.ShowCodeCompletionWindow(false, CodeCompletionWindow.Filters.Default);
			}
		}
	}

	internal class EditShowTooltipInfoAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.ShowTooltipInfo.Activated += ShowTooltipInfo_Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.ShowTooltipInfo.Activated -= ShowTooltipInfo_Activated;
		}

		void ShowTooltipInfo_Activated(object sender, EventArgs e)
		{
			IAutoCompletionProvider editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.AutoCompletionProvider.ShowTooltipInfo();
			}
		}
	}

	internal class EditGotoDefinitionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.GotoDefinition.Activated += GotoDefinition_Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.GotoDefinition.Activated -= GotoDefinition_Activated;
		}

		void GotoDefinition_Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			// Goto definition, comment, indent, format and doc-header handlers all ask for a
			// SourceCodeEditor, so they do nothing when the active editor is of another kind.
			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.GotoDefinition();
			}
		}
	}

	internal class EditCommentSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Comment.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Comment.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				// The flag selects the direction: true comments the selection here, and the
				// Uncomment handler below passes false to the same method.
				editor.CommentSelection(true);
			}
		}
	}

	internal class EditUncommentSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.Uncomment.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.Uncomment.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.CommentSelection(false);
			}
		}
	}

	internal class EditIndentSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.IndentSelection.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.IndentSelection.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				// Indent and unindent share IndentSelection, with true to indent and false to
				// unindent.
				editor.IndentSelection(true);
			}
		}
	}

	internal class EditUnindentSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.UnindentSelection.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.UnindentSelection.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.IndentSelection(false);
			}
		}
	}

	internal class EditFormatSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.AutoFormatSelection.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.AutoFormatSelection.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.FormatSelection();
			}
		}
	}

	internal class EditGenerateDocumentationHdr : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.GenerateDocumentationHdr.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.GenerateDocumentationHdr.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;

			if (RedshiftCore.Workspace.GetEditor(out editor))
			{
				editor.GenerateDocumentationHdr();
			}
		}
	}

	internal class EditFoldingCollapseAllAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.FoldingCollapseAll.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.FoldingCollapseAll.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			// Works on the focused TextEditor, not the workspace editor, and skips documents
			// without a fold segment list. After every segment is marked folded, a full update is
			// requested and committed so the view is redrawn with the new fold state.
			if (editor != null && editor.Document.FoldSegments != null)
			{
				foreach (var segment in editor.Document.FoldSegments)
					segment.IsFolded = true;

				editor.Document.RequestUpdate(new UpdateAll());
				editor.Document.CommitDocumentUpdate();
			}
		}
	}

	internal class EditFoldingExpandAllAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.FoldingExpandAll.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.FoldingExpandAll.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;

			// Mirrors the collapse handler, clearing IsFolded on every segment and then requesting
			// and committing a full redraw in the same order.
			if (editor != null && editor.Document.FoldSegments != null)
			{
				foreach (var segment in editor.Document.FoldSegments)
					segment.IsFolded = false;

				editor.Document.RequestUpdate(new UpdateAll());
				editor.Document.CommitDocumentUpdate();
			}
		}
	}
}
