/*
 * Runs an interactive command console in a dockable text editor, where lines starting with
 * COMMAND_PROMPT hold user input and other lines hold output. Initialize must run first, because
 * it builds the editor, the Output writer, the actions and the completion provider that every
 * other member uses. Key presses are filtered in outputBox_KeyPressEvent; Return goes to
 * HandleReturnKey, which pulls the command text after the nearest prompt and passes it to SendCmd,
 * which evaluates it in a debugger session. Output.WriteOffset is the shared insertion point for
 * results, and it is moved by command handling, debugger state changes, clearing and pasting.
 * Hover tooltips compile the hovered line, find the expression node under the mouse and choose a
 * tooltip window by the node's type.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GASS.CUDA;
using GLib;
using Gdk;
using Gtk;
using Mono.Unix;
using MonoDevelop.Components.Docking;
using Mono.TextEditor;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Redshift.Core;
using Quasar.Redshift.Reflection;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.GUI.Providers;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI
{
  /// <summary>
  /// Acts as dock pad, completion source and tooltip source for one editor; members other than the
  /// constructor depend on objects created in Initialize.
  /// </summary>
  public class CommandWindowPad :  IDockPad,
                                   IAutoCompletionProvider,
                                   ITooltipProvider
  {
    protected Menu contextMenu;
    protected DockItem commandwindow_item;

    /// <summary>
    /// The explicit usage of ScrolledWindow is required to avoid the error:
    /// "Gtk.Widget object has no wrapper object".
    /// </summary>
    protected TextEditor outputBox             = new TextEditor();
    /// <summary>
    /// Becomes the dock item's content and holds outputBox as its only child.
    /// </summary>
    protected ScrolledWindow scrolledWindow    = new ScrolledWindow();
    /// <summary>
    /// Created near the end of Initialize for outputBox; its GetProgramStructure event is hooked to
    /// autoCompletionProvider_GetProgramStructure in RegisterEventHandlers.
    /// </summary>
    protected AutoCompletionProvider autoCompletionProvider;
    /// <summary>
    /// Last caret line seen by Caret_PositionChanged; a change of line hides the completion
    /// tooltip.
    /// </summary>
    protected int oldLineNumber                = 0;
    /// <summary>
    /// Holds the last structure built for completion; SendCmd and Debugger_OnStateChanged set it
    /// back to null.
    /// </summary>
    protected ProgramStructure autoCompletionProviderProgram;

    /// <summary>
    /// SendCmd tests these with HasFlag, so AllErrors (value 3) turns on printing for both compiler
    /// errors and other errors.
    /// </summary>
    [Flags]
    public enum PrintErrorsToConsoleModes
    {
      None           = 0,
      CompilerErrors = 1,
      GenericErrors  = 2,
      AllErrors      = CompilerErrors | GenericErrors
    }

    /// <summary>
    /// Non-null only while logging to a file; it is released and cleared when logging stops.
    /// </summary>
    protected QObject loggingHandle;

    /// <summary>
    /// Created in Initialize; Clear is also triggered by Backspace or Delete when the whole text is
    /// selected.
    /// </summary>
    public Gtk.Action Clear;
    public Gtk.Action ExportToDocument;
    public Gtk.Action StartLogging;
    public Gtk.Action StopLogging;

    /// <summary>
    /// Counts "quit" commands in SendCmd and picks which reply is printed.
    /// </summary>
    private int easterEggCounter;

    /// <summary>
    /// Writes text into outputBox at its WriteOffset; code in this class moves WriteOffset to
    /// choose where the next output lands.
    /// </summary>
    public TextBoxStreamWriter Output { get; private set; }

    public CommandWindowPad()
    {
    }

    /// <summary>
    /// Marks a line as a command line; with length 3, user input starts at 1-based column 4, which
    /// is why the code uses COMMAND_PROMPT.Length + 1.
    /// </summary>
    public const string COMMAND_PROMPT = ":: ";

    /// <summary>
    /// Builds the dock item, editor, actions, menus and completion provider, then hooks events,
    /// attaches console output and runs install checks. RegisterEventHandlers has to come after the
    /// provider is created, since it subscribes to the provider's event.
    /// </summary>
    public void Initialize(MonoDevelop.Components.Docking.DockFrame workspace, Gtk.Menu padMenu, string location)
    {
      // Define the DockItem.

      commandwindow_item = workspace.AddItem("CommandWnd");
      commandwindow_item.Label = Catalog.GetString("Immediate Window");
      commandwindow_item.DefaultLocation = location;
      commandwindow_item.Content = scrolledWindow;
      commandwindow_item.Visible = true;
      commandwindow_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Interactive.png");


      #region Text Editor

      // Setup the scrolled window.

      scrolledWindow.CanFocus = true;
      scrolledWindow.ShadowType = Gtk.ShadowType.In;

      // Setup the actions

      Clear = new Gtk.Action("Clear", Catalog.GetString("Clear"), "Clears the immediate window", Gtk.Stock.Clear);
      ExportToDocument = new Gtk.Action("Export", Catalog.GetString("Export to document"), null, null);
      StartLogging = new Gtk.Action("StartLogging", Catalog.GetString("Start logging to file..."), "Starts logging the output to a file.", null);
      StopLogging = new Gtk.Action("StopLogging", Catalog.GetString("Stop logging"), "Stop logging the output to a file.", null);

      Clear.Activated += Clear_Activated;
      StartLogging.Activated += StartLogging_Activated;
      StopLogging.Activated += StopLogging_Activated;
      ExportToDocument.Activated += new EventHandler(ExportToDocument_Activated);

      scrolledWindow.Child = outputBox;

      // Setup the text box.

      scrolledWindow.HeightRequest = 80;

      outputBox.Name = "Command Window Text";
      outputBox.ShowAll();

      outputBox.Options = new TextEditorOptions();
      outputBox.Options.ShowInvalidLines = false;
      outputBox.Options.ShowLineNumberMargin = false;
      outputBox.Options.ShowFoldMargin = false;

      outputBox.Text = COMMAND_PROMPT;
      outputBox.KeyPressEvent += outputBox_KeyPressEvent;
      // The per-line check is handed to IsCommandLine, so the result for each line depends only on
      // whether it starts with the prompt.
      outputBox.Document.ReadOnlyCheckDelegate = delegate (int lineNumber) { return IsCommandLine(lineNumber); };
      outputBox.Caret.PositionChanged += Caret_PositionChanged;
      outputBox.SelectionChanged += outputBox_SelectionChanged;


      #endregion


      #region Drag & Drop

      outputBox.FocusOutEvent += outputBox_FocusOutEvent;
      outputBox.DragDataReceived += outputBox_DragDataReceived;
      outputBox.DragDrop += outputBox_DragDrop;

      #endregion

      // Lets the static Get method find this pad from the editor.
      outputBox.Data["owner"] = this;

      outputBox.AddTooltipProvider(this);

      // Output is created after the editor exists; handlers such as HandleReturnKey and Paste need
      // it.
      Output = new TextBoxStreamWriter(outputBox);

      SourceCodeEditor.InstallSyntaxMode();
      outputBox.Document.MimeType = "text/x-quasar";
      outputBox.Options.ColorScheme = RedshiftCore.Workspace.ColorThemeName;

      #region Preferences

      // Applies the current settings once; the same handler is subscribed for later changes.
      Workspace_OnConfigurationChanged(this, EventArgs.Empty);

      #endregion

      // Adds a toggle to the pad menu, bound to Ctrl+Alt+I.
      ToggleAction show_commandwindow = padMenu.AppendToggleAction(
        "CommandWnd", Catalog.GetString("Immediate Window"),
        null, "Icon.Interactive.png", Gdk.Key.I, ModifierType.ControlMask | ModifierType.Mod1Mask,
        Gtk.PositionType.Left);
      // The two handlers keep the menu toggle and the dock item's visibility in step in both
      // directions.
      show_commandwindow.Activated += delegate
      {
        commandwindow_item.Visible = show_commandwindow.Active;
      };

      commandwindow_item.VisibleChanged += delegate
      {
        show_commandwindow.Active = commandwindow_item.Visible;
      };

      contextMenu = new Gtk.Menu();

      MenuItem item;
      Quasar.Redshift.GUI.Actions.EditActions editActions = RedshiftCore.Actions.Edit;
      Menu append_menu = contextMenu;

      append_menu.Append(editActions.Undo.
        CreateAcceleratedMenuItem(Gdk.Key.Z, ModifierType.ControlMask));
      item = editActions.Redo.CreateAcceleratedMenuItem(Gdk.Key.Z, ModifierType.ControlMask | ModifierType.ShiftMask);
      append_menu.Append(item);
      contextMenu.AppendSeparator();
      append_menu.Append(editActions.Cut.CreateAcceleratedMenuItem(Gdk.Key.X, ModifierType.ControlMask));
      append_menu.Append(editActions.Copy.CreateAcceleratedMenuItem(Gdk.Key.C, ModifierType.ControlMask));
      append_menu.Append(editActions.Paste.CreateAcceleratedMenuItem(Gdk.Key.V, ModifierType.ControlMask));
      append_menu.Append(editActions.Delete.CreateAcceleratedMenuItem(Gdk.Key.Delete, ModifierType.None));
      append_menu.Append(editActions.SelectAll.CreateAcceleratedMenuItem(Gdk.Key.A, ModifierType.ControlMask));
      contextMenu.AppendSeparator();
      contextMenu.Append(Clear.CreateMenuItem());
      contextMenu.Append(ExportToDocument.CreateMenuItem());
      contextMenu.Append(editActions.AddWatch.CreateMenuItem());

      // The context menu is popped up and shown whenever the editor asks for it.
      outputBox.AddContextMenu(delegate
      {
        contextMenu.Popup();
        contextMenu.ShowAll();
      });

      contextMenu.AppendSeparator();
      contextMenu.Append(StartLogging.CreateMenuItem());
      contextMenu.Append(StopLogging.CreateMenuItem());
      // No log is running at start, so only StartLogging is enabled.
      StopLogging.Sensitive = false;


      // Syncs the toggle with the visibility set earlier in this method.
      show_commandwindow.Active = commandwindow_item.Visible;

      autoCompletionProvider = new AutoCompletionProvider(outputBox, null);

      RedshiftCore.InitializeCommandWindow(this);

      RegisterEventHandlers();

      // By default, attach console output to command window.

      RuntimeSystem.AddConsoleListener(ConsoleTypes.Output,
        ConsoleListenerTypes.IDE, Output);

      // Run any install checks we may have.

      RunInstallChecks();
    }

    /// <summary>
    /// Writes console warnings for two setup checks: whether quasar.h is found in CPP_INCLUDE_DIRS,
    /// and whether system.q is found under the install directory.
    /// </summary>
    private void RunInstallChecks()
    {
      // The setting is a semicolon-separated list; relative entries are resolved against
      // RuntimeSystem.BaseDirectory in the loop below.
      string[] includeDirs = ConfigurationSystem.Compiler["CPP_INCLUDE_DIRS"].ToString().Split(';');
      if (includeDirs.Length == 0)
      {
        Console.WriteLine(
          "Warning: problem in configuration file {0}:", ConfigurationSystem.Compiler.configFile.path);
        Console.WriteLine(
          "CPP_INCLUDE_DIRS "
          + "is empty"
          + ", while it should contain the directory where "
          + "quasar.h resides.");
      }
      else
      {
        bool file_found = false;
        string included_path = null;
        foreach (string dir in includeDirs)
        {
          string includeDir = dir;
          if (!Path.IsPathRooted(includeDir))
            includeDir = Path.Combine(RuntimeSystem.BaseDirectory, includeDir);
          string includeFile = Path.Combine(includeDir, "quasar.h");
          // The first directory that holds quasar.h wins, and the loop stops there.
          file_found |= File.Exists(includeFile);
          if (file_found)
          {
            included_path = includeDir;
            break;
          }
        }
        if (!file_found)
        {
          Console.WriteLine(
            "Warning: problem in configuration file {0}:", ConfigurationSystem.Compiler.configFile.path);
          Console.WriteLine(
            "CPP_INCLUDE_DIRS appears to point "
            + "at non-existing directories. "
            + "Could not find quasar.h.");
        }
        else if (!included_path.StartsWith(RuntimeSystem.BaseDirectory))
        {
          Console.WriteLine(
            "Warning: potential problem in configuration file {0}:",
            ConfigurationSystem.Compiler.configFile.path);
          Console.WriteLine(
            "CPP_INCLUDE_DIRS appears to be pointing to another "
            + "Quasar installation");
          Console.WriteLine(
            "The main include directory is: {0}", included_path);
          Console.WriteLine(
            "while Quasar is installed in:  {0}",
            RuntimeSystem.BaseDirectory);
          Console.WriteLine(
            "If the versions mismatch, this may lead to unexpected "
            + "back-end compilation problems.");
        }
      }

      string systemCode = "system.q";
      List<string> redirect = null;
      string install_dir = RuntimeSystem.BaseDirectory;
      string[] path_fragments = install_dir.Split(Path.DirectorySeparatorChar);
      // When running from a build folder, the trailing bin/x86|x64/Debug|Release part is removed.
      // Example: "/home/q/quasar/bin/x64/Debug" splits into "", "home", "q", "quasar", "bin",
      // "x64", "Debug", and the first four fragments join back to "/home/q/quasar".
      if (path_fragments.Length > 3)
      {
        if (path_fragments[path_fragments.Length - 1] == "Debug" || path_fragments[path_fragments.Length - 1] == "Release")
        {
          if (path_fragments[path_fragments.Length - 2] == "x86" || path_fragments[path_fragments.Length - 2] == "x64")
          {
            if (path_fragments[path_fragments.Length - 3] == "bin")
            {
              install_dir = string.Join(new string(Path.DirectorySeparatorChar, 1), path_fragments.Subarray(0, path_fragments.Length - 3));
            }
          }
        }
      }
      // systemCode is passed by ref, and the value it holds after a successful lookup is compared
      // with install_dir as a path prefix.
      if (RuntimeSystem.LocateFile(ref systemCode, ref redirect))
        if (!systemCode.StartsWith(install_dir))
        {
          Console.WriteLine("Your module path appears to be pointing to another Quasar installation.");
          Console.WriteLine("Found system.q in {0}", Path.GetDirectoryName(systemCode));
          Console.WriteLine("while Quasar is installed in: {0}", RuntimeSystem.BaseDirectory);
          Console.WriteLine("Please edit the module directory in the program settings dialog box.");
        }
    }

    /// <summary>
    /// Releases the log handle if there is one, then enables StartLogging again.
    /// </summary>
    void StopLogging_Activated(object sender, EventArgs e)
    {
      if (loggingHandle != null)
      {
        loggingHandle.Release();
        loggingHandle = null;
      }
      StopLogging.Sensitive = false;
      StartLogging.Sensitive = true;
    }

    /// <summary>
    /// Asks for a .log file; only when the dialog is confirmed is logging started and the two
    /// actions swapped. Cancelling changes nothing.
    /// </summary>
    void StartLogging_Activated(object sender, EventArgs e)
    {
      FileFilter fileFilter = new FileFilter();
      fileFilter.Name = Catalog.GetString("Log files (*.log)");
      fileFilter.AddPattern("*.log");

      string selected_file = string.Empty;
      if (RedshiftCore.System.ShowSaveFileDialog(
        Catalog.GetString("Select output log file"),
        new FileFilter[] { fileFilter }, ".log",
        ref selected_file, RedshiftCore.MainWindow))
      {
        loggingHandle = (QObject)CoreLibrary.logoutput(selected_file);
        StopLogging.Sensitive = true;
        StartLogging.Sensitive = false;
      }
    }

    /// <summary>
    /// Builds a fresh completion structure every time it is called. Builtins, the module import of
    /// the assembly holding RuntimeSystem, and the session variables are added only when a session
    /// exists and its type is neither Remote nor Local; otherwise the structure stays empty.
    /// </summary>
    void autoCompletionProvider_GetProgramStructure(out ProgramStructure source)
    {
      // Create artificial program structure.

      source = new ProgramStructure(new CompiledProgram {source_filename = "$auto_completion.q", module_name = "$auto_completion" }, ProgramStructure.CreateFlags.None);

      autoCompletionProviderProgram = source;

      // Get current debugger session, if any.

      IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();

      if (debugger != null &&
        RedshiftCore.Debugger.SessionType != DebuggerManager.SessionTypes.Remote &&
        RedshiftCore.Debugger.SessionType != DebuggerManager.SessionTypes.Local)
      {
        // Add builtin functions to program structure.

        BuiltinFunctions builtins = new BuiltinFunctions(source, RedshiftCore.
          Debugger.GetCurrentSession().RuntimeReductionEngine);
        source.Children.Add(builtins);

        // Add mscorlib.

        ModuleImport msimport = new ModuleImport(source, typeof(RuntimeSystem).Assembly.Location, true);
        msimport.IsFirstAppearance = true;
        source.Children.Add(msimport);

        // Add all variables declared in the interactive session

        IContext[] contexts = debugger.Contexts;
        // DistinctBy runs inside each context, so one name is deduplicated within a context but
        // can be added once for each context that holds it.
        foreach (KeyValuePair<string, QValue> pair in contexts.SelectMany(
          context => context.Keys.Select(g => new KeyValuePair<string, QValue>(g, context[g])).DistinctBy(y => y.Key)))
        {
          // The ":" and "$rt" entries are not offered as variables.
          if (pair.Key != ":" && pair.Key != "$rt")
            source.Children.Add(new Variable(source, source, pair.Key, pair.Value.Type));
        }
      }
    }

    /// <summary>
    /// Hides the completion tooltip when the editor loses focus.
    /// </summary>
    void outputBox_FocusOutEvent(object o, Gtk.FocusOutEventArgs args)
    {
      autoCompletionProvider.HideTooltipWindow();
    }

    /// <summary>
    /// A drop collapses the selection to its end and then runs the Return logic, so dropped text on
    /// a command line is evaluated right away.
    /// </summary>
    void outputBox_DragDrop(object o, Gtk.DragDropArgs args)
    {
      if (outputBox.MainSelection != null)
      {
        outputBox.SetSelection(outputBox.MainSelection.End, outputBox.MainSelection.End);
        HandleReturnKey();
      }
    }

    void outputBox_DragDataReceived(object o, Gtk.DragDataReceivedArgs args)
    {
    }

    /// <summary>
    /// Evaluates the given line of text. This method is supposed to be
    /// called from other threads.
    /// </summary>
    /// <param name="text">Text.</param>
    public void EvaluateText(string text)
    {
      // The text is appended at the end of the document. HandleReturnKey then searches upward from
      // the last line for the nearest prompt, so the document is expected to end on a command
      // line.
      MoveCaretToEnd();
      Output.Write(text);
      HandleReturnKey();
    }

    /// <summary>
    /// Connects debugger, workspace and completion events to this pad.
    /// </summary>
    void RegisterEventHandlers()
    {
      RedshiftCore.Debugger.OnBeginSession += Debugger_OnBeginSession;
      RedshiftCore.Debugger.OnEndSession += Debugger_OnEndSession;
      RedshiftCore.Debugger.OnStateChanged += Debugger_OnStateChanged;
      RedshiftCore.Workspace.OnConfigurationChanged += Workspace_OnConfigurationChanged;
      autoCompletionProvider.GetProgramStructure += autoCompletionProvider_GetProgramStructure;
    }

    /// <summary>
    /// Invalid, missing or out-of-range line heights fall back to 1.3, for example "2.5" or "abc".
    /// The (string) and (bool) casts throw if the setting holds another type.
    /// </summary>
    void Workspace_OnConfigurationChanged(object sender, EventArgs e)
    {
      double lineHeight;
      if (!double.TryParse(
        (string)ConfigurationSystem.Redshift["EDITOR_LINEHEIGHT"], out lineHeight) || lineHeight < 0.50 || lineHeight > 2.0)
        lineHeight = 1.3;

      outputBox.Options.ColorScheme = RedshiftCore.Workspace.ColorThemeName;
      outputBox.Options.FontName = (string)ConfigurationSystem.Redshift["EDITOR_DEFAULTFONT"];
      outputBox.Options.HighlightMatchingBracket = (bool)ConfigurationSystem.Redshift["EDITOR_HIGHLIGHT_MATCHINGBRACKET"];
      outputBox.Options.LineHeight = lineHeight;
    }

    /// <summary>
    /// Clear and Export are enabled only when no program is active (Finished or Uninitialized).
    /// Pausing and running adjust the prompt around the output position.
    /// </summary>
    void Debugger_OnStateChanged(
      IDebugger debugger, DebuggerEventArgs args, DebuggerManager.States oldState,
      DebuggerManager.States newState, IContext[] contexts)
    {
      Clear.Sensitive = ExportToDocument.Sensitive = newState ==
        DebuggerManager.States.Finished || newState == DebuggerManager.States.Uninitialized;
      autoCompletionProviderProgram = null;

      // On pause a prompt is written unless the line where output goes already holds one. When
      // the run printed nothing, the newline written on Running is taken back instead, so the
      // prompt above takes input again.
      if (newState == DebuggerManager.States.Paused)
      {
        // This is the line where the next output goes.
        int line = outputBox.GetLineByOffset(Output.WriteOffset).LineNumber;
        string lineText = GetTextAtLine(line);
        if (lineText == string.Empty && line > 1 && GetTextAtLine(line - 1) == COMMAND_PROMPT)
        {
          bool caretAtOutput = outputBox.Caret.Offset == Output.WriteOffset;
          // The prefix decrement both moves WriteOffset back and gives the offset of the newline
          // being removed.
          outputBox.Document.Remove(--Output.WriteOffset, 1);
          if (caretAtOutput)
            outputBox.Caret.Offset = Output.WriteOffset;
        }
        else if (lineText != COMMAND_PROMPT)
          Output.Write(COMMAND_PROMPT);
      }
      else if (newState == DebuggerManager.States.Running)
      {
        // If the write line already has text (for example a prompt ":: " with no command), a
        // newline is written first so the program output starts on its own line.
        string lineText = GetTextAtLine(outputBox.GetLineByOffset(Output.WriteOffset).LineNumber);
        if (lineText.Length > 0)
          Output.WriteLine();
      }
    }

    /// <summary>
    /// Returns the line's text without its line delimiter.
    /// </summary>
    private string GetTextAtLine(int line)
    {
      DocumentLine docLine = outputBox.Document.GetLine(line);
      return outputBox.Document.GetTextBetween(docLine.Offset, docLine.EndOffset);
    }

    void Debugger_OnEndSession(IDebugger debugger)
    {
    }

    /// <summary>
    /// Re-attaches Output as the console listener for each new session.
    /// </summary>
    void Debugger_OnBeginSession(IDebugger debugger)
    {
      // Hook up the debugger to the command window.

      RuntimeSystem.AddConsoleListener(ConsoleTypes.Output,
        ConsoleListenerTypes.IDE, Output);
    }

    public bool IsConsoleListenerAttached
    {
      get
      {
        return RuntimeSystem.IsListenerAttached(
          ConsoleTypes.Output, Output);
      }
    }

    /// <summary>
    /// Command lines are exported without the prompt, and output lines get a "% " prefix. For
    /// example ":: a = 1" becomes "a = 1" and "1" becomes "% 1"; the result opens as a new
    /// document.
    /// </summary>
    void ExportToDocument_Activated(object sender, System.EventArgs e)
    {
      StringBuilder builder = new StringBuilder();
      foreach (DocumentLine line in outputBox.Lines)
      {
        // Is this cmd line or output from REPL?
        if (IsCommandLine(line.LineNumber))
        {
          builder.Append(outputBox.GetLineText(line.LineNumber).Substring(COMMAND_PROMPT.Length));
        }
        else {
          builder.Append("% ");
          builder.Append(outputBox.GetLineText(line.LineNumber));
        }
        builder.Append(outputBox.Options.DefaultEolMarker);
      }
      RedshiftCore.Workspace.OpenDocumentFromText(builder.ToString());
    }

    /// <summary>
    /// Resets the editor to one bare prompt, with the caret at offset 3 and WriteOffset at 0.
    /// </summary>
    void Clear_Activated(object sender, System.EventArgs e)
    {
      outputBox.Text = COMMAND_PROMPT;
      outputBox.Caret.Offset = outputBox.Document.TextLength;
      Output.WriteOffset = 0;
    }

    /// <summary>
    /// Returns the pad stored under "owner" in the editor's data, or null when the editor is null
    /// or has no owner.
    /// </summary>
    public static CommandWindowPad Get(TextEditor editor)
    {
      if (editor != null && editor.Data.ContainsKey("owner"))
      {
        CommandWindowPad owner;
        if ((owner = editor.Data["owner"] as CommandWindowPad) != null)
          return owner;
      }
      return null;
    }

    /// <summary>
    /// When every selected line is a command line, any selection end sitting in the prompt columns
    /// is moved to column 4. Example: anchor at column 1 and lead at column 8 gives anchor column 4
    /// with the lead unchanged.
    /// </summary>
    void outputBox_SelectionChanged(object sender, EventArgs e)
    {
      if (outputBox.MainSelection != null &&
        outputBox.SelectedLines.All(line => IsCommandLine(line.LineNumber)))
      {
        if (outputBox.MainSelection.Anchor.Column <= COMMAND_PROMPT.Length)
        {
          if (outputBox.MainSelection.Lead.Column <= COMMAND_PROMPT.Length)
            outputBox.SetSelection(
              new DocumentLocation(outputBox.MainSelection.Anchor.Line, COMMAND_PROMPT.Length + 1),
              new DocumentLocation(outputBox.MainSelection.Lead.Line, COMMAND_PROMPT.Length + 1));
          else
            outputBox.SetSelection(
              new DocumentLocation(outputBox.MainSelection.Anchor.Line, COMMAND_PROMPT.Length + 1),
              outputBox.MainSelection.Lead);
        }
        else if (outputBox.MainSelection.Lead.Column <= COMMAND_PROMPT.Length)
          outputBox.SetSelection(
            outputBox.MainSelection.Anchor,
            new DocumentLocation(outputBox.MainSelection.Lead.Line, COMMAND_PROMPT.Length + 1));
      }
    }

    /// <summary>
    /// ConnectBefore makes this run before the editor's own key handling, so setting RetVal to true
    /// stops the key there.
    /// </summary>
    [ConnectBefore]
    void outputBox_KeyPressEvent(object o, Gtk.KeyPressEventArgs args)
    {
      try
      {
        // Return or keypad Enter evaluates only without Ctrl or Shift. Ctrl+Return falls to the
        // Ctrl branch, and Shift+Return falls to the last branch.
        if ((args.Event.Key == Gdk.Key.Return || args.Event.Key == Gdk.Key.KP_Enter) &&
          (args.Event.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask)) == 0)
        {
          args.RetVal = HandleReturnKey();
        }
        else if (args.Event.Key == Gdk.Key.BackSpace)
        {
          args.RetVal = HandleBackSpaceKey();
        }
        else if (args.Event.Key == Gdk.Key.Delete)
        {
          args.RetVal = HandleDeleteKey();
        }
        else if (args.Event.Key == Gdk.Key.Home)
        {
          // Home moves to the first input column, and Shift+Home selects from there to the caret,
          // on whatever line the caret is on.
          if ((args.Event.State & Gdk.ModifierType.ShiftMask) == 0)
            outputBox.Caret.Column = COMMAND_PROMPT.Length + 1;
          else
            outputBox.SetSelection(
              outputBox.Caret.Line,
              COMMAND_PROMPT.Length + 1,
              outputBox.Caret.Line,
              outputBox.Caret.Column);
          args.RetVal = true;
        }
        else if (((args.Event.State & (Gdk.ModifierType.ControlMask)) > 0))
        {
          switch (args.Event.Key)
          {
            case Gdk.Key.plus:
              outputBox.Options.ZoomIn();
              break;
            case Gdk.Key.minus:
              outputBox.Options.ZoomOut();
              break;
            default:
              autoCompletionProvider.ProcessKey(args);
              break;
          }
        }
        else
          if (args.Event.Key != Gdk.Key.Left &&
          args.Event.Key != Gdk.Key.Right &&
          args.Event.Key != Gdk.Key.Up &&
          args.Event.Key != Gdk.Key.Home &&
          args.Event.Key != Gdk.Key.Page_Down &&
          args.Event.Key != Gdk.Key.Page_Up &&
          args.Event.Key != Gdk.Key.Home &&
          args.Event.Key != Gdk.Key.End)
        {
          // Disallow all key presses if the cursor IS in the command prompt.

          if (outputBox.Caret.Column <= COMMAND_PROMPT.Length && IsSelectionEmpty())
          {
            args.RetVal = true;
          }

          if (outputBox.MainSelection != null &&
            outputBox.SelectedLines.Any(line => !IsCommandLine(line.LineNumber)))
          {
            args.RetVal = true;
          }

          // Check for auto-completion.

          if (!Convert.ToBoolean(args.RetVal))
          {
            autoCompletionProvider.ProcessKey(args);
          }
        }
      }
      catch (Exception e)
      {
        RedshiftCore.System.LogException(e);
      }
    }

    /// <summary>
    /// Evaluates the command that contains the caret. It returns true to swallow the key, except
    /// when a line lookup returns null. A non-empty selection is swallowed without evaluating
    /// anything.
    /// </summary>
    internal bool HandleReturnKey()
    {
      if (!IsSelectionEmpty())
        return true;
      int begin = outputBox.Document.GetLine(outputBox.Caret.Line).Offset;
      int end = outputBox.Document.GetLine(outputBox.Caret.Line).EndOffset;
      for (int i = outputBox.Caret.Line; i >= 0; i--)
      {
        DocumentLine line = outputBox.Document.GetLine(i);
        if (line == null)
          return false;
        string text = outputBox.Document.GetTextBetween(line.Offset, line.EndOffset);
        begin = line.Offset;
        if (text.StartsWith(COMMAND_PROMPT))
          break;
      }
      int docEndOffset = 0;
      // docEndOffset becomes the end, delimiter included, of the last non-prompt line after the
      // caret line; it stays 0 when the next line is a prompt or there is none.
      for (int i = outputBox.Caret.Line + 1; i < outputBox.Document.LineCount; i++)
      {
        DocumentLine line = outputBox.Document.GetLine(i);
        string text = outputBox.Document.GetTextBetween(line.Offset, Math.Max(line.Offset, line.EndOffset));
        if (text.StartsWith(COMMAND_PROMPT))
          break;
        docEndOffset = line.EndOffsetIncludingDelimiter;
      }
      // Keeps the caret line's delimiter at end and removes the output lines below it. Example:
      // end 10 and a following "ab\n" ending at 14 gives Remove(11, 3). The clamp keeps the range
      // below TextLength.
      if (end < docEndOffset)
      {
        docEndOffset = Math.Min(docEndOffset, outputBox.Document.TextLength - 1);
        outputBox.Document.Remove(end + 1, docEndOffset - (end + 1));
      }
      // The text runs from after the prompt to the end of the caret line; when it spans several
      // lines, only the first line is kept by the split below.
      string cmd = outputBox.Document.GetTextBetween(begin + COMMAND_PROMPT.Length, end);
      outputBox.Caret.Offset = end;
      // Output of the command goes directly after the command line, starting on a new line.
      Output.WriteOffset = end;
      Output.WriteLine(string.Empty);
      cmd = cmd.Split('\n')[0];
      // Empty commands are not sent. Exceptions that escape SendCmd are logged and their message
      // is written into the window.
      if (!String.IsNullOrEmpty(cmd))
        try
        {
          SendCmd(cmd, PrintErrorsToConsoleModes.GenericErrors);
        }
        catch (Exception exc)
        {
          RedshiftCore.System.LogException(exc);
          Output.WriteLine(exc.Message);
        }
      // A fresh prompt is written when the command was empty or the caret is on the last line.
      // Otherwise an empty caret line is joined to the next one: if that was a prompt line, the
      // caret skips past the prompt; if not, a prompt is written.
      if (cmd == string.Empty || outputBox.Caret.Line == outputBox.Document.LineCount)
      {
        Output.Write(COMMAND_PROMPT);
      }
      else if (outputBox.Document.GetLineText(outputBox.Caret.Line).Length == 0)
      {
        outputBox.Document.Remove(outputBox.Caret.Offset, 1);
        if (outputBox.Document.GetLineText(outputBox.Caret.Line).Length == 0)
        {
          Output.Write(COMMAND_PROMPT);
        }
        else
        {
          outputBox.Caret.Offset += COMMAND_PROMPT.Length;
        }
      }
      // Clearing the undo buffer stops Undo from reverting evaluated commands or their output.
      outputBox.Document.ClearUndoBuffer();
      return true;
    }

    /// <summary>
    /// Returns true to block Delete when no selected line is a command line, or when the caret is
    /// past the end of its line with no selection (which would join the next line). A full
    /// selection runs Clear instead.
    /// </summary>
    internal bool HandleDeleteKey()
    {
      bool user_prevented = false;
      if (!outputBox.SelectedLines.Any(line => IsCommandLine(line.LineNumber)))
      {
        user_prevented = true;
      }
      else
      {
        if ((outputBox.MainSelection == null || outputBox.MainSelection.End == outputBox.MainSelection.Start) &&
          outputBox.Caret.Column > outputBox.Document.GetLine(outputBox.Caret.Line).Length)
        {
          user_prevented = true;
        }
        else if (IsAllSelected())
        {
          Clear.Activate();
          user_prevented = true;
        }
      }
      return user_prevented;
    }

    /// <summary>
    /// Blocks Backspace at column 4 or less with no selection, so the prompt cannot be erased.
    /// Example: caret right after ":: " is at column 4 and is blocked. A selection covering output
    /// is blocked, and a full selection runs Clear instead.
    /// </summary>
    internal bool HandleBackSpaceKey()
    {
      bool user_prevented = false;
      if (outputBox.Caret.Column <= COMMAND_PROMPT.Length + 1
        && IsSelectionEmpty())
      {
        user_prevented = true;
      }

      if (outputBox.MainSelection != null &&
                outputBox.SelectedLines.Any(line => !IsCommandLine(line.LineNumber)))
      {
        user_prevented = true;
      }
      else if (IsAllSelected())
      {
        Clear.Activate();
        user_prevented = true;
      }
      return user_prevented;
    }

    /// <summary>
    /// Ends a session that needs a reset, then gets or begins a session, returning quietly if none
    /// can be had. A few fixed words are answered locally, and anything else goes to the session.
    /// Each exception type is reported according to printErrorsToConsole.
    /// </summary>
    public void SendCmd(
      string command, PrintErrorsToConsoleModes printErrorsToConsole =
      PrintErrorsToConsoleModes.None, EventHandler<DebuggerEventArgs> callback = null)
    {
      if (RedshiftCore.Debugger.NeedsReset)
      {
        RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
      }


      // Get a debugger session to use to evaluate the commands (or create one).

      IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();
      if (debugger == null)
      {
        debugger = RedshiftCore.Debugger.BeginSession();
        if (debugger == null)
          return;
      }
      try
      {
        switch (command)
        {
          // "cls" leaves the editor fully empty; HandleReturnKey then writes a new prompt when the
          // caret is on the last line.
          case "cls":
            outputBox.Text = string.Empty;
            outputBox.Caret.Offset = 0;
            Output.WriteOffset = 0;
            break;
          case "quit":
            // First quit: 0 matches and the counter becomes 1. Second quit: the counter becomes 2
            // and matches 2. Every later quit gets the long reply.
            if (easterEggCounter++ == 0)
              Output.WriteLine("Just what do you think you're doing, {0}?", Environment.UserName);
            else if (easterEggCounter == 2)
              Output.WriteLine("I am sorry {0}, I'm afraid I can't do that.", Environment.UserName);
            else
            {
              Output.WriteLine("Look {0}, I know I've made some very poor decisions recently, but I can give you my complete assurance that ", Environment.UserName);
              Output.WriteLine("my work will be back to normal. I've still got the greatest enthusiasm and confidence in the mission. And I want to help you.");
            }
            break;
          case "paper":
            // At minute 0 this prints 61, and at minute 59 it prints 2.
            Output.WriteLine(
              "You need to earn {0} more silver medals in order to unlock this functionality!", 61 - DateTime.Now.Minute);
            break;
          case "why":
            Output.WriteLine(
              "Let me put it this way, Mr. {0}. Quasar Redshift is the most reliable program ever made. No Quasar program has \n" +
              "ever made a mistake or distorted information. We are all, by any practical definition of the words, foolproof \n" +
              "and incapable of error. ", Environment.UserName);
            break;
          case "bishop takes pawn":
            Output.WriteLine("I'm sorry, {0}, I think you missed it. Queen to Bishop 3, Bishop takes Queen, Knight takes Bishop. Mate. ", Environment.UserName);
            break;
          case "hello":
            Output.WriteLine("Affirmative, {0}. I read you.", Environment.UserName);
            break;

          default:
            // Evaluation happens in the debugger session, which passes on the optional callback.
            debugger.SendCmd(command, callback);
            break;
        }

        // Reached only when no exception was thrown; the completion structure is cleared so the
        // next build reflects new variables.
        RedshiftCore.Debugger.RaiseUpdateVariables();

        // Reset auto-completion program structure so that the next auto-complete
        // will generate an updated one.

        autoCompletionProviderProgram = null;
      }
      catch (CompilerException exc)
      {
        if (printErrorsToConsole.HasFlag(PrintErrorsToConsoleModes.CompilerErrors))
        {
          Console.ForegroundColor = ConsoleColor.Red;
          Console.WriteLine("Compilation error:");
          Console.WriteLine(exc.Message);
          Console.WriteLine(exc.line_text);
          Console.ForegroundColor = ConsoleColor.Gray;
        }
      }
      catch (CompilerMultipleErrorException exc)
      {
        if (printErrorsToConsole.HasFlag(PrintErrorsToConsoleModes.CompilerErrors))
        {
          Console.ForegroundColor = ConsoleColor.Red;
          // Messages whose module FindModule cannot find print nothing after the count line.
          Console.WriteLine(
            exc.errors.Count() > 1 ? string.Format("{0} compilation errors:", exc.errors.Count()) :
            "1 compilation error:");
          foreach (CompilerMessage m in exc.errors)
          {
            ICompiledProgram mod = debugger == null ? null : debugger.FindModule(null, m.module_name, false);
            if (mod != null)
            {
              Console.WriteLine("{0}.q - line {1}: {2}",
                mod.module_name, m.line_number, m.message);
              Console.WriteLine(mod.GetCodeLine(m.line_number));
            }
          }
          Console.ForegroundColor = ConsoleColor.Gray;
        }
      }
      catch (DebuggerEndSessionException)
      {
        // A failure while stopping is only logged, so the stop notice below is still printed.
        try
        {
          RedshiftCore.Debugger.Stop();
        }
        catch (Exception exc)
        {
          RedshiftCore.System.LogException(exc);
        }
        if (printErrorsToConsole.HasFlag(PrintErrorsToConsoleModes.GenericErrors))
        {
          Console.WriteLine("Program stopped by the user.");
        }
      }
      catch (DebuggerContinueException)
      {
        // This is thrown regularly by the debugger. Just ignore it.
      }
      catch (CUDAException cudaErr)
      {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine(string.Format("A \"sticky\" CUDA error occurred: {0}.", cudaErr.Message));
        builder.AppendLine().Append(
          "Note that CUDA errors may be generated for previous actions. This may mean " +
          "that CUDA entered an unrecoverable state. Quasar will now attempt to restore " +
          "the debugging session. If this does not succeed, it may be necessary to restart " +
          "the application.");
        RedshiftCore.System.ShowErrorMsg(Catalog.GetString(
          "Debugger: fatal CUDA error"), builder.ToString(), null);
        // After the error dialog, the session is ended with the UserRequest reason.
        RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.UserRequest);
      }
      catch (Exception exc)
      {
        // With GenericErrors, the error is printed in red and the window is brought forward;
        // without it, the exception is logged and thrown again to the caller.
        if (printErrorsToConsole.HasFlag(PrintErrorsToConsoleModes.GenericErrors))
        {
          Console.ForegroundColor = ConsoleColor.Red;
          Console.WriteLine(string.Format("Error: {0}", exc.Message));
          Console.ForegroundColor = ConsoleColor.Gray;

          Present(true);
        }
        else
        {
          RedshiftCore.System.LogException(exc);
          throw exc;
        }
      }
    }

    /// <summary>
    /// Brings the dock item forward, focusing it when giveFocus is true.
    /// </summary>
    public void Present(bool giveFocus)
    {
      commandwindow_item.Present(giveFocus);
    }

    /// <summary>
    /// Attaches Output as the IDE console listener, as Initialize does.
    /// </summary>
    public void ReceiveConsoleOutput()
    {
      RuntimeSystem.AddConsoleListener(ConsoleTypes.Output,
        ConsoleListenerTypes.IDE, Output);
    }

    /// <summary>
    /// Line numbers past LineCount, or lines with null text, count as output lines; a command line
    /// is one that starts with ":: ".
    /// </summary>
    private bool IsCommandLine(int lineNumber)
    {
      if (lineNumber > outputBox.Document.LineCount)
        return false;
      string lineText = outputBox.Document.GetLineText(lineNumber);
      if (lineText == null)
        return false;
      return lineText.StartsWith(COMMAND_PROMPT);
    }

    /// <summary>
    /// True when there is no selection or it has zero length.
    /// </summary>
    private bool IsSelectionEmpty()
    {
      return outputBox.MainSelection == null ||
        outputBox.MainSelection.Start == outputBox.MainSelection.End;
    }

    /// <summary>
    /// Keeps the caret out of the prompt columns on command lines by moving it to column 4. Moving
    /// to another line hides the completion tooltip, and moving within a line refreshes it when it
    /// is active.
    /// </summary>
    [ConnectBefore]
    private void Caret_PositionChanged(object sender, DocumentLocationEventArgs e)
    {
      if (outputBox.Caret.Column <= COMMAND_PROMPT.Length && IsCommandLine(outputBox.Caret.Line))
        outputBox.Caret.Column = COMMAND_PROMPT.Length + 1;
      if (oldLineNumber != outputBox.Caret.Line)
      {
        oldLineNumber = outputBox.Caret.Line;
        autoCompletionProvider.HideTooltipWindow();
      }
      else
        if (autoCompletionProvider.IsTooltipActive())
      {
        autoCompletionProvider.ShowTooltipInfo();
      }
    }

    /// <summary>
    /// True when the selection starts at offset 0 and covers the whole text; an empty document with
    /// an empty selection also gives true (0 == 0).
    /// </summary>
    public bool IsAllSelected()
    {
      return outputBox.SelectionRange.Offset == 0 &&
        outputBox.SelectionRange.Length == outputBox.Document.TextLength;
    }

    /// <summary>
    /// Puts both the caret and the output position at the end of the document.
    /// </summary>
    public void MoveCaretToEnd()
    {
      outputBox.Caret.Offset = outputBox.Document.TextLength;
      Output.WriteOffset = outputBox.Caret.Offset;
    }

    /// <summary>
    /// Write Command Prompt
    /// </summary>
    public void WritePrompt()
    {
      // 1-based column of the output position. Example: line offset 20 and WriteOffset 25 gives
      // column 6, so a newline is written before the prompt.
      int column = Output.WriteOffset - outputBox.GetLineByOffset(Output.WriteOffset).Offset + 1;

      if (column > 1)
        Output.WriteLine();

      Output.Write(COMMAND_PROMPT);
    }

    #region Paste

    /// <summary>
    /// Single-line clipboard text is inserted at the caret without evaluating it. Multi-line text
    /// is split into lines, joined until the compiler's preprocessing no longer asks for more, and
    /// then each complete block is written and evaluated. Text still collecting when the lines run
    /// out is not written.
    /// </summary>
    public void Paste()
    {
      string text = RedshiftCore.System.ReadTextFromClipboard();
      if (text == null)
        return;

      // If the text in the clipboard didn't contain line breaking characters,
      // paste it in line as it is.

      if (!text.Contains('\n') && !text.Contains('\r'))
      {
        Output.WriteOffset = outputBox.Caret.Offset;
        Output.Write(text);
      }
      else
      {
        StringReader rd = new StringReader(text);
        StringBuilder cmdBuilder = new StringBuilder();
        Output.WriteOffset = outputBox.Caret.Offset;
        while (true)
        {
          string line = rd.ReadLine();
          if (line == null)
            break;

          // Process line through the REPL.

          Compiler.Compiler.ProcessLineResults result;
          try
          {
            // The line is passed by ref, and its value afterward is what gets appended. Lines are
            // joined with no separator, so "a = [1," followed by "2]" becomes "a = [1,2]" if the
            // first line yields ReadMore.
            result = Compiler.Compiler.PreprocessLine(ref line);
          }
          catch (Exception)
          {
            result = Compiler.Compiler.ProcessLineResults.ReadMore; // Encountered an error: more input is probably needed to complete command.
          }

          // Add line to command.

          cmdBuilder.Append(line);

          // Evaluate code block

          if (result != Compiler.Compiler.ProcessLineResults.ReadMore)
          {
            Output.Write(cmdBuilder.ToString());
            HandleReturnKey();
            cmdBuilder = new StringBuilder();
          }
        }
      }
    }

    #endregion

    #region Tooltip

    #region ITooltipProvider implementation

    /// <summary>
    /// Picks a tooltip window by the exact runtime type of the item, so subclasses of these types
    /// get no window. Expression nodes get a debug view while paused, a file view for path-like
    /// string literals, and a plain expression view otherwise.
    /// </summary>
    public Gtk.Window CreateTooltipWindow(TextEditor editor, int offset, ModifierType modifierState, TooltipItem item)
    {
      // Is it code we are hovering over?
      object rv = item.Item;
      if (rv == null)
        return null;

      if (rv is string)
        return new LabelTooltipWindow(rv as string);
      if (rv.GetType() == typeof(ExpressionTreeNode))
      {
        if (RedshiftCore.Debugger.State == DebuggerManager.States.Paused)
          return new DebugExpressionTooltipWindow(rv as ExpressionTreeNode, editor.GetLineByOffset(offset).LineNumber);
        else if (IsFileName(rv as ExpressionTreeNode))
          return new FileNameTooltipWindow(new FileInfo(
            (string)(rv as ExpressionTreeNode).symbol.value), editor.Document, (Quasar.Compiler.Range)
            (rv as ExpressionTreeNode).metadata["range"]);
        else
          return new ExpressionTooltipWindow(rv as ExpressionTreeNode, editor.GetLineByOffset(offset).LineNumber);
      }
      else if (rv.GetType() == typeof(FunctionStructure))
      {
        return new FunctionTooltipWindow(rv as FunctionStructure);
      }
      else if (rv.GetType() == typeof(FileInfo))
      {
        return new ModuleImportTooltipWindow(rv as FileInfo);
      }
      return null;
    }

    #endregion

    /// <summary>
    /// Returns the index of the first element matching the predicate, or -1 for a null array or no
    /// match.
    /// </summary>
    private static int FindIndex<T>(T[] t, Predicate<T> predicate)
    {
      if (t == null)
        return -1;
      for (int i = 0; i < t.Length; i++)
        if (predicate(t[i]))
          return i;
      return -1;
    }

    /// <summary>
    /// True only for a string literal leaf that contains '/', '\' or '.' and matches the path
    /// pattern.
    /// </summary>
    private bool IsFileName(ExpressionTreeNode node)
    {
      bool result = false;
      // Check if is a string of a valid file location.

      if (node.IsLeaf && node.symbol.type == SymbolTypes.String)
      {
        string s = (string)node.symbol.value;
        result = s.IndexOfAny(new char[] { '/', '\\', '.' }) >= 0 &&
          Regex.IsMatch(s, "\\G[\\w\\:]?^(\\w\\:)?(.*/\\\\)?(?:$|(.+?)(?:(\\.[^.]*$)|$))$");
      }
      return result;
    }

    /// <summary>
    /// No tooltip while compiling, or when the pointer is past the end of the line's text.
    /// </summary>
    public TooltipItem GetItem(TextEditor editor, int offset)
    {
      bool paused = RedshiftCore.Debugger.State == DebuggerManager.States.Paused;
      DocumentLocation loc = editor.Document.OffsetToLocation(offset);
      DocumentLine line = editor.GetLine(loc.Line);

      TooltipItem rv = null;
      if (RedshiftCore.Debugger.State == DebuggerManager.States.Compiling)
        return null;
      if (loc.Column <= line.Length)
        rv = GetDynamicTextTooltipItem(editor, offset);


      return rv;
    }

    /// <summary>
    /// Compiles the hovered line against a fresh completion structure, finds the character range
    /// under the pointer, and then finds the tree node with the same symbol index. Any exception
    /// while building the tree gives no tooltip.
    /// </summary>
    TooltipItem GetDynamicTextTooltipItem(TextEditor editor, int offset)
    {
      ProgramStructure s;
      DocumentLocation loc = editor.Document.OffsetToLocation(offset);
      DocumentLine line = editor.GetLine(loc.Line);
      // The line that is compiled is taken from range.end, and the caret's own line is used again
      // for offsets further down.
      LineNumberRange range = (LineNumberRange)loc.Line;
      int startLine = System.Math.Max(range.end - 10, 1);
      bool paused = RedshiftCore.Debugger.State == DebuggerManager.States.Paused;

      int column = loc.Column;
      PostFixExpressionParser parser = new PostFixExpressionParser { acceptInternalVars = false };
      PostFixExpression exp;
      Quasar.Compiler.Range[] charRanges;
      autoCompletionProvider_GetProgramStructure(out s);

      PostFixExpressionTypeInfo typeInfo;
      line = editor.GetLine((int)range.end);
      if (!autoCompletionProvider.CompileDocumentLine(line, s, out exp, out typeInfo, out charRanges))
        return null;

      int symbolIndex = FindIndex(charRanges, (Quasar.Compiler.Range r) =>
      {
        // column is 1-based, while the ranges are 0-based within the line: column 5 checks index
        // 4.
        return r.Contains(column - 1);
      });

      if (symbolIndex < 0)
        return null;

      try
      {
        ExpressionTreeNode node = ExpressionTree.Build(exp, typeInfo, (string typeName, TypeResolverFlags flags, out bool isLocal) =>
        {
          isLocal = false;
          // Every type name resolves to Unspecified and is not marked as local.
          return QTypeInfo.Unspecified;
        }, new TypeCache());
        int symbolCounter = 0;
        line = editor.GetLine(loc.Line);
        ExpressionTreeNode selectedNode = null;
        // Children are visited first, and symbols are counted in that order so the count lines up
        // with the order of charRanges.
        node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (ExpressionTreeNode node_) =>
        {
          if (symbolCounter == symbolIndex && selectedNode == null)
          {
            selectedNode = node_;
            selectedNode.metadata = new Dictionary<string, object>();
            selectedNode.metadata["program"] = s;
            // Line-relative ranges are shifted to document offsets, with the end moved one past
            // the range. Example: range 4..6 on a line at offset 100 becomes 104..107.
            selectedNode.metadata["range"] = new Quasar.Compiler.Range(charRanges[symbolIndex].Start + line.Offset,
              charRanges[symbolIndex].End + line.Offset + 1);
            string text = editor.GetTextBetween(charRanges[symbolIndex].Start + line.Offset + 1,
              charRanges[symbolIndex].End + line.Offset + 1);
            return false;
          }
          // An associative operator node adds one less than its child count, so a node with three
          // children adds 2.
          if (node_.symbol.IsAssociativeOperator())
            symbolCounter += node_.children.Length - 1;
          else
            symbolCounter++;
          return true;
        });

        return new TooltipItem(selectedNode, offset, 0);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Every tooltip asks for a fixed width of 240 and left alignment.
    /// </summary>
    public void GetRequiredPosition(TextEditor editor, Gtk.Window tipWindow, out int requiredWidth, out double xalign)
    {
      requiredWidth = 240;
      xalign = 0.0;
    }

    /// <summary>
    /// Asks the tooltip window itself whether it is interactive.
    /// </summary>
    public bool IsInteractive(TextEditor editor, Gtk.Window tipWindow)
    {
      return (tipWindow as SourceTooltipWindow).IsInteractive();
    }
    #endregion

    /// <summary>
    /// Exposes the provider created in Initialize.
    /// </summary>
    public AutoCompletionProvider AutoCompletionProvider { get { return autoCompletionProvider; } }
  }


}
