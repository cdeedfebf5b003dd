namespace Quasar.Compiler
{
    /// <summary>
    /// The standard binary instructions, numbered by the code of the operator that performs them,
    /// so that a code indexes a table that is also indexed by (byte)OperatorTypes. Logical and
    /// bitwise forms share one operator code.
    /// </summary>
    public enum StdInstructionCode : byte
    {
        Add = OperatorTypes.OP_ADD,
        Subtract = OperatorTypes.OP_SUB,
        Multiply = OperatorTypes.OP_PW_MULTIPLY,
        Divide = OperatorTypes.OP_PW_DIVIDE,
        Power = OperatorTypes.OP_PW_POW,
        Modulo = OperatorTypes.OP_REMAINDER,
        Equal = OperatorTypes.OP_EQUAL,
        NotEqual = OperatorTypes.OP_NOTEQUAL,
        LessThan = OperatorTypes.OP_LESS,
        LessThanOrEqual = OperatorTypes.OP_LESSOREQ,
        GreaterThan = OperatorTypes.OP_GREATER,
        GreaterThanOrEqual = OperatorTypes.OP_GREATEROREQ,
        And = OperatorTypes.OP_LOG_AND,
        Or = OperatorTypes.OP_LOG_OR,
        BitAnd = OperatorTypes.OP_LOG_AND,
        BitOr = OperatorTypes.OP_LOG_OR,
        BitXOr = OperatorTypes.OP_LOG_XOR,
        BitShiftLeft = OperatorTypes.OP_SHIFTLEFT,
        BitShiftRight = OperatorTypes.OP_SHIFTRIGHT,
        BitUnsignedShiftRight = OperatorTypes.OP_SHIFTRIGHT
    }
}
