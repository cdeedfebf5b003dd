/*
 * Lists differentiation-related functions, and a Description attribute ties each member to a
 * dollar-prefixed name string that can be read back through reflection.
 */
using System.ComponentModel;

namespace Quasar.CompMath
{
    public enum DiffFunction
    {
        [Description("$diff")]
        Diff,
        [Description("$diffmul")]
        DiffMul,
        [Description("$diffrmul")]
        DiffRMul,
        [Description("$difflrmul")]
        DiffLRMul,
        [Description("$diffeval")]
        DiffEval,
        [Description("$diffmuleval")]
        DiffMulEval,
        [Description("$diffrmuleval")]
        DiffRMulEval,
        [Description("$difflrmuleval")]
        DiffLRMulEval,
        [Description("$adjoint")]
        Adjoint,
        [Description("$hessian")]
        Hessian,
    }
}
