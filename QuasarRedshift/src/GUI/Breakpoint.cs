/*
 * Holds one editor breakpoint: the document line and file it sits on, an optional condition
 * expression, an optional action script, and flags saying which of these are active. The condition
 * is only parsed here to check its syntax, and the debugger evaluates it as text each time
 * CheckCondition runs. The action is compiled once by TryCompileAction into a program that
 * RunAction then interprets on the debugger's computation engine. A successful compile raises the
 * manager's breakpoint-changed event so listeners can refresh.
 */
using System;
using System.Linq;
using Mono.TextEditor;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using Quasar.Spectroscope;
using Quasar.TypeSystem;
using Quasar.Interpreter;

namespace Quasar.Redshift.GUI
{
	public sealed class Breakpoint 
	{
        /// <summary>
        /// The manager clears this when the debugger reports that the breakpoint could not be set;
        /// Enabled and TypeDescription both read it.
        /// </summary>
        public bool Active = true;

        /// <summary>
        /// These two flags only choose the label in TypeDescription; they do not gate
        /// CheckCondition or RunAction.
        /// </summary>
        public bool ConditionActive;
        public bool ActionActive;

		public Breakpoint(DocumentLine line, string filename)
		{
			this.Line = line;
			this.Filename = filename;
            this.ConditionalExpressionString = string.Empty;
            this.ActionString = string.Empty;
		}

        public DocumentLine Line {
            get;
            set;
        }

        public string Filename {
            get;
            private set;
        }

        /// <summary>
        /// True only when the breakpoint is active and the debug session manager reports breakpoint
        /// support, so a breakpoint can be active without being enabled.
        /// </summary>
        public bool Enabled {
            get {
                return Active && RedshiftCore.DebugSessionManager.SupportsBreakpoints();
            }
        }

        public string ConditionalExpressionString {
            get;
            set;
        }

        public string ActionString {
            get;
            set;
        }

        private CompiledProgram ActionProgram {
            get;
            set;
        }

        /// <summary>
        /// Read live from the editor line, so the number follows edits that move the line; the
        /// manager matches breakpoints by this number together with Filename.
        /// </summary>
        public int LineNumber {
            get {
                return Line.LineNumber;
            }
        }
        
        /// <summary>
        /// An empty condition counts as success, with no parsing and no event. Otherwise the parser
        /// only rejects bad syntax: its result is discarded, and any exception message becomes
        /// errorMsg.
        /// </summary>
        public bool TryCompileConditionExpression(out string errorMsg) {
            if (!string.IsNullOrEmpty(this.ConditionalExpressionString)) {
                var parser = new PostFixExpressionParser();

                try {
                    parser.Parse(this.ConditionalExpressionString);
                }
                catch (Exception e) {
                    errorMsg = e.Message;
                    return false;
                }

                // Raised only after a non-empty condition parses.
                RedshiftCore.Breakpoints.RaiseOnBreakpointChanged(this);
            }

            errorMsg = null;
            return true;
        }

        public bool TryCompileAction(out string errorMsg) {
            if (!string.IsNullOrEmpty(this.ActionString)) {
                // Each call builds a fresh compiler with a new type environment, so the action is
                // compiled apart from the debugged program, and compiler output goes to the
                // console.
                var compiler = new Compiler.Compiler(new CompilerSettings {  typeEnvironment = new TypeEnvironment() }, Console.Out);
                compiler.Program.module_name = System.IO.Path.GetFileNameWithoutExtension(this.Filename);

                try {
                    this.ActionProgram = compiler.CompileString(this.ActionString);

                    // Fix line numbers
                    for (int i = 0; i < this.ActionProgram.instructions.Length; i++) {
                        // Every instruction is stamped with the breakpoint's line, so the action's
                        // instructions carry the breakpoint line rather than line numbers counted
                        // within the action text.
                        this.ActionProgram.instructions[i] = Compiler.Utils_II.ChangeLineNumber(this.ActionProgram.instructions[i], (LineNumberRange)this.LineNumber);
                    }

                    RedshiftCore.Breakpoints.RaiseOnBreakpointChanged(this);
                } catch (CompilerMultipleErrorException e) {
                    // Multiple compiler errors are joined one per line as "Line n: message", with
                    // n as the compiler reported it.
                    errorMsg = string.Join(Environment.NewLine, (from err in e.errors select string.Format("Line {0}: {1}", err.line_number, err.message)).ToArray());
                    return false;
                } catch (Exception e) {
                    errorMsg = e.Message;
                    return false;
                }
            }

            errorMsg = null;
            return true;
        }

        /// <summary>
        /// A null condition means the breakpoint is unconditional. Otherwise the debugger evaluates
        /// the text; an empty result counts as false, and any other result is converted with
        /// ToBoolean.
        /// </summary>
        public bool CheckCondition(IDebugger debugger) {
            if (this.ConditionalExpressionString == null)
                return true;

            QValue retVal = debugger.EvaluateExpression(this.ConditionalExpressionString);

            if (retVal.Equals(QValue.Empty))
                return false;

            return retVal.ToBoolean();
        }

        public void RunAction(IDebugger _debugger) {
            // Only the Spectroscope debugger exposes the computation engine the interpreter needs,
            // so any other IDebugger, or a missing compiled action, makes this call do nothing.
            var debugger = _debugger as Quasar.Spectroscope.Debugger;

            if (this.ActionProgram == null || debugger == null)
                return;

            var stack = debugger.ComputationEngine.EvaluationStack;

            // The action runs on the debugger's own engine, so it works on the paused program's
            // state; the evaluation stack is cleared afterwards so values the action leaves behind
            // do not stay on it.
            using (DirectInterpreter interpreter = new DirectInterpreter(this.ActionProgram, debugger.ComputationEngine, true, false)) {
                interpreter.Run();
                stack.Clear();
            }
        }

        public string TypeDescription
        {
            get
            {
                // Inactive takes precedence over everything. Otherwise both flags give
                // "Condition+action", then condition alone, then action alone, and no flag gives a
                // plain breakpoint.
                return !Active ? "Disabled breakpoint" : (ConditionActive && ActionActive ? "Condition+action breakpoint" : (ConditionActive ? "Conditional breakpoint" : (ActionActive ? "Action breakpoint" : "Breakpoint")));
            }
        }
    }
}
