using Quasar.Compiler;
using Quasar.Computations;
using static Quasar.Compiler.InstructionNodes;

#pragma warning disable 675 // Disable warning: Assignment to self.
namespace Quasar
{
    /// <summary>
    /// Compiler exit codes.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// Success! Successfuly compiled.
        /// </summary>
        Success = 0,
        
        /// <summary>
        /// Error: Wrong usage.
        /// </summary>
        WrongUsage = 1,

        /// <summary>
        /// Error: Internal compiler error.
        /// </summary>
        InternalCompilerError = 2,

        /// <summary>
        /// Error: Compilation failed.
        /// </summary>
        CompilationFailure = 3,

        /// <summary>
        /// Error: Runtime failure.
        /// </summary>
        RuntimeFailure = 4
    }
}
