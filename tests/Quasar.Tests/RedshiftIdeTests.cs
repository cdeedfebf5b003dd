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
		/// shows in the immediate window, with and without the debugger. Kernels are compiled for every
		/// target, so a parallelised for loop and a parallel_do go through the runtime's schedule.
		/// </summary>
		[Fact]
		public void DebugStartRunsTheProgramWithItsOutputInTheImmediateWindow()
		{
			string file = Path.Combine(ide.Dir, "hello_ide.q");
			File.WriteAllText(file, "function [] = __kernel__ k(y : vec'unchecked, pos : int)\n    y[pos] = pos + 1\nend\n" +
				"function [] = main()\n    print \"hello from the IDE\"\n    print 6*7\n    x = zeros(4)\n    for i=0..3\n        x[i] = 2*i\n    end\n" +
				"    print x\n    y = zeros(3)\n    parallel_do(numel(y), y, k)\n    print y\nend\n");
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				foreach (RadioAction mode in new[] { RedshiftCore.Actions.Debug.StartMode_InternalNoDebugging, RedshiftCore.Actions.Debug.StartMode_InternalDebugging })
				{
					mode.Activate();
					int start = ImmediateWindow().Text.Length;
					RedshiftCore.Actions.Debug.Start.Activate();
					string text = WaitForImmediateWindow(start, "Program finished!");
					Assert.Contains("starting program hello_ide.q", text);
					Assert.Contains("hello from the IDE\n42\n[0, 2, 4, 6]\n[1, 2, 3]\nProgram finished!", text);
				}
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
				// Apply stores the home folder chooser's folder, which GTK fills in asynchronously (it may still
				// be empty): the setting is put back, and saved, so that no blank home folder reaches later tests and runs.
				string home = (string)RedshiftCore.Settings["HOME_DIR"];
				GLib.Timeout.Add(100, () =>
				{
					Dialog dialog = Window.ListToplevels().OfType<Dialog>().FirstOrDefault(d => d.Visible && d.GetType().Name == "PreferencesDialog");
					if (dialog == null)
						return true;
					dialog.Respond(responses++ == 0 ? ResponseType.Apply : ResponseType.Ok);
					return responses < 2;
				});
				RedshiftCore.Actions.Edit.EditPreferences.Activate();
				RedshiftCore.Settings["HOME_DIR"] = home;
				RedshiftCore.Settings.Save();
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
		/// The session manager's Duplicate names the copy after a session whose name holds braces.
		/// </summary>
		[Fact]
		public void DuplicateNamesTheCopyOfASessionWithBracesInItsName()
		{
			string name = null;
			UiThread.Run(() =>
			{
				var session = RedshiftCore.Sessions.CreateNew();
				session.Name = "fit {a} to {b}";
				var copy = RedshiftCore.Sessions.Duplicate(session);
				name = copy.Name;
				RedshiftCore.Sessions.Delete(copy);
				RedshiftCore.Sessions.Delete(session);
			});
			Assert.Equal("fit {a} to {b} (Copy 1)", name);
		}

		/// <summary>
		/// Menu items that ended the IDE: the documentation browser's refresh writes an index that a
		/// new browser (as the next start makes) reads; Help &gt; Reference manual reports the
		/// manual that is not installed; the welcome screen lists the templates; Workspace
		/// Browser &gt; Go to &gt; Home goes to the home folder.
		/// </summary>
		[Fact]
		public void MenuItemsThatEndedTheIdeLeaveItRunning()
		{
			var dialogs = new System.Collections.Generic.List<string>();
			string rootDirectory = null;
			// An index left by an earlier run is older than the Redshift.exe a build copies beside it,
			// and the focused browser then asks whether to update it: start without one, as a new install.
			if (File.Exists(Quasar.Redshift.DocSystem.DocIndex.IndexFileName))
				File.Delete(Quasar.Redshift.DocSystem.DocIndex.IndexFileName);
			UiThread.Run(() =>
			{
				uint answering = AnswerDialogs(d =>
				{
					var message = d as MessageDialog;
					var list = Widgets<TreeView>(d).FirstOrDefault();
					dialogs.Add(message != null ? message.Text : d.GetType().Name + " " + (list == null ? 0 : list.Model.IterNChildren()));
					return ResponseType.Ok;
				});
				RefreshDocumentation();
				new DocumentationBrowserWidget().Destroy();
				RedshiftCore.Actions.Help.ReferenceManual.Activate();
				RedshiftCore.Actions.Window.ShowWelcomeScreen.Activate();
				// A machine whose home folder is the root (HOME=/): the trailing separator is not trimmed
				// away. Then the home folder this machine has.
				string home = (string)RedshiftCore.Settings["HOME_DIR"];
				RedshiftCore.Settings["HOME_DIR"] = "/";
				RedshiftCore.Actions.Workspace.DirectoryBrowser.Home.Activate();
				rootDirectory = RedshiftCore.DirectoryBrowser.Directory;
				RedshiftCore.Settings["HOME_DIR"] = home;
				RedshiftCore.Actions.Workspace.DirectoryBrowser.Home.Activate();
				GLib.Source.Remove(answering);
			});
			Assert.Equal("/", rootDirectory);
			Assert.True(Quasar.Redshift.DocSystem.DocIndex.Load().IndexTable.ContainsKey("zeros"));
			Assert.Equal(2, dialogs.Count);
			Assert.Contains("The quick reference manual is not installed.", dialogs[0]);
			// The empty file and the three templates of bin/Templates.
			Assert.Equal("WelcomeScreen 4", dialogs[1]);
		}

		/// <summary>
		/// The documentation browser's refresh indexes every documented function of the samples once:
		/// also those of two samples with the same name in two folders, and that of a sample whose
		/// comment ends with a "Functions:" line.
		/// </summary>
		[Fact]
		public void DocumentationRefreshIndexesEverySampleFunctionOnce()
		{
			string samples = Path.Combine(ide.Dir, "samples");
			foreach (string folder in new[] { "a", "b" })
			{
				Directory.CreateDirectory(Path.Combine(samples, folder));
				File.WriteAllText(Path.Combine(samples, folder, "same.q"), "% Function: only_in_" + folder + "\nfunction y = only_in_" + folder + "(x)\n    y = x\nend\n");
			}
			File.WriteAllText(Path.Combine(samples, "grouped.q"), "% Function: grouped\n% Functions:\nfunction y = grouped(x)\n    y = x\nend\n");
			// As a new install: an index older than Redshift.exe would make the browser ask first.
			if (File.Exists(Quasar.Redshift.DocSystem.DocIndex.IndexFileName))
				File.Delete(Quasar.Redshift.DocSystem.DocIndex.IndexFileName);
			UiThread.Run(() =>
			{
				string samplesPath = (string)RedshiftCore.Settings["SAMPLES_PATH"];
				RedshiftCore.Settings["SAMPLES_PATH"] = samples;
				RefreshDocumentation();
				RedshiftCore.Settings["SAMPLES_PATH"] = samplesPath;
			});
			var index = Quasar.Redshift.DocSystem.DocIndex.Load().IndexTable;
			Assert.Equal(new[] { 1, 1, 1 }, new[] { "only_in_a", "only_in_b", "grouped" }.Select(name => index.ContainsKey(name) ? index[name].Count : 0).ToArray());
		}

		/// <summary>
		/// Menu items that did nothing: Debug &gt; Restart runs the paused program again; Edit &gt;
		/// Foldings collapse and expand the functions; File &gt; Export package opens its dialog.
		/// </summary>
		[Fact]
		public void MenuItemsThatDidNothingAct()
		{
			string file = Path.Combine(ide.Dir, "restart.q");
			File.WriteAllText(file, "function y = twice(x)\n    y = 2 * x\nendfunction\n\nfunction [] = main()\n    y = zeros(2)\n    print twice(21)\nendfunction\n");
			string output = null;
			var dialogs = new System.Collections.Generic.List<string>();
			int folds = 0;
			bool folded = false, unfolded = false;
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				var editor = (SourceCodeEditor)RedshiftCore.Canvas.TabControl.CurrentPageWidget;
				editor.TextEditor.GrabFocus();
				editor.TextEditor.Caret.Line = 6;
				RedshiftCore.Actions.Debug.ToggleBreakpoint.Activate();
				output = RunPausing(() => RedshiftCore.Actions.Debug.Restart.Activate(), () =>
				{
					RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activate();
					RedshiftCore.Actions.Debug.Start.Activate();
				});

				editor.TextEditor.GrabFocus();
				RedshiftCore.Actions.Edit.FoldingCollapseAll.Activate();
				folds = editor.TextEditor.Document.FoldSegments.Count();
				folded = editor.TextEditor.Document.FoldSegments.All(f => f.IsFolded);
				RedshiftCore.Actions.Edit.FoldingExpandAll.Activate();
				unfolded = editor.TextEditor.Document.FoldSegments.All(f => !f.IsFolded);

				uint answering = AnswerDialogs(d =>
				{
					dialogs.Add(d.GetType().Name);
					return ResponseType.Cancel;
				});
				RedshiftCore.Actions.File.ExportPackage.Activate();
				GLib.Source.Remove(answering);
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Contains("Program stopped by the user.", output);
			Assert.Equal(2, output.Split(new[] { "starting program restart.q" }, StringSplitOptions.None).Length - 1);
			Assert.EndsWith("42\nProgram finished!\n:: ", output);
			Assert.True(folds >= 2 && folded && unfolded);
			Assert.Equal(new[] { "ExportPackageDialog" }, dialogs);
		}

		/// <summary>
		/// Wrong results: a typed string, auto format, Next bookmark, the version in Help &gt;
		/// About, and in one debugging run Show next statement, the immediate window after a step
		/// that prints nothing, set next statement back before a while loop, Continue after a step
		/// onto a breakpoint; and the program arguments in the external-process start mode.
		/// </summary>
		[Fact]
		public void EditorAndDebuggerGiveTheRightResults()
		{
			string typed = null, formatted = null, output = null, external = null, about = null;
			var bookmarkLines = new System.Collections.Generic.List<int>();
			var lines = new System.Collections.Generic.List<int>();
			var values = new System.Collections.Generic.List<string>();
			int nextStatementLine = 0, setNextLine = 0;
			string prompt = null;
			UiThread.Run(() =>
			{
				TextEditor editor = OpenText("quote.q", "");
				foreach (char c in "print \"hi\"")
					SendKey(editor, gdk_unicode_to_keyval(c));
				typed = editor.Text;
				RedshiftCore.Workspace.ActiveDocument.IsDirty = false;
				RedshiftCore.Workspace.CloseActiveDocument();

				editor = OpenText("format.q", "function y = f(x)\nif x > 0\ny = 1\nelse\ny = 2\nend\nend\n");
				RedshiftCore.Actions.Edit.AutoFormatSelection.Activate();
				formatted = editor.Text;
				RedshiftCore.Workspace.ActiveDocument.IsDirty = false;
				RedshiftCore.Workspace.CloseActiveDocument();

				editor = OpenText("loop.q", "function [] = main()\n    i = 0\n    while i < 2\n        i = i + 1\n    endwhile\n    print \"i = \", i\nendfunction\n");
				foreach (int line in new[] { 2, 4 })
				{
					editor.Caret.Line = line;
					RedshiftCore.Actions.Search.ToggleBookmark.Activate();
				}
				editor.Caret.Line = 7;
				for (int n = 0; n < 2; n++)
				{
					RedshiftCore.Actions.Search.NextBookmark.Activate();
					bookmarkLines.Add(editor.Caret.Line);
				}
				RedshiftCore.Actions.Search.DeleteAllBookmarks.Activate();

				editor.GrabFocus();
				editor.Caret.Line = 4;
				RedshiftCore.Actions.Debug.ToggleBreakpoint.Activate();
				System.Action record = () =>
				{
					lines.Add(editor.Caret.Line);
					values.Add(RedshiftCore.Debugger.EvaluateExpression("i").ToString());
				};
				output = RunPausing(() =>
				{
					record();
					editor.Caret.Line = 1;
					RedshiftCore.Actions.Debug.ShowNextStatement.Activate();
					nextStatementLine = editor.Caret.Line;
					RedshiftCore.Actions.Debug.StepInto.Activate();
				}, () =>
				{
					record();
					RedshiftCore.CommandWindow.Present(true);
					TextEditor window = ImmediateWindow();
					string before = window.Text;
					window.GrabFocus();
					window.Caret.Offset = window.Document.TextLength;
					foreach (char c in "print i*10")
						SendKey(window, gdk_unicode_to_keyval(c));
					SendKey(window, (uint)Gdk.Key.Return);
					prompt = before.Substring(before.LastIndexOf('\n') + 1) + window.Text.Substring(before.Length);
					RedshiftCore.Actions.Debug.StepInto.Activate();
				}, () =>
				{
					record();
					editor.GrabFocus();
					editor.Caret.Line = 2;
					RedshiftCore.Actions.Debug.SetNextStatement.Activate();
					setNextLine = editor.Caret.Line;
					RedshiftCore.Actions.Debug.StepInto.Activate();
				}, () =>
				{
					record();
					RedshiftCore.Actions.Debug.StepInto.Activate();
				}, () =>
				{
					record();
					RedshiftCore.Actions.Debug.Start.Activate();
				}, () =>
				{
					record();
					RedshiftCore.Actions.Debug.ClearAllBreakpoints.Activate();
					RedshiftCore.Actions.Debug.Start.Activate();
				});
				RedshiftCore.Workspace.CloseActiveDocument();

				string program = Path.Combine(ide.Dir, "cil_args.q");
				File.Copy(Programs.Example("cil_args.q"), program, true);
				Assert.True(RedshiftCore.Workspace.OpenDocument(program));
				uint answering = AnswerDialogs(d =>
				{
					if (d is ProgramStartupOptionsDialog)
						Widgets<Entry>(d).Single().Text = "21";
					if (d.GetType().Name == "AboutDialog")
						about = string.Join("\n", Widgets<Label>(d).Select(l => l.Text));
					return d is MessageDialog ? ResponseType.Yes : ResponseType.Ok;
				});
				RedshiftCore.Actions.Help.About.Activate();
				RedshiftCore.Actions.Debug.SetProgramCmdLineArgs.Activate();
				RedshiftCore.Actions.Debug.StartMode_ExternalNoDebugging.Activate();
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Debug.Start.Activate();
				external = WaitForImmediateWindow(start, "n * 2 = ");
				RedshiftCore.Actions.Debug.StartMode_InternalDebugging.Activate();
				GLib.Source.Remove(answering);
				RedshiftCore.Debugger.CommandLineArgs = string.Empty;
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Equal("print \"hi\"", typed);
			Assert.Equal("function y = f(x)\n\tif x > 0\n\t\ty = 1\n\telse\n\t\ty = 2\n\tend\nend\n", formatted);
			Assert.Equal(new[] { 2, 4 }, bookmarkLines);
			Assert.Matches(@"Version\n    1\.\d+   Build date", about);

			Assert.Equal(4, nextStatementLine);
			// The step from line 4 printed nothing: a prompt takes the typed line.
			Assert.Equal(":: print i*10\n10\n:: ", prompt);
			Assert.Equal(2, setNextLine);
			// From line 2 (set next) the loop runs again; Continue after the step onto the
			// breakpoint on line 4 stops there in the next round.
			Assert.Equal(new[] { 4, 5, 3, 3, 4, 4 }, lines);
			Assert.Equal(new[] { "0", "1", "1", "0", "0", "1" }, values);
			Assert.EndsWith("i = 2\nProgram finished!\n:: ", output);
			Assert.Contains("n * 2 = 42", external);
		}

		/// <summary>
		/// Profile &gt; Start of a program run on the CPU opens its summary; the memory profiler page
		/// takes that profile, which has no GPU events. (The page is made as the summary's Memory
		/// profiler button makes it, but not shown: its OpenGL views are not drawn here.)
		/// </summary>
		[Fact]
		public void TheMemoryProfilerTakesAProfileWithoutGpuEvents()
		{
			string file = Path.Combine(ide.Dir, "prof_mem.q");
			File.WriteAllText(file, "function [] = main()\n    s = 0\n    for k=1..20\n        x = ones(64,64) * k\n        s = s + sum(x)\n    end\n    print s\nend\n");
			Quasar.Profiler.ExtendedProfiler profile = null;
			Exception thrown = null;
			UiThread.Run(() =>
			{
				Assert.True(RedshiftCore.Workspace.OpenDocument(file));
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Profile.Start.Activate();
				WaitForImmediateWindow(start, "Program finished!");
				var clock = Stopwatch.StartNew();
				while ((profile = Widgets<ProfilerPad.ProfileDashboardPage>(RedshiftCore.MainWindow.Window).Select(p => p.Profiler)
					.FirstOrDefault(p => p.GetProgram("prof_mem") != null)) == null && clock.Elapsed.TotalSeconds < 20)
					UiThread.Pump();
				var page = (ProfilerPad.ProfilerPage)Activator.CreateInstance(typeof(ProfilerPad).GetNestedType("MemoryProfilerPage", System.Reflection.BindingFlags.NonPublic), true);
				thrown = Record.Exception(() => page.Profiler = profile);
				page.Destroy();
				RedshiftCore.Workspace.CloseActiveDocument();
			});
			Assert.Empty(profile.GpuTimelineData);
			Assert.Null(thrown);
		}

		/// <summary>
		/// The CPU memory usage curve of the timeline page of a profile that is not from the
		/// Hyperion engine goes down at a free: 4096 bytes allocated, freed and allocated again
		/// peak at 4096.
		/// </summary>
		[Fact]
		public void TheTimelineMemoryCurveFallsAtAFree()
		{
			var profile = new Quasar.Profiler.ExtendedProfiler(null) { EventTimer = new Quasar.Computations.QEventTimer() };
			profile.EventTimer.StartClock();
			int hostId, cpuId;
			profile.ProfilingStart(out hostId);
			foreach (string operation in new[] { "mem_alloc", "mem_free", "mem_alloc" })
			{
				profile.CpuProfilingStart(out cpuId);
				profile.CpuProfilingEndMemoryOperation(cpuId, Quasar.Profiler.CPUCommandTypes.MemoryMgr, 4096, IntPtr.Zero, operation);
			}
			profile.ProfilingEnd(hostId, new CompiledProgram() { source_filename = "test.q", module_name = "test", line_count = 1 }, 1, 0);
			profile.Close();
			object peak = null;
			UiThread.Run(() =>
			{
				var page = (ProfilerPad.ProfilerPage)Activator.CreateInstance(typeof(ProfilerPad).GetNestedType("ProfileTimelinePage", System.Reflection.BindingFlags.NonPublic), true);
				page.Profiler = profile;
				var tracks = (TreeStore)page.GetType().GetField("tree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page);
				tracks.Foreach((model, path, iter) =>
				{
					object track = model.GetValue(iter, 0);
					if (path.Depth == 2 && (string)track.GetType().GetField("name").GetValue(track) == "CPU")
						peak = track.GetType().GetField("maxVal").GetValue(track);
					return false;
				});
				page.Destroy();
			});
			Assert.Equal(4096.0, peak);
		}

		/// <summary>
		/// A watched cube whose expression is changed (typed, then Return) to another value of the
		/// same size keeps one table and one selector of its third index.
		/// </summary>
		[Fact]
		public void AWatchUpdatedWithACubeOfTheSameSizeKeepsOneTable()
		{
			string[] widgets = null;
			UiThread.Run(() =>
			{
				RedshiftCore.VariableWatch.AddWatch("ones(3,4,2)", true);
				Entry entry = Widgets<ComboBoxEntry>(CurrentWatch()).Single().Entry;
				entry.Text = "zeros(3,4,2)";
				entry.GrabFocus();
				SendKey(entry, (uint)Gdk.Key.Return);
				widgets = new[] { "tables " + Widgets<TreeView>(CurrentWatch()).Count(), "selectors " + Widgets<SpinButton>(CurrentWatch()).Count() };
				RedshiftCore.VariableWatch.RemoveCurrentWatch();
			});
			Assert.Equal(new[] { "tables 1", "selectors 1" }, widgets);
		}

		/// <summary>
		/// Selecting several rows of a watched object (its tree allows it) is taken without an error.
		/// </summary>
		[Fact]
		public void SeveralRowsOfAWatchedObjectCanBeSelected()
		{
			int selected = 0;
			UiThread.Run(() =>
			{
				// As Edit > Evaluate selection runs them in the immediate window.
				foreach (string line in new[] { "watched = object()", "watched.a = 1", "watched.b = 2" })
				{
					int start = ImmediateWindow().Text.Length;
					RedshiftCore.CommandWindow.EvaluateText(line);
					WaitForImmediateWindow(start, ":: ");
				}

				RedshiftCore.VariableWatch.AddWatch("watched", true);
				TreeView tree = Widgets<TreeView>(CurrentWatch()).Single();
				tree.ExpandAll();
				tree.Selection.SelectAll();
				UiThread.Pump();
				selected = tree.Selection.CountSelectedRows();
				RedshiftCore.VariableWatch.RemoveCurrentWatch();
			});
			Assert.Equal(3, selected);
		}

		/// <summary>
		/// In the resources pad, choosing "Used memory" (on a machine without a GPU meter the
		/// second entry) shows the chart of the used memory.
		/// </summary>
		[Fact]
		public void TheResourcesPadShowsTheChosenCategory()
		{
			string[] charts = null;
			UiThread.Run(() =>
			{
				var display = (ComboBox)typeof(Quasar.Redshift.GUI.Pads.ResourceUtilizationPad).GetField("comboDisplay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.GetValue(RedshiftCore.ResourceUtilizationPad);
				display.Active = 1;
				UiThread.Pump();
				Assert.Equal("Used memory (GB)", display.ActiveText);
				charts = Widgets<Quasar.Runtime.GUI.Widgets.PlotWidget>(display.Parent.Parent).Select(p => p.Plot.yaxis.label).ToArray();
				display.Active = 0;
			});
			Assert.Equal(new[] { Quasar.Computations.CPU.CpuMgr.ProcessorName }, charts);
		}

		/// <summary>The page of the watch pad that is shown.</summary>
		static Widget CurrentWatch()
		{
			Notebook watches = RedshiftCore.VariableWatch.Canvas;
			return watches.GetNthPage(watches.CurrentPage);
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
		/// Runs the open program with Debug &gt; Start; each time it pauses, the next of
		/// <paramref name="atPause"/> runs (in the paused program's main loop). Returns the immediate
		/// window's text of the run.
		/// </summary>
		static string RunPausing(params System.Action[] atPause)
		{
			int next = 0;
			DebuggerManager.StateChangedDelegate paused = (debugger, args, oldState, newState, contexts) =>
			{
				if (newState != DebuggerManager.States.Paused || oldState == DebuggerManager.States.Paused || next == atPause.Length)
					return;
				System.Action action = atPause[next++];
				GLib.Timeout.Add(10, () =>
				{
					action();
					return false;
				});
			};
			RedshiftCore.Debugger.OnStateChanged += paused;
			try
			{
				int start = ImmediateWindow().Text.Length;
				RedshiftCore.Actions.Debug.Start.Activate();
				return WaitForImmediateWindow(start, "Program finished!");
			}
			finally
			{
				RedshiftCore.Debugger.OnStateChanged -= paused;
			}
		}

		/// <summary>
		/// Presses the refresh button of the documentation browser (the index is rebuilt).
		/// </summary>
		static void RefreshDocumentation()
		{
			RedshiftCore.Documentation.Present(true);
			UiThread.Pump();
			DocumentationBrowserWidget browser = Widgets<DocumentationBrowserWidget>(RedshiftCore.MainWindow.Window).Single();
			((Button)Widgets<ToolButton>(browser).Single(b => b.StockId == "gtk-refresh").Child).Click();
		}

		/// <summary>
		/// Until the returned timer is removed, every dialog that shows is answered once with the
		/// response <paramref name="answer"/> gives for it.
		/// </summary>
		static uint AnswerDialogs(Func<Dialog, ResponseType> answer)
		{
			var answered = new System.Collections.Generic.HashSet<Dialog>();
			return GLib.Timeout.Add(100, () =>
			{
				foreach (Dialog dialog in Window.ListToplevels().OfType<Dialog>().Where(d => d.Visible && answered.Add(d)).ToList())
					dialog.Respond(answer(dialog));
				return true;
			});
		}

		/// <summary>The widgets of type <typeparamref name="T"/> in <paramref name="widget"/>, itself included.</summary>
		static System.Collections.Generic.IEnumerable<T> Widgets<T>(Widget widget) where T : Widget
		{
			if (widget is T)
				yield return (T)widget;
			var container = widget as Container;
			if (container != null)
				foreach (Widget child in container.AllChildren)
					foreach (T found in Widgets<T>(child))
						yield return found;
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
