using OperatorTypes = Quasar.Compiler.OperatorTypes;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Codes of the binary operators that the engine evaluates directly. Each code has the number
    /// of the matching <see cref="OperatorTypes"/> member, so a table indexed by operator code
    /// can be read with an <see cref="OperatorTypes"/> value.
    /// </summary>
    public enum OperatorCode
    {
        operator_add = OperatorTypes.OP_ADD,
        operator_subtract = OperatorTypes.OP_SUB,
        /// <summary>
        /// The matrix operators (*, / and ^) are evaluated by branches of their own in Process,
        /// not on the element-wise standard path; their codes are those of the element-wise
        /// operators, so that the table of standard operators does not take them.
        /// </summary>
        operator_mtimes = OperatorTypes.OP_PW_MULTIPLY,
        operator_mrdivide = OperatorTypes.OP_PW_DIVIDE,
        operator_mpow = OperatorTypes.OP_PW_POW,
        operator_times = OperatorTypes.OP_PW_MULTIPLY,
        operator_rdivide = OperatorTypes.OP_PW_DIVIDE,
        operator_pow = OperatorTypes.OP_PW_POW,
        operator_or = OperatorTypes.OP_LOG_OR,
        operator_and = OperatorTypes.OP_LOG_AND,
        operator_compare_lt = OperatorTypes.OP_LESS,
        operator_compare_le = OperatorTypes.OP_LESSOREQ,
        operator_compare_gt = OperatorTypes.OP_GREATER,
        operator_compare_ge = OperatorTypes.OP_GREATEROREQ,
        operator_compare_eq = OperatorTypes.OP_EQUAL,
        operator_compare_ne = OperatorTypes.OP_NOTEQUAL,

        /// <summary>
        /// Application of an index to a value. The intermediate language has no operator for it;
        /// it takes the last slot of the 55-entry operator table (the exchange operator, which
        /// only occurs inside kernel functions and never reaches the engine's operator path).
        /// </summary>
        operator_index1 = OperatorTypes.OP_EXCHANGE,
    }
}
