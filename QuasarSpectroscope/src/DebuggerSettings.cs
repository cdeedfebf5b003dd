using System;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Options of a debugging session that the front end may change while the session runs. The
    /// object stays with the debugger, so changes made through a remote reference take effect.
    /// </summary>
    public class DebuggerSettings : MarshalByRefObject
    {
        public DebuggerSettings()
        {
            BreakOnUnhandledError = true;
        }

        /// <summary>
        /// Breakpoints in kernel functions are honoured (kernel functions are then interpreted).
        /// </summary>
        public bool EnableKernelFunctionBreaks { get; set; }

        /// <summary>
        /// Modules changed during a break stay loaded, so the program can be updated in place.
        /// </summary>
        public bool EnableEditAndContinue { get; set; }

        /// <summary>
        /// An error that no handler of the program catches opens a nested session; otherwise it
        /// ends the debugging session.
        /// </summary>
        public bool BreakOnUnhandledError { get; set; }

        /// <summary>
        /// An error is reported with a break even when the program handles it.
        /// </summary>
        public bool BreakOnHandledError { get; set; }

        /// <summary>
        /// Display windows are closed when the program is stopped.
        /// </summary>
        public bool AutoCloseDisplayWindows { get; set; }
    }
}
