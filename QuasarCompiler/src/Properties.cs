using System.Reflection;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler
{
    /// <summary>
    /// Various properties of the code generator.
    /// </summary>
    public enum CodeGeneratorProperties
    {
        /// <summary>
        /// When set, the back end receives structured control flow through
        /// Begin/EndControlStructureBlock instead of plain branches.
        /// </summary>
        SupportsHighlevelControlFlow,
        ReprocessMultiplatformFunctions
    }

    /// <summary>
    /// Output kind of the code generator.
    /// </summary>
    public enum CodeGeneratorTarget
    {
        /// <summary>
        /// Auto lets the compiler choose the output kind.
        /// </summary>
        Auto = 0,
        Executable,
        ClassLibrary,
        SourceCode
    }

    [Obfuscation(Exclude = true)]
    public enum LambdaExpressionInlining
    {
        /// <summary>
        /// Stored by name in settings, so members must not be renamed.
        /// </summary>
        Never,
        OnlySuitable,
        Always
    }

    /// <summary>
    /// Returns a lambda expression symbol descriptor for the specified symbol.
    /// </summary>
    /// <param name="symbol">Lambda expression symbol.</param>
    /// <returns>Lambda expression symbol descriptor.</returns>
    public delegate Computations.FunctionDescriptor LambdaExpressionResolverDelegate(Expressions.Symbol symbol);
}
