/*
 * Shows read-only listings of a compiled program in a Mono.TextEditor: generated C++, CUDA or
 * OpenCL source, PTX text, SASS disassembly, or the intermediate instruction stream. Debugger,
 * breakpoint, workspace and profiler events subscribed in the constructor drive refreshes.
 * UpdateCodeListing picks what to load by listing type. UpdateIntermediateDebugCode formats one
 * instruction-pointer window and fills debugLineLookup, which maps each ip from ipRange.Start to a
 * listing line. Breakpoint markers, tooltips, ip lookups and the profiling margin all read that
 * map. currentIconMarkers mirrors the icon markers this view adds, so they can be removed and
 * reordered per line. The event handlers are detached again when the widget is destroyed.
 */
using Gtk;
using Mono.TextEditor;
using Mono.TextEditor.Highlighting;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.QuasarLink;
using Quasar.Redshift.Reflection;
using Range = Quasar.Compiler.Range;
using Quasar.Spectroscope;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Quasar.Redshift.Core;
using System.Globalization;
using Cairo;
using Quasar.Profiler;
using GLib;
using Quasar.Interpreter;
using System.Reflection;
using Quasar.Runtime.GUI;
using Misc = Quasar.Runtime.GUI.Misc;

namespace Quasar.Redshift.GUI.Widgets
{
	public partial class CodeListingView : Gtk.Alignment, ITooltipProvider
	{
	    protected ScrolledWindow scrolledWindow;
        protected TextEditor textEditor;

        protected RoundedFrame searchAndReplaceWidgetFrame;
        protected SearchAndReplaceWidget searchAndReplaceWidget;
        protected RoundedFrame gotoLineNumberWidgetFrame;
        protected GotoLineNumberWidget gotoLineNumberWidget;

        /// <summary>
        /// Backing field for ListingType. Only the property setter reacts to a change by reloading
        /// the listing and raising OnListingTypeChanged; writing the field directly does neither.
        /// </summary>
        protected ListingTypes listingType;
		protected ProgramStructure programStructure;

        /// <summary>
        /// Instruction window that was last formatted into the document.
        /// UpdateIntermediateDebugCode compares it with the new ipRange to skip reformatting. The
        /// ListingType setter resets it to default so the next update formats again. The tooltip ip
        /// mapping also reads its Start.
        /// </summary>
        protected Range selectedDebugRange;
        
        /// <summary>
        /// Marker for the current pause location, kept separately so RemoveDebugLocationMarker can
        /// drop just this one without touching breakpoint markers on the same line.
        /// </summary>
        protected SourceCodeEditor.IconMarker debugLocationMarker;
        /// <summary>
        /// Icon markers this view has placed, kept in step with the document's markers.
        /// DisposeIconMarkers filters it, and UpdateMarkerOrder re-adds its entries per line. Every
        /// text reload empties it, because the old markers refer to lines of the previous text.
        /// </summary>
        protected List<SourceCodeEditor.IconMarker> currentIconMarkers = new List<SourceCodeEditor.IconMarker>();
        /// <summary>
        /// Entry i is the listing line of instruction ipRange.Start + i, taken from the formatter's
        /// output. A zero entry is treated as "no line of its own", and the nearest-line helpers
        /// step back past such entries. The field stays null until the first intermediate listing
        /// is rendered.
        /// </summary>
        protected List<int> debugLineLookup;
        protected bool enableIntermediateCodeDebugging;

        /// <summary>
        /// Last pointer position over the editor. The tooltip provider receives only a text offset,
        /// so it uses this to tell whether the pointer is over the text area, the icon margin or
        /// the profiling margin.
        /// </summary>
        protected Gdk.Point mousePosition;

		/// <summary>
		/// Mime type for the Quasar syntax mode that SourceCodeEditor.InstallSyntaxMode registers.
		/// It is used for the intermediate listing.
		/// </summary>
		public const string QUASAR_MIMETYPE = "text/x-quasar";
		public const string CPP_MIMETYPE = "text/x-c++src";
		public const string TEXT_MIMETYPE = "text/plain";

        /// <summary>
        /// Function to show when the intermediate listing is opened without an active debug
        /// context. The SASS listing is only produced while this is non-null.
        /// </summary>
        protected string activeFunctionName;

		/// <summary>
		/// The alignment base uses xalign and yalign 0 with both scales 1, so the child box fills
		/// all space given to the view.
		/// </summary>
		public CodeListingView () : base(0f, 0f, 1f, 1f)
		{
		    textEditor = new TextEditor();
		    textEditor.Options = new TextEditorOptions();
		    textEditor.Options.Zoom = GlobalZoom;
		    textEditor.Document.ReadOnly = true;
            textEditor.AddTooltipProvider(this);
            // Stores the view in the editor's data table so code holding only the editor can find
            // its owner. CodeListingView_Destroyed clears the entry.
            textEditor.Data["owner"] = this;
            // Pointer motion only updates mousePosition, which the tooltip provider needs later.
            textEditor.MotionNotifyEvent += TextEditor_MotionNotifyEvent;
            
            scrolledWindow = new Gtk.ScrolledWindow();
            scrolledWindow.Add(textEditor);
            scrolledWindow.CanFocus = true;
            scrolledWindow.ShadowType = Gtk.ShadowType.EtchedIn;
            
            // The scrolled editor fills the box. The search and goto-line overlays are packed at
            // the end of the same box, below the editor.
            vbox = new Gtk.VBox();
            this.Add(vbox);
            vbox.Add(scrolledWindow);
            this.vbox.Show();
            this.scrolledWindow.Show();
            this.textEditor.Show();
		    
            // The syntax mode is installed before the Quasar mime type is assigned, so that the
            // highlighting can be found for it.
            SourceCodeEditor.InstallSyntaxMode();
	        textEditor.Document.MimeType = CodeListingView.QUASAR_MIMETYPE;
		    textEditor.Options.ShowFoldMargin = true;
		    textEditor.Options.ShowIconMargin = true;
		    textEditor.Options.ShowLineNumberMargin = false;

		    this.textEditor.KeyPressEvent += TextEditor_KeyPressEvent;
		    this.textEditor.IconMargin.ButtonPressed += IconMargin_ButtonPressed;

		    Destroyed += CodeListingView_Destroyed;
		    FocusInEvent += CodeListingView_FocusInEvent;

		    // Global event subscriptions come last, after the editor and margins exist, because
		    // every handler touches textEditor.
		    RegisterHandlers();
        }
        
        /// <summary>
        /// ConnectBefore runs this ahead of the editor's own key handling. Setting RetVal to true
        /// then stops Ctrl+F and Ctrl+G from reaching the editor as ordinary keys.
        /// </summary>
        [ConnectBefore]
        void TextEditor_KeyPressEvent(object o, KeyPressEventArgs args)
        {
            // The modifier test only checks that the Control bit is set, so other modifiers held
            // together with Control still match.
            if (args.Event.Key == Gdk.Key.f && (args.Event.State & Gdk.ModifierType.ControlMask) > 0)
            {
                // Find something
                ShowSearchReplaceWidget(false);
                args.RetVal = true;
            }
            else if (args.Event.Key == Gdk.Key.g && (args.Event.State & Gdk.ModifierType.ControlMask) > 0)
            {
                // Goto line
                ShowGotoLineNumberWidget();
                args.RetVal = true;
            }
        }

        /// <summary>
        /// Subscribes to long-lived core services. Each += needs a matching -= in
        /// UnregisterHandlers, or the services keep calling into a destroyed view.
        /// </summary>
        void RegisterHandlers()
        {
            RedshiftCore.Workspace.OnConfigurationChanged += Workspace_OnConfigurationChanged;
            RedshiftCore.Debugger.OnActiveContextChanged += OnDebuggerActiveContextChanged;
            RedshiftCore.Debugger.OnStateChanged += OnDebuggerStateChanged;
            RedshiftCore.Debugger.OnProgramCompiled += OnProgramCompiled;
            RedshiftCore.Debugger.OnEndSession += OnDebuggerEndSession;
            RedshiftCore.Breakpoints.OnUpdateBreakpoints += OnUpdateBreakpoints;
            RedshiftCore.Breakpoints.OnBreakpointChanged += OnBreakpointChanged;
            RedshiftCore.Profiler.OnCurrentProfilerChanged += OnCurrentProfilerChanged;
        }

	    void UnregisterHandlers()
	    {
	        RedshiftCore.Workspace.OnConfigurationChanged -= Workspace_OnConfigurationChanged;
	        RedshiftCore.Debugger.OnActiveContextChanged -= OnDebuggerActiveContextChanged;
	        RedshiftCore.Debugger.OnStateChanged -= OnDebuggerStateChanged;
	        RedshiftCore.Debugger.OnProgramCompiled -= OnProgramCompiled;
	        RedshiftCore.Debugger.OnEndSession -= OnDebuggerEndSession;
	        RedshiftCore.Breakpoints.OnUpdateBreakpoints -= OnUpdateBreakpoints;
	        RedshiftCore.Breakpoints.OnBreakpointChanged -= OnBreakpointChanged;
	        RedshiftCore.Profiler.OnCurrentProfilerChanged -= OnCurrentProfilerChanged;
	    }

	    /// <summary>
	    /// After Clear, UpdateCodeListing shows the compile prompt until OnProgramCompiled supplies
	    /// a new program structure. ipRange is reset so that later ip lookups work on an empty
	    /// window.
	    /// </summary>
	    public void Clear()
	    {
	        textEditor.Document.Text = string.Empty;
	        programStructure = null;
            ipRange = default(Range);
            currentIconMarkers.Clear();
	    }
        
		[ConnectBefore]
		void TextEditor_MotionNotifyEvent (object o, MotionNotifyEventArgs args)
		{
			// Event coordinates are doubles and are truncated to whole pixels here.
			this.mousePosition = new Gdk.Point ((int)args.Event.X, (int)args.Event.Y);
		}
        
		/// <summary>
		/// Rebuilds the listing from scratch for the requested type. The document is emptied first,
		/// and any branch that loads nothing falls through to the "No code" message at the end.
		/// isUserAction controls whether the intermediate listing is filled at all; otherwise it
		/// stays empty.
		/// </summary>
		public void UpdateCodeListing (ListingTypes listingTypes, bool isUserAction, bool showActiveDbgContextDuringDebugging = true)
		{
		    var textEditor = this.textEditor;
		    textEditor.Document.Text = string.Empty;
		    textEditor.Document.ReadOnly = true;
		    currentIconMarkers.Clear();

            // When listingTypes differs from the current type and the view is mapped, the setter
            // runs its own UpdateCodeListing call first. That inner call sees an equal type and
            // does not recurse, and this call then continues and builds the listing again.
            ListingType = listingTypes;

		    ipRange = default(Range);
		    if (programStructure == null)
		    {
                textEditor.Document.MimeType = CodeListingView.TEXT_MIMETYPE;
                textEditor.Document.Insert(textEditor.Caret.Offset,
                    "Press the 'compile' button in order to compile the program first.");
                return;
            }

            // Only a local CompiledProgram carries the generated files and instructions used
            // below. Any other ICompiledProgram gets the remote-session message.
            CompiledProgram program = programStructure.CompiledProgram as CompiledProgram;
            if (program == null)
            {
                textEditor.Document.MimeType = TEXT_MIMETYPE;
                textEditor.Document.Insert(textEditor.Caret.Offset, "Code listing is not available for remote debugging sessions.");
                return;
            }

            // The file name is set here because OnCurrentProfilerChanged looks profiler data up by
            // the editor's file name.
            textEditor.Document.FileName = program.source_filename;
            switch (listingTypes)
			{
				case ListingTypes.CPP:
				case ListingTypes.CUDA:
				case ListingTypes.OpenCL:
					// Maps the listing type to the generated file kind. The final C++ fallback is
					// only reached for types outside these three case labels, which the case
					// labels already exclude.
					string fileName = program.GetFileName(listingTypes == ListingTypes.CPP ? CompiledProgram.FileTypes.CppSourceFile :
						(listingTypes == ListingTypes.OpenCL ? CompiledProgram.FileTypes.OpenCLSourceFile : (
						listingTypes == ListingTypes.CUDA ? CompiledProgram.FileTypes.CudaSourceFile : CompiledProgram.FileTypes.CppSourceFile)));
					// A missing generated file leaves the document empty, so the check at the end
					// of the method shows the "No code" text.
					if (File.Exists(fileName))
					{
						string line;
						// Reads the file as ASCII line by line. AppendLine rejoins the lines with
						// the environment's newline. If a read fails, the error is logged and the
						// lines read so far are still shown, because LoadText runs after the
						// finally block.
						var file = new StreamReader(fileName, Encoding.ASCII);
					    var text = new System.Text.StringBuilder();
					    try
					    {
					        while ((line = file.ReadLine()) != null)
					        {
					            text.AppendLine(line);
					        }
					    }
					    catch (Exception ex)
					    {
					        RedshiftCore.System.LogException(ex);
					    }
					    finally
					    {
					        file.Close();
					    }

					    // LoadText also empties currentIconMarkers, since markers from any earlier
					    // text no longer apply.
					    this.LoadText(text.ToString(), CPP_MIMETYPE);
					}
					break;
                case ListingTypes.NVCUDAPTX:
                case ListingTypes.NVOpenCLPTX:
                    // CUDA PTX and OpenCL PTX each have their own file kind. Both are loaded as
                    // plain text, with the same read, log and close pattern as the source files
                    // above.
                    string ptxFileName = program.GetFileName(listingTypes == ListingTypes.NVCUDAPTX ? CompiledProgram.FileTypes.CudaPTXFile :
                        CompiledProgram.FileTypes.OpenCLPTXFile);
					if (File.Exists(ptxFileName))
					{
						string line;
					    var file = new StreamReader(ptxFileName, Encoding.ASCII);
					    var text = new System.Text.StringBuilder();
					    try
					    {
					        while ((line = file.ReadLine()) != null)
					        {
					            text.AppendLine(line);
					        }
					    }
					    catch (Exception ex)
					    {
					        RedshiftCore.System.LogException(ex);
					    }
					    finally
					    {
					        file.Close();
					    }

					    this.LoadText(text.ToString(), TEXT_MIMETYPE);
					}
                    break;
				case ListingTypes.QuasarIntermediate:
                    // The intermediate listing starts empty. Only a user action fills it: with the
                    // paused context of the current session when one exists and showing it is
                    // allowed, otherwise with the last named function.
                    LoadText(string.Empty, QUASAR_MIMETYPE);
                    if (isUserAction)
				    {
				        IContext activeContext = RedshiftCore.Debugger.ActiveContext;
				        if (activeContext != null && showActiveDbgContextDuringDebugging)
				        {
				            // The session is indexed by the context's declaring module, which
				            // yields that module's compiled program, not necessarily the one
				            // behind programStructure.
				            var currentProgram = RedshiftCore.Debugger.GetCurrentSession()[activeContext.Descriptor.declaring_module];

                            UpdateIntermediateDebugCode(currentProgram, activeContext, true);
                        }
				        else if (this.activeFunctionName != null)
				        {
				            DisplayFunction(activeFunctionName);
				        }
				    }
                    break;
                case ListingTypes.NVSASS:
                    // SASS needs both a live debug session and a named active function. Without
                    // either, the document stays empty and the fallback message is shown.
                    LoadText(string.Empty, TEXT_MIMETYPE);
				    var debugger = RedshiftCore.Debugger.GetCurrentSession();
                    if (debugger != null && activeFunctionName != null)
                    {
                        try
                        {
                            // The wait cursor is restored in finally, so it returns to default
                            // even when PTX conversion or disassembly throws.
                            RedshiftCore.System.WaitCursor();
                            debugger.SendCmd(string.Format("ptx2cubin {0}", program.module_name), null, true);
                            string disassembly;
                            ExtendedProfiler.KernelFunctionName kernelFunctionName;
                            if (DetermineKernelFunctionName(out kernelFunctionName))
                            {
                                disassembly = debugger.DisassembleModule(kernelFunctionName.ModuleName, DisassemblerFormat.SASS, kernelFunctionName.KernelName);
                                // Raw disassembly is reduced to a header and "pc: instruction"
                                // lines before display. DrawSASSProfilingBars later parses those
                                // pc prefixes.
                                disassembly = FormatSASS(disassembly);
                                LoadText(disassembly, TEXT_MIMETYPE);
                            }
                            // update profiling information
                            if(RedshiftCore.Profiler.Current != null)
                                OnCurrentProfilerChanged(RedshiftCore.Profiler, RedshiftCore.Profiler.Current);
                        }
                        catch (Exception ex)
                        {
                            RedshiftCore.System.LogException(ex);
                            // Failures are shown in the listing itself as well as logged, so the
                            // user sees why no code appeared.
                            LoadText("An error occurred during SASS code generation: " + ex.Message,
                                TEXT_MIMETYPE);
                        }
                        finally
                        {
                            RedshiftCore.System.DefaultCursor();
                        }
                    }
                    break;
            }
            // Covers every path that left the document empty, including non-user intermediate
            // updates and missing files.
            if (textEditor.Document.TextLength == 0)
            {
                LoadText("No code is currently available.", TEXT_MIMETYPE);
            }
        }

	    private string FormatSASS(string diss)
	    {
	        var regexDeviceCode = new System.Text.RegularExpressions.Regex(
	            @"^\s*code for (?<sm>\w+)\s*$", System.Text.RegularExpressions.RegexOptions.Multiline);
	        var regexFunctionName = new System.Text.RegularExpressions.Regex(
	            @"^\s*Function : (?<fn>\w+)\s*$", System.Text.RegularExpressions.RegexOptions.Multiline);
	        var regexAssemblyLine = new System.Text.RegularExpressions.Regex(
	            @"^\s*\/\*(?<pc>[0-9a-fA-F]+)\*\/(?<as>\s+.*)\/\*",
	            System.Text.RegularExpressions.RegexOptions.Multiline);

	        var dest = new System.Text.StringBuilder();
	        var first = regexDeviceCode.Match(diss);
	        var second = regexFunctionName.Match(diss);
	        System.Text.RegularExpressions.MatchCollection mc = regexAssemblyLine.Matches(diss);

	        // formatted
			dest.AppendFormat("SASS assembly code for: {0}\t\tarchitecture: {1}", second.Success ? second.Groups["fn"].Value : "(unknown)", first.Success ? first.Groups["sm"].Value : "(unknown)");
		    dest.AppendLine();
		    dest.AppendLine();
	        foreach (System.Text.RegularExpressions.Match m in mc)
	        {
	            dest.Append(m.Groups["pc"].Value);
	            dest.Append(": ");
	            dest.AppendLine(m.Groups["as"].Value.Substring(12));
	        }

	        return dest.ToString();
	    }


	    /// <summary>
	    /// Removes the pause marker from both the tracking list and the document so the two stay in
	    /// step. The field is nulled even when no marker existed, which makes repeated calls
	    /// harmless.
	    /// </summary>
	    void RemoveDebugLocationMarker()
	    {
	        if (debugLocationMarker != null)
	        {
	            currentIconMarkers.Remove(debugLocationMarker);
	            textEditor.Document.RemoveMarker(debugLocationMarker);
	        }
	        debugLocationMarker = null;
	    }

	    /// <summary>
	    /// Resolves a function name through the program structure and shows it. A fresh import set
	    /// is passed and discarded afterwards. Returns false when no program is loaded or the name
	    /// is not found.
	    /// </summary>
	    public bool DisplayFunction(string funcName)
	    {
	        FunctionStructure fs;
            HashSet<ModuleImport> modImports = new HashSet<ModuleImport>();
            if (this.programStructure != null && this.programStructure.FindFunctionByName(funcName, out fs, modImports, true, true))
	        {
	            return DisplayFunction(fs);
	        }
	        return false;
	    }
        
	    /// <summary>
	    /// Shows the function only while the intermediate listing is active and the structure has a
	    /// compiled program. It returns true whether or not anything was displayed.
	    /// </summary>
	    public bool DisplayFunction(FunctionStructure functionStructure)
	    {
	        var program = functionStructure?.Program?.CompiledProgram;
	        if (program != null && listingType == ListingTypes.QuasarIntermediate)
	        {
	            // The FunctionContext gets ip -1, so UpdateIntermediateDebugCode looks at ip -2.
	            // That lies outside the window unless the window starts below zero, so no pause
	            // marker is drawn.
	            UpdateIntermediateDebugCode(program, new FunctionContext(functionStructure), forceUpdate: true);
            }
            return true;
	    }
        
	    /// <summary>
	    /// Minimal IContext that describes a function's descriptor, ip, line range and source file
	    /// without any runtime variables. Count is 0 and Keys is empty, and every value access
	    /// throws NotSupportedException. It can therefore only be passed to code that reads the
	    /// descriptor, ip and location.
	    /// </summary>
	    private class FunctionContext : IContext
	    {
	        public int ip;
	        public FunctionDescriptor fd;
	        public LineNumberRange lineNumberRange;
	        public string sourceFileName;

	        public FunctionContext(FunctionDescriptor fd, int ip, Range lineNumberRange, string sourceFileName)
	        {
	            this.ip = ip;
	            this.fd = fd;
	            // LineNumberRange holds short values, so the range's start and end are narrowed
	            // with casts. This relies on line numbers staying within short range.
	            this.lineNumberRange = new LineNumberRange((short)lineNumberRange.Start, (short)lineNumberRange.End);
	            this.sourceFileName = sourceFileName;
	        }

	        public FunctionContext(FunctionStructure functionStructure, int ip = -1)
	            : this(functionStructure.Descriptor, ip, functionStructure.LineNumberRange, functionStructure.Program.CompiledProgram.source_filename) { }

            int IContext.Ip => ip;
            FunctionDescriptor IContext.Descriptor => fd;
            LineNumberRange IContext.LineNumber => lineNumberRange;
            bool IContext.IsGlobalContext => false;
            string IContext.SourceFileName => sourceFileName;
            int IContext.Count => 0;
            public string[] Keys => new string[0];
            void IContext.Add(string name, QValue value) { throw new NotSupportedException(); }
            public bool TryGetValue(string varName, out QValue value) { throw new NotSupportedException(); }
            QValue IContext.this[string varName] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
	    }

	    /// <summary>
	    /// Chooses the instruction window for the context, formats it when it changed or
	    /// forceUpdate is set, and builds fold regions from a relabelled copy of the instructions.
	    /// It then refreshes the profiling margin, places the pause marker, and rebuilds breakpoint
	    /// markers. Marker work runs on every call, even when the text was not reformatted.
	    /// </summary>
	    internal void UpdateIntermediateDebugCode(ICompiledProgram program, IContext context, bool focusEditor = true, bool forceUpdate = false)
		{
            // get ip range to display
            if (context.IsGlobalContext)
            {
                // A global context shows every instruction; the range end is the last valid index.
                ipRange = new Range(0, program.instructions.Length - 1);
            }
		    else
		    {
		        // A function window starts 2 instructions before the descriptor's ip for names
		        // ending in "_whereclause" and 3 before for any other name. It ends at the last ip
		        // that DirectInterpreter reports for the function. For example, descriptor ip 100
		        // for a function named f gives a start of 97.
		        ipRange = new Range(context.Descriptor.ip - (context.Descriptor.name.EndsWith("_whereclause") ? 2 : 3), Interpreter.DirectInterpreter.GetFunctionLastIp(program, context.Descriptor));
            }
		    // An identical window is not reformatted unless forced. This keeps fold state and
		    // scroll position when the debugger pauses again inside the same function.
		    if (!selectedDebugRange.Equals(ipRange) || forceUpdate)
		    {
		        selectedDebugRange = ipRange;

                // display the extracted range only
                StringBuilder outputStr = new StringBuilder();
                StringWriter outputWriter = new StringWriter(outputStr);
                var f = new Compiler.Formatters.NiceQILFormatter(outputWriter, true, false);
                // The same start and count are used for the formatter and for the Subarray below,
                // so instruction i of the fragment lines up with debugLineLookup[i].
                f.Process(program.instructions, ipRange.Start, ipRange.Length - 1);
                
                this.textEditor.Document.FileName = program.source_filename;
                this.textEditor.Document.Text = outputStr.ToString();

                // Copies the formatter's per-instruction output lines. From here on, all ip and
                // line conversions in this view use this table.
                debugLineLookup = new List<int>(f.outputLineNumbers);

                // Builds a fragment whose line numbers are listing lines and whose jump offsets
                // are shifted to the window start, clamped at 0. With start 97, an offset of 120
                // becomes 23, and an offset of 50 becomes 0. Reflecting over this fragment yields
                // structure ranges that point at lines of this document.
                var programFragment = new CompiledProgram
                {
                    instructions = Compiler.Utils.Subarray(program.instructions, ipRange.Start, ipRange.Length - 1)
                        .Map((ins, index) => new
                            Instruction(ins.type, ins.keyword, (LineNumberRange)debugLineLookup[index], ins.data,
                                new LocalJump { offset = Math.Max(0, ins.jump.offset - ipRange.Start) }, ins.flags))
                };
                var programStructureFragment = RedshiftCore.ReflectionServices.GetProgramStructure(programFragment,
                    ProgramStructure.CreateFlags.DoNotImportBuiltinFunctions);

                UpdateFoldSegments(textEditor, programStructureFragment,
                    lineNumber => textEditor.GetLine(lineNumber), hideAutoGeneratedFunctions: false, foldChildRegions: true);

                // The profiling margin totals times per listing line, so it is rebuilt whenever
                // the line mapping may have changed.
                if (RedshiftCore.Profiler.Current != null)
                    OnCurrentProfilerChanged(RedshiftCore.Profiler, RedshiftCore.Profiler.Current);

                if (focusEditor)
                {
                    // Subscribers to OnPresent are told to bring the view forward. This happens
                    // only when the text was reformatted and focus was requested.
                    OnPresent?.Invoke(this, EventArgs.Empty);
                }
            }

            RemoveDebugLocationMarker();
            // The marker uses the instruction before context.Ip, the same one
            // DetectAutoGeneratedCode inspects.
            int ip = context.Ip - 1;
            if (ipRange.Contains(ip))
            {
                // create debug location marker
                int lineNumber = GetNearestLineNumberForIp(ip);
                DocumentLine documentLine = textEditor.GetLine(lineNumber);
                SourceCodeEditor editor;
                // Marker construction needs the active SourceCodeEditor. Without one, no marker is
                // placed and the caret does not move.
                if (GetEditor(out editor))
                {
                    debugLocationMarker = new SourceCodeEditor.IconMarker(editor, documentLine, SourceCodeEditor.IconMarker.Types.ActiveDebugLocation, null);
                    currentIconMarkers.Add(debugLocationMarker);
                    // Reattaches all tracked markers on that line in priority order so the pause
                    // icon stacks consistently with breakpoint icons.
                    UpdateMarkerOrder(lineNumber);

                    // focus editor
                    textEditor.Caret.Line = lineNumber;
                    if (focusEditor)
                        textEditor.CenterToCaret();
                }
            }
            // always update breakpoint markers
            // (since switching between compile modes p.ex. keeps
            //  the old markers, but the IP <-> linenumber mapping
            //  has changed)
            OnUpdateBreakpoints(this, EventArgs.Empty);
		}

	    bool GetEditor(out SourceCodeEditor scEditor)
	    {
            scEditor = SourceCodeEditor.ActiveEditor;
	        return scEditor != null;
	    }

	    /// <summary>
	    /// Clamps ip to the last table entry, then walks backwards while the entry is 0. The loop
	    /// reads an entry and then decrements ip, so the first pass rereads the starting entry.
	    /// With start 97 and table [0,3,0,5], ip 99 reads 0 twice, then 3 at ip 98, and returns 3.
	    /// The caller must ensure that the table exists and that ip is not below ipRange.Start.
	    /// </summary>
	    int GetNearestLineNumberForIp(int ip)
	    {
	        if (ip - ipRange.Start >= debugLineLookup.Count)
	            ip = ipRange.Start + debugLineLookup.Count - 1;
	        int lineNumber = debugLineLookup[ip - ipRange.Start];
            while (lineNumber == 0 && ip >= ipRange.Start)
	        {
                lineNumber = debugLineLookup[ip - ipRange.Start];
	            ip--;
	        }
	        return lineNumber;
	    }

	    /// <summary>
	    /// Same backward walk as GetNearestLineNumberForIp. It returns null instead of clamping
	    /// when the table is missing or ip lies outside the window or past the table. If the walk
	    /// passes the window start without finding a line, it returns 0.
	    /// </summary>
	    int? GetNearestLineNumberForIpSafe(int ip)
	    {
	        if (debugLineLookup == null)
	            return null;

	        if (!ipRange.Contains(ip) || ip - ipRange.Start >= debugLineLookup.Count)
	            return null;

	        int lineNumber = debugLineLookup[ip - ipRange.Start];
            while (lineNumber == 0 && ip >= ipRange.Start)
	        {
                lineNumber = debugLineLookup[ip - ipRange.Start];
	            ip--;
	        }
	        return lineNumber;
	    }

	    int? LookupIpForLineNumber(int lineNumber)
	    {
	        if (debugLineLookup == null)
	            return null;

	        int idx = debugLineLookup.FindIndex(l => l >= lineNumber);
	        return idx < 0 ? (int?)null : idx + ipRange.Start;
	    }

	    /// <summary>
	    /// Only meaningful in the intermediate listing. An offset of 0 means "use the selection
	    /// start, or the caret when nothing is selected". The expression node comes from the same
	    /// tooltip lookup used for hovering, so whatever would show a tooltip there can be
	    /// resolved.
	    /// </summary>
	    bool GetCurrentSelection(int offset, out int lineNumber, out ExpressionTreeNode node)
	    {
	        if (listingType != ListingTypes.QuasarIntermediate)
	        {
	            node = null;
	            lineNumber = 0;
	            return false;
	        }

            if (offset == 0)
	            offset = textEditor.IsSomethingSelected ? textEditor.SelectionRange.Offset : textEditor.Caret.Offset;
            TooltipItem item = ((ITooltipProvider)this).GetItem(textEditor, offset);
			lineNumber = textEditor.GetLineByOffset(offset).LineNumber;
			node = item == null ? null : (item.Item as ExpressionTreeNode);
			return node != null;
		}

		/// <summary>
		/// Opens documentation for the expression at the caret. Functions, variables and type names
		/// are looked up by their name. Member accesses are looked up as "Type.member", where the
		/// type comes from the first child's typed-object info: type T with member m gives the key
		/// "T.m". Returns false when nothing matched or the documentation has no entry.
		/// </summary>
		public bool ShowContextSpecificHelp()
		{
			int ln;
			ExpressionTreeNode node;
			if (GetCurrentSelection(0, out ln, out node) && node != null)
			{
				if (node.symbol.type == SymbolTypes.Function || node.symbol.type == SymbolTypes.Variable ||
				    node.symbol.type == SymbolTypes.TypeName)
				{
					string varName = node.GetVariableName();
					if (RedshiftCore.Documentation.BrowseTo(varName))
					{
						RedshiftCore.Documentation.Present(true);
						return true;
					}
				}
				else if (node.symbol.type == SymbolTypes.MemberFunction || node.symbol.type == SymbolTypes.MemberReference)
				{
					var tinfo = node.children[0].TypeInfo.GetTypedObjectInfo();
					if (tinfo != null)
					{
						string fieldName = (string)node.symbol.value;
						string typeName = tinfo.name;
						string key = string.Format("{0}.{1}", typeName, fieldName);
						if (RedshiftCore.Documentation.BrowseTo(key))
						{
							RedshiftCore.Documentation.Present(true);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A named delegate type lets the anonymous visitor below call itself recursively once it
		/// has been assigned.
		/// </summary>
		private delegate void CodeStructureVisitorDelegate(ICodeStructure codeStructure);

		/// <summary>
		/// Walks the program structure and builds fold segments for multi-line functions, data
		/// structures, macros and type aliases, plus "region" and "endregion" attribute pairs. Line
		/// numbers are turned into document lines through the supplied delegate, so both source and
		/// listing editors can use this. The document's folds are replaced only at the end of the
		/// try, so any exception leaves the existing folds unchanged.
		/// </summary>
		internal static void UpdateFoldSegments(TextEditor textEditor, ProgramStructure programStructure, SourceCodeEditor.LineNumberToDocumentLineDelegate lineNumberToDocumentLine, bool hideAutoGeneratedFunctions = true, bool foldChildRegions = false)
		{
		    var foldSegments = new List<FoldSegment>();
			int lastActiveCaretLine = textEditor.Caret.Line;

			ICodeStructure lastFunction = null;
		    // Holds each open region's start line and display name. Being a stack, an endregion
		    // always closes the most recently opened region, which lets regions nest.
		    Stack<Tuple<int, string>> regionStack = new Stack<Tuple<int, string>>();

			try
			{
				CodeStructureVisitorDelegate codeStructureVisitor = null;
				codeStructureVisitor = delegate (ICodeStructure codeStructure)
				{
					if (codeStructure.Type == CodeStructureTypes.Function ||
						codeStructure.Type == CodeStructureTypes.DataStructure ||
						codeStructure.Type == CodeStructureTypes.Macro ||
						codeStructure.Type == CodeStructureTypes.TypeAlias)
					{
						if (hideAutoGeneratedFunctions && codeStructure.IsAutoGenerated)
							return;

						lastFunction = codeStructure;
					}
					else if (codeStructure.Type == CodeStructureTypes.CodeAttribute)
					{
						var attStruct = (CodeAttributeStructure)codeStructure;
						switch (attStruct.Name)
						{
							case "region":
								string regionName;
								if (!attStruct.GetValueAsString("name", out regionName))
									regionName = "[Missing attribute: name]";
								// Prefixes the name with as many spaces as the region line's
								// indentation, counted with the editor's tab size, so the
								// collapsed label lines up with the code.
								regionName = new string(' ', Misc.CountIdentationSpace(textEditor.Options.TabSize, textEditor.GetLineText(lineNumberToDocumentLine(codeStructure.LineNumberRange.Start).LineNumber))) + regionName;
								regionStack.Push(new Tuple<int, string>(codeStructure.LineNumberRange.Start, regionName));
								break;
							case "endregion":
								// An endregion without an open region is ignored. A region that is
								// never closed stays on the stack and produces no fold.
								if (regionStack.Count == 0)
									break;

								var el = regionStack.Pop();
								// The region fold runs from the start of the region line to the
								// end of the endregion line, both included.
								var lineNumberRange = new LineNumberRange((short)el.Item1, (short)codeStructure.LineNumberRange.Start);
							    var startLine = lineNumberToDocumentLine(lineNumberRange.start);
							    var endLine = lineNumberToDocumentLine(lineNumberRange.end);
							    int startOffset = startLine.Offset;
								int segmentLength = endLine.EndOffset - startOffset;

								foldSegments.Add(new FoldSegment(textEditor.Document, el.Item2, startOffset, segmentLength, FoldingType.Region)
								{
									IsFolded = foldChildRegions && codeStructure.Parent != null
								});
								break;
						}
					}

				    // Single-line structures get no fold; a range of 10 to 10 is skipped.
				    if (codeStructure.LineNumberRange.Start != codeStructure.LineNumberRange.End)
				    {
						// add this structure
						var startLine = lineNumberToDocumentLine(codeStructure.LineNumberRange.Start);
						var endLine = lineNumberToDocumentLine(codeStructure.LineNumberRange.End);
                        // Lines the delegate cannot resolve, such as those outside the document,
                        // are skipped instead of producing a fold.
                        if (startLine != null && endLine != null)
                        {
                            int startOffset = startLine.Offset;
                            int segmentLength = endLine.EndOffset - startOffset;

                            // The collapsed label is the full text of the structure's first line.
                            foldSegments.Add(new FoldSegment(textEditor.Document, textEditor.GetTextAt(startLine.Segment),
                                startOffset, segmentLength, FoldingType.TypeDefinition)
                            {
                                IsFolded = foldChildRegions && codeStructure.Parent != null &&
                                           !(codeStructure.Parent is ProgramStructure)
                            });
                        }
                    }

				    // process childs
					foreach (var child in codeStructure.Children)
					{
						if(child.Type == CodeStructureTypes.Function ||
							child.Type == CodeStructureTypes.DataStructure || 
							child.Type == CodeStructureTypes.Macro ||
							child.Type == CodeStructureTypes.CodeAttribute ||
							child.Type == CodeStructureTypes.TypeAlias)
							codeStructureVisitor(child);
					}
				};

				// root is program structure
				foreach (var child in programStructure.Children)
				{
					if (child.Type == CodeStructureTypes.Function ||
						child.Type == CodeStructureTypes.DataStructure || 
						child.Type == CodeStructureTypes.Macro ||
						child.Type == CodeStructureTypes.Comment ||
						child.Type == CodeStructureTypes.CodeAttribute ||
						child.Type == CodeStructureTypes.TypeAlias)
						codeStructureVisitor(child);
				}

				textEditor.Document.UpdateFoldSegments(foldSegments, false, false);
			}
			catch (Exception ex)
			{
			}
		}
        #region ICodeListing
        /// <summary>
        /// Changing the type resets the formatted window, reloads the listing when the view is
        /// mapped, and notifies OnListingTypeChanged subscribers. Assigning the current value does
        /// nothing at all.
        /// </summary>
        public ListingTypes ListingType
		{
			get
			{
				return listingType;
			}
			set
			{
			    if (this.listingType != value)
				{
					this.listingType = value;
                    selectedDebugRange = default(Range);
                    // An unmapped view only records the new type and is not reloaded here.
                    // NoListing just blanks the document.
                    if (IsMapped)
                    {
                        if (this.listingType != ListingTypes.NoListing)
                            this.UpdateCodeListing(this.listingType, true, showActiveDbgContextDuringDebugging: true);
                        else
                            LoadText(string.Empty, TEXT_MIMETYPE);
                    }
				    OnListingTypeChanged?.Invoke(this, EventArgs.Empty);
				}
			}
        }

	    public event EventHandler OnPresent;
        public event EventHandler OnListingTypeChanged;

        /// <summary>
        /// The structure is stored even when the view is unmapped, so a later UpdateCodeListing has
        /// something to show. A refresh only happens for a mapped view whose stored structure has
        /// the same source file as the compiled program. Exceptions from that refresh are
        /// swallowed.
        /// </summary>
        private void OnProgramCompiled(IDebugger debugger, string programName, ICompiledProgram program, ProgramStructure programStructure, List<CompilerMessage> messages, CompilationMode mode)
		{
			this.programStructure = programStructure;
            if (IsMapped && program != null && programStructure != null && programStructure.CompiledProgram.source_filename == program.source_filename)
			{
				try
				{
					if (this.listingType != ListingTypes.NoListing)
						this.UpdateCodeListing(this.listingType, true, showActiveDbgContextDuringDebugging: true);
				}
				catch (Exception ex)
				{
				    // ignore exceptions at this point    
				}
			}
		}

	    private void OnDebuggerStateChanged(IDebugger debugger, DebuggerEventArgs args, 
            DebuggerManager.States oldState, DebuggerManager.States newState, IContext[] contexts)
	    {
			if (!IsMapped)
		    {
			    debugger.StepStrategy = StepStrategies.LineNumber;
				return;
			}
			if (newState == DebuggerManager.States.Paused)
		    {
		        var context = enableIntermediateCodeDebugging ? 
                    contexts.FirstOrDefault() :
                    contexts.FirstOrDefault(ctx => ctx.LineNumber.IsValid);
		        if (context != null)
		        {
		            var program = RedshiftCore.Debugger.GetCurrentSession()[context.Descriptor.declaring_module];
		            if (listingType == ListingTypes.QuasarIntermediate ||
		                (enableIntermediateCodeDebugging && DetectAutoGeneratedCode(context, program)))
		            {
		                this.UpdateIntermediateDebugCode(program, context);
		            }
		        }
		    }
		    else
		    {
                // Any state other than Paused takes the pause marker away.
                RemoveDebugLocationMarker();
            }
		    debugger.StepStrategy = StepStrategies.Ip;
		}

	    /// <summary>
	    /// Unlike the state handler, there is no listing-type check here, so a mapped view formats
	    /// the newly chosen context whatever it currently shows.
	    /// </summary>
	    void OnDebuggerActiveContextChanged(IDebugger debugger, IContext context, bool isUserSwitch)
	    {
            if (IsMapped && context != null)
            {
                var program = RedshiftCore.Debugger.GetCurrentSession()[context.Descriptor.declaring_module];
                UpdateIntermediateDebugCode(program, context);
            }
        }

        /// <summary>
        /// Clear drops the program. Switching away from the intermediate listing then runs the
        /// setter, which on a mapped view finds no program and shows the compile prompt.
        /// </summary>
        private void OnDebuggerEndSession(IDebugger debugger)
        {
            Clear();
            if (ListingType == ListingTypes.QuasarIntermediate)
                ListingType = ListingTypes.QuasarTransform;
            programStructure = null;
        }

        static bool DetectAutoGeneratedCode(IContext context, ICompiledProgram program)
	    {
	        Instruction prev = program.instructions[context.Ip - 1];
	        LineNumberRange line = prev.linenumber;
            return !line.IsValid || (prev.flags & DebuggingFlags.AutoGenerated) > 0;
        }
        
	    void Workspace_OnConfigurationChanged(object sender, EventArgs e)
	    {
            RedshiftCore.System.SetTextEditorOptions(textEditor);
	        // Unboxing the setting requires it to be stored as a bool; any other boxed type throws
	        // InvalidCastException here.
	        enableIntermediateCodeDebugging = (bool)ConfigurationSystem.Redshift["DEBUGGER_ENABLE_INTERMEDIATECODE"];
        }

	    /// <summary>
	    /// The zoom setting can change while the view is unfocused, so it is reapplied when focus
	    /// returns.
	    /// </summary>
	    void CodeListingView_FocusInEvent(object o, FocusInEventArgs args)
	    {
            if (textEditor.Options.Zoom != GlobalZoom)
	            textEditor.Options.Zoom = GlobalZoom;
	    }

	    void CodeListingView_Destroyed(object sender, EventArgs e)
	    {
	        // Clears the back-reference first, so code that reaches this editor through its data
	        // table no longer finds the destroyed view.
	        textEditor.Data["owner"] = null;

            UnregisterHandlers();
        }

	    /// <summary>
	    /// The setting is a percentage; a stored 120 gives a zoom factor of 1.2.
	    /// </summary>
	    public double GlobalZoom => 0.01 * (int) ConfigurationSystem.Redshift["EDITOR_ZOOM"];

        public void SetTextEditorOptions()
		{
            RedshiftCore.System.SetTextEditorOptions(textEditor);
		}

	    /// <summary>
	    /// Removes each marker from the document, then rebuilds the tracking list without those
	    /// that are icon markers. The sequence is enumerated twice, so it must be re-enumerable.
	    /// Any exception ends the method silently.
	    /// </summary>
	    public void RemoveMarkers(IEnumerable<TextMarker> markers)
	    {
	        try
	        {
                foreach (TextMarker marker in markers)
                {
                    textEditor.Document.RemoveMarker(marker);
                }
                currentIconMarkers = new List<SourceCodeEditor.IconMarker>(currentIconMarkers.Except(markers.OfType<SourceCodeEditor.IconMarker>()));
            }
	        catch
	        {
	        }
	    }
        
	    /// <summary>
	    /// Attaches each marker at its own line number and tracks only those that are icon markers.
	    /// As in RemoveMarkers, the sequence is enumerated twice.
	    /// </summary>
	    public void AddMarkers<T>(IEnumerable<T> markers) where T : TextMarker, IHasLineNumber
	    {
	        foreach (var marker in markers)
	        {
	            textEditor.Document.AddMarker(marker.LineNumber, marker);
	        }
            currentIconMarkers.AddRange(markers.OfType<SourceCodeEditor.IconMarker>());
	    }

	    /// <summary>
	    /// Emptying the marker list keeps DisposeIconMarkers and UpdateMarkerOrder from acting on
	    /// markers that belonged to the previous text.
	    /// </summary>
	    public void LoadText(string text, string mimeType)
		{
		    textEditor.Document.MimeType = mimeType;
		    textEditor.Document.Text = text;
		    currentIconMarkers.Clear();
        }

	    /// <summary>
	    /// Returns nothing while compiling. With the pointer over the text area, it asks the active
	    /// document for a dynamic tooltip and supplies a delegate that maps a listing line to an
	    /// ip. Otherwise it checks whether the pointer lies within the profiling margin's
	    /// horizontal span and asks that margin for a tooltip.
	    /// </summary>
	    TooltipItem ITooltipProvider.GetItem(Mono.TextEditor.TextEditor editor, int offset)
	    {
            DocumentLocation loc = editor.Document.OffsetToLocation(offset);
	        DocumentLine line = editor.GetLine(loc.Line);

	        if (RedshiftCore.Debugger.State == DebuggerManager.States.Compiling)
	            return null;

	        TooltipItem item = null;
	        if (this.mousePosition.X >= ((Mono.TextEditor.Margin) editor.TextViewMargin).XOffset)
			{
				// Check for expression
				if (loc.Column <= line.Length)
				{
                    // return dynamic tooltips
                    if (RedshiftCore.Workspace.ActiveDocument != null && debugLineLookup != null)
                        return RedshiftCore.Workspace.ActiveDocument.GetDynamicTextTooltipItem(editor, offset, (DocumentLine dline, out int originalLineNumber) =>
                        {
                            // Same rule as LookupIpForLineNumber: the first instruction at or
                            // after the hovered line, offset by the formatted window's start. -1
                            // signals no match.
                            Range range = this.selectedDebugRange;
                            var idx = debugLineLookup.FindIndex(lineNumber => lineNumber >= dline.LineNumber);
                            originalLineNumber = dline.LineNumber;
                            if (idx < 0)
                                return -1;
                            return idx + range.Start;
                        }, true);
                    else
					    return null;
                }
				return null;
			}

            Quasar.Redshift.GUI.CodeEditors.SourceCodeEditor.IProfilingMargin margin = (Quasar.Redshift.GUI.CodeEditors.SourceCodeEditor.IProfilingMargin)editor.GetMargin(typeof(Quasar.Redshift.GUI.CodeEditors.SourceCodeEditor.IProfilingMargin));
            if (margin != null &&
                this.mousePosition.X >= margin.XOffset &&
                this.mousePosition.X <= margin.XOffset + margin.Width)
            {
                return margin.GetTooltip(line);
            }
			return item;
		}

		/// <summary>
		/// Picks a tooltip window by the item's payload type. ExpressionTreeNode and
		/// FunctionStructure are matched by exact type, so subclasses get no window. While the
		/// debugger is paused, expressions open the debug variant, which is given the line number.
		/// </summary>
		Window ITooltipProvider.CreateTooltipWindow (TextEditor editor, int offset, Gdk.ModifierType modifierState, TooltipItem item)
		{
			object o = item.Item;
			if (o == null)
				return null;
			else if (o is string)
				return new LabelTooltipWindow ((string)o);
			else if (o.GetType () == typeof(ExpressionTreeNode))
			{
				if (RedshiftCore.Debugger.State == DebuggerManager.States.Paused)
					return new DebugExpressionTooltipWindow ((ExpressionTreeNode)o, editor.GetLineByOffset (offset).LineNumber);
				return new ExpressionTooltipWindow ((ExpressionTreeNode)o, editor.GetLineByOffset (offset).LineNumber);
			}
			else if (o.GetType () == typeof(FunctionStructure))
				return new FunctionTooltipWindow ((FunctionStructure)o);
			else if (o is FileInfo)
				return new ModuleImportTooltipWindow ((FileInfo)o);
            else if (o is ProfilerTooltipWindow.Data)
                return new ProfilerTooltipWindow((ProfilerTooltipWindow.Data)o);
			return null;
		}

		/// <summary>
		/// Tooltips over the icon margin get a fixed width of 240 and are centred. Elsewhere they
		/// take 80% of the editor width and are left-aligned: a 1000-pixel editor gives 800.
		/// </summary>
		void ITooltipProvider.GetRequiredPosition(TextEditor editor, Gtk.Window tipWindow, out int requiredWidth, out double xalign)
		{
			if (this.mousePosition.X >= editor.IconMargin.XOffset &&
			    this.mousePosition.X <  editor.IconMargin.XOffset + editor.IconMargin.Width)
			{
				requiredWidth = 240;
				xalign = 0.5;
				return;
			}
			requiredWidth = (int)(editor.Allocation.Width * 0.8);
			xalign = 0.0;
		}

		bool ITooltipProvider.IsInteractive(TextEditor editor, Window tipWindow)
		{
			// Requires that every window produced by CreateTooltipWindow derives from
			// SourceTooltipWindow, since the cast is unconditional.
			return ((SourceTooltipWindow)tipWindow).IsInteractive();
		}

        #endregion

        #region ICodeListingView
        /// <summary>
        /// Hides the base property so focus inside the embedded editor also counts as focus of the
        /// view.
        /// </summary>
        public new bool HasFocus => base.HasFocus || textEditor.HasFocus;

	    public string ActiveContextName { get; set; }

	    public string ActiveFunctionName
        {
            get { return activeFunctionName; }
            set { activeFunctionName = value; }
        }

        /// <summary>
        /// Destroys whichever overlay exists, so at most one is shown at a time, and turns off
        /// search highlighting. Returns true if anything was destroyed.
        /// </summary>
        bool KillWidgets()
        {
            bool ret = false;
            if (searchAndReplaceWidgetFrame != null)
            {
                searchAndReplaceWidgetFrame.Destroy();
                searchAndReplaceWidgetFrame = null;
                searchAndReplaceWidget = null;
                ret = true;
            }
            if (gotoLineNumberWidgetFrame != null)
            {
                gotoLineNumberWidgetFrame.Destroy();
                gotoLineNumberWidgetFrame = null;
                gotoLineNumberWidget = null;
                ret = true;
            }
            if (textEditor != null)
                textEditor.HighlightSearchPattern = false;
            return ret;
        }

        /// <summary>
        /// Also wired to each overlay's Destroyed event. Focus goes back to the editor after the
        /// overlay is gone.
        /// </summary>
        internal bool RemoveSearchWidget()
        {
            bool ret = KillWidgets();
            this.textEditor.GrabFocus();

            return ret;
        }

        public void ShowSearchWidget()
        {
            ShowSearchReplaceWidget(false);
        }

        public void UseSelectionForFind()
        {
            SetSearchPatternToSelection();
        }

	    /// <summary>
	    /// Records the lines of matching markers before removing them, then re-sorts what remains
	    /// on those lines. The predicate runs twice per marker, once for the loop and once in
	    /// RemoveAll, so it must give the same answer both times.
	    /// </summary>
	    void DisposeIconMarkers(Predicate<SourceCodeEditor.IconMarker> predicate)
	    {
            var affectedLines = new HashSet<int>();
            foreach (var marker in currentIconMarkers.Where(m => predicate(m)))
	        {
	            affectedLines.Add(marker.LineSegment.LineNumber);
                textEditor.Document.RemoveMarker(marker);
            }
	        currentIconMarkers.RemoveAll(predicate);
	        foreach (var line in affectedLines)
	        {
                this.UpdateMarkerOrder(line);
	        }
	    }

	    /// <summary>
	    /// The new marker is only added to the tracking list here. UpdateMarkerOrder then attaches
	    /// it to the document together with the line's other tracked markers. Nothing is added when
	    /// the line does not exist or no SourceCodeEditor is active.
	    /// </summary>
	    void AddIconMarker(int lineNumber, SourceCodeEditor.IconMarker.Types type, object target)
	    {
            DocumentLine docLine = textEditor.Document.GetLine(lineNumber);
            SourceCodeEditor scEditor;
	        if (docLine != null &&
	            GetEditor(out scEditor))
	        {
	            var marker = new SourceCodeEditor.IconMarker(scEditor, docLine, type, target);
	            currentIconMarkers.Add(marker);
	            UpdateMarkerOrder(lineNumber);
	        }
	    }

	    /// <summary>
	    /// The first call creates and packs the overlay. Later calls only refresh its pattern from
	    /// any selection. If the search field already has focus, the same keystroke acts as
	    /// find-next, or replace when replace is set.
	    /// </summary>
	    private void ShowSearchReplaceWidget (bool replace)
	    {
	        if (this.searchAndReplaceWidget == null)
	        {
	            // create searching widget
	            this.KillWidgets();
	            this.searchAndReplaceWidgetFrame = new RoundedFrame();
	            this.searchAndReplaceWidgetFrame.SetFillColor(CairoExtensions.GdkColorToCairoColor(base.Style.Background (StateType.Normal)));
	            this.searchAndReplaceWidget = new SearchAndReplaceWidget (textEditor, this.searchAndReplaceWidgetFrame);
	            searchAndReplaceWidget.Destroyed += (sender, e) => RemoveSearchWidget();

                this.searchAndReplaceWidgetFrame.Child = this.searchAndReplaceWidget;
	            this.searchAndReplaceWidgetFrame.ShowAll();
                // Packed at the box end below the editor, without expanding or filling, with 4
                // pixels of padding.
                this.vbox.PackEnd(this.searchAndReplaceWidgetFrame, false, false, (uint)4);
	        }
	        else if (this.textEditor.IsSomethingSelected)
	        {
	            this.searchAndReplaceWidget.SetSearchPattern();
	        }
	        this.searchAndReplaceWidget.UpdateSearchPattern();
	        this.searchAndReplaceWidget.IsReplaceMode = replace;
	        if (this.searchAndReplaceWidget.SearchFocused)
	        {
                if (replace)
                    this.searchAndReplaceWidget.Replace();
                else
                    this.FindNext();
            }

            this.searchAndReplaceWidget.Focus();
	    }

        /// <summary>
        /// Same lifecycle as the search overlay: created once, packed below the editor, and torn
        /// down through RemoveSearchWidget when destroyed.
        /// </summary>
        public void ShowGotoLineNumberWidget()
        {
            if (this.gotoLineNumberWidget == null)
            {
                // create searching widget
                this.KillWidgets();
                this.gotoLineNumberWidgetFrame = new RoundedFrame();
                this.gotoLineNumberWidgetFrame.SetFillColor(CairoExtensions.GdkColorToCairoColor(base.Style.Background(StateType.Normal)));
                this.gotoLineNumberWidget = new GotoLineNumberWidget(textEditor, this.gotoLineNumberWidgetFrame);
                this.gotoLineNumberWidget.Destroyed += (sender, e) => RemoveSearchWidget();
                
                this.gotoLineNumberWidgetFrame.Child = this.gotoLineNumberWidget;
                this.gotoLineNumberWidgetFrame.ShowAll();
                this.vbox.PackEnd(this.gotoLineNumberWidgetFrame, false, false, (uint)4);
            }
            this.gotoLineNumberWidget.Focus();
        }

        /// <summary>
        /// Puts the caret at the end of the line and selects the whole line text, then focuses the
        /// editor and pulses the caret. An invalid line number raises inside the try and is only
        /// logged.
        /// </summary>
        public void SelectLine(int lineNumber)
		{
		    try
		    {
		        int col = textEditor.GetLineText(lineNumber).Length;
                textEditor.SetCaretTo(lineNumber, col);
                textEditor.SetSelection(textEditor.LocationToOffset(lineNumber, 0), textEditor.LocationToOffset(lineNumber, col));
                textEditor.GrabFocus();
                textEditor.StartCaretPulseAnimation();
		    }
		    catch (Exception ex)
		    {
		        RedshiftCore.System.LogException(ex);
		    }
		}
        public SearchResult FindNext()
        {
            return FindNext(true);
        }

        /// <summary>
        /// Runs the search widget's static search against this editor's current pattern.
        /// </summary>
        public SearchResult FindNext(bool focus)
        {
            return SearchAndReplaceWidget.FindNext(textEditor);
        }

        public SearchResult FindPrevious()
        {
            return FindPrevious(true);
        }

        public SearchResult FindPrevious(bool focus)
        {
            return SearchAndReplaceWidget.FindPrevious(textEditor);
        }

        /// <summary>
        /// Tells the formatter whether the search engine is set to "regex", so the selected text is
        /// turned into a pattern for that engine.
        /// </summary>
        internal static string FormatPatternToSelectionOption(string pattern)
        {
            bool regexSearch = SearchAndReplaceWidget.SearchEngine == "regex";
            return SearchAndReplaceWidget.FormatPatternToSelectionOption(pattern, regexSearch);
        }

        /// <summary>
        /// Copies the selection into the search pattern and the search history, then lets an open
        /// search overlay show the new pattern.
        /// </summary>
        void SetSearchPatternToSelection()
        {
            if (this.textEditor.IsSomethingSelected)
            {
                string value = FormatPatternToSelectionOption(this.textEditor.SelectedText);
                this.textEditor.SearchPattern = value;
                SearchAndReplaceWidget.UpdateSearchHistory(this.textEditor.SearchPattern);
            }
            searchAndReplaceWidget?.UpdateSearchPattern();
        }

        /// <summary>
        /// The pattern comes from the current selection, and focus moves to the editor before
        /// searching.
        /// </summary>
        public SearchResult FindNextSelection()
        {
            SetSearchPatternToSelection();
            textEditor.GrabFocus();
            return FindNext();
        }

        public SearchResult FindPreviousSelection()
        {
            SetSearchPatternToSelection();
            textEditor.GrabFocus();
            return FindPrevious();
        }
        #endregion // ICodeListingView implementation

        #region breakpoints

        /// <summary>
        /// Reacts only to breakpoints in this program's source file. The old and new source lines
        /// are mapped to listing lines. When the line changed, markers on the old listing line are
        /// removed and one is added on the new line, with the breakpoint rebound to that listing
        /// line. Markers on the new line then refresh their colours.
        /// </summary>
        void OnBreakpointChanged(object sender, BreakpointManager.BreakpointChangedEventArgs args)
        {
            if (programStructure != null &&
                args.bp.Filename == programStructure.CompiledProgram.source_filename)
            {
                var oldLineNumber = this.TransformLineNumber(args.oldLineNumber);
                var newLineNumber = this.TransformLineNumber(args.newLineNumber);
                if (args.oldLineNumber != args.newLineNumber)
                {
                    if (oldLineNumber != null)
                    {
                        // Because && binds tighter than ||, this removes breakpoint markers that
                        // have no line, or whose line equals the old listing line.
                        DisposeIconMarkers(
                            marker =>
                                marker.Type == SourceCodeEditor.IconMarker.Types.Breakpoint && (marker.LineSegment == null || 
                                marker.LineSegment.LineNumber == oldLineNumber &&
                                oldLineNumber != null));
                    }
                    if (newLineNumber != null)
                    {
                        AddIconMarker(newLineNumber.Value, SourceCodeEditor.IconMarker.Types.Breakpoint, args.bp);
                        args.bp.Line = textEditor.GetLine(newLineNumber.Value);
                    }
                }
                if (newLineNumber != null)
                {
                    var allBreakpointMarkers = currentIconMarkers.Where(
                        marker => marker.Type == SourceCodeEditor.IconMarker.Types.Breakpoint && 
                                  (marker.LineSegment.LineNumber == newLineNumber && newLineNumber != null));
                    foreach (var marker in allBreakpointMarkers)
                    {
                        marker.UpdateColors();
                    }
                }
                textEditor.QueueDraw();
            }
        }

        private int? TransformLineNumber(int lineNumber)
        {
            var ip = Array.FindIndex(programStructure.CompiledProgram.instructions,
                ins => ins.linenumber.Contains(lineNumber));
            if (ip < 0) return null;
            return GetNearestLineNumberForIpSafe(ip);
        }

        /// <summary>
        /// Removes every breakpoint marker and rebuilds them. First come the breakpoint manager's
        /// source breakpoints for this file, mapped onto listing lines. Then come the session's ip
        /// breakpoints inside the current window. Each listing line gets at most one marker.
        /// </summary>
        void OnUpdateBreakpoints(object sender, EventArgs e)
        {
            DisposeIconMarkers(marker => marker.Type == SourceCodeEditor.IconMarker.Types.Breakpoint);

            if (programStructure != null)
            {
                HashSet<int> markedBreakpoints = new HashSet<int>();
                foreach (Breakpoint breakpoint in RedshiftCore.Breakpoints.All)
                {
                    if (breakpoint.Filename == programStructure.CompiledProgram.source_filename)
                    {
                        int? lineNumber = TransformLineNumber(breakpoint.LineNumber);
                        if (lineNumber.HasValue)
                        {
                            AddIconMarker(lineNumber.Value, SourceCodeEditor.IconMarker.Types.Breakpoint, breakpoint);
                            markedBreakpoints.Add(lineNumber.Value);
                        }
                    }
                }
                var debugger = RedshiftCore.Debugger.GetCurrentSession();
                if (debugger != null)
                {
                    try
                    {
                        var breakpoints = debugger.GetBreakpointsByIpRange(programStructure.CompiledProgram.source_filename, ipRange);
                        // Breakpoints set directly by ip in the debugger (not tied to a source
                        // breakpoint) get markers too, skipping lines already marked.
                        // markedBreakpoints holds listing line numbers, so the skip test
                        // compares the listing line of each ip.
                        foreach (var breakpoint in breakpoints)
                        {
                            var lineNumber = GetNearestLineNumberForIpSafe(breakpoint);
                            if (lineNumber.HasValue && !markedBreakpoints.Contains(lineNumber.Value))
                            {
                                AddIconMarker(lineNumber.Value, SourceCodeEditor.IconMarker.Types.Breakpoint,
                                    new Breakpoint(textEditor.GetLine(lineNumber.Value),
                                        programStructure.CompiledProgram.source_filename));
                                markedBreakpoints.Add(lineNumber.Value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RedshiftCore.System.LogException(ex);
                    }
                }
            }
            textEditor.QueueDraw();
        }

        /// <summary>
        /// Turns a listing line into an ip and needs a live session. When a source breakpoint
        /// already covers that instruction's source lines, the breakpoint manager toggles it and
        /// its events redraw the markers. Otherwise an ip-level breakpoint is toggled in the
        /// session, and the marker is changed here only if the session reports Ok.
        /// </summary>
        void ToggleBreakpoint(int lineNumber)
        {
            if (programStructure != null)
            {
                var ip = LookupIpForLineNumber(lineNumber);
                var debugger = RedshiftCore.Debugger.GetCurrentSession();
                if (ip != null && debugger != null)
                {
                    // Get state of breakpoint
                    bool isBreakpointActive = debugger.GetBreakpointByIp(programStructure.CompiledProgram.source_filename, ip.Value);
                    // Currently, only one breakpoint is allowed per line
                    if (ip >= 0 && ip < programStructure.CompiledProgram.instructions.Length &&
                        RedshiftCore.Breakpoints.GetBreakpointAt(programStructure.CompiledProgram.source_filename,
                            programStructure.CompiledProgram.instructions[ip.Value].linenumber, out Breakpoint bp))
                    {
                        RedshiftCore.Breakpoints.ToggleBreakpoint(bp.Line, programStructure.CompiledProgram.source_filename);
                        return;
                    }
                    // Set breakpoint status
                    if (debugger.SetBreakpointByIp(programStructure.CompiledProgram.source_filename, ip.Value, !isBreakpointActive) ==
                        BreakpointSetResults.Ok)
                    {
                        if (isBreakpointActive)
                        {
                            DisposeIconMarkers(marker =>
                                marker.Type == SourceCodeEditor.IconMarker.Types.Breakpoint &&
                                ((Breakpoint)(marker.Target)).LineNumber == lineNumber);
                        }
                        else
                        {
                            AddIconMarker(lineNumber, SourceCodeEditor.IconMarker.Types.Breakpoint,
                                new Breakpoint(textEditor.GetLine(lineNumber),
                                    programStructure.CompiledProgram.source_filename));
                        }
                    }
                }
            }
        }

        #endregion

        #region icon margin

        /// <summary>
        /// Icon markers score 5 minus their type value, so a smaller type value sorts first. Types
        /// 0 and 2 score 5 and 3, so type 0 comes before type 2. Non-icon markers score 0.
        /// </summary>
        static int GetSortScore(TextMarker x)
        {
            SourceCodeEditor.IconMarker marker = x as SourceCodeEditor.IconMarker;
            if(marker != null)
                return 5 - (int)marker.Type;
            return 0;
        }

        /// <summary>
        /// Detaches every tracked marker on the line, sorts them by descending score, and
        /// reattaches them in that order. Markers not in currentIconMarkers are left alone. If the
        /// line no longer exists, the detached markers stay off the document but remain tracked.
        /// </summary>
        void UpdateMarkerOrder(int lineNumber)
        {

            var markers = new List<TextMarker>(currentIconMarkers.Where(m => m.LineSegment != null && m.LineSegment.LineNumber == lineNumber).OfType<TextMarker>());
            foreach (var icon in markers)
            {
                textEditor.Document.RemoveMarker(icon);
            }
            markers.Sort((x, y) => GetSortScore(y).CompareTo(GetSortScore(x)));
            var dl = textEditor.Document.GetLine(lineNumber);
            if (dl != null)
            {
                foreach (var marker in markers)
                {
                    var textAnnMarker = marker as SourceCodeEditor.TextAnnotationMarker;
                    // An annotation marker overdraws only when the line's markers are all icons or
                    // contain none.
                    var count = markers.OfType<SourceCodeEditor.IconMarker>().Count();
                    if (textAnnMarker != null)
                        textAnnMarker.isOverdrawing = (count == markers.Count || count == 0);
                    textEditor.Document.AddMarker(dl, marker);
                }
            }
        }

		/// <summary>
		/// Only the primary mouse button toggles a breakpoint.
		/// </summary>
		void IconMargin_ButtonPressed(object sender, MarginMouseEventArgs e)
		{
		    if (e.Button == 1)
		    {
		        ToggleBreakpoint(e.LineNumber);
		    }
		}

        #endregion

        #region profiling

        /// <summary>
        /// Looks up the margin of type T and, when present, removes it from the editor's internal
        /// margin list, then redraws.
        /// </summary>
        void RemoveMargin<T>() where T : Mono.TextEditor.Margin, SourceCodeEditor.IProfilingMargin
        {
            Mono.TextEditor.Margin margin = textEditor.GetMargin(typeof(T));
            if (margin != null)
            {
                var margins = GetMargins();
                margins.Remove(margin);
                textEditor.QueueDraw();
            }
        }

        void RemoveProfileMargin()
        {
            this.RemoveMargin<ProfilingMargin>();
        }

        public bool GetMargin<T>(out T result) where T : class
        {
            result = textEditor.GetMargin(typeof(T)) as T;
            return result != null;
        }

        /// <summary>
        /// Reads the editor's private "margins" field through reflection. DeclaredOnly requires the
        /// field to be declared on the runtime type itself, which is TextEditor here because the
        /// constructor creates that class directly.
        /// </summary>
        List<Mono.TextEditor.Margin> GetMargins()
        {
            return (List<Mono.TextEditor.Margin>)textEditor.GetType()
                .GetField("margins", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(textEditor);
        }

        /// <summary>
        /// Any existing profiling margin is removed first. A new one is inserted at margin index 1
        /// only when the profiler has data for this editor's file. Insertion failures are ignored,
        /// which leaves no margin.
        /// </summary>
        void OnCurrentProfilerChanged(ProfilerManager mgr, ExtendedProfiler profiler)
        {
            RemoveProfileMargin();
            if (profiler != null)
            {
                ExtendedProfiler.ProgramProfileInformation info;
                if ((info = profiler.GetData(textEditor.FileName)) != null)
                {
                    try
                    {
                        textEditor.InsertMargin(1, new ProfilingMargin(this, profiler, info.Program));
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Profiling column for the listing. For the intermediate listing it sums timeline events
        /// per listing line once, at construction, so the listing must already be formatted. For
        /// SASS it reads per-pc execution counts at draw time.
        /// </summary>
        private class ProfilingMargin : Mono.TextEditor.Margin, SourceCodeEditor.IProfilingMargin
        {
            readonly CodeListingView editor;
            readonly ExtendedProfiler profiler;
            readonly ExtendedProfiler.ProgramProfileInformation data;
            /// <summary>
            /// Per listing line, the timeline index of an event mapped to it. Later events
            /// overwrite earlier ones, so each line ends up holding the last matching event.
            /// </summary>
            readonly int[] hostEventIds;
            /// <summary>
            /// The largest per-line CPU total, kept at least 1e-6 so that later divisions by it
            /// stay finite.
            /// </summary>
            readonly double maxTimeMs;
            readonly string moduleName;
            const int BAR_COMPUTATIONTIME_WIDTH = 80;
            const int BAR_CPU_VS_GPU_WIDTH = 16;

            public ProfilingMargin(CodeListingView editor, ExtendedProfiler profiler, ICompiledProgram program)
            {
                this.profiler = profiler;
                this.editor = editor;
                this.moduleName = program.module_name;

                // Events are matched to this program by reference, so the profiler's own program
                // object for the module is fetched.
                CompiledProgram prg = profiler.GetProgram(program.module_name);

                // precalculate
                if (editor.debugLineLookup != null)
                {
                    // One slot per listing line up to the highest one used, so arrays are indexed
                    // by line number directly; a highest line of 57 gives 58 slots.
                    int debugLinesCount = editor.debugLineLookup.Max() + 1;
                    data = new ExtendedProfiler.ProgramProfileInformation(prg, debugLinesCount);
                    hostEventIds = new int[debugLinesCount];

                    var d = data;
                    var ipRange = editor.ipRange;
                    int oldIdx = -1;

                    int counter = 0;
                    // The counter advances inside Select, which runs before the filter, so index
                    // is the event's position in the whole timeline. Only events of this program
                    // whose ip falls inside the table's span are kept.
                    foreach (var pair in profiler.TimelineData
                        .Select(evt => new {evt, index = counter++})
                        .Where(a =>
                            a.evt.program == prg && a.evt.ip >= ipRange.Start &&
                            a.evt.ip < ipRange.Start + editor.debugLineLookup.Count).Select(a => new {index = a.index, a.evt}))
                    {
                        var evt = pair.evt;

                        // convert ip to linenumber
                        var lineNumber = editor.debugLineLookup[evt.ip - ipRange.Start];

                        //we remember which event is associated with the first line number
                        hostEventIds[lineNumber] = pair.index;
                        // Durations and GPU times are scaled by 0.0001 before being added to the
                        // per-line totals.
                        d.timeElapsedCPU[lineNumber] += evt.duration * 0.0001;
                        d.timeElapsedGPU[lineNumber] += evt.gpuTime * 0.0001;
                        d.gpuCalls[lineNumber] += (uint)(evt.gpuTime > 0 ? 1 : 0);
                        d.minOccupancy[lineNumber] = ExtendedProfiler.AccumOccupancy(evt.occupancy, d.minOccupancy[lineNumber],
                            ExtendedProfiler.Accumulator.Min);
                        d.maxOccupancy[lineNumber] = ExtendedProfiler.AccumOccupancy(evt.occupancy, d.maxOccupancy[lineNumber],
                            ExtendedProfiler.Accumulator.Max);
                        d.transferBytesCPU2GPU[lineNumber] += evt.transferBytesCPU2GPU;
                        d.transferBytesGPU2CPU[lineNumber] += evt.transferBytesGPU2CPU;
                        d.transferBytesGPU2GPU[lineNumber] += evt.transferBytesGPU2GPU;
                        d.transferBytesPeer2Peer[lineNumber] += evt.transferBytesPeer2Peer;
                        d.transferTimeCPU2GPU[lineNumber] += evt.transferTimeCPU2GPU;
                        d.transferTimeGPU2CPU[lineNumber] += evt.transferTimeGPU2CPU;
                        d.transferTimeGPU2GPU[lineNumber] += evt.transferTimeGPU2GPU;
                        d.transferTimePeer2Peer[lineNumber] += evt.transferTimePeer2Peer;
                        if (oldIdx != lineNumber)
                        {
                            d.numCalls[lineNumber]++;
                            oldIdx = lineNumber;
                        }
                    }

                    // maximum time used on cpu
                    maxTimeMs = Math.Max(1e-6, data.timeElapsedCPU.Max());
                }
            }

            /// <summary>
            /// Fixed column width. The time bar and the GPU circle are laid out inside it.
            /// </summary>
            public override double Width => 96;

            public ExtendedProfiler Profiler => profiler;

            public void QueueDraw()
            {
                editor.QueueDraw();
            }

            public TooltipItem GetTooltip(DocumentLine line)
            {
                switch (editor.listingType)
                {
                    case ListingTypes.QuasarIntermediate:
                        return GetTooltipIntermediateCode(line);
                    default:
                        return null;
                }
            }

            public TooltipItem GetTooltipIntermediateCode(DocumentLine line)
            {
                int lineNo = line.LineNumber;
                // Tooltips appear only for lines in range that recorded at least one call, and
                // they carry the line's remembered timeline index.
                if (lineNo >= 0 && lineNo < data.timeElapsedCPU.Length && data.numCalls[lineNo] > 0)
                    return
                        new TooltipItem(new ProfilerTooltipWindow.Data(profiler, data, lineNo, hostEventIds[lineNo]));
                return null;
            }

            /// <summary>
            /// Chooses values in one of three ways. Without a profiler, placeholder values are
            /// derived from the line number. On the first line of a folded region, totals are
            /// summed over the folded lines. Otherwise the line's own totals are used. A bar is
            /// drawn when the normalised time is positive, and a "G" circle when any GPU calls
            /// occurred. The colour follows whichever of CPU or GPU time is larger; ties count as
            /// GPU.
            /// </summary>
            void DrawIntermediateCodeProfilingBars(Context cr, Rectangle area, DocumentLine line, int lineNumber,
                double x, double y, double lineHeight)
            {
                // normalized computation time
                double ct = 0;

                // computation time (ms)
                double v = 0;

                // gpu calls percentage
                double gpuc = 0;
                bool isGPUTime = false;
                var fs = editor.textEditor.Document.GetStartFoldings(line).FirstOrDefault(f => f.StartLine == line);

                if (editor.debugLineLookup == null)
                    return;

                if (profiler == null)
                {
                    v = lineNumber;
                    ct = Math.Min(lineNumber, 200) / 200.0;
                    gpuc = 0.5;
                }
                else if (fs != null && fs.IsFolded)
                {
                    ulong calls = 0;
                    double cpuTime = 0;
                    double gpuTime = 0;
                    for (var line2 = fs.StartLine; line2 != fs.EndLine && line2.NextLine != null; line2 = line2.NextLine)
                    {
                        lineNumber = line2.LineNumber;
                        cpuTime += data.timeElapsedCPU[lineNumber];
                        gpuTime += data.timeElapsedGPU[lineNumber];
                        gpuc += data.gpuCalls[lineNumber];
                        calls += data.numCalls[lineNumber];
                    }
                    v = Math.Max(cpuTime, gpuTime);
                    isGPUTime = v == gpuTime;

                    ct = Math.Min(1.0, v / this.maxTimeMs);
                    // gpuc becomes the share of calls that used the GPU; dividing by at least 1
                    // keeps a zero call count from dividing by zero.
                    gpuc /= Math.Max(1ul, calls);
                }
                else if (line != null && lineNumber < data.timeElapsedCPU.Length)
                {
                    lineNumber = line.LineNumber;
                    v = Math.Max(data.timeElapsedCPU[lineNumber], data.timeElapsedGPU[lineNumber]);
                    isGPUTime = v == data.timeElapsedGPU[lineNumber];

                    ct = v / this.maxTimeMs;
                    gpuc = 1.0 * data.gpuCalls[lineNumber] / Math.Max(1ul, data.numCalls[lineNumber]);
                }

                if (ct > 0)
                {
                    // The bar starts right of the 16-pixel circle column plus a 2-pixel gap and is
                    // Width - 20 = 76 wide.
                    Rectangle prect = new Rectangle(x + BAR_CPU_VS_GPU_WIDTH + 2, y + 2, this.Width - 20, lineHeight - 4);
                    cr.Color = isGPUTime ? new Color(66 / 255.0, 244 / 255.0, 158 / 255.0) : new Color(222 / 255.0, 94 / 255.0, 125 / 255.0);
                    cr.Rectangle(prect);
                    cr.Stroke();

                    var d = prect;
                    Rectangle rect = new Rectangle(d.X + 2, d.Y + 2, ct * (d.Width - 4), d.Height - 3);
                    cr.Rectangle(rect);
                    cr.Fill();

                    // Times under 0.1 get no label. Others print with one decimal, so 3.456 shows
                    // as "3.5 ms".
                    if (v >= 0.1)
                    {
                        string str = $"{v.ToString("0.0")} ms";
                        var ext = cr.TextExtents(str);
                        cr.Color = new Color(0.25, 0.25, 0.25);
                        cr.MoveTo(prect.X + (prect.Width - ext.Width) * 0.5, rect.Y + rect.Height - 2);
                        cr.ShowText(str);
                    }
                }


                if (gpuc > 0)
                {
                    Rectangle rect = new Rectangle(x + 1, y, BAR_CPU_VS_GPU_WIDTH, lineHeight);
                    // The circle radius is half the smaller of 16 and the line height, plus 1: a
                    // line height of 18 gives 9, and the circle is centred 7 pixels right of x.
                    double radius = Math.Min(rect.Width, rect.Height) / 2 + 1;
                    rect = new Rectangle(rect.X + 6 - radius, rect.Y + lineHeight / 2 - radius, 2 * radius, 2 * radius);
                    cr.Color = isGPUTime ? new Color(66 / 255.0, 244 / 255.0, 158 / 255.0) : new Color(222 / 255.0, 94 / 255.0, 125 / 255.0);
                    cr.DrawCircle(rect.X + radius, rect.Y + radius, radius);
                    cr.Fill();
                    const string str = "G";
                    var ext = cr.TextExtents(str);
                    cr.MoveTo(rect.X + radius - ext.Width * 0.5, rect.Y + radius + ext.Height * 0.5);
                    cr.Color = new Color(1, 1, 1);
                    cr.ShowText(str);
                }
            }

            void DrawSASSProfilingBars(Context cr, Rectangle area, DocumentLine line, int lineNumber,
                double x, double y, double lineHeight)
            {
                ExtendedProfiler.KernelFunctionName kernelFunctionName;
                if (!editor.DetermineKernelFunctionName(out kernelFunctionName))
                    return;

                var kfi = profiler.GetKernelFunctionInfo(new ExtendedProfiler.KernelFunctionName(kernelFunctionName.ModuleName, kernelFunctionName.KernelName));
                if (kfi == null)
                    return;

                // absolute number of execution operations
                uint numExecutions = 0;
                uint maxExecutions = 1;

                if (line != null)
                {
                    string the_line = editor.textEditor.GetLineText(lineNumber);
                    // parse hex number at the beginning
                    int sindex = the_line.IndexOf(':');
                    uint pc;
                    if (sindex >= 0 && lineNumber > 2 && kfi.pcLevelInfo != null &&
                        uint.TryParse(the_line.Substring(0, sindex).Trim(), NumberStyles.HexNumber, null, out pc))
                    {
                        // binary search
                        int idx = Array.BinarySearch(kfi.pcLevelInfo, new ExtendedProfiler.PcLevelProfilingInfo
                        {
                            pc = pc
                        }, Misc.ProjectionComparer<ExtendedProfiler.PcLevelProfilingInfo>.Create(item => item.pc));
                        if (idx >= 0)
                        {
                            numExecutions = kfi.pcLevelInfo[idx].execCount;
                            // The maximum over all pcs is recomputed for every drawn line that has
                            // a match.
                            maxExecutions = kfi.pcLevelInfo.Max(item => item.execCount);
                        }
                    }
                }

                if (numExecutions > 0)
                {
                    Rectangle prect = new Rectangle(x + 2, y + 2, Width - 4, lineHeight - 4);
                    cr.Color = new Color(66 / 255.0, 244 / 255.0, 158 / 255.0);
                    cr.Rectangle(prect);
                    cr.Stroke();

                    double percNumExecs = numExecutions * 1.0 / maxExecutions;
                    var d = prect;
                    Rectangle rect = new Rectangle(d.X + 2, d.Y + 2, percNumExecs * (d.Width - 4), d.Height - 3);
                    cr.Rectangle(rect);
                    cr.Fill();

                    if (numExecutions > 0)
                    {
                        // N0 groups thousands using the current culture's separator, so 12345
                        // prints with a group separator after the 12.
                        string str = $"{numExecutions:N0}";
                        var ext = cr.TextExtents(str);
                        cr.Color = new Color(0.25, 0.25, 0.25);
                        cr.MoveTo(prect.X + (prect.Width - ext.Width) * 0.5, rect.Y + rect.Height - 2);
                        cr.ShowText(str);
                    }
                }
            }

            /// <summary>
            /// Clears the column to the editor's background colour on every line, then draws bars
            /// only for the intermediate and SASS listings. Other listing types show an empty
            /// column.
            /// </summary>
            protected override void Draw(Context cr, Rectangle area, DocumentLine line, int lineNumber,
                double x,
                double y, double lineHeight)
            {
                cr.Color = editor.textEditor.Style.Background(Gtk.StateType.Normal).ToCairoColor();
                cr.DrawRectangle(x, y, this.Width, lineHeight);
                cr.Fill();

                switch (editor.ListingType)
                {
                    case ListingTypes.QuasarIntermediate:
                        DrawIntermediateCodeProfilingBars(cr, area, line, lineNumber, x, y, lineHeight);
                        break;
                    case ListingTypes.NVSASS:
                        DrawSASSProfilingBars(cr, area, line, lineNumber, x, y, lineHeight);
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Container created in the constructor. It holds the scrolled editor and any overlay
        /// widget.
        /// </summary>
        protected Gtk.VBox vbox;

        /// <summary>
        /// Instruction window of the current intermediate listing, inclusive at both ends. It is
        /// reset to default by Clear and by UpdateCodeListing, and read by breakpoint mapping, ip
        /// lookups and the profiling margin.
        /// </summary>
        protected Range ipRange;
    }
}
