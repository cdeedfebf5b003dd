/*
 * Marks a device function as parallelizable when a conservative side-effect scan finds nothing.
 * PostProcess ignores every other function kind and returns false either way, whether or not it
 * set the Parallelizable flag. HasSideEffects checks closure variables and input argument types
 * first, then walks each expression instruction's optimized tree, where plainly assigned names
 * become locals and non-constant stores into other arrays count as side effects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms
{
    [FunctionTransform("Device function parallelizable test")]
    [Description("Checks whether a device function is parallelizable")]
    internal sealed class DeviceFunctionParallelizableTest : FunctionTransformBase
    {

        public DeviceFunctionParallelizableTest() { }

        public override bool PostProcess(FunctionTransformData ftd)
        {
            FunctionDescriptor fd = ftd.FunctionDescriptor;

            if (fd.functionType != FunctionTypes.DeviceFunction)
                return false;

            if (!HasSideEffects(ftd))
                fd.flags |= FunctionFlags.Parallelizable;

            return false;
        }

        public static bool HasSideEffects(FunctionTransformData ftd)
        {
            FunctionDescriptor ktd = ftd.FunctionDescriptor;

            // A single non-scalar closure variable, or a non-scalar input argument without const,
            // decides the result without looking at the body.
            if (ktd.closureVars != null && ktd.closureVars.fields.Any(f => !f.Value.type.IsScalar()))
                return true;

            if (ktd.inArgs.Any(arg => !arg.type.IsScalar() && !(arg.type.access_modifier.HasFlag(AccessModifiers.@const))))
                return true;

            bool hasSideEffects = false;
            // Names enter this set in visiting order, so `a[i] = x` seen before `a = ...` still
            // counts as a store to non-local memory.
            HashSet<String> localVariables = new HashSet<string>();
            foreach (var statement in ftd.Body.OfType<InstructionNodes.Expression>())
            {
                statement.OptimizedExpr?.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n =>
                {
                    if (n.symbol.IsAssignmentOperator())
                    {
                        switch (n.children[0].symbol.type)
                        {
                            case Expressions.SymbolTypes.Variable:
                                string varName0 = n.children[0].GetVariableName();
                                localVariables.Add(varName0);
                                break;
                            // Only a plain OP_ASSIGN sets the result; a compound operator on the
                            // same target leaves it unchanged. A constant right side never counts,
                            // so `b[i] = 0` passes while `b[i] = x` fails unless b was assigned
                            // earlier.
                            case Expressions.SymbolTypes.ArrayIndexer:

                                if (!IsConstant(n.children[1]))
                                {
                                    if (localVariables.Contains(n.children[0].GetVariableName()) == false)
                                        hasSideEffects |= (OperatorTypes)n.symbol.value == OperatorTypes.OP_ASSIGN;
                                }
                                break;

                            // Multi-assignment targets are not checked against the local set; any
                            // non-constant right side under OP_ASSIGN counts.
                            case Expressions.SymbolTypes.VariableAssignment:
                                if (!IsConstant(n.children[1]))
                                {
                                    hasSideEffects |= (OperatorTypes)n.symbol.value == OperatorTypes.OP_ASSIGN;
                                }
                                break;
                        }
                    }

                    else if (n.symbol.type == Expressions.SymbolTypes.Function)
                    {
                        var funcName  = n.GetVariableName();
                        switch (funcName)
                        {
                            // For the put builtins children[0] is the target and the last child
                            // the stored value; a target that is not a plain variable reference,
                            // or names no local, is a side effect unless the value is constant.
                            case "$putunchk":
                            case "$putchk":
                            case "$putsafe":

                                string varName;
                                if (!n.children[0].IsVariableRef(out varName) || localVariables.Contains(varName) == false)
                                {
                                    var last = n.children.Last();
                                    hasSideEffects |= !IsConstant(last);
                                }
                                break;
                        }
                        
                    }

                    return true;
                });
            }


            return hasSideEffects;
        }

        /// <summary>
        /// Only scalar and complex-scalar nodes whose type info holds a constant value count;
        /// variables and other expressions are treated as non-constant.
        /// </summary>
        private static bool IsConstant(ExpressionTreeNode expr)
        {
            bool isConst = false;
            switch (expr.symbol.type)
            {
                case SymbolTypes.Scalar:
                    isConst = expr.TypeInfo.constantValue.HasValue;
                    break;

                case SymbolTypes.ComplexScalar:
                    isConst = expr.TypeInfo.constantValue.HasValue;
                    break;
            }
            return isConst;
        }
    }

}
