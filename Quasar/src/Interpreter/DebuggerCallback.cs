/*
 * Signature for debugger event handlers: receives the interpreter and the event, and returns a
 * bool.
 */
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;

namespace Quasar.Interpreter
{
    public delegate bool DebuggerCallback(DirectInterpreter source,
        DebuggerEvent evt);
}
