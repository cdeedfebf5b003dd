using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Gtk;
using Mono.TextEditor;
using Mono.TextEditor.Highlighting;
using Mono.Unix;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Profiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Providers;
using Quasar.Redshift.GUI.Widgets;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.Reflection;
using Quasar.Runtime.GUI;
using Quasar.Spectroscope;
using Quasar.TypeSystem;
using Range = Quasar.Compiler.Range;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// The editor page of a document on the canvas: a text editor (with its own icon margin for
	/// breakpoints, bookmarks and the debug location) in a scrolled window, and the search and
	/// go-to-line bars below it. It serves the document's editor requests (save, revert, go to
	/// line ...) and keeps the markers in step with the breakpoint, bookmark and debugger state.
	/// </summary>
	public partial class SourceCodeEditor : Gtk.VBox, IAutoCompletionProvider, ITooltipProvider
	{
		public const string QUASAR_MIMETYPE = "text/x-quasar";
		public const string CPP_MIMETYPE = "text/x-c++src";

		static SourceCodeEditor lastFocused;

		readonly CanvasPad pad;
		readonly Document document;
		readonly TextEditor textEditor;
		readonly ScrolledWindow scrolledWindow;
		readonly MarkerMargin markerMargin;
		readonly AutoCompletionProvider autoCompletionProvider;
		readonly List<TextMarker> markers = new List<TextMarker>();
		IconMarker debugLocationMarker;
		ProgramStructure programStructure;
		RoundedFrame searchFrame, gotoFrame;
		SearchAndReplaceWidget searchWidget;
		GotoLineNumberWidget gotoWidget;
		uint compileTimer;
		double mouseX;

		public SourceCodeEditor(CanvasPad pad, Document document)
		{
			this.pad = pad;
			this.document = document;

			textEditor = new TextEditor();
			textEditor.Data["owner"] = this;
			RedshiftCore.System.SetTextEditorOptions(textEditor);
			textEditor.Options.Zoom = 0.01 * (int)ConfigurationSystem.Redshift["EDITOR_ZOOM"];
			textEditor.Options.ShowIconMargin = false;
			markerMargin = new MarkerMargin(this);
			markerMargin.ButtonPressed += MarkerMargin_ButtonPressed;
			textEditor.InsertMargin(0, markerMargin);

			InstallSyntaxMode();
			string ext = System.IO.Path.GetExtension(document.Filename ?? string.Empty).ToLower();
			textEditor.Document.MimeType = ext == ".cpp" || ext == ".cu" || ext == ".h" ? CPP_MIMETYPE : QUASAR_MIMETYPE;
			textEditor.Document.FileName = document.Filename;
			LoadText();

			scrolledWindow = new ScrolledWindow { ShadowType = ShadowType.None };
			scrolledWindow.Add(textEditor);
			PackStart(scrolledWindow, true, true, 0);
			ShowAll();

			autoCompletionProvider = new AutoCompletionProvider(textEditor, document);
			autoCompletionProvider.GetProgramStructure += (out ProgramStructure source) => source = ProgramStructure;
			textEditor.AddTooltipProvider(this);

			textEditor.Buffer.Changed += Buffer_Changed;
			textEditor.Caret.PositionChanged += Caret_PositionChanged;
			textEditor.KeyPressEvent += TextEditor_KeyPressEvent;
			textEditor.FocusInEvent += OnFocusInEvent;
			textEditor.MotionNotifyEvent += (o, args) => mouseX = args.Event.X;
			RegisterHandlers();
			Destroyed += (sender, e) => UnregisterHandlers();

			UpdateBreakpointMarkers(this, EventArgs.Empty);
			UpdateBookmarkMarkers(this, EventArgs.Empty);
			programStructure = FindProgramStructure(RedshiftCore.Debugger.ProgramStructure);
			UpdateFoldSegments();
		}

		#region properties
		/// <summary>The document shown.</summary>
		public Document Document { get { return document; } }

		/// <summary>The text editor widget.</summary>
		public TextEditor TextEditor { get { return textEditor; } }

		public AutoCompletionProvider AutoCompletionProvider { get { return autoCompletionProvider; } }

		/// <summary>The 1-based line of the caret.</summary>
		public int CurrentLineNumber { get { return textEditor.Caret.Line; } }

		/// <summary>
		/// The structure of this document's program from the last compilation, or null.
		/// </summary>
		public ProgramStructure ProgramStructure { get { return programStructure; } }

		/// <summary>
		/// The source editor that had the focus last (while it exists), else the selected page of
		/// the canvas.
		/// </summary>
		public static SourceCodeEditor ActiveEditor
		{
			get
			{
				if (lastFocused != null && lastFocused.Parent != null)
					return lastFocused;
				return RedshiftCore.Canvas == null ? null : RedshiftCore.Canvas.SelectedPage as SourceCodeEditor;
			}
		}

		/// <summary>The source editor that owns <paramref name="editor"/>, or null.</summary>
		public static SourceCodeEditor Get(TextEditor editor)
		{
			object owner;
			if (editor != null && editor.Data.TryGetValue("owner", out owner))
				return owner as SourceCodeEditor;
			return null;
		}

		/// <summary>
		/// Installs the Quasar syntax mode (embedded Syntax.xml) for <see cref="QUASAR_MIMETYPE"/>, once.
		/// </summary>
		public static void InstallSyntaxMode()
		{
			if (SyntaxModeService.IsValidSyntaxMode(QUASAR_MIMETYPE))
				return;
			try
			{
				var provider = new ResourceXmlProvider(typeof(ResourceManager).Assembly, "Quasar.Redshift.Resources.Syntax.xml");
				SyntaxMode mode = SyntaxMode.Read(provider.Open());
				SyntaxModeService.InstallSyntaxMode(QUASAR_MIMETYPE, new SyntaxModeProvider(doc => mode));
			}
			catch (Exception ex)
			{
				// Without the syntax definition the editors work, only without highlighting.
				RedshiftCore.System.LogException(ex);
			}
		}
		#endregion

		#region document requests
		void LoadText()
		{
			textEditor.Document.Text = !document.IsUntitled && File.Exists(document.Filename)
				? File.ReadAllText(document.Filename) : document.InitialText ?? string.Empty;
		}

		void RegisterHandlers()
		{
			document.OnSave += Document_OnSave;
			document.OnRevertToSaved += Document_OnRevertToSaved;
			document.OnGrabFocus += Document_OnGrabFocus;
			document.OnGotoLine += Document_OnGotoLine;
			document.OnGetEditorLine += Document_OnGetEditorLine;
			document.OnGetEditorTextDocument += Document_OnGetEditorTextDocument;
			document.OnGetDynamicTextTooltipItem += Document_OnGetDynamicTextTooltipItem;
			document.Renamed += Document_Renamed;
			RedshiftCore.Breakpoints.OnUpdateBreakpoints += UpdateBreakpointMarkers;
			RedshiftCore.Breakpoints.OnBreakpointChanged += Breakpoints_OnBreakpointChanged;
			RedshiftCore.Bookmarks.OnUpdateBookmarks += UpdateBookmarkMarkers;
			RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
			RedshiftCore.Debugger.OnActiveContextChanged += Debugger_OnActiveContextChanged;
			RedshiftCore.Debugger.OnProgramCompiled += Debugger_OnProgramCompiled;
			RedshiftCore.Profiler.OnCurrentProfilerChanged += Profiler_OnCurrentProfilerChanged;
			RedshiftCore.Workspace.OnConfigurationChanged += Workspace_OnConfigurationChanged;
		}

		void UnregisterHandlers()
		{
			if (compileTimer != 0)
				GLib.Source.Remove(compileTimer);
			compileTimer = 0;
			if (lastFocused == this)
				lastFocused = null;
			document.OnSave -= Document_OnSave;
			document.OnRevertToSaved -= Document_OnRevertToSaved;
			document.OnGrabFocus -= Document_OnGrabFocus;
			document.OnGotoLine -= Document_OnGotoLine;
			document.OnGetEditorLine -= Document_OnGetEditorLine;
			document.OnGetEditorTextDocument -= Document_OnGetEditorTextDocument;
			document.OnGetDynamicTextTooltipItem -= Document_OnGetDynamicTextTooltipItem;
			document.Renamed -= Document_Renamed;
			RedshiftCore.Breakpoints.OnUpdateBreakpoints -= UpdateBreakpointMarkers;
			RedshiftCore.Breakpoints.OnBreakpointChanged -= Breakpoints_OnBreakpointChanged;
			RedshiftCore.Bookmarks.OnUpdateBookmarks -= UpdateBookmarkMarkers;
			RedshiftCore.Debugger.OnStateChanged -= Debugger_OnStateChanged;
			RedshiftCore.Debugger.OnActiveContextChanged -= Debugger_OnActiveContextChanged;
			RedshiftCore.Debugger.OnProgramCompiled -= Debugger_OnProgramCompiled;
			RedshiftCore.Profiler.OnCurrentProfilerChanged -= Profiler_OnCurrentProfilerChanged;
			RedshiftCore.Workspace.OnConfigurationChanged -= Workspace_OnConfigurationChanged;
		}

		/// <summary>
		/// Writes the text to the document's file; an untitled document first asks for a name
		/// (cancelling leaves it dirty, so the save reports failure).
		/// </summary>
		void Document_OnSave(object sender, EventArgs e)
		{
			if (document.IsUntitled)
			{
				string fileName = AskSaveFileName();
				if (fileName == null)
					return;
				string oldName = document.Filename;
				document.Filename = fileName;
				document.IsUntitled = false;
				textEditor.Document.FileName = fileName;
				RedshiftCore.Workspace.RaiseOnDocumentRenamed(document, oldName);
			}
			File.WriteAllText(document.Filename, textEditor.Document.Text);
			document.IsDirty = false;
			document.HasBeenSavedInSession = true;
			ScheduleBackgroundCompilation();
		}

		string AskSaveFileName()
		{
			using (var dialog = new FileChooserDialog(Catalog.GetString("Save as"), RedshiftCore.MainWindow == null ? null : RedshiftCore.MainWindow.Window,
				FileChooserAction.Save, Stock.Cancel, ResponseType.Cancel, Stock.Save, ResponseType.Accept))
			{
				dialog.DoOverwriteConfirmation = true;
				dialog.CurrentName = document.ShortFilename;
				string fileName = dialog.Run() == (int)ResponseType.Accept ? dialog.Filename : null;
				dialog.Destroy();
				return fileName;
			}
		}

		void Document_OnRevertToSaved(object sender, EventArgs e)
		{
			int line = textEditor.Caret.Line;
			LoadText();
			document.IsDirty = false;
			textEditor.Caret.Line = Math.Min(line, textEditor.LineCount);
			UpdateBreakpointMarkers(this, EventArgs.Empty);
			UpdateBookmarkMarkers(this, EventArgs.Empty);
		}

		void Document_OnGrabFocus(object sender, EventArgs e)
		{
			textEditor.GrabFocus();
		}

		void Document_OnGotoLine(object sender, Document.GotoLineEventArgs e)
		{
			int line = Math.Max(1, Math.Min(e.lineNumber, textEditor.LineCount));
			textEditor.SetCaretTo(line, 1);
			textEditor.GrabFocus();
			textEditor.StartCaretPulseAnimation();
		}

		void Document_OnGetEditorLine(object sender, Document.GetEditorLineArgs e)
		{
			e.line = textEditor.GetLine(e.lineNumber);
		}

		void Document_OnGetEditorTextDocument(object sender, Document.GetEditorTextDocumentArgs e)
		{
			e.textDocument = textEditor.Document;
		}

		void Document_Renamed(object sender, EventArgs e)
		{
			textEditor.Document.FileName = document.Filename;
		}

		void Buffer_Changed(object sender, EventArgs e)
		{
			document.IsDirty = true;
			ScheduleBackgroundCompilation();
		}

		/// <summary>
		/// With background compilation on, compiles a saved Quasar program two seconds after the
		/// last edit (the compiler reads the editor buffer), so outline, tooltips and annotations
		/// follow the text.
		/// </summary>
		void ScheduleBackgroundCompilation()
		{
			if (compileTimer != 0)
				GLib.Source.Remove(compileTimer);
			compileTimer = GLib.Timeout.Add(2000, () =>
			{
				compileTimer = 0;
				IDebugger session = RedshiftCore.Debugger.GetCurrentSession();
				if (session != null && !document.IsUntitled && textEditor.Document.MimeType == QUASAR_MIMETYPE &&
					(bool)ConfigurationSystem.Redshift["COMPILER_BACKGROUND_COMPILATION"] &&
					RedshiftCore.Debugger.State != DebuggerManager.States.Running &&
					!RedshiftCore.BackgroundCompilationService.IsCompiling)
					RedshiftCore.BackgroundCompilationService.Compile(document.Filename, session.CompilerSettings, session.Pool);
				return false;
			});
		}

		void Caret_PositionChanged(object sender, DocumentLocationEventArgs e)
		{
			document.CurrentLineNumber = textEditor.Caret.Line;
		}

		[GLib.ConnectBefore]
		void TextEditor_KeyPressEvent(object o, KeyPressEventArgs args)
		{
			if (args.Event.Key == Gdk.Key.Escape && KillWidgets())
			{
				args.RetVal = true;
				return;
			}
			autoCompletionProvider.ProcessKey(args);
		}

		/// <summary>
		/// Makes this editor the active one and its document the workspace's active document.
		/// </summary>
		public void OnFocusInEvent(object o, FocusInEventArgs args)
		{
			lastFocused = this;
			if (RedshiftCore.Workspace.ActiveDocument != document)
				RedshiftCore.Workspace.ActiveDocument = document;
		}

		/// <summary>The page itself takes no keyboard input: focus given to it goes to the text.</summary>
		protected override void OnFocusGrabbed()
		{
			textEditor.GrabFocus();
		}

		void Workspace_OnConfigurationChanged(object sender, EventArgs e)
		{
			RedshiftCore.System.SetTextEditorOptions(textEditor);
			textEditor.Options.ShowIconMargin = false;
		}
		#endregion

		#region program structure
		void Debugger_OnProgramCompiled(IDebugger debugger, string programName, ICompiledProgram program, ProgramStructure structure, List<CompilerMessage> messages, CompilationMode mode)
		{
			ProgramStructure mine = FindProgramStructure(structure);
			if (mine != null)
			{
				programStructure = mine;
				UpdateFoldSegments();
			}
			if (messages != null && (program == null || mine != null || messages.Any(IsMessageOfThisFile)))
				UpdateAnnotations(messages.Where(IsMessageOfThisFile));
		}

		bool IsMessageOfThisFile(CompilerMessage message)
		{
			return message.source_filename != null && SameFile(message.source_filename, document.Filename);
		}

		bool SameFile(string a, string b)
		{
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
				return false;
			return string.Compare(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), !RedshiftCore.System.IsFilenameCaseSensitive) == 0;
		}

		/// <summary>One fold per function, type and region of the program structure, as in the code listing.</summary>
		void UpdateFoldSegments()
		{
			if (programStructure != null)
				CodeListingView.UpdateFoldSegments(textEditor, programStructure, textEditor.GetLine);
		}

		/// <summary>The structure of this document's file: the program itself or one of its imports.</summary>
		ProgramStructure FindProgramStructure(ProgramStructure root)
		{
			if (root == null)
				return null;
			if (root.CompiledProgram != null && SameFile(root.CompiledProgram.source_filename, document.Filename))
				return root;
			return root.AllImports.OfType<ProgramStructure>()
				.FirstOrDefault(p => p.CompiledProgram != null && SameFile(p.CompiledProgram.source_filename, document.Filename));
		}

		/// <summary>
		/// The innermost code structure of type <typeparamref name="T"/> that contains the caret line.
		/// </summary>
		public bool GetCurrentCodeStructure<T>(out T result) where T : class, ICodeStructure
		{
			result = null;
			if (programStructure == null)
				return false;
			int line = CurrentLineNumber;
			result = RedshiftCore.ReflectionServices.FindFirst(programStructure, SearchModes.ChildrenFirst,
				cs => cs is T && cs.Program == programStructure && cs.LineNumberRange.Contains(line)) as T;
			return result != null;
		}

		/// <summary>The first margin of the editor of type <typeparamref name="T"/>.</summary>
		public bool GetMargin<T>(out T result) where T : class
		{
			result = textEditor.GetMargin(typeof(T)) as T;
			return result != null;
		}

		/// <summary>The identifier (letters, digits, '_', '$' and '.') around an offset.</summary>
		string GetWordAt(int offset, out int start)
		{
			string text = textEditor.Text;
			Func<char, bool> isWordChar = c => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.';
			start = Math.Min(offset, text.Length);
			while (start > 0 && isWordChar(text[start - 1]))
				start--;
			int end = Math.Min(offset, text.Length);
			while (end < text.Length && isWordChar(text[end]))
				end++;
			return text.Substring(start, end - start).Trim('.');
		}

		/// <summary>
		/// Opens the declaration of the function, type or variable under the caret.
		/// </summary>
		public void GotoDefinition()
		{
			int start;
			string word = GetWordAt(textEditor.Caret.Offset, out start);
			if (string.IsNullOrEmpty(word) || programStructure == null)
				return;
			ICodeStructure target = null;
			FunctionStructure function;
			DataStructure dataStructure;
			if (programStructure.FindFunctionByName(word, out function, null, false, true))
				target = function;
			else if (programStructure.FindDataStructureByName(word, out dataStructure))
				target = dataStructure;
			else
			{
				ICodeStructure context;
				GetCurrentCodeStructure(out context);
				target = RedshiftCore.ReflectionServices.InspectContext(context ?? programStructure).FirstOrDefault(cs => cs.Name == word);
			}
			if (target == null || target.Program == null || target.Program.CompiledProgram == null || !target.LineNumberRange.IsValid)
			{
				RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Go to definition"), string.Format(Catalog.GetString("No definition of '{0}' was found."), word));
				return;
			}
			RedshiftCore.Workspace.OpenDocument(target.Program.CompiledProgram.source_filename, target.LineNumberRange.Start);
		}

		/// <summary>
		/// Shows the documentation of the identifier under the caret; returns false when there is
		/// none (the documentation pad is then presented only when <paramref name="presentIfNotFound"/> is set).
		/// </summary>
		public bool ShowContextSpecificHelp(bool presentIfNotFound)
		{
			int start;
			string word = GetWordAt(textEditor.Caret.Offset, out start);
			if (!string.IsNullOrEmpty(word) && RedshiftCore.Documentation.BrowseTo(word))
			{
				RedshiftCore.Documentation.Present(true);
				return true;
			}
			if (presentIfNotFound)
				RedshiftCore.Documentation.Present(true);
			return false;
		}
		#endregion

		#region editing commands
		/// <summary>The lines covered by the selection, or the caret line.</summary>
		IEnumerable<int> SelectedLineNumbers()
		{
			if (!textEditor.IsSomethingSelected)
				return new[] { textEditor.Caret.Line };
			TextSegment sel = textEditor.SelectionRange;
			int first = textEditor.OffsetToLocation(sel.Offset).Line;
			DocumentLocation last = textEditor.OffsetToLocation(sel.EndOffset);
			int lastLine = last.Column == 1 && last.Line > first ? last.Line - 1 : last.Line;
			return Enumerable.Range(first, lastLine - first + 1);
		}

		/// <summary>Applies <paramref name="edit"/> to every selected line as one undo step.</summary>
		void EditSelectedLines(Func<string, string> edit)
		{
			if (textEditor.Document.ReadOnly)
				return;
			using (textEditor.Document.OpenUndoGroup())
			{
				foreach (int lineNumber in SelectedLineNumbers().Reverse())
				{
					DocumentLine line = textEditor.GetLine(lineNumber);
					string text = textEditor.GetLineText(lineNumber);
					string newText = edit(text);
					if (newText != text)
						textEditor.Replace(line.Offset, line.Length, newText);
				}
			}
		}

		/// <summary>Puts "% " before the selected lines, or takes the comment sign away.</summary>
		public void CommentSelection(bool comment)
		{
			EditSelectedLines(text =>
			{
				if (comment)
					return text.Trim().Length == 0 ? text : "% " + text;
				string trimmed = text.TrimStart();
				if (!trimmed.StartsWith("%"))
					return text;
				string indent = text.Substring(0, text.Length - trimmed.Length);
				trimmed = trimmed.Substring(1);
				return indent + (trimmed.StartsWith(" ") ? trimmed.Substring(1) : trimmed);
			});
		}

		/// <summary>Adds a tab before the selected lines, or takes one level of indentation away.</summary>
		public void IndentSelection(bool indent)
		{
			const int tabSize = 4;
			EditSelectedLines(text =>
			{
				if (indent)
					return text.Length == 0 ? text : "\t" + text;
				if (text.StartsWith("\t"))
					return text.Substring(1);
				int spaces = 0;
				while (spaces < tabSize && spaces < text.Length && text[spaces] == ' ')
					spaces++;
				return text.Substring(spaces);
			});
		}

		/// <summary>
		/// Re-indents the selected lines (or the whole text) by their block depth (function ... end,
		/// for, while, if, try ... and braces), one tab per level.
		/// </summary>
		public void FormatSelection()
		{
			int firstLine = textEditor.IsSomethingSelected ? SelectedLineNumbers().First() : 1;
			int depth = 0;
			for (int l = 1; l < firstLine; l++)
				depth = Math.Max(0, depth + BlockBalance(textEditor.GetLineText(l)));
			if (!textEditor.IsSomethingSelected)
				textEditor.SetSelection(0, textEditor.Document.TextLength);
			var lines = SelectedLineNumbers().ToList();
			using (textEditor.Document.OpenUndoGroup())
			{
				foreach (int lineNumber in lines)
				{
					string text = textEditor.GetLineText(lineNumber).Trim();
					string code = CodeOf(text);
					int lineDepth = code.StartsWith("}") || blockEnd.IsMatch(code) || blockMiddle.IsMatch(code) ? Math.Max(0, depth - 1) : depth;
					depth = Math.Max(0, depth + BlockBalance(text));
					DocumentLine line = textEditor.GetLine(lineNumber);
					string newText = text.Length == 0 ? string.Empty : new string('\t', lineDepth) + text;
					if (newText != textEditor.GetLineText(lineNumber))
						textEditor.Replace(line.Offset, line.Length, newText);
				}
			}
		}

		static readonly Regex blockStart = new Regex(@"^(function|for|while|if|match|try|repeat|macro|type\b.*\bclass)\b");
		static readonly Regex blockEnd = new Regex(@"^(end|endfunction|endfor|endwhile|endif|endmatch|endtry|endtype|endmacro|until)\b");
		static readonly Regex blockEndAnywhere = new Regex(@"\b(end|endfunction|endfor|endwhile|endif|endmatch|endtry|endtype|endmacro|until)\b");
		static readonly Regex blockMiddle = new Regex(@"^(else|elseif|catch)\b");

		/// <summary>The code of a line without its strings and comment, leading blanks trimmed.</summary>
		static string CodeOf(string text)
		{
			var code = new StringBuilder();
			bool inString = false;
			foreach (char c in text)
			{
				if (c == '"')
					inString = !inString;
				else if (!inString && c == '%')
					break;
				else if (!inString)
					code.Append(c);
			}
			return code.ToString().TrimStart();
		}

		/// <summary>
		/// Blocks a line opens minus blocks it closes: a line starting with function, for, while,
		/// if ... opens one, each end (endfunction, until ...) closes one, and braces count too.
		/// </summary>
		static int BlockBalance(string text)
		{
			string code = CodeOf(text);
			int balance = code.Count(c => c == '{') - code.Count(c => c == '}');
			if (blockStart.IsMatch(code))
				balance++;
			return balance - blockEndAnywhere.Matches(code).Count;
		}

		/// <summary>
		/// Inserts a documentation header template above the function or type at the caret.
		/// </summary>
		public void GenerateDocumentationHdr()
		{
			ICodeStructure structure;
			if (!GetCurrentCodeStructure(out structure))
				return;
			while (structure != null && structure.Type != CodeStructureTypes.Function && structure.Type != CodeStructureTypes.DataStructure)
				structure = structure.Parent;
			if (structure == null || structure.LineNumberRange.Start < 1)
				return;
			int lineNumber = structure.LineNumberRange.Start;
			string lineText = textEditor.GetLineText(lineNumber);
			int indent = lineText.Length - lineText.TrimStart('\t').Length;
			var sb = new StringBuilder();
			var dataStructure = structure as DataStructure;
			if (dataStructure != null)
				dataStructure.GenerateDefaultDocumentation(sb, indent);
			else
			{
				var function = (FunctionStructure)structure;
				string tabs = new string('\t', indent) + "% ";
				sb.AppendFormat("{0}Function: {1}", tabs, function.Name).AppendLine();
				sb.AppendLine(tabs);
				sb.Append(tabs).AppendLine("[Enter function description here]");
				sb.AppendLine(tabs);
				var inArgs = function.Descriptor.inArgs ?? new ArgumentDecl[0];
				if (inArgs.Length > 0)
				{
					sb.Append(tabs).AppendLine("Parameters:");
					foreach (var arg in inArgs)
						sb.AppendFormat("{0}{1} - ", tabs, arg.name).AppendLine();
					sb.AppendLine(tabs);
				}
			}
			textEditor.Document.Insert(textEditor.GetLine(lineNumber).Offset, sb.ToString());
		}
		#endregion

		#region breakpoints, bookmarks, debugger
		/// <summary>Sets or removes the breakpoint on a line.</summary>
		public void ToggleBreakpoint(int lineNumber)
		{
			DocumentLine line = textEditor.GetLine(lineNumber);
			if (line != null)
				RedshiftCore.Breakpoints.ToggleBreakpoint(line, document.Filename);
		}

		/// <summary>Sets or removes the bookmark on a line.</summary>
		public void ToggleBookmark(int lineNumber)
		{
			DocumentLine line = textEditor.GetLine(lineNumber);
			if (line != null)
				RedshiftCore.Bookmarks.ToggleBookmark(line, document.Filename);
		}

		/// <summary>Makes the paused program continue at the given line.</summary>
		public void SetNextStatement(int lineNumber)
		{
			IDebugger session = RedshiftCore.Debugger.GetCurrentSession();
			if (session == null || RedshiftCore.Debugger.State != DebuggerManager.States.Paused)
				return;
			session.MoveCursor(document.Filename, lineNumber);
			RedshiftCore.Debugger.RaiseStateChanged();
		}

		void MarkerMargin_ButtonPressed(object sender, MarginMouseEventArgs e)
		{
			if (e.Button == 1)
				ToggleBreakpoint(e.LineNumber);
		}

		void RemoveMarkers(Predicate<TextMarker> predicate)
		{
			foreach (TextMarker marker in markers.Where(m => predicate(m)).ToList())
				textEditor.Document.RemoveMarker(marker);
			markers.RemoveAll(predicate);
		}

		void AddMarker(DocumentLine line, TextMarker marker)
		{
			if (line == null)
				return;
			markers.Add(marker);
			textEditor.Document.AddMarker(line, marker);
		}

		void UpdateBreakpointMarkers(object sender, EventArgs e)
		{
			RemoveMarkers(m => m is IconMarker && ((IconMarker)m).Type == IconMarker.Types.Breakpoint);
			foreach (Breakpoint bp in RedshiftCore.Breakpoints.All.Where(b => SameFile(b.Filename, document.Filename)))
				AddMarker(textEditor.GetLine(bp.LineNumber), new IconMarker(this, textEditor.GetLine(bp.LineNumber), IconMarker.Types.Breakpoint, bp));
			// Lines draw their markers in the order added: the debug location goes over breakpoints.
			if (debugLocationMarker != null && debugLocationMarker.LineSegment != null)
				textEditor.Document.AddMarker(debugLocationMarker.LineSegment, debugLocationMarker);
			textEditor.QueueDraw();
		}

		void Breakpoints_OnBreakpointChanged(object sender, BreakpointManager.BreakpointChangedEventArgs args)
		{
			if (SameFile(args.bp.Filename, document.Filename))
			{
				// A breakpoint the debugger moved (its line has no code of its own) follows it to
				// its new line, as in the code listing.
				if (args.newLineNumber != args.oldLineNumber && textEditor.GetLine(args.newLineNumber) != null)
					args.bp.Line = textEditor.GetLine(args.newLineNumber);
				UpdateBreakpointMarkers(sender, EventArgs.Empty);
			}
		}

		void UpdateBookmarkMarkers(object sender, EventArgs e)
		{
			RemoveMarkers(m => m is IconMarker && ((IconMarker)m).Type == IconMarker.Types.Bookmark);
			foreach (Bookmark mark in RedshiftCore.Bookmarks.All.Where(b => SameFile(b.Filename, document.Filename)))
				AddMarker(textEditor.GetLine(mark.LineNumber), new IconMarker(this, textEditor.GetLine(mark.LineNumber), IconMarker.Types.Bookmark, mark));
			textEditor.QueueDraw();
		}

		void SetDebugLocation(string fileName, int lineNumber)
		{
			if (debugLocationMarker != null)
			{
				textEditor.Document.RemoveMarker(debugLocationMarker);
				markers.Remove(debugLocationMarker);
				debugLocationMarker = null;
			}
			if (lineNumber > 0 && SameFile(fileName, document.Filename) && textEditor.GetLine(lineNumber) != null)
			{
				DocumentLine line = textEditor.GetLine(lineNumber);
				debugLocationMarker = new IconMarker(this, line, IconMarker.Types.ActiveDebugLocation, null);
				AddMarker(line, debugLocationMarker);
				textEditor.Caret.Line = lineNumber;
				textEditor.CenterToCaret();
			}
			textEditor.QueueDraw();
		}

		void Debugger_OnStateChanged(IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState, DebuggerManager.States newState, IContext[] contexts)
		{
			if (newState == DebuggerManager.States.Paused && args != null && args.Program != null)
				SetDebugLocation(args.Program.source_filename, args.LineNumber.end);
			else if (newState != DebuggerManager.States.Paused)
				SetDebugLocation(null, 0);
		}

		void Debugger_OnActiveContextChanged(IDebugger debugger, IContext context, bool isUserSwitch)
		{
			if (context != null && RedshiftCore.Debugger.State == DebuggerManager.States.Paused)
				SetDebugLocation(context.SourceFileName, context.LineNumber.end);
		}

		/// <summary>
		/// Shows the compiler messages of this file as annotations under their lines.
		/// </summary>
		void UpdateAnnotations(IEnumerable<CompilerMessage> messages)
		{
			RemoveMarkers(m => m is TextAnnotationMarker);
			foreach (var group in messages.GroupBy(m => (int)m.line_number.end).Where(g => g.Key > 0 && g.Key <= textEditor.LineCount))
			{
				var marker = new TextAnnotationMarker(document.Filename, group.Key, group.Select(m => new AnnotationText(m)).ToArray());
				marker.isOverdrawing = !markers.OfType<IconMarker>().Any(m => m.LineSegment != null && m.LineSegment.LineNumber == group.Key);
				AddMarker(textEditor.GetLine(group.Key), marker);
			}
			textEditor.QueueDraw();
		}

		void Profiler_OnCurrentProfilerChanged(ProfilerManager mgr, ExtendedProfiler profiler)
		{
			ProfilingMargin old;
			if (GetMargin(out old))
			{
				// The editor keeps its margins in a private list (as CodeListingView.GetMargins
				// reads it); setting the options again lays the remaining margins out anew.
				var margins = (List<Margin>)typeof(TextEditor).GetField("margins",
					System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(textEditor);
				margins.Remove(old);
				textEditor.Options = textEditor.Options;
			}
			ExtendedProfiler.ProgramProfileInformation info;
			if (profiler != null && (info = profiler.GetData(document.Filename)) != null)
				textEditor.InsertMargin(1, new ProfilingMargin(this, profiler, info));
			textEditor.QueueDraw();
		}
		#endregion

		#region search and go to line
		bool KillWidgets()
		{
			bool killed = false;
			if (searchFrame != null)
			{
				searchFrame.Destroy();
				searchFrame = null;
				searchWidget = null;
				killed = true;
			}
			if (gotoFrame != null)
			{
				gotoFrame.Destroy();
				gotoFrame = null;
				gotoWidget = null;
				killed = true;
			}
			textEditor.HighlightSearchPattern = false;
			return killed;
		}

		void ShowSearchReplaceWidget(bool replace)
		{
			if (searchWidget == null)
			{
				KillWidgets();
				var frame = new RoundedFrame();
				searchWidget = new SearchAndReplaceWidget(textEditor, frame);
				searchWidget.Destroyed += (sender, e) => { if (KillWidgets()) textEditor.GrabFocus(); };
				searchFrame = frame;
				frame.SetFillColor(CairoExtensions.GdkColorToCairoColor(Style.Background(StateType.Normal)));
				frame.Child = searchWidget;
				frame.ShowAll();
				PackEnd(frame, false, false, 4);
			}
			if (textEditor.IsSomethingSelected)
				searchWidget.SetSearchPattern();
			searchWidget.UpdateSearchPattern();
			searchWidget.IsReplaceMode = replace;
			textEditor.HighlightSearchPattern = true;
			searchWidget.Focus();
		}

		public void ShowSearchWidget()
		{
			ShowSearchReplaceWidget(false);
		}

		public void ShowReplaceWidget()
		{
			ShowSearchReplaceWidget(true);
		}

		public void ShowGotoLineNumberWidget()
		{
			if (gotoWidget == null)
			{
				KillWidgets();
				var frame = new RoundedFrame();
				gotoWidget = new GotoLineNumberWidget(textEditor, frame);
				gotoWidget.Destroyed += (sender, e) => { if (KillWidgets()) textEditor.GrabFocus(); };
				gotoFrame = frame;
				frame.SetFillColor(CairoExtensions.GdkColorToCairoColor(Style.Background(StateType.Normal)));
				frame.Child = gotoWidget;
				frame.ShowAll();
				PackEnd(frame, false, false, 4);
			}
			gotoWidget.Focus();
		}

		public SearchResult FindNext()
		{
			return SearchAndReplaceWidget.FindNext(textEditor);
		}

		public SearchResult FindPrevious()
		{
			return SearchAndReplaceWidget.FindPrevious(textEditor);
		}
		#endregion

		#region tooltips
		TooltipItem ITooltipProvider.GetItem(TextEditor editor, int offset)
		{
			DocumentLine line = editor.GetLineByOffset(offset);
			if (line == null)
				return null;
			if (mouseX < editor.TextViewMargin.XOffset)
			{
				ProfilingMargin profiling;
				if (GetMargin(out profiling) && mouseX >= profiling.XOffset && mouseX < profiling.XOffset + profiling.Width)
					return profiling.GetTooltip(line);
				Breakpoint bp;
				if (RedshiftCore.Breakpoints.GetBreakpointAt(document.Filename, line, out bp))
					return new TooltipItem(bp, line.Offset, line.Length);
				return null;
			}
			var annotations = markers.OfType<TextAnnotationMarker>().Where(m => m.LineSegment == line).ToArray();
			if (annotations.Length > 0)
				return new TooltipItem(annotations, line.Offset, line.Length);
			if (RedshiftCore.Debugger.State == DebuggerManager.States.Compiling || offset >= line.EndOffset)
				return null;
			return document.GetDynamicTextTooltipItem(editor, offset, null, false);
		}

		/// <summary>
		/// Finds the expression node under an offset of a Quasar editor line; the editor's own
		/// lines are typed through the auto completion provider.
		/// </summary>
		void Document_OnGetDynamicTextTooltipItem(object sender, Document.GetDynamicTextTooltipItemArgs args)
		{
			DocumentLine line = args.editor.GetLineByOffset(args.offset);
			if (line == null || args.editor.Document.MimeType != QUASAR_MIMETYPE)
				return;
			int column = args.offset - line.Offset;
			PostFixExpression postfix;
			PostFixExpressionTypeInfo typeInfo = null;
			Range[] charRanges;
			if (args.editor == textEditor && programStructure != null)
			{
				if (!autoCompletionProvider.CompileDocumentLine(line, programStructure, out postfix, out typeInfo, out charRanges))
					return;
			}
			else
			{
				try
				{
					new PostFixExpressionParser { acceptInternalVars = false }.Parse(args.editor.GetLineText(line.LineNumber), out postfix, out charRanges);
				}
				catch (Exception)
				{
					return;
				}
			}
			if (postfix == null || charRanges == null)
				return;
			int index = Array.FindIndex(charRanges, r => r.Contains(column));
			if (index < 0 || index >= postfix.symbols.Length)
				return;
			ExpressionTreeNode root;
			try
			{
				root = ExpressionTree.Build(postfix, typeInfo, RedshiftCore.ReflectionServices.GetTypeResolverForContext(programStructure), new TypeCache());
			}
			catch (Exception)
			{
				return;
			}
			ExpressionTreeNode node = root.FirstOrDefault(n => ReferenceEquals(n.symbol, postfix.symbols[index]));
			if (node != null)
				args.tooltipItem = new TooltipItem(node, line.Offset + charRanges[index].Start, charRanges[index].Length);
		}

		Window ITooltipProvider.CreateTooltipWindow(TextEditor editor, int offset, Gdk.ModifierType modifierState, TooltipItem item)
		{
			object o = item.Item;
			int lineNumber = editor.GetLineByOffset(offset).LineNumber;
			if (o is string)
				return new LabelTooltipWindow((string)o);
			if (o is Breakpoint)
				return new BreakpointTooltipWindow((Breakpoint)o);
			if (o is TextAnnotationMarker[])
				return new TextAnnotationTooltipWindow((TextAnnotationMarker[])o);
			if (o is ExpressionTreeNode)
			{
				if (RedshiftCore.Debugger.State == DebuggerManager.States.Paused)
					return new DebugExpressionTooltipWindow((ExpressionTreeNode)o, lineNumber);
				return new ExpressionTooltipWindow((ExpressionTreeNode)o, lineNumber);
			}
			if (o is FunctionStructure)
				return new FunctionTooltipWindow((FunctionStructure)o);
			return null;
		}

		void ITooltipProvider.GetRequiredPosition(TextEditor editor, Window tipWindow, out int requiredWidth, out double xalign)
		{
			requiredWidth = tipWindow.SizeRequest().Width;
			xalign = 0.0;
		}

		bool ITooltipProvider.IsInteractive(TextEditor editor, Window tipWindow)
		{
			var window = tipWindow as SourceTooltipWindow;
			return window != null && window.IsInteractive();
		}
		#endregion
	}
}
