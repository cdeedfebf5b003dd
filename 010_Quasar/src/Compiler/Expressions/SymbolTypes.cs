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
    }
}
