using System;

using Quasar.Utils;

namespace Quasar.Compiler.Expressions
{
    /// <summary>
    /// Byte-sized symbol kinds numbered from String = 0 in declaration order, so inserting a member
    /// renumbers everything after it.
    /// </summary>
    public enum SymbolTypes : byte
    {
		String=0,
		Scalar,
		ComplexScalar,
		Variable,
        TypeName,
        Operator,
		Function,
		ArrayIndexer,
		Array2ndLevelIndexer,
		CellArrayConstructor,
        Referencer,
        MemberReference,
        MemberFunction,
		Function2ndLevelEval,
		VariableDecl,
        TypeCheck,
        VariableAssignment,
        QValue,
        /// <summary>
        /// Kinds used by the compiler's transforms (the parser does not produce them): the
        /// max-index reductions, the work distribution of a kernel launch, a matrix access through
        /// a transform, and a generic argument name in a pattern.
        /// </summary>
        MaxIx,
        MaxIxL,
        WorkDistribution,
        MatrixTransformAccess,
        GenericArgumentName,
        /// <summary>
        /// A kernel argument in a search pattern: binds a search variable like a variable does.
        /// </summary>
        FUNCTION_KERNEL_ARG,
        /// <summary>
        /// A symbol that does nothing (left in place of a removed one).
        /// </summary>
        Nop,
    }
}
