/*
 * Shows program and compiler console output in a read-only text editor inside a dockable pad.
 * Output, a TextBoxStreamWriter over that editor, is registered with RuntimeSystem as the IDE
 * listener. It is attached to the output console at setup and to the error console each time
 * ReceiveConsoleOutput runs; every change it reports brings the pad forward without focus.
 * Debugger compilation events drive the rest. A new compilation marks the log for reset, the
 * kernel and backend stages of a full compilation clear it once when auto clear is on, and the
 * finished stage hands console output to the command window. Initialize must run before any
 * handler fires, since it creates the dock item, actions and writer they use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Gdk;
using Gtk;
using Mono.TextEditor;
using Mono.Unix;
using MonoDevelop.Components;
using MonoDevelop.Components.Docking;

using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Actions;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;

namespace Quasar.Redshift.GUI
{
    public class OutputLogPad : IDockPad
    {        
        protected TextEditor                    outputBox = new TextEditor();
        protected ScrolledWindow                scrolledWindow = new ScrolledWindow();
        protected DockItem                      outputlog_item;
        protected ToggleAction                  AutoClear;
        /// <summary>
        /// Public so other code can trigger clearing; its Activated handler empties the editor and
        /// resets the writer.
        /// </summary>
        public    Gtk.Action                    Clear;

        /// <summary>
        /// Set when a compilation begins and cleared by the first ReceiveConsoleOutput that
        /// performs an auto clear, so a compilation clears the log at most once.
        /// </summary>
        private bool needsReset;

        public OutputLogPad()
        {
        }

        public TextBoxStreamWriter Output { get; private set; }

        public void Initialize(DockFrame workspace, Gtk.Menu padMenu, string location)
        {
            outputlog_item = workspace.AddItem("OutputLog");
            outputlog_item.Label = Catalog.GetString("Output log");
            outputlog_item.DefaultLocation = location;
            outputlog_item.Content = scrolledWindow;

            outputlog_item.Visible = true;
            outputlog_item.Icon = RedshiftCore.Resources.GetIcon("Icon.Output.png");
            scrolledWindow.CanFocus = true;
            scrolledWindow.ShadowType = ShadowType.EtchedIn;
            
            RedshiftCore.InitializeOutputLogPad(this);

            Clear = new Gtk.Action("Clear", Catalog.GetString("Clear"), "Clears the immediate window", Gtk.Stock.Clear);
            Clear.Activated += new EventHandler(Clear_Activated);

            scrolledWindow.Child = outputBox;
            scrolledWindow.HeightRequest = 80;
            outputBox.Name = "Command Window Text";
            outputBox.ShowAll();          
            outputBox.Options = new Mono.TextEditor.TextEditorOptions();
            outputBox.Options.ShowInvalidLines = false;
            outputBox.Options.ShowLineNumberMargin = false;            
            outputBox.Options.ShowFoldMargin = false;
            // The document is read-only to the user; text arrives only through Output.
            outputBox.Document.ReadOnly = true;
            outputBox.Text = string.Empty;
            outputBox.Data["owner"] = this;

            Output = new TextBoxStreamWriter(outputBox);
            Output.OnChanged += Output_OnChanged;

            // Applies the current color scheme and font now, because the handler is only
            // subscribed to later changes in RegisterEventHandlers.
            Workspace_OnConfigurationChanged(this, EventArgs.Empty);

            ToggleAction show_outputlog = padMenu.AppendToggleAction("OutputLog", Catalog.GetString("Output log"), null, "Icon.Output.png", Gdk.Key.O, Gdk.ModifierType.ControlMask | Gdk.ModifierType.Mod1Mask);

            show_outputlog.Activated += (a, b) => outputlog_item.Visible = show_outputlog.Active;
            outputlog_item.VisibleChanged += (a, b) => show_outputlog.Active = outputlog_item.Visible;
            // Syncs the menu check to the pad's visibility at start; the two handlers above keep
            // them matched afterwards.
            show_outputlog.Active = outputlog_item.Visible;

            AutoClear = new ToggleAction("Auto clear", Catalog.GetString("Clear automatically"), Catalog.GetString("Clears the output log automatically when a new compilation starts"), Gtk.Stock.Clear);
            // Auto clear starts enabled, so each new compilation begins with an empty log.
            AutoClear.Active = true;  
            
            RegisterEventHandlers();

            // Setup context menu.
            Gtk.Menu contextMenu = new Gtk.Menu();
            
            EditActions ea = RedshiftCore.Actions.Edit;
            contextMenu.Append(ea.SelectAll.CreateAcceleratedMenuItem(Gdk.Key.A, Gdk.ModifierType.ControlMask));
            contextMenu.Append(ea.Copy.CreateAcceleratedMenuItem(Gdk.Key.C, Gdk.ModifierType.ControlMask));

            contextMenu.AppendSeparator();
            contextMenu.Append(Clear.CreateMenuItem());
            contextMenu.Append(AutoClear.CreateMenuItem());
                        
            outputBox.AddContextMenu((a, b) =>
            {
                contextMenu.Popup();
                contextMenu.ShowAll();
            });
        }

        void Clear_Activated(object sender, EventArgs e)
        {
            outputBox.Text = string.Empty;
            // After clearing, the document length is 0, so the caret goes to offset 0.
            outputBox.Caret.Offset = outputBox.Document.TextLength; // move cursor to end
            // Resets the writer's WriteOffset to 0 to match the emptied document.
            Output.WriteOffset = 0;
        }
                
        void RegisterEventHandlers()
        {      
            RedshiftCore.Debugger.OnBeginCompilation += new DebuggerManager.CompilationDelegate(Debugger_OnBeginCompilation);
            RedshiftCore.Debugger.OnCompilationStageChanged += new DebuggerManager.CompilationDelegate(Debugger_OnCompilationStageChanged);
            RedshiftCore.Debugger.OnProgramCompiled += new Quasar.Redshift.QuasarLink.DebuggerManager.ProgramCompiledDelegate(Debugger_OnProgramCompiled);
            RedshiftCore.Workspace.OnConfigurationChanged += new EventHandler(Workspace_OnConfigurationChanged);

            // Only the output console is attached here; the error console is attached in
            // ReceiveConsoleOutput.
            RuntimeSystem.AddConsoleListener(ConsoleTypes.Output, ConsoleListenerTypes.IDE, Output);
        }

        void Workspace_OnConfigurationChanged(object sender, EventArgs e)
        {
            outputBox.Options.ColorScheme = RedshiftCore.Workspace.ColorThemeName;
            outputBox.Options.FontName = (string)ConfigurationSystem.Redshift["EDITOR_DEFAULTFONT"];
        }

        void Debugger_OnBeginCompilation(IDebugger debugger, string programName, Compiler.Compiler.CompilationPhases stage, CompilationMode compilationMode)
        {
            needsReset = true;
        }

        void Debugger_OnCompilationStageChanged(IDebugger debugger, string programName, Compiler.Compiler.CompilationPhases stage, CompilationMode compilationMode)
        {                                                            
            // Compilations in any other mode leave the log untouched.
            if (compilationMode == CompilationMode.FullCompilation)
            {                                
                if (stage == Compiler.Compiler.CompilationPhases.KernelCompilation || 
                    stage == Compiler.Compiler.CompilationPhases.BackendCompilation)
                {
                    // The kernel and backend stages route console output to this pad; the Finished
                    // stage routes it to the command window instead.
                    ReceiveConsoleOutput();                    
                }
                else if (stage == Compiler.Compiler.CompilationPhases.Finished)
                {
                    RedshiftCore.CommandWindow.ReceiveConsoleOutput();
                }
            }
        }                

        /// <summary>
        /// Clears the log only when a compilation has begun since the last auto clear and auto
        /// clear is on, then attaches Output to the error console. It runs at both the kernel and
        /// backend stages. When the first call has cleared the log, needsReset is false by the
        /// second call, so output from the kernel stage is kept.
        /// </summary>
        public void ReceiveConsoleOutput()
        {
            if (needsReset && AutoClear.Active)
            {
                Clear.Activate();                        
                needsReset = false;
            }
                        
            RuntimeSystem.AddConsoleListener(ConsoleTypes.Error, ConsoleListenerTypes.IDE, Output);
        }

        void Debugger_OnProgramCompiled(IDebugger debugger, string programName, ICompiledProgram program, Reflection.ProgramStructure programStructure, List<CompilerMessage> messages, CompilationMode mode)
        {            
            if (mode == CompilationMode.FullCompilation)
            {
                if (messages != null)
                {                    
                    // Show command window if program was sucessfully compiled, and output log has focus.
                    if (messages.All(m => m.type != CompilerMessage.Types.Error) && outputlog_item.HasFocus)
                    {                        
                        // Application.Invoke queues the call to run on the GTK main loop thread;
                        // the command window is shown without taking focus.
                        Application.Invoke((a, b) => RedshiftCore.CommandWindow.Present(false));                        
                    }
                }
            }
        }
                
        public void Present(bool giveFocus)
        {
             outputlog_item.Present(giveFocus);
        }
               
        void Output_OnChanged(object sender, EventArgs e)
        {
            // Any change reported by the writer presents the pad without moving focus away from
            // the current widget.
            Present(false);            
        }
    }
}
