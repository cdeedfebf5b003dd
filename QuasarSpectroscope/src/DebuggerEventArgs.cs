using System;
using Quasar.Compiler;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Payload of the debugger events: the debugger that raised the event, the program and line
    /// where it happened and, for breaks, why execution stopped.
    /// </summary>
    [Serializable]
    public class DebuggerEventArgs : EventArgs
    {
        /// <summary>
        /// An event that concerns no program or line, such as the start of a compilation.
        /// </summary>
        public DebuggerEventArgs(IDebugger debugger)
            : this(debugger, null, LineNumberRange.Empty)
        {
        }

        /// <summary>
        /// An event at a line of a program; BreakType stays None.
        /// </summary>
        public DebuggerEventArgs(IDebugger debugger, ICompiledProgram program, LineNumberRange lineNumber)
            : this(debugger, program, lineNumber, DebuggingFlags.None, BreakTypes.None, null)
        {
        }

        /// <summary>
        /// The end of a compilation: retVal tells the receiver whether the compiled program may be
        /// run (compilation succeeded and no handler refused it).
        /// </summary>
        public DebuggerEventArgs(IDebugger debugger, ICompiledProgram program, bool retVal)
            : this(debugger, program, LineNumberRange.Empty)
        {
            this.RetVal = retVal;
        }

        /// <summary>
        /// A break: the flags of the instruction where execution stopped, the reason, and the
        /// exception for breaks on errors.
        /// </summary>
        public DebuggerEventArgs(IDebugger debugger, ICompiledProgram program, LineNumberRange lineNumber,
            DebuggingFlags debuggingFlags, BreakTypes breakType, Exception runtimeErrorInfo)
        {
            this.Debugger = debugger;
            this.Program = program;
            this.LineNumber = lineNumber;
            this.DebuggingFlags = debuggingFlags;
            this.BreakType = breakType;
            this.RuntimeErrorInfo = runtimeErrorInfo;
        }

        public IDebugger Debugger { get; private set; }

        /// <summary>
        /// Null when the event concerns no program.
        /// </summary>
        public ICompiledProgram Program { get; private set; }

        public LineNumberRange LineNumber { get; private set; }

        public DebuggingFlags DebuggingFlags { get; private set; }

        /// <summary>
        /// A break handler may change it; when it differs from the reason the debugger broke for,
        /// the debugger does not enter a nested session and the program continues.
        /// </summary>
        public BreakTypes BreakType { get; set; }

        /// <summary>
        /// The exception that caused a break on an error, null otherwise.
        /// </summary>
        public Exception RuntimeErrorInfo { get; private set; }

        public bool RetVal { get; set; }
    }
}
