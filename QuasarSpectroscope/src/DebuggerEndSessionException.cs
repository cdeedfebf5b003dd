using System;
using Quasar.Computations;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Thrown to end the debugging session: it unwinds the running program out of the interpreter
    /// (which passes debugger exceptions on without handling them) up to the command loop.
    /// </summary>
    [Serializable]
    public class DebuggerEndSessionException : DebuggerException
    {
        public DebuggerEndSessionException()
        {
        }

        public override string Message
        {
            get { return "The debugging session was ended."; }
        }
    }
}
