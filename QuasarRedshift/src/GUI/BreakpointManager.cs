/*
 * Keeps the set of breakpoints for all files and keeps a live debug session in step with it.
 * ToggleBreakpoint adds or removes the breakpoint under an editor line after letting the session
 * adjust the line number. It pushes the change to the debugger whenever a session is running,
 * paused or finished. After each successful compilation every active breakpoint is sent again, and
 * a breakpoint the debugger moves updates the set and raises OnBreakpointChanged.
 * OnUpdateBreakpoints fires after every toggle or clear so views can redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Quasar.TypeSystem;

namespace Quasar.Redshift.GUI
{
    /*
     * Manages current breakpoints
     */
    public class BreakpointManager
    {
        /// <summary>
        /// Raised with empty arguments after every ToggleBreakpoint or Clear, whatever the outcome.
        /// </summary>
        public event EventHandler OnUpdateBreakpoints;

        /// <summary>
        /// For a move the old and new lines differ; when raised after a condition or action
        /// compiles, both hold the current line.
        /// </summary>
        public class BreakpointChangedEventArgs : EventArgs
        {
            public Breakpoint bp;
            public int oldLineNumber;
            public int newLineNumber;
        };

        public delegate void OnBreakpointChangedDelegate(object sender, BreakpointChangedEventArgs args);
        public event OnBreakpointChangedDelegate OnBreakpointChanged;

        /// <summary>
        /// Breakpoint does not override equality, so this set does not by itself prevent two
        /// breakpoints on one line; ToggleBreakpoint checks file and line first.
        /// </summary>
        protected HashSet<Breakpoint> breakpoints = new HashSet<Breakpoint>();

        public BreakpointManager() {
            RegisterHandlers();
        }

        public IEnumerable<Breakpoint> All {
            get {
                return breakpoints;
            }
        }

        /// <summary>
        /// With no current session the line number is left unchanged; otherwise the session's
        /// GetBreakpoint may rewrite it in place.
        /// </summary>
        public void AdjustBreakpointPosition(string fileName, ref int lineNumber) {
            var session = RedshiftCore.Debugger.GetCurrentSession();
            if (session != null) {
                session.GetBreakpoint(fileName, ref lineNumber);
            }
        }

        bool IsBreakpointSet(string fileName, int lineNumber) {
            return breakpoints.Any(b => b.Filename == fileName && b.LineNumber == lineNumber);
        }

        public bool GetBreakpointAt(string fileName, LineNumberRange lineNumber, out Breakpoint bp) {
            // Matches on the end of the range, so a multi-line range finds the breakpoint on its
            // last line.
            bp = breakpoints.FirstOrDefault(b => b.Filename == fileName && b.LineNumber == lineNumber.end);
            return bp != null;
        }

        public bool GetBreakpointAt(string fileName, Mono.TextEditor.DocumentLine line, out Breakpoint bp) {
            if (line == null) {
                bp = null;
                return false;
            }

            // The line is adjusted the same way ToggleBreakpoint adjusts it before matching.
            int lineNumber = line.LineNumber;
            AdjustBreakpointPosition(fileName, ref lineNumber);

            return GetBreakpointAt(fileName, (LineNumberRange)lineNumber, out bp);
        }

        public Breakpoint ToggleBreakpoint(Mono.TextEditor.DocumentLine line, string fileName) {
            DebuggerManager.States state = RedshiftCore.Debugger.State;
            if (line == null) {
                return null;
            }

            int lineNumber = line.LineNumber;
            AdjustBreakpointPosition(fileName, ref lineNumber);

            // True means no breakpoint exists yet at the adjusted line, so this call adds one;
            // false means it removes one. A new Breakpoint object is built either way and is the
            // one passed to the debugger.
            bool breakpointSet = !this.IsBreakpointSet(fileName, lineNumber);
            Breakpoint bp = new Breakpoint(line, fileName);

            if (!breakpointSet) {
                breakpoints.RemoveWhere((b) => b.Filename == fileName && b.LineNumber == lineNumber);
            }
            else {
                breakpoints.Add(bp);
            }

            // Add or remove a breakpoint if the debugger is running in any capacity
            if (state == DebuggerManager.States.Running || state == DebuggerManager.States.Paused || state == DebuggerManager.States.Finished) {
                // Running, paused and finished sessions all receive the change now. In other
                // states only the local set changes, and the debugger gets the breakpoints on the
                // next successful compilation.
                IDebugger debugger = RedshiftCore.Debugger.GetCurrentSession();
                // The debugger receives the editor's line number, not the adjusted one.
                if (!SetBreakpoint(debugger, bp, line.LineNumber, breakpointSet)) {
                    // Failed, probably need to recompile.
                    RedshiftCore.System.ShowErrorMsg("Breakpoint could not be set", string.Format("The breakpoint at {0} line {1} could not be set. A recompilation is required.", Path.GetFileNameWithoutExtension(fileName), line.LineNumber));
                    // When the debugger rejects the breakpoint, the local entry is dropped too, so
                    // the set does not list a breakpoint the session lacks.
                    breakpoints.RemoveWhere((b) => b.Filename == fileName && b.LineNumber == lineNumber);
                }
            }

            if (OnUpdateBreakpoints != null) {
                OnUpdateBreakpoints(this, EventArgs.Empty);
            }

            // On removal, the object returned is the newly built one, not the breakpoint that was
            // removed from the set.
            return bp;
        }

        public void Clear() {
            DebuggerManager.States state = RedshiftCore.Debugger.State;

            // Only a live session holds breakpoints to clear, and each file that has breakpoints
            // is cleared once.
            if (state == DebuggerManager.States.Running || state == DebuggerManager.States.Paused || state == DebuggerManager.States.Finished) {
                var debuggerSession = RedshiftCore.Debugger.GetCurrentSession();

                // Now, delete any existing breakpoints
                foreach (string fname in breakpoints.Select(bp => bp.Filename).Distinct()) {
                    debuggerSession.ClearAllBreakpoints(fname);    
                }
            }

            breakpoints.Clear();

            if (OnUpdateBreakpoints != null) {
                OnUpdateBreakpoints(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The constructor calls this, so each extra call adds another subscription and resends
        /// every breakpoint once more per compilation.
        /// </summary>
        public void RegisterHandlers() {
            // Not OnProgramCompiled: it comes once the program structure is built, when the program
            // may already have run past a breakpoint.
            RedshiftCore.Debugger.OnCompilationFinished += Debugger_OnProgramCompiled;
        }

        void Debugger_OnProgramCompiled(IDebugger debugger, string programName, ICompiledProgram program, Redshift.Reflection.ProgramStructure programStructure, List<CompilerMessage> messages, CompilationMode mode)
        {
            // Breakpoints are sent only after a successful compilation.
            if (program != null && debugger != null && program.compilation_successful) {
                // Add breakpoints for each file
                foreach (var bp in breakpoints.ToArray()) {
                    // The loop walks a copy because SetBreakpoint can remove and re-add entries
                    // while moving a breakpoint; inactive breakpoints are skipped.
                    if (bp.Active) SetBreakpoint(debugger, bp, bp.LineNumber, true);
                }
            }
        }

        bool SetBreakpoint(IDebugger debugger, Breakpoint bp, int lineNumber, bool value) {
            BreakpointSetResults bpr;
            try {
                // lineNumber is passed by reference, so after BreakpointMoved it holds the line
                // the debugger actually used.
                bpr = debugger.SetBreakpoint(bp.Filename, ref lineNumber, value);

                switch (bpr) {
                    case BreakpointSetResults.BreakpointMoved : {
                        if (value) {
                            // Should move the actual breakpoint
                            var args = new BreakpointChangedEventArgs();
                            args.bp = bp;

                            // The breakpoint's own Line is left unchanged here; listeners get the
                            // old and new numbers through the event arguments.
                            args.oldLineNumber = bp.LineNumber;
                            args.newLineNumber = lineNumber;

                            // This removes every breakpoint in the file at the old line, bp
                            // included, and then re-adds bp, so exactly one breakpoint remains
                            // there.
                            breakpoints.RemoveWhere((b) => b.Filename == bp.Filename && b.LineNumber == args.oldLineNumber);
                            breakpoints.Add(bp);

                            if (OnBreakpointChanged != null)
                                OnBreakpointChanged(this, args);
                        }

                        break;
                    }
                    case BreakpointSetResults.Failed: {
                        // Marking it inactive makes later compilations skip it and makes it show
                        // as disabled.
                        bp.Active = false;
                        break;
                    }
                }
            }
            catch (System.Runtime.Remoting.RemotingException e) {
                // Remoting failures are logged and reported as failure without changing the
                // breakpoint.
                RedshiftCore.System.LogException(e);
                return false;
            }

            // A moved breakpoint counts as success; only Failed returns false.
            return !(bpr == BreakpointSetResults.Failed);
        }

        /// <summary>
        /// Breakpoint calls this after its condition or action compiles; equal old and new lines
        /// signal a change of content rather than a move.
        /// </summary>
        public void RaiseOnBreakpointChanged(Breakpoint bp) {
            if (OnBreakpointChanged != null)
                OnBreakpointChanged(this, new BreakpointChangedEventArgs() { bp = bp, newLineNumber = bp.LineNumber, oldLineNumber = bp.LineNumber });
        }
    }
}
