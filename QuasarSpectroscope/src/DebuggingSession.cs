using System;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// One command input loop of the debugger. The top-level session is started once and lives
    /// until the user quits; each break opens a nested session that ends when execution goes on.
    /// The object is passed to the debug procedure, which may run in another domain.
    /// </summary>
    public class DebuggingSession : MarshalByRefObject
    {
        /// <summary>
        /// Set for the session that is not nested in a break.
        /// </summary>
        public bool isToplevel;

        /// <summary>
        /// Set by the input loop when the user ends the debugging session; when the nested session
        /// closes, the debugger then stops the running program.
        /// </summary>
        public volatile bool endSessionEvent;
    }
}
