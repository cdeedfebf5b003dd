/*
 * Lists the OpenCL back-end compiler choices; OpenCLDriver is 0, the zero value, and LLVM is 1.
 */
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using System.Reflection;

namespace Quasar.Compiler
{
    /// <summary>
    /// OpenCL back-end compiler.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum OpenCLBackEndCompiler
    {
        OpenCLDriver = 0,
        LLVM
    }
}
