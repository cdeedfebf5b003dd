/*
 * Declares the callback signature for reporting typed compiler messages during expression
 * reduction.
 */
using Quasar.Compiler;

namespace Quasar.Compiler.Expressions
{
    public delegate void ReductionInfoCallback(CompilerMessage.Types type, int subType, string message);
}
