/*
 * Carries one debugger notification: the kind of event, an untyped payload, a DebuggingFlags
 * value, and a handled flag that starts false.
 */
using System;
using Quasar.Compiler;

namespace Quasar.Interpreter
{
    public class DebuggerEvent
    {
        public enum Types
        {
            Stop = 0,
            Breakpoint = 1,
            StepOver = 2,
            UnhandledError = 3,
            HandledError = 4,
            Timer = 5,
            ParallelDebugStart = 6,
            ParallelDebugEnd = 7
        }
        public Types type;
        public bool handled = false;
        public Object data;
        public DebuggingFlags debuggingFlags;
    }
}
