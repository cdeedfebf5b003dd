/*
 * Infers operator result types during compilation using a value stack of type descriptors. Each
 * operator handler pops its operands, builds a QValue that wraps a QTypeInfo for the result, and
 * pushes it back. TypeInferenceForOperation dispatches on the operator. It sends standard binary
 * operators, and the fallback paths of multiply, divide and power, through
 * TypeInferenceForStdBinaryOperation, which picks the result kind from a table indexed by both
 * operand kinds and then refines size, flags and constness. Matrix products and ranges also track
 * dimensions, lengths and constant values. Rejected operand kinds are reported once after the
 * switch, and an Unspecified result is pushed in their place.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Expression = Quasar.Compiler.Expressions.Expression;
using Symbol   = Quasar.Compiler.Expressions.Symbol;
using Quasar.Computations;
using Quasar.Computations.Math;
using static Quasar.Computations.CoreLibrary;
using Quasar.Computations.Runtime;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Consumes the operands of op from the compiler stack and pushes the inferred result.
        /// Operands come off in reverse, right first, because they were pushed left to right.
        /// Handlers that accept their operands push and return directly. Handlers that reject them
        /// fill busy_exception_types and break, so the code after the switch reports the error and
        /// pushes an Unspecified value.
        /// </summary>
        void TypeInferenceForOperation(OperatorTypes op, Symbol opSymbol)
        {
            // Stays null when the switch falls through for an operator with no handler, so the
            // final message can tell "not implemented at all" apart from "not implemented for
            // these operand types".
            QValue.Types[] busy_exception_types = null;

            // Standard binary operators need no special handling: the popped pair goes straight to
            // the table-driven inference, and one result replaces the two operands.
            if (IsStdBinaryOperator(op))
            {
                QValue right_v            = stack.PopValue();
                QValue left_v             = stack.PopValue();
                QValue res_v              = new QValue();

                TypeInferenceForStdBinaryOperation(op, left_v, right_v, ref res_v, opSymbol);

                stack.PushValue(res_v);
                return;
            }
            switch (op)
            {
                // Multiply has its own case because a matrix product changes shape: an n x k times
                // k x m product is n x m, which is the shape of neither operand.
                case OperatorTypes.OP_MULTIPLY:
                {
                    QValue right_v = stack.PopValue();
                    QValue left_v  = stack.PopValue();
                    var res_v      = new QValue();

                    //matrix or complex matrix multiplication
                    if ((left_v.type  == QValue.Types.QVT_MATRIX || left_v.type  == QValue.Types.QVT_COMPLEXMATRIX) && 
                        (right_v.type == QValue.Types.QVT_MATRIX || right_v.type == QValue.Types.QVT_COMPLEXMATRIX))
                    {
                        // These type infos supply the size flags, dimension count, optional length
                        // and optional concrete sizes that the shape cases below use.
                        var a                           = TypeInfoFromValue(left_v);
                        var b                           = TypeInfoFromValue(right_v);

                        // When neither operand has any size flag set, the result is left
                        // Unspecified rather than guessed.
                        if ((a.sizeFlags | b.sizeFlags) == QTypeInfo.SizeFlags.None)
                        {
                            res_v = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        else if (((int)(a.sizeFlags | b.sizeFlags) & ~3) > 0)
                        {
                            var c        = left_v.type == QValue.Types.QVT_COMPLEXMATRIX || right_v.type == QValue.Types.QVT_COMPLEXMATRIX;
                            res_v        = ValueFromTypeInfo(c ? QTypeInfo.Cmat : QTypeInfo.Mat);
                        }
                        else if (a.max_dims == 1 && b.max_dims == 1 && a.sizeFlags == b.sizeFlags)
                        {
                            // Two one-dimensional operands with identical size flags have the same
                            // non-singleton dimension, so their product has no matching inner
                            // size.
                            LocalContext.RaiseError(opSymbol,
                                "Dimensions do not match for multiplication (got two vectors of equal size)!");
                            res_v  = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        //result: scalar
                        else if (a.max_dims == 1 && b.max_dims == 1 &&
                            a.sizeFlags == QTypeInfo.SizeFlags.NonSingletonDim2 && b.sizeFlags == QTypeInfo.SizeFlags.NonSingletonDim1)
                        {
                            // A vector whose second dimension is non-singleton times one whose
                            // first is non-singleton (for example 1x5 times 5x1) collapses to one
                            // element, complex if either side is complex.
                            var c     = left_v.type == QValue.Types.QVT_COMPLEXMATRIX || right_v.type == QValue.Types.QVT_COMPLEXMATRIX;
                            res_v     = ValueFromTypeInfo(!c ? QTypeInfo.Scalar : QTypeInfo.Cscalar);
                        }
                        //result: matrix
                        else
                        {    
                            var c      = left_v.type == QValue.Types.QVT_COMPLEXMATRIX || right_v.type == QValue.Types.QVT_COMPLEXMATRIX;
                            // Default result flags: the first-dimension flag comes from the left
                            // operand and the second-dimension flag from the right. The size cases
                            // below may overwrite it.
                            var end_sizeflags = (a.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim1) | 
                                                     (b.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim2);
                            // InferMatrixSize may return null when sizes are unknown, so each
                            // branch below checks for null and for two entries before indexing.
                            var szArrayA      = a.InferMatrixSize();
                            var szArrayB      = b.InferMatrixSize();
                            // szArrayEnd receives the concrete result size when one can be
                            // derived; for example, 3x4 times 4x2 gives {3,2}. maybeResultLength
                            // is set only when that size collapses to a vector.
                            int[] szArrayEnd  = null;
                            int? maybeResultLength = null;

                            //check sizes
                            if (szArrayA != null && szArrayB != null && 
                                szArrayA.Length == 2 && szArrayB.Length == 2)
                            {
                                //check inner (row x col)(row x col)
                                if (szArrayA[1] != szArrayB[0])
                                {
                                    // A mismatched inner size is reported, but the outer size is
                                    // still taken so inference can go on with a usable shape.
                                    LocalContext.RaiseError(opSymbol,
                                        "Matrix dimensions ({0}x{1} and {2}x{3}) do not match for multiplication!",
                                        szArrayA[0], szArrayA[1], szArrayB[0], szArrayB[1]);
                                }
                                //assume outer (row x col)(row x col)
                                szArrayEnd   = new[] { szArrayA[0], szArrayB[1] };
                            }
                            //we allow matrix times transposed vector
                            else if (szArrayA != null && b.max_dims == 1 && 
                                szArrayA.Length == 2 && b.sizeFlags == QTypeInfo.SizeFlags.NonSingletonDim1)
                            {
                                // A matrix of known size times a vector flagged only in its first
                                // dimension gives a single column with the left row count; for
                                // example, 3x4 times a column gives {3,1}.
                                szArrayEnd   = new[] { szArrayA[0],1 };
                            }
                            else if (a.typeLength.HasValue && szArrayB != null && szArrayB.Length == 2)
                            {
                                // When the left operand only has a known length, that length is
                                // used as the row count and the right operand's column count as
                                // the columns.
                                szArrayEnd = new[] { a.typeLength.Value, szArrayB[1] };
                            }
                            else if (a.max_dims == 1 && szArrayB != null && szArrayB.Length == 2)
                            {
                                // The left operand is a vector without a known length, so only
                                // flags can be derived. If its second dimension is non-singleton,
                                // the result is a row when the right has more than one column and
                                // otherwise a scalar. If not, the result is a full matrix or a
                                // column.
                                if ((a.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim2) > 0)
                                {
                                    //promote transposed a
                                    end_sizeflags = szArrayB[1] != 1 ?
                                        QTypeInfo.SizeFlags.NonSingletonDim2 : QTypeInfo.SizeFlags.None;
                                }
                                else
                                {
                                    //promote nontransposed a
                                    end_sizeflags = szArrayB[1] != 1 ?
                                        (QTypeInfo.SizeFlags.NonSingletonDim1 | QTypeInfo.SizeFlags.NonSingletonDim2) : QTypeInfo.SizeFlags.NonSingletonDim1;
                                }
                                // No concrete size survives this path, so the collapse and
                                // fixed-size steps below are skipped.
                                szArrayEnd = null;
                            }

                            //create an array with the resulting size
                            if (szArrayEnd != null)
                            {
                                //handle trailing 1's
                                if (szArrayEnd.Count(sz => sz != 1) == 1)
                                {
                                    // Exactly one entry differs from 1, so the result is really a
                                    // vector. For example, {1,5} gives the second-dimension flag
                                    // and {5,1} the first, and both give length 5. The array is
                                    // dropped, so the vector is described by flags and length
                                    // alone.
                                    end_sizeflags = szArrayEnd[0] <= 1 ? QTypeInfo.SizeFlags.NonSingletonDim2 : QTypeInfo.SizeFlags.NonSingletonDim1;
                                    maybeResultLength = CoreUtils.Prod(szArrayEnd);
                                    szArrayEnd    = null;
                                }
                            }

                            //if both operands were scalars
                            if (end_sizeflags == QTypeInfo.SizeFlags.None)
                            {
                                // No non-singleton dimension remains, so the product is a scalar,
                                // complex if either operand was.
                                res_v = ValueFromTypeInfo(!c ? QTypeInfo.Scalar : QTypeInfo.Cscalar);
                            }
                            else
                            {
                                //apply postmul typeinfo
                                QTypeInfo end_info = new QTypeInfo(
                                    (c ? QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX),
                                    (((int)end_sizeflags & 3) == 3) ? 2 : 1,
                                    QTypeInfo.Flags.None,
                                    maybeResultLength)
                                {
                                    // The constructor receives 2 dimensions only when both of the
                                    // two lowest flag bits are set, otherwise 1. It also receives
                                    // the length from the vector collapse, if any. The flags are
                                    // then copied over unchanged.
                                    sizeFlags = end_sizeflags
                                };

                                //check for a fixed size
                                bool maxsizecheck   = szArrayEnd == null ? maybeResultLength <= 64 : CoreUtils.Prod(szArrayEnd) <= 64;
                                // A fixed size is recorded only for results of at most 64
                                // elements: {3,2} (6 elements) is kept, while {10,10} (100) is
                                // not. With a null array the collapsed length is tested instead,
                                // and a null length makes the test false; in both of those cases
                                // the fixed size is null.
                                end_info.fixedMatrixSize = maxsizecheck ? szArrayEnd : null;

                                // Whenever a concrete size survives, it is also passed to
                                // AddSizeInformation with every dimension flagged true, which
                                // covers results too large for a fixed size.
                                var maybeEndInfo = end_info;
                                if (szArrayEnd != null)
                                    TypeInference.AddSizeInformation(ref maybeEndInfo, szArrayEnd, Enumerable.Repeat(true,szArrayEnd.Length).ToArray());

                                res_v    = ValueFromTypeInfo(maybeEndInfo);
                            }
                        }
                    }
                    else
                    {
                        // Any other pair, such as a scalar times a matrix, follows the
                        // element-wise rules.
                        TypeInferenceForStdBinaryOperation(OperatorTypes.OP_MULTIPLY, left_v, right_v, ref res_v, opSymbol);
                    }
                    stack.PushValue(res_v);
                    return;
                }
                // Divide runs the standard inference first and then rejects a scalar numerator
                // with a real or complex matrix denominator; in that case the inferred result is
                // discarded.
                case OperatorTypes.OP_DIVIDE:
                {
                    QValue right_v = stack.PopValue();
                    QValue left_v  = stack.PopValue();
                    QValue res_v;
                    res_v = new QValue();

                    TypeInferenceForStdBinaryOperation(op, left_v, right_v, ref res_v, opSymbol);
                    //type mismatch
                    if ((left_v.type == QValue.Types.QVT_SCALAR && right_v.type == QValue.Types.QVT_MATRIX) || 
                        (left_v.type == QValue.Types.QVT_SCALAR && right_v.type == QValue.Types.QVT_COMPLEXMATRIX) ||
                        (left_v.type == QValue.Types.QVT_SCALAR    && right_v.type == QValue.Types.QVT_MATRIX) || 
                        (left_v.type == QValue.Types.QVT_SCALAR    && right_v.type == QValue.Types.QVT_COMPLEXMATRIX))
                    {
                        // Both operand kinds go into the error message built after the switch.
                        busy_exception_types = new[] { left_v.type, right_v.type };
                    }
                    //no exception
                    else
                    {
                        stack.PushValue(res_v);
                        return;
                    }
                    
                    break;
                }
                case OperatorTypes.OP_POW:
                {
                    // Power accepts a scalar, matrix, complex matrix or void base with a scalar or
                    // void exponent, and pushes the standard result. Any other pair is reported as
                    // unsupported.
                    QValue right_v = stack.PopValue();
                    QValue left_v  = stack.PopValue();
                    QValue run_v;              
  
                    run_v        = new QValue();

                    TypeInferenceForStdBinaryOperation(op, left_v, right_v, ref run_v, opSymbol);
                    //no exception
                    if (left_v.type == QValue.Types.QVT_MATRIX  || left_v.type == QValue.Types.QVT_SCALAR ||
                        left_v.type == QValue.Types.QVT_COMPLEXMATRIX || left_v.type == QValue.Types.QVT_SCALAR    ||
                        left_v.type == QValue.Types.QVT_VOID)
                    {
                        if (right_v.type == QValue.Types.QVT_SCALAR || right_v.type == QValue.Types.QVT_SCALAR ||
                            right_v.type == QValue.Types.QVT_VOID)
                        {
                            stack.PushValue(run_v);
                            return;
                        }
                    }
                        
                    busy_exception_types = new[] {left_v.type, right_v.type};
                    break;
                }
                // Both operands are still popped to keep the stack balanced, but the result is
                // left Unspecified.
                case OperatorTypes.OP_LOG_OR:
                case OperatorTypes.OP_LOG_XOR:
                {
                    QValue right_v = stack.PopValue();
                    QValue left_v  = stack.PopValue();

                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    return;
                }
                case OperatorTypes.OP_COND_IF:
                {
                    // The ternary's entries were pushed as condition, true branch, false branch,
                    // so they come off in reverse.
                    var false_v = stack.PopValue();
                    var true_v  = stack.PopValue();
                    var cond_v  = stack.PopValue();

                    // The condition must be a scalar or void; any other condition reports all
                    // three kinds.
                    if (cond_v.type == QValue.Types.QVT_SCALAR || cond_v.type == QValue.Types.QVT_VOID)
                    {
                        if (true_v.type == false_v.type)
                        {
                            var A = TypeInfoFromValue(true_v);
                            var B = TypeInfoFromValue(false_v);

                            // Equal kinds are not enough: the two type infos must also pass the
                            // mild comparison. Only then does the true branch's type, with
                            // constness removed, become the result.
                            if (EqualTypesUnderMildComparison(A, B))
                            {
                                stack.PushValue(Unconst(true_v, true_v.type));
                            }
                            else
                            {
                                //if not compatible type branches -> unspecified, for the time being
                                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                            }
                        }
                        else
                        {
                            //if not compatible type branches -> unspecified, for the time being
                            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                        }
                        return;
                    }
                    else
                    {
                        // All three operand kinds are listed in the error.
                        busy_exception_types = new[] { cond_v.type, true_v.type, false_v.type };
                    }
                    
                    break;
                }
                case OperatorTypes.OP_NEGATE:
                {
                    var cond_v = stack.PopValue();

                    //allow only value types
                    if (cond_v.type != QValue.Types.QVT_SCALAR && cond_v.type != QValue.Types.QVT_MATRIX &&
                        cond_v.type != QValue.Types.QVT_SCALAR && cond_v.type != QValue.Types.QVT_COMPLEXMATRIX && 
                        cond_v.type != QValue.Types.QVT_MATRIX && cond_v.type != QValue.Types.QVT_VOID &&
                        cond_v.type != QValue.Types.QVT_COMPLEXSCALAR)
                    {
                        // Anything other than a real or complex scalar, a real or complex matrix,
                        // or a void value cannot be negated.
                        busy_exception_types = new[] { cond_v.type };
                    }
                    else
                    {
                        var condvalue_info = TypeInfoFromValue(cond_v);

                        // For a constant operand, Copy is called before the constant is replaced.
                        // An int constant 3 becomes the double -3.0 and a double is negated as a
                        // double. Any other value kind keeps its constant unchanged.
                        if (condvalue_info.constantValue != null)
                        {
                            condvalue_info = condvalue_info.Copy();
                            var newvalue = condvalue_info.constantValue.Value;

                            if (newvalue.value is int)
                                condvalue_info.constantValue = new QValue((double) -newvalue.ToInt());
                            else if (newvalue.value is double)
                                condvalue_info.constantValue = new QValue(-newvalue.ToDouble());

                            stack.PushValue(ValueFromTypeInfo(condvalue_info));
                        }
                        else
                        {
                            // A non-constant operand keeps its type, with constness removed.
                            stack.PushValue(Unconst(cond_v, cond_v.type));
                        }
                        return;
                    }

                    break;
                }
                case OperatorTypes.OP_TRANSPOSE:
                {
                    var cond_v = stack.PopValue();
                    // The result is computed before the check so that both accepting paths push
                    // the same unconst value.
                    var uncond_v = Unconst(cond_v, cond_v.type);

                    // An operand is rejected only when it is none of scalar, matrix, void or
                    // complex scalar and its type info spec is not void either.
                    if (cond_v.type != QValue.Types.QVT_SCALAR && cond_v.type != QValue.Types.QVT_MATRIX &&
                        cond_v.type != QValue.Types.QVT_VOID && cond_v.type != QValue.Types.QVT_COMPLEXSCALAR &&
                        ((QTypeInfo)cond_v.value).typeSpec != QValue.Types.QVT_VOID)
                    {
                        busy_exception_types = new[] { cond_v.type };
                    }
                    else
                    {
                        stack.PushValue(uncond_v);
                        return;
                    }
                    break;
                }
                case OperatorTypes.OP_DOTDOT:
                case OperatorTypes.OP_DOTDOTDOT:
                {
                    // Range operators pop the end first. For the three-operand form the step sits
                    // between the two ends on the stack.
                    var right_v   = stack.PopValue();
                    // The two-operand form uses a step of 1.0.
                    var betw_v    = op == OperatorTypes.OP_DOTDOTDOT ? stack.PopValue() : new QValue(1.0);
                    var left_v    = stack.PopValue();

                    QValue res_v;

                    // Both ends must plausibly be scalars; otherwise all three operand kinds are
                    // reported.
                    if (SpeculateScalar(left_v) && SpeculateScalar(right_v))
                    {

                        var left_ti   = TypeInfoFromValue(left_v);
                        var right_ti  = TypeInfoFromValue(right_v);
                        var betw_ti   = TypeInfoFromValue(betw_v);

                        // With constant ends, and for the three-operand form a constant step, the
                        // exact length and values are known.
                        if (left_ti.constantValue != null && right_ti.constantValue != null)
                        {
                            if (op == OperatorTypes.OP_DOTDOT || betw_ti.constantValue != null)
                            {
                                var start = left_ti.constantValue.Value.ToDouble();
                                var end   = right_ti.constantValue.Value.ToDouble();
                                var step  = op == OperatorTypes.OP_DOTDOTDOT ? betw_ti.constantValue.Value.ToDouble() : 1.0;
                                // The length is (end - start) / step + 1, truncated toward zero.
                                // For example, start 1, step 2, end 10 gives (int)(9 / 2 + 1) = 5,
                                // and the values are 1, 3, 5, 7, 9.
                                var len   = (int)((end - start) / step + 1);

                                // A descending range with a positive step is an error: start 5,
                                // end 1, step 1 gives length -3. A generic vector is still pushed
                                // so inference can continue.
                                if (len <= 0)
                                {
                                    LocalContext.RaiseError(opSymbol, "Invalid sequence (the length was determined to be zero or negative!");
                                    res_v = ValueFromTypeInfo(QTypeInfo.Vec);
                                }
                                else
                                {
                                    // The result is a real vector of known length whose elements
                                    // are stored as a partially constant 1 x len matrix.
                                    var info = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, len, QTypeInfo.Flags.None);

                                    // Above 64 elements, the size 1 x len is also attached
                                    // explicitly with both dimensions marked.
                                    if (len > 64)
                                    {
                                        TypeInference.AddSizeInformation(ref info, new[] {1,len}, new[] {true,true});
                                    }

                                    info.constantValue = new PartiallyConstantMatrix(Utils_II.Seq(len, start, step), new[] { 1, len });

                                    res_v = ValueFromTypeInfo(info);
                                }
                            }
                            else
                            {
                                // Without a constant step, only "vector" is known about the
                                // result.
                                res_v = ValueFromTypeInfo(QTypeInfo.Vec);
                            }
                        }
                        else
                        {
                            res_v      = ValueFromTypeInfo(QTypeInfo.Vec);
                        }

                        // A constant zero step is rejected whether or not the ends are constant.
                        // The check runs after the result is chosen, so a vector is still pushed.
                        if (betw_ti.constantValue != null)
                        {
                            if (betw_ti.constantValue.Value.ToDouble() == 0.0d)
                            {
                                LocalContext.RaiseError(opSymbol, "Sequences with zero step-size are not allowed!");
                            }
                        }
                    }
                    else
                    {
                        busy_exception_types = new[] { left_v.type, right_v.type, betw_v.type};
                        break;
                    }
                    stack.PushValue(res_v);
                    return;
                }
                case OperatorTypes.OP_SPREAD:
                {
                    // Spread turns one value into several stack entries, pushed as a variadic
                    // value.
                    var cond_v = stack.PopValue();
                    var t      = cond_v.type;

                    switch (t)
                    {
                        case QValue.Types.QVT_MULTIVAR_REF:
                        {
                            // A multi-variable reference pushes each of its references as a
                            // separate value.
                            var cond_multiref = (QMultiVarRef) cond_v.value;
                            stack.PushVariadicValue(cond_multiref.refs);
                            break;
                        }
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            var info   = TypeInfoFromValue(cond_v);

                            // Only vectors can be spread. A vector of known length n pushes n
                            // values of its element type, and an unknown length pushes a single
                            // element value. More than one dimension raises an error and pushes
                            // nothing.
                            if (info.max_dims > 1)
                            {
                                LocalContext.RaiseError(opSymbol, "The spread operator can only be applied to vectors!");
                            }
                            else
                            {
                                if (info.typeLength.HasValue)
                                {
                                    stack.PushVariadicValue(Enumerable.Range(0, info.typeLength.Value)
                                        .Select(x => ValueFromTypeInfo(info.GetElementType())).ToArray());
                                }
                                else
                                {
                                    stack.PushVariadicValue(new [] { ValueFromTypeInfo(info.GetElementType())});
                                }
                            }
                            
                            break;
                        default:
                            // Other kinds pass through unchanged as a single entry.
                            stack.Push(cond_v);
                            break;
                    }
                    return;
                }

                // Lazy expression markers take no operands and produce no value, so the stack is
                // left as it is.
                case OperatorTypes.OP_LAZYEXPR_START:
                {
                    return;
                }

                case OperatorTypes.OP_LAZYEXPR_END:
                {
                    return;
                }

                case OperatorTypes.OP_COMPAREEXCHANGE:
                {
                    // Compare and exchange pops three entries. The first popped is named left_v,
                    // the next right_v, and the third is the target, which is kept as a raw entry
                    // so IsValidLhs can test it while its type is read by evaluation.
                    QValue left_v  = stack.PopValue();
                    QValue right_v = stack.PopValue();
                    var sm         = stack.Pop<QValue>();

                    var rettype    = (QValue)TypeInfoFromValue(stack.Evaluate(sm)); //deref type information
                    var tmp_sm     = (QTypeInfo)Unconst(rettype, stack.Evaluate(sm).type);

                    // type information for operations
                    var right_vs   = (QTypeInfo)Unconst((QValue)TypeInfoFromValue(right_v), right_v.type);
                    var left_vs    = (QTypeInfo)Unconst((QValue)TypeInfoFromValue(left_v), left_v.type);

                    if (!IsValidLhs(sm))
                    {
                        LocalContext.RaiseError("Atomic compare and exchange `<-`: a valid LHS is expected (did you mean `<(-x)` ?)");
                    }

                    // Each pair is compared only when neither side is void, so an unknown operand
                    // never causes a mismatch. The pushed result is the target. If its type is
                    // void, right_v is pushed instead, or left_v if right_v is void too.
                    if ((tmp_sm.typeSpec != QValue.Types.QVT_VOID && right_vs.typeSpec != QValue.Types.QVT_VOID &&
                         !tmp_sm.Equals(right_vs)) ||
                        (right_vs.typeSpec != QValue.Types.QVT_VOID && left_vs.typeSpec != QValue.Types.QVT_VOID &&
                         !right_vs.Equals(left_vs)) ||
                        (tmp_sm.typeSpec != QValue.Types.QVT_VOID && left_vs.typeSpec != QValue.Types.QVT_VOID &&
                         !tmp_sm.Equals(left_vs)))
                    {
                        LocalContext.RaiseError("Atomic compare and exchange `<-`: all operands should be the same type (got {0}, {1}, {2})!",
                            tmp_sm, right_vs, left_vs);
                    }

                    //special case in which LHS is a QValue with type Unspecified
                    stack.PushValue(tmp_sm.typeSpec == QValue.Types.QVT_VOID ?
                        (right_vs.typeSpec == QValue.Types.QVT_VOID ? left_v : right_v) : sm);
                    return;
                }
                case OperatorTypes.OP_EXCHANGE:
                {
                    QValue right_v = stack.PopValue();
                    // Plain exchange follows the same pattern with one value and the target.
                    var sm         = stack.Pop<QValue>();

                    var rettype    = (QValue)TypeInfoFromValue(stack.Evaluate(sm));
                    var tmp_sm     = (QTypeInfo)Unconst(rettype, stack.Evaluate(sm).type);
                    var right_vs   = (QTypeInfo)Unconst((QValue)TypeInfoFromValue(right_v), right_v.type);

                    if (!IsValidLhs(sm))
                    {
                        LocalContext.RaiseError("Atomic exchange `<-`: a valid LHS is expected (did you mean `<(-x)` ?)");
                    }

                    // The mismatch check is skipped if either side is void.
                    if (tmp_sm.typeSpec != QValue.Types.QVT_VOID &&
                        right_vs.typeSpec != QValue.Types.QVT_VOID &&
                        !tmp_sm.Equals(right_vs))
                    {
                        LocalContext.RaiseError("Atomic exchange `<-`: all operands should be the same type (got `{0}`, `{1}`)!",
                            tmp_sm, right_vs);
                    }

                    // A void target type yields the value's type instead of the target.
                    stack.PushValue(tmp_sm.typeSpec == QValue.Types.QVT_VOID ? right_v : sm);
                    return;
                }

                default:
                {
                    break;
                }
            }

            // This point is reached from handlers that broke out of the switch and from operators
            // without a case.
            if (busy_exception_types == null)
            {
                LocalContext.RaiseError(opSymbol, "The operator {0} is currently not implemented!",
                    op.GetDescription());
            }
            else
            {
                // Joins the rejected kinds with ", " for the message, in the order the handler
                // listed them.
                var bop = new StringBuilder();
                foreach(var bus in busy_exception_types)
                {
                    if(bop.Length > 0)
                    {
                        bop.Append(", ");
                    }
                    bop.Append(bus.GetDescription());
                }

                LocalContext.RaiseError(opSymbol, "The operator {0} is not implemented for variables of the type ({1})!",
                    op.GetDescription(), bop.ToString());
            }

            // The placeholder result keeps the stack depth consistent after an error, so inference
            // of the surrounding expression can continue.
            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
        }

        /// <summary>
        /// Shared rule for element-wise binary operators. The result kind comes from
        /// infer_std_binary_byte, indexed by the two operand kinds, and each case then fills in the
        /// type info. c is passed by ref and is replaced whole in most cases. The division family
        /// finally clears NoLocalVar on whatever result was chosen.
        /// </summary>
        void TypeInferenceForStdBinaryOperation(OperatorTypes op, QValue a, QValue b, ref QValue c, Symbol opSymbol)
        {
            c.type = infer_std_binary_byte[(int)a.type, (int)b.type];

            switch (c.type)
            {
                // A void entry in the table yields an Unspecified result.
                case QValue.Types.QVT_VOID:
                    c = ValueFromTypeInfo(QTypeInfo.Unspecified);
                    break;
                case QValue.Types.QVT_SCALAR:
                {
                    // A scalar result keeps only the flags both operands share. Power operators
                    // clear all flags instead.
                    var A = TypeInfoFromValue(a);
                    var B = TypeInfoFromValue(b);
                    var flg = A.flags & B.flags;

                    c.value = new QTypeInfo(c.type)
                    {
                        flags = op == OperatorTypes.OP_POW || op == OperatorTypes.OP_PW_POW || op == OperatorTypes.OP_POW_ASSIGN
                            ? QTypeInfo.Flags.None
                            : flg
                    };

                    break;
                }
                {
                    if (op == OperatorTypes.OP_ADD || op == OperatorTypes.OP_SUB)
                    {
                        c = ValueFromTypeInfo(QTypeInfo.Scalar);
                    }
                    c.value = new QTypeInfo(c.type);
                    break;
                }
                // Matrix results check the shapes of two non-scalar operands. Differing dimension
                // counts, or differing size flags for multi-dimensional operands, only give a
                // warning. Two known but different lengths are an error.
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    var A = TypeInfoFromValue(a);
                    var B = TypeInfoFromValue(b);

                    if (!IsScalar(a) && !IsScalar(b))
                    {
                        if (A.max_dims != B.max_dims)
                        {
                            ShowWarning(linenumber, opSymbol, false, WarningTypes.PotentialTypeMismatch,
                                "Types `{0}` - `{1}` may not match for binary operation `{2}`!",
                                a.value, b.value, op.ToCustomString());
                        }
                        else if (A.max_dims > 1 && A.sizeFlags != B.sizeFlags)
                        {
                            ShowWarning(linenumber, opSymbol, false, WarningTypes.PotentialTypeMismatch,
                                "Types `{0}` - `{1}` match for binary operation `{2}`, but the dimensions {3}-{4} differ!",
                                a.value, b.value, op.ToCustomString(),
                                A.sizeFlags, B.sizeFlags);
                        }
                        else if (A.typeLength.HasValue && B.typeLength.HasValue &&
                            A.typeLength.Value != B.typeLength.Value)
                        {
                            LocalContext.RaiseError(opSymbol, "Types `{0}` - `{1}` may not match for binary operation `{2}`!",
                                a.value, b.value, op.ToCustomString());
                        }
                        // The result copies the operand with more dimensions (the right one on a
                        // tie) without constness. Its size field flags are reset. A vector result
                        // takes the left length if known, else the right; for example, null and 4
                        // give 4.
                        c = Unconst(A.max_dims <= B.max_dims ? b : a, c.type);
                        var ctypeinfo         = ((QTypeInfo)c.value);
                        ctypeinfo.sizeFieldFlags = QTypeInfo.SizeFieldFlags.Unspecified;
                        ctypeinfo.typeLength  = ctypeinfo.max_dims == 1 ? (A.typeLength ?? B.typeLength) : null;

                        // A known length pins the result to one dimension.
                        if (ctypeinfo.typeLength != null)
                        {
                            ctypeinfo.max_dims = 1;
                        }
                    }
                    else //scalar promotion
                    {
                        // With a scalar operand, the other operand's type is the result, so a
                        // scalar plus a matrix gives the matrix type.
                        c = Unconst(IsScalar(a) ? b : a, c.type);
                    }

                    // NoLocalVar survives only if both operands had it: it is cleared first, then
                    // set from their intersection.
                    TypeInfoFromValue(c).flags &= ~QTypeInfo.Flags.NoLocalVar;
                    TypeInfoFromValue(c).flags |= ((A.flags & B.flags) & QTypeInfo.Flags.NoLocalVar);
                    break;
                }

                // Adding or subtracting enum values gives a scalar. Other operators leave c with
                // only the table's kind.
                case QValue.Types.QVT_ENUMVALUE:
                    if (op == OperatorTypes.OP_ADD || op == OperatorTypes.OP_SUB)
                    {
                        c = ValueFromTypeInfo(QTypeInfo.Scalar);
                    }
                    break;

                // A multi-variable reference cannot take part in a binary operation, so the result
                // is Unspecified.
                case QValue.Types.QVT_MULTIVAR_REF:
                {
                    LocalContext.RaiseError(opSymbol, "Operation `{0}` cannot be applied to a multi-variable reference!",
                        op.ToCustomString());

                    c = ValueFromTypeInfo(QTypeInfo.Unspecified);
                    break;
                }
                case QValue.Types.QVT_COMPLEXSCALAR:
                {
                    // A comparison is detected by wrapping op in an operator Symbol. Any
                    // comparison where either operand is of this kind, or is void with pointer
                    // info, yields Int.
                    var A = TypeInfoFromValue(a);
                    var B = TypeInfoFromValue(b);

                    //warnings for pointer comparision
                    if ((a.type == QValue.Types.QVT_COMPLEXSCALAR || b.type == QValue.Types.QVT_COMPLEXSCALAR ||
                         (a.type == QValue.Types.QVT_VOID && A.IsPointer) ||
                         (b.type == QValue.Types.QVT_VOID && B.IsPointer)) && new Symbol(Quasar.Compiler.Expressions.SymbolTypes.Operator, op).IsComparisonOperator())
                    {
                        c = ValueFromTypeInfo(QTypeInfo.Int);
                    }
                    //strong type checks for pointers with assumed cast safety

                    else if ((a.type == QValue.Types.QVT_VOID && b.type == QValue.Types.QVT_VOID) ||
                             (a.type == QValue.Types.QVT_COMPLEXSCALAR && b.type == QValue.Types.QVT_COMPLEXSCALAR))
                    {
                        // When both operands have the same kind, their type infos must be equal; a
                        // difference warns and leaves the result Unspecified.
                        if (!A.Equals(B))
                        {
                            ShowWarning(linenumber, opSymbol, false, WarningTypes.PotentialTypeMismatch, 
                                "Types `{0}` - `{1}` may not match for binary operation `{2}`!",
                                a.value, b.value, op.ToCustomString());

                            c = ValueFromTypeInfo(QTypeInfo.Unspecified);
                        }
                        else
                        {
                            c = Unconst(a, a.type);
                        }
                    }
                    else if (a.type == QValue.Types.QVT_VOID || a.type == QValue.Types.QVT_COMPLEXSCALAR)
                    {
                        c = Unconst(a, a.type);
                    }
                    else
                    {
                        c = Unconst(b, b.type);
                    }
                    break;
                }
                // Remaining kinds get a bare type info for the table's kind.
                default:
                    c.value = new QTypeInfo(c.type);
                    break;
            }

            // Division results, including element-wise and compound-assignment forms, never carry
            // NoLocalVar. The null check covers results that have no type info.
            if (op == OperatorTypes.OP_DIVIDE || op == OperatorTypes.OP_DIVIDE_ASSIGN ||
                op == OperatorTypes.OP_PW_DIVIDE || op == OperatorTypes.OP_PW_DIVIDE_ASSIGN)
            {
                if (c.value != null)
                {
                    ((QTypeInfo)c.value).flags &= ~QTypeInfo.Flags.NoLocalVar;
                }
            }
        }
    }
}
