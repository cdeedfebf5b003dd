using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using Quasar.Compiler;
using Quasar.Redshift;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.QuasarLink;
using Xunit;
using TextEditor = Mono.TextEditor.TextEditor;

namespace Quasar.Tests
{
	/// <summary>
	/// The IDE (Redshift.exe): its main window, opened once for these tests on the GTK thread the way
	/// MainClass.Main opens it, driven through the actions its menu items and toolbar buttons activate.
	/// </summary>
	[Collection("GTK")]
	public class RedshiftIdeTests : IClassFixture<RedshiftIdeTests.Ide>, IDisposable
	{
		/// <summary>
		/// Opens the main window before the tests and closes it after them. The IDE's pads take the
		/// console output while it is open; it is given back when the window is gone. Exceptions
		/// that escape a GTK callback (which would end the process) are collected for the tests.
		/// </summary>
		public class Ide : IDisposable
		{
			public readonly string Dir = Path.Combine(Path.GetTempPath(), "redshift-test-" + Guid.NewGuid().ToString("N"));
			public readonly System.Collections.Generic.List<object> Unhandled = new System.Collections.Generic.List<object>();

			void OnUnhandled(GLib.UnhandledExceptionArgs args)
			{
				Unhandled.Add(args.ExceptionObject);
				args.ExitApplication = false;
			}

			public Ide()
			{
				Directory.CreateDirectory(Dir);
				GLib.ExceptionManager.UnhandledException += OnUnhandled;
				UiThread.Run(() =>
				{
					MainClass.Initialize();
					MainClass.OpenMainWindow(status => { });
					// Continue after a breakpoint does not recompile first: edit and continue off (the
					// default), as the preferences dialog sets it, whatever the user's settings say.
					RedshiftCore.Settings["DEBUGGER_ENABLE_EDITANDCONTINUE"] = false;
					RedshiftCore.Workspace.RaiseOnConfigurationChanged();
					UiThread.Pump();
				});
			}

			public void Dispose()
			{
				UiThread.Run(() =>
				{
					// Closed first, so that the saved session does not reopen them.
					RedshiftCore.Workspace.CloseAllDocuments();
					RedshiftCore.MainWindow.Window.Destroy();
					foreach (TextBoxStreamWriter output in new[] { RedshiftCore.CommandWindow.Output, RedshiftCore.OutputLogPad.Output })
					{
						RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Output, output);
						RuntimeSystem.RemoveConsoleListener(ConsoleTypes.Error, output);
					}
					UiThread.Pump();
				});
				GLib.ExceptionManager.UnhandledException -= OnUnhandled;
				Directory.Delete(Dir, true);
			}
		}

		readonly Ide ide;

		public RedshiftIdeTests(Ide ide)
		{
			this.ide = ide;
		}

		public void Dispose()
		{
			object[] unhandled = ide.Unhandled.ToArray();
			ide.Unhandled.Clear();
			Assert.Empty(unhandled);
		}

		[Fact]
		public void MainWindowShowsMenusToolbarEditorAndPads()
		{
			UiThread.Run(() =>
			{
				MainWindow main = RedshiftCore.MainWindow;
				Assert.True(main.Window.Visible && main.Window.IsRealized);
				Assert.Equal(new[] { "File", "Edit", "View", "Search", "Compile", "Debug", "Profile", "Connections", "Window", "Help" },
					main.MainMenu.Children.OfType<MenuItem>().Select(item => ((Label)item.Child).Text.Replace("_", "")).ToArray());
				Assert.True(main.MainToolbar.NItems > 20 && main.MainToolbar.Visible);
				Assert.Same(main.Window, RedshiftCore.Canvas.TabControl.Toplevel);
				Assert.Same(main.Window, ImmediateWindow().Toplevel);
			});
		}

		/// <summary>
		/// File &gt; New, the program typed key by key into the editor, File &gt; Save (which asks for
		/// the name of an untitled file): the file holds what was typed.
		/// </summary>
		[Fact]
		public void NewTypeAndSaveWritesTheFile()
		{
			string file = Path.Combine(ide.Dir, "typed.q");
			UiThread.Run(() =>
			{
				RedshiftCore.Actions.File.New.Activate();
				UiThread.Pump();
				Document doc = RedshiftCore.Workspace.ActiveDocument;
				Assert.True(doc.IsUntitled);

				var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				editor.TextEditor.GrabFocus();
				// End after each line steps over what the editor closed by itself (the parenthesis).
				foreach (string line in new[] { "function [] = main()", "print 6*7", "end" })
				{
					foreach (char c in line)
						SendKey(editor.TextEditor, gdk_unicode_to_keyval(c));
					SendKey(editor.TextEditor, (uint)Gdk.Key.End);
					SendKey(editor.TextEditor, (uint)Gdk.Key.Return);
				}
				Assert.True(doc.IsDirty);

				AnswerFileDialog(file);
				RedshiftCore.Actions.File.Save.Activate();
				UiThread.Pump();

				Assert.False(doc.IsDirty || doc.IsUntitled);
				Assert.Equal(file, doc.Filename);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Equal("function [] = main()\nprint 6*7\nend\n", File.ReadAllText(file));
		}

		/// <summary>
		/// Debug &gt; Start runs the startup program through the debug session manager; its output
		/// shows in the immediate window.
		/// </summary>
		[Fact]
		public void DebugStartRunsTheProgramWithItsOutputInTheImmediateWindow()
		{
			string file = Path.Combine(ide.Dir, "hello_ide.q");
			File.WriteAllText(file, "function [] = main()\n    print \"hello from the IDE\"\n    print 6*7\nend\n");
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Debug.Start.Activate();
				string text = WaitForImmediateWindow(start, "Program finished!");
				Assert.Contains("starting program hello_ide.q", text);
				Assert.Contains("hello from the IDE\n42\nProgram finished!", text);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// A breakpoint toggled in the editor pauses the run before its line: the variable set
		/// above has its value and the line has printed nothing yet; Debug &gt; Continue runs on.
		/// </summary>
		[Fact]
		public void BreakpointPausesTheRunAndContinueFinishesIt()
		{
			string file = Path.Combine(ide.Dir, "breakpoint.q");
			File.WriteAllText(file, "function [] = main()\n    a = 1\n    print \"a = \", a\n    print \"b = \", a + 41\nend\n");
			string a = null, printedAtBreak = null;
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				editor.TextEditor.GrabFocus();
				editor.TextEditor.Caret.Line = 3;
				RedshiftCore.Actions.Debug.ToggleBreakpoint.Activate();

				int start = ImmediateWindow().Text.Length;
				// The paused program waits in a nested main loop; the check and Continue run there.
				OnState(DebuggerManager.States.Paused, () =>
				{
					a = RedshiftCore.Debugger.EvaluateExpression("a").ToString();
					printedAtBreak = ImmediateWindow().Text.Substring(start);
					RedshiftCore.Actions.Debug.Start.Activate();
				}, () =>
				{
					RedshiftCore.Actions.Debug.Start.Activate();
					Assert.Contains("a = 1\nb = 42\nProgram finished!", WaitForImmediateWindow(start, "Program finished!"));
				});
				RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activate();
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Equal("1", a);
			Assert.DoesNotContain("a = 1", printedAtBreak);
		}

		/// <summary>
		/// A breakpoint on a line the compiler folds into the next one moves to that line, where
		/// the run pauses.
		/// </summary>
		[Fact]
		public void BreakpointOnAFoldedLineMovesToTheNextLine()
		{
			string file = Path.Combine(ide.Dir, "folded.q");
			File.WriteAllText(file, "function [] = main()\n    a = 1\n    b = a + 41\n    print b * 2\nend\n");
			int pausedAt = 0;
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				editor.TextEditor.GrabFocus();
				editor.TextEditor.Caret.Line = 3;
				RedshiftCore.Actions.Debug.ToggleBreakpoint.Activate();
				OnState(DebuggerManager.States.Paused, () =>
				{
					pausedAt = editor.TextEditor.Caret.Line;
					RedshiftCore.Actions.Debug.Start.Activate();
				}, () =>
				{
					int start = ImmediateWindow().Text.Length;
					RedshiftCore.Actions.Debug.Start.Activate();
					WaitForImmediateWindow(start, "84\nProgram finished!");
				});
				Assert.Equal(4, RedshiftCore.Breakpoints.All.Single().LineNumber);
				RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activate();
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Equal(4, pausedAt);
		}

		/// <summary>
		/// Debug &gt; Stop ends a program that would run forever.
		/// </summary>
		[Fact]
		public void StopEndsARunningProgram()
		{
			string file = Path.Combine(ide.Dir, "forever.q");
			File.WriteAllText(file, "function [] = main()\n    i = 0\n    while true\n        i = i + 1\n    endwhile\nendfunction\n");
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				// The running program handles GTK events in its own loop; Stop is pressed there.
				OnState(DebuggerManager.States.Running, () => RedshiftCore.Actions.Debug.Stop.Activate(), () =>
				{
					int start = ImmediateWindow().Text.Length;
					RedshiftCore.Actions.Debug.Start.Activate();
					WaitForImmediateWindow(start, "Program stopped by the user.");
				});
				Assert.Equal(DebuggerManager.States.Finished, RedshiftCore.Debugger.State);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// A program that does not compile is not run; its error is in the error list.
		/// </summary>
		[Fact]
		public void DebugStartDoesNotRunAProgramThatFailsToCompile()
		{
			string file = Path.Combine(ide.Dir, "broken.q");
			File.WriteAllText(file, "function [] = main()\n    print \"never printed\"\n    x = = 1\nend\n");
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Debug.Start.Activate();
				string text = WaitForImmediateWindow(start, "Loading broken.q...");
				UiThread.Pump();
				Assert.DoesNotContain("never printed", text);
				CompilerMessage error = RedshiftCore.ErrorList.Messages.First(CompilerMessage.IsError);
				Assert.Equal(file, error.source_filename);
				Assert.Equal(3, error.line_number.start);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// A line typed into the immediate window is compiled and run when Return is pressed.
		/// </summary>
		[Fact]
		public void ImmediateWindowEvaluatesATypedLine()
		{
			UiThread.Run(() =>
			{
				TextEditor window = ImmediateWindow();
				window.GrabFocus();
				window.Caret.Offset = window.Document.TextLength;
				foreach (char c in "print 40+2")
					SendKey(window, gdk_unicode_to_keyval(c));
				int start = window.Text.Length;
				SendKey(window, (uint)Gdk.Key.Return);
				Assert.Equal("\n42\n:: ", WaitForImmediateWindow(start, "42\n:: "));
				Assert.EndsWith(":: print 40+2", window.Text.Substring(0, start));
			});
		}

		/// <summary>
		/// In the immediate window, Ctrl+Space after "abcd" lists the names of the session, among them
		/// the variable set by a line run before; Return completes "abcdef".
		/// </summary>
		[Fact]
		public void CtrlSpaceCompletesASessionVariableInTheImmediateWindow()
		{
			UiThread.Run(() =>
			{
				TextEditor window = ImmediateWindow();
				window.GrabFocus();
				window.Caret.Offset = window.Document.TextLength;
				foreach (char c in "abcdef = 5")
					SendKey(window, gdk_unicode_to_keyval(c));
				int start = window.Text.Length;
				SendKey(window, (uint)Gdk.Key.Return);
				WaitForImmediateWindow(start, ":: ");
				window.Caret.Offset = window.Document.TextLength;
				Assert.EndsWith(":: abcdef", CompleteWithCtrlSpace(window, "abcd"));
				SendKey(window, (uint)Gdk.Key.Return);
			});
		}

		/// <summary>
		/// In the editor of a program that has been run, Ctrl+Space after "pri" in its function lists
		/// the names in scope; Return completes "print".
		/// </summary>
		[Fact]
		public void CtrlSpaceCompletesANameInTheSourceEditor()
		{
			string file = Path.Combine(ide.Dir, "complete.q");
			File.WriteAllText(file, "function [] = main()\n    x = 1\nend\n");
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Debug.Start.Activate();
				WaitForImmediateWindow(start, "Program finished!");
				var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				editor.TextEditor.GrabFocus();
				editor.TextEditor.Caret.Offset = editor.TextEditor.Document.GetLine(2).EndOffset;
				SendKey(editor.TextEditor, (uint)Gdk.Key.Return);
				Assert.Contains("    x = 1\nprint\nend", CompleteWithCtrlSpace(editor.TextEditor, "pri"));
				RedshiftCore.Workspace.ActiveDocument.IsDirty = false;
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// The tooltip over a member of a variable of unknown type in the immediate window (what the
		/// editor shows when the pointer rests there) describes the member.
		/// </summary>
		[Fact]
		public void TooltipOverAMemberOfAnUnknownVariable()
		{
			UiThread.Run(() =>
			{
				TextEditor window = ImmediateWindow();
				window.GrabFocus();
				window.Caret.Offset = window.Document.TextLength;
				foreach (char c in "q.w")
					SendKey(window, gdk_unicode_to_keyval(c));
				var provider = (Mono.TextEditor.ITooltipProvider)RedshiftCore.CommandWindow;
				int offset = window.Document.TextLength - 1;
				Window tip = provider.CreateTooltipWindow(window, offset, Gdk.ModifierType.None, provider.GetItem(window, offset));
				Assert.NotNull(tip);
				tip.Destroy();
				foreach (char c in "q.w")
					SendKey(window, (uint)Gdk.Key.BackSpace);
			});
		}

		/// <summary>
		/// Search &gt; Quick replace with a word selected: the replace field takes what is typed; each
		/// Return replaces the selected match and selects the next one.
		/// </summary>
		[Fact]
		public void QuickReplaceReplacesTheSelectedWordAndTheNextMatch()
		{
			UiThread.Run(() =>
			{
				TextEditor editor = OpenText("replace.q", "function [] = main()\n    a = 1\n    print a\nend\n");
				int a = editor.Text.IndexOf("a =");
				editor.SetSelection(a, a + 1);
				RedshiftCore.Actions.Search.QuickReplace.Activate();
				UiThread.Pump();
				foreach (uint key in new[] { gdk_unicode_to_keyval('c'), (uint)Gdk.Key.Return, (uint)Gdk.Key.Return })
					SendKey(RedshiftCore.MainWindow.Window.Focus, key);
				Assert.Contains("    c = 1\n    print c\n", editor.Text);
				RedshiftCore.Workspace.ActiveDocument.IsDirty = false;
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// Search &gt; Go to line: the number typed and Return move the caret there and close the bar.
		/// </summary>
		[Fact]
		public void GotoLineMovesTheCaret()
		{
			UiThread.Run(() =>
			{
				TextEditor editor = OpenText("goto.q", "function [] = main()\n    a = 1\n    print a\nend\n");
				RedshiftCore.Actions.Search.GotoLine.Activate();
				Assert.IsType<Entry>(RedshiftCore.MainWindow.Window.Focus);
				foreach (uint key in new[] { gdk_unicode_to_keyval('3'), (uint)Gdk.Key.Return })
					SendKey(RedshiftCore.MainWindow.Window.Focus, key);
				Assert.Equal(3, editor.Caret.Line);
				Assert.Same(editor, RedshiftCore.MainWindow.Window.Focus);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
		}

		/// <summary>
		/// Edit &gt; Preferences opens the dialog; Apply stores the settings, OK stores them and closes it.
		/// </summary>
		[Fact]
		public void PreferencesDialogAppliesAndCloses()
		{
			int responses = 0;
			UiThread.Run(() =>
			{
				GLib.Timeout.Add(100, () =>
				{
					Dialog dialog = Window.ListToplevels().OfType<Dialog>().FirstOrDefault(d => d.Visible && d.GetType().Name == "PreferencesDialog");
					if (dialog == null)
						return true;
					dialog.Respond(responses++ == 0 ? ResponseType.Apply : ResponseType.Ok);
					return responses < 2;
				});
				RedshiftCore.Actions.Edit.EditPreferences.Activate();
				Assert.DoesNotContain(Window.ListToplevels(), w => w.Visible && w.GetType().Name == "PreferencesDialog");
			});
			Assert.Equal(2, responses);
		}


		/// <summary>
		/// Window &gt; Close all closes every document.
		/// </summary>
		[Fact]
		public void WindowCloseAllClosesEveryDocument()
		{
			UiThread.Run(() =>
			{
				OpenText("one.q", "function [] = main()\nend\n");
				OpenText("two.q", "function [] = main()\nend\n");
				RedshiftCore.Actions.Window.CloseAll.Activate();
				UiThread.Pump();
				Assert.Equal(0, RedshiftCore.Workspace.NumDocuments);
				Assert.Equal(0, RedshiftCore.Canvas.TabControl.NPages);
			});
		}

		/// <summary>
		/// Opens a new file holding <paramref name="text"/>; returns its editor, which has the focus.
		/// </summary>
		TextEditor OpenText(string name, string text)
		{
			string file = Path.Combine(ide.Dir, name);
			File.WriteAllText(file, text);
			Assert.True(RedshiftCore.Workspace.OpenDocument(file));
			var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
			editor.TextEditor.GrabFocus();
			return editor.TextEditor;
		}

		/// <summary>
		/// Types <paramref name="typed"/>, presses Ctrl+Space and then Return in the completion list
		/// that opens; returns the editor's text.
		/// </summary>
		static string CompleteWithCtrlSpace(TextEditor window, string typed)
		{
			foreach (char c in typed)
				SendKey(window, gdk_unicode_to_keyval(c));
			SendKey(window, (uint)Gdk.Key.space, (int)Gdk.ModifierType.ControlMask);
			CodeCompletionWindow list = Window.ListToplevels().OfType<CodeCompletionWindow>().Single(w => w.Visible);
			SendKey(list.Focus, (uint)Gdk.Key.Return);
			Assert.False(list.Visible);
			return window.Text;
		}

		/// <summary>
		/// Runs <paramref name="run"/>; from the main loop, <paramref name="action"/> runs once when the
		/// debugger reaches <paramref name="state"/>.
		/// </summary>
		static void OnState(DebuggerManager.States state, System.Action action, System.Action run)
		{
			bool fired = false;
			uint timer = GLib.Timeout.Add(100, () =>
			{
				if (RedshiftCore.Debugger.State != state)
					return true;
				fired = true;
				action();
				return false;
			});
			try
			{
				run();
			}
			finally
			{
				if (!fired)
					GLib.Source.Remove(timer);
			}
		}

		static TextEditor ImmediateWindow()
		{
			return Editors().First(e => CommandWindowPad.Get(e) == RedshiftCore.CommandWindow);
		}

		/// <summary>
		/// Handles GTK events until the immediate window's text after <paramref name="start"/>
		/// holds <paramref name="expected"/>, and returns that text.
		/// </summary>
		static string WaitForImmediateWindow(int start, string expected)
		{
			TextEditor window = ImmediateWindow();
			var clock = Stopwatch.StartNew();
			while (!window.Text.Substring(start).Contains(expected) && clock.Elapsed.TotalSeconds < 20)
				UiThread.Pump();
			Assert.Contains(expected, window.Text.Substring(start));
			return window.Text.Substring(start);
		}

		static System.Collections.Generic.IEnumerable<TextEditor> Editors(Widget widget = null)
		{
			widget = widget ?? RedshiftCore.MainWindow.Window;
			if (widget is TextEditor)
				yield return (TextEditor)widget;
			var container = widget as Container;
			if (container != null)
				foreach (Widget child in container.AllChildren)
					foreach (TextEditor editor in Editors(child))
						yield return editor;
		}

		/// <summary>
		/// Answers the next file dialog, as the user does: types the file name and presses Save.
		/// </summary>
		static void AnswerFileDialog(string file)
		{
			GLib.Timeout.Add(100, () =>
			{
				FileChooserDialog dialog = Window.ListToplevels().OfType<FileChooserDialog>().FirstOrDefault(d => d.Visible);
				if (dialog == null)
					return true;
				// The folder changes asynchronously: the name is typed once the dialog shows it.
				if (dialog.CurrentFolder != Path.GetDirectoryName(file))
				{
					dialog.SetCurrentFolder(Path.GetDirectoryName(file));
					return true;
				}
				dialog.CurrentName = Path.GetFileName(file);
				dialog.Respond(ResponseType.Ok);
				return false;
			});
		}

		/// <summary>
		/// A key press and release sent through the X server to the widget's window.
		/// </summary>
		static void SendKey(Widget widget, uint keyval, int modifiers = 0)
		{
			Assert.True(gtk_test_widget_send_key(widget.Handle, keyval, modifiers));
			while (Application.EventsPending())
				Application.RunIteration(false);
		}

		[DllImport("libgtk-x11-2.0.so.0")]
		static extern bool gtk_test_widget_send_key(IntPtr widget, uint keyval, int modifiers);

		[DllImport("libgdk-x11-2.0.so.0")]
		static extern uint gdk_unicode_to_keyval(uint c);
	}
}
