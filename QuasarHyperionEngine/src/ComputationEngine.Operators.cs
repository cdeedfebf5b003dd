/*
 * Executes one compiled operator against the engine's evaluation stack. Operands are popped, their
 * value types are mapped through binary_op_lut to a case number, and small scalar, complex,
 * string, matrix, cell and object combinations are computed directly on the CPU. Anything too
 * large, tied to queued work, or of an unhandled pairing goes to the reduction engine rre through
 * ApplyOperator. When rre accepts, it places its own result and Process returns at once; otherwise
 * the NotImplementedException built by OperatorNotImplemented is thrown. CPU results are wrapped
 * as QValues (matrices through CreateMatrix), the operands are disposed and the result is pushed;
 * for two-operand operators the right operand is popped first, so b is the left-hand side and a
 * the right-hand side.
 */
#define HYPERION_LOG

using System;
using System.Text;
using Complex = Quasar.Computations.Math.Complex;
using Matrix = Quasar.Computations.Math.Matrix;
using Math2 = Quasar.Computations.Math.Math2;
using OperatorTypes = Quasar.Compiler.OperatorTypes;

using Quasar.HyperionEngine.DataStructures;
using Quasar.Computations;

namespace Quasar.HyperionEngine
{
    // hybrid CPU/GPU Computation Engine
    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable {
        /// <summary>
        /// Dispatches on op: first the table of standard binary operators, then in turn multiply,
        /// divide, power, compound assignment, negate, invert, ranges, the conditional, min, max
        /// and xor. An op matching none of these throws OperatorNotImplemented(op) with no type
        /// names. Each CPU branch pushes its computed result itself, while reduction-engine
        /// branches return after rre has handled the stack.
        /// </summary>
        public void Process(OperatorTypes op) {

    #region Standard binary operators
            // is_std_binary_operator is indexed by the operator's integer value. Any op it marks
            // is handled in this block, so a later else-if for the same op, such as OP_LOG_XOR, is
            // reached only when the table does not mark it.
            if (is_std_binary_operator[(int)op]) {
                // a, the right operand, is popped with Pop rather than PopValue so that a lazy
                // expression stays unevaluated until the short-circuit check below; b, the left
                // operand, is taken as a value straight away.
                QValue a = stack.Pop(), b = stack.PopValue(), c = new QValue();
                if (a.type == QValue.Types.QVT_LAZYEXPRESSION) {
                    if (op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR) {
                        if (b.type == QValue.Types.QVT_SCALAR) {
                            // Short-circuit for logical AND and OR: when a scalar left operand
                            // already decides the result, the lazy right operand is never
                            // evaluated. For example b = 0 with OP_LOG_AND pushes 0.0, and b = 3
                            // with OP_LOG_OR pushes 1.0 because Convert.ToBoolean treats any
                            // nonzero double as true; b = 1 with AND or b = 0 with OR falls
                            // through to full evaluation.
                            if (Convert.ToBoolean(b.value) == (op == OperatorTypes.OP_LOG_OR)) {
                                c.type = QValue.Types.QVT_SCALAR;
                                c.value = (op == OperatorTypes.OP_LOG_OR) ? 1.0 : 0.0;
                                stack.Push(c);
                                b.Dispose(); a.Dispose();
                                return;
                            }
                        }
                    }
                }

                // From here on a holds an evaluated value whether or not it was lazy, so the type
                // lookup below sees a concrete type.
                a = stack.Evaluate(a);

                // threshold caps the element count for the CPU matrix paths; a matrix with more
                // elements than this is sent to the reduction engine through default.
                int threshold = VECX_THRESHOLD;
                // If either operand is pinnable and the global scheduling queue reports
                // dependencies on it, threshold drops to 0, so every matrix with at least one
                // element skips the CPU path. A matrix with numel 0 still passes the numel >
                // threshold test and is computed on the CPU.
                if (globalSchedulingQueue != null) {
                    IPinnable pinned1 = b.value as IPinnable, pinned2 = a.value as IPinnable;
                    if ((pinned1 != null && globalSchedulingQueue.HasDependencies(pinned1)) ||
                        (pinned2 != null && globalSchedulingQueue.HasDependencies(pinned2)))
                        threshold = 0; // Use Hyperion for everything but scalar operations
                }

                // binary_op_lut is indexed [left type, right type] and yields a case number; where
                // a case carries a comment naming the pairing, the left operand is listed first.
                switch (binary_op_lut[(int)b.type, (int)a.type]) {
                    case 1: { // double, double
                        // Comparisons and logical operators on two scalars produce 1.0 or 0.0.
                        // Division follows IEEE rules, so 1 / 0 yields infinity and 0 / 0 yields
                        // NaN rather than throwing.
                        double val1 = (double)b.value, val2 = (double)a.value;
                        c.type = QValue.Types.QVT_SCALAR;
                        switch (op) {
                            case OperatorTypes.OP_ADD: c.value = val1 + val2; break;
                            case OperatorTypes.OP_SUB: c.value = val1 - val2; break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = val1 * val2; break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = val1 / val2; break;
                            case OperatorTypes.OP_PW_POW: c.value = Math.Pow(val1, val2); break;
                            case OperatorTypes.OP_LESS: c.value = (val1 < val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_LESSOREQ: c.value = (val1 <= val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_GREATER: c.value = (val1 > val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_GREATEROREQ: c.value = (val1 >= val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_EQUAL: c.value = (val1 == val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_NOTEQUAL: c.value = (val1 != val2) ? 1.0 : 0.0; break;
                            // The non-short-circuit & | ^ are used since both values are already
                            // computed; Convert.ToBoolean maps 0.0 to false and any other value,
                            // including NaN, to true.
                            case OperatorTypes.OP_LOG_AND: c.value = (Convert.ToBoolean(val1) & Convert.ToBoolean(val2)) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_LOG_OR: c.value = (Convert.ToBoolean(val1) | Convert.ToBoolean(val2)) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_LOG_XOR: c.value = (Convert.ToBoolean(val1) ^ Convert.ToBoolean(val2)) ? 1.0 : 0.0; break;
                            // Compound assignments and any other op not listed are rejected for
                            // two scalars.
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        } break;
                    }

                    case 2: { // matrix, double
                        HyMatrix val1 = (HyMatrix)b.value;
                        // Large matrices, or ones for which IsManagedTransferNeeded is true, are
                        // left to the reduction engine in default instead of being computed
                        // through the managed Matrix operators.
                        if (val1.numel > threshold || IsManagedTransferNeeded(val1)) goto default;
                        double val2 = (double)a.value;
                        c.type = QValue.Types.QVT_MATRIX;
                        switch (op) {
                            #region binary-standard
                            // Each result is computed with the Matrix operator on the cast
                            // HyMatrix and then wrapped by CreateMatrix, so c.value holds what
                            // CreateMatrix returns.
                            case OperatorTypes.OP_ADD: c.value = CreateMatrix((Matrix)val1 + val2); break;
                            case OperatorTypes.OP_SUB: c.value = CreateMatrix((Matrix)val1 - val2); break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = CreateMatrix((Matrix)val1 * val2); break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = CreateMatrix((Matrix)val1 / val2); break;
                            case OperatorTypes.OP_PW_POW: c.value = CreateMatrix((Matrix)val1 ^ val2); break;
                            #endregion
                            #region binary-inplace
                            // The compound-assignment forms call the matching inplace_ method on
                            // the left matrix and wrap what it returns. OP_MULTIPLY_ASSIGN and
                            // OP_DIVIDE_ASSIGN share the pointwise forms, since with a scalar
                            // right operand matrix and pointwise scaling give the same result.
                            case OperatorTypes.OP_ADD_ASSIGN: c.value = CreateMatrix(val1.inplace_Add(val2)); break;
                            case OperatorTypes.OP_SUB_ASSIGN: c.value = CreateMatrix(val1.inplace_Subtract(val2)); break;
                            case OperatorTypes.OP_MULTIPLY_ASSIGN:
                            case OperatorTypes.OP_PW_MULTIPLY_ASSIGN: c.value = CreateMatrix(val1.inplace_Multiply(val2)); break;
                            case OperatorTypes.OP_DIVIDE_ASSIGN:
                            case OperatorTypes.OP_PW_DIVIDE_ASSIGN: c.value = CreateMatrix(val1.inplace_Divide(val2)); break;
                            case OperatorTypes.OP_PW_POW_ASSIGN: c.value = CreateMatrix(val1.inplace_PointwisePow(val2)); break;
                            #endregion
                            #region comparison
                            case OperatorTypes.OP_LESS: c.value = CreateMatrix(((Matrix)val1 < val2)); break;
                            case OperatorTypes.OP_LESSOREQ: c.value = CreateMatrix(((Matrix)val1 <= val2)); break;
                            case OperatorTypes.OP_GREATER: c.value = CreateMatrix(((Matrix)val1 > val2)); break;
                            case OperatorTypes.OP_GREATEROREQ: c.value = CreateMatrix(((Matrix)val1 >= val2)); break;
                            case OperatorTypes.OP_EQUAL: c.value = CreateMatrix(Matrix.Eq((Matrix)val1, val2)); break;
                            case OperatorTypes.OP_NOTEQUAL: c.value = CreateMatrix(Matrix.Neq((Matrix)val1, val2)); break;
                            // The scalar is placed on the left of & and |; both are commutative,
                            // so the result matches left AND right and left OR right.
                            case OperatorTypes.OP_LOG_AND: c.value = CreateMatrix(val2 & (Matrix)val1); break;
                            case OperatorTypes.OP_LOG_OR: c.value = CreateMatrix(val2 | (Matrix)val1); break;
                            #endregion
                        } break;
                    }

                    case 3: { // double, matrix
                        double val1 = (double)b.value;
                        HyMatrix val2 = (HyMatrix)a.value;
                        // Same size and transfer test as the matrix-scalar case, applied to the
                        // right-hand matrix.
                        if (val2.numel > threshold || IsManagedTransferNeeded(val2)) goto default;
                        c.type = QValue.Types.QVT_MATRIX;
                        switch (op) {
                            #region binary-standard
                            case OperatorTypes.OP_ADD: c.value = CreateMatrix((Matrix)val2 + val1); break;
                            // Subtraction, division and power do not commute, so here the scalar
                            // stays on the left: 2 - [1 5] gives [1 -3]. Addition and
                            // multiplication put the matrix first, which gives the same values.
                            case OperatorTypes.OP_SUB: c.value = CreateMatrix(val1 - (Matrix)val2); break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = CreateMatrix((Matrix)val2 * val1); break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = CreateMatrix(val1 / (Matrix)val2); break;
                            case OperatorTypes.OP_PW_POW: c.value = CreateMatrix(val1 ^ (Matrix)val2); break;
                            #endregion
                            #region binary-comparison
                            case OperatorTypes.OP_LESS: c.value = CreateMatrix((val1 < (Matrix)val2)); break;
                            case OperatorTypes.OP_LESSOREQ: c.value = CreateMatrix((val1 <= (Matrix)val2)); break;
                            case OperatorTypes.OP_GREATER: c.value = CreateMatrix((val1 > (Matrix)val2)); break;
                            case OperatorTypes.OP_GREATEROREQ: c.value = CreateMatrix((val1 >= (Matrix)val2)); break;
                            case OperatorTypes.OP_EQUAL: c.value = CreateMatrix(Matrix.Eq(val1, (Matrix)val2)); break;
                            case OperatorTypes.OP_NOTEQUAL: c.value = CreateMatrix(Matrix.Neq(val1, (Matrix)val2)); break;
                            case OperatorTypes.OP_LOG_AND: c.value = CreateMatrix(val1 & (Matrix)val2); break;
                            case OperatorTypes.OP_LOG_OR: c.value = CreateMatrix(val1 | (Matrix)val2); break;
                            #endregion
                        } break;
                    }

                    case 4: { // matrix, matrix
                        HyMatrix val1 = (HyMatrix)b.value;
                        HyMatrix val2 = (HyMatrix)a.value;
                        // Both matrices must fit under threshold and need no managed transfer; if
                        // either fails, the whole operation goes to default.
                        if (val1.numel > threshold || val2.numel > threshold || IsManagedTransferNeeded(val1) || IsManagedTransferNeeded(val2))
                            goto default;
                        c.type = QValue.Types.QVT_MATRIX;
                        switch (op) {
                            #region binary-standard
                            case OperatorTypes.OP_ADD: c.value = CreateMatrix((Matrix)val1 + (Matrix)val2); break;
                            case OperatorTypes.OP_SUB: c.value = CreateMatrix((Matrix)val1 - (Matrix)val2); break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = CreateMatrix((Matrix)val1 * (Matrix)val2); break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = CreateMatrix((Matrix)val1 / (Matrix)val2); break;
                            case OperatorTypes.OP_PW_POW: c.value = CreateMatrix((Matrix)val1 ^ (Matrix)val2); break;
                            #endregion
                            #region binary-inplace
                            case OperatorTypes.OP_ADD_ASSIGN: c.value = CreateMatrix(val1.inplace_Add((Matrix)val2)); break;
                            case OperatorTypes.OP_SUB_ASSIGN: c.value = CreateMatrix(val1.inplace_Subtract((Matrix)val2)); break;
                            case OperatorTypes.OP_PW_MULTIPLY_ASSIGN: c.value = CreateMatrix(val1.inplace_Multiply((Matrix)val2)); break;
                            case OperatorTypes.OP_PW_DIVIDE_ASSIGN: c.value = CreateMatrix(val1.inplace_Divide((Matrix)val2)); break;
                            case OperatorTypes.OP_PW_POW_ASSIGN: c.value = CreateMatrix(val1.inplace_PointwisePow((Matrix)val2)); break;
                            #endregion
                            #region binary-comparison
                            case OperatorTypes.OP_LESS: c.value = CreateMatrix(((Matrix)val1 < (Matrix)val2)); break;
                            case OperatorTypes.OP_LESSOREQ: c.value = CreateMatrix(((Matrix)val1 <= (Matrix)val2)); break;
                            case OperatorTypes.OP_GREATER: c.value = CreateMatrix(((Matrix)val1 > (Matrix)val2)); break;
                            case OperatorTypes.OP_GREATEROREQ: c.value = CreateMatrix(((Matrix)val1 >= (Matrix)val2)); break;
                            case OperatorTypes.OP_EQUAL: c.value = CreateMatrix(Matrix.Eq((Matrix)val1, (Matrix)val2)); break;
                            case OperatorTypes.OP_NOTEQUAL: c.value = CreateMatrix(Matrix.Neq((Matrix)val1, (Matrix)val2)); break;
                            case OperatorTypes.OP_LOG_AND: c.value = CreateMatrix((Matrix)val1 & (Matrix)val2); break;
                            case OperatorTypes.OP_LOG_OR: c.value = CreateMatrix((Matrix)val1 | (Matrix)val2); break;
                            #endregion
                        }
                        break;
                    }

                    case 5: { // complex, complex
                        Complex val1 = (Complex)b.value, val2 = (Complex)a.value;
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        switch (op) {
                            case OperatorTypes.OP_ADD: c.value = val1 + val2; break;
                            case OperatorTypes.OP_SUB: c.value = val1 - val2; break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = val1 * val2; break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = val1 / val2; break;
                            case OperatorTypes.OP_PW_POW: c.value = Math2.Pow(val1, val2); break;
                            // Equality tests switch c.type back to a real scalar so they yield 1.0
                            // or 0.0 rather than a complex value.
                            case OperatorTypes.OP_EQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val1 == val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_NOTEQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val1 != val2) ? 1.0 : 0.0; break;
                            // Ordering comparisons, logical operators and compound assignments are
                            // not defined for two complex values and throw.
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        }
                        break;
                    }

                    case 9: { // complex, double
                        Complex val1 = (Complex)b.value; double val2 = (double)a.value;
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        switch (op) {
                            case OperatorTypes.OP_ADD: c.value = val1 + val2; break;
                            case OperatorTypes.OP_SUB: c.value = val1 - val2; break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = val1 * val2; break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = val1 / val2; break;
                            // The real exponent is promoted with new Complex(val2) so the
                            // complex-complex Math2.Pow is used.
                            case OperatorTypes.OP_PW_POW: c.value = Math2.Pow(val1, new Complex(val2)); break;
                            case OperatorTypes.OP_EQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val1 == val2) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_NOTEQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val1 != val2) ? 1.0 : 0.0; break;
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        }
                        break;
                    }

                    case 10: { // double, complex
                        double val1 = (double)b.value; Complex val2 = (Complex)a.value;
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        switch (op) {
                            // Addition and multiplication commute, so the complex operand is
                            // written first; subtraction and division keep the real value on the
                            // left, for example 1 - (2+i) = -1-i.
                            case OperatorTypes.OP_ADD: c.value = val2 + val1; break;
                            case OperatorTypes.OP_SUB: c.value = val1 - val2; break;
                            case OperatorTypes.OP_PW_MULTIPLY: c.value = val2 * val1; break;
                            case OperatorTypes.OP_PW_DIVIDE: c.value = val1 / val2; break;
                            case OperatorTypes.OP_PW_POW: c.value = Math2.Pow(new Complex(val1), val2); break;
                            case OperatorTypes.OP_EQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val2 == val1) ? 1.0 : 0.0; break;
                            case OperatorTypes.OP_NOTEQUAL: c.type = QValue.Types.QVT_SCALAR; c.value = (val2 != val1) ? 1.0 : 0.0; break;
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        }
                        break;
                    }

                    case 15: {
                        // The right operand is pushed back, passed through the one-argument
                        // function complex and replaced by its result. It is then not looked up in
                        // binary_op_lut again: default offers the converted pair to the reduction
                        // engine or applies its fallback rules.
                        stack.Push(a);
                        stack.FunctionCall("complex", 1); a = stack.Pop();
                        goto default;
                    }

                    case 16: {
                        // Same conversion as the case above, applied to the left operand instead.
                        stack.Push(b);
                        stack.FunctionCall("complex", 1); b = stack.Pop();
                        goto default;
                    }

                    case 17: {
                        // Both operand values are HyMatrix here; they are cast to Matrix and
                        // handed with op to CoreLibrary.RecursiveCellMatrixOperation, whose
                        // returned QValue becomes the result as is.
                        c = CoreLibrary.RecursiveCellMatrixOperation((Matrix)(HyMatrix)b.value, (Matrix)(HyMatrix)a.value, op);
                        break;
                    }

                    case 18: { // string, string
                        string val1 = (string)b.value, val2 = (string)a.value;
                        c.type = QValue.Types.QVT_STRING;
                        switch (op) {
                            case OperatorTypes.OP_ADD: c.value = val1 + val2; break;
                            // Equality replaces c with a QValue built from a bool, so the result
                            // type comes from that constructor rather than the QVT_STRING set
                            // above; string.Equals compares ordinally and is case-sensitive.
                            case OperatorTypes.OP_EQUAL: c = new QValue(val1.Equals(val2)); break;
                            case OperatorTypes.OP_NOTEQUAL: c = new QValue(!val1.Equals(val2)); break;
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        } break;
                    }

                    case 19: {
                        // The left operand is passed as a whole QValue and only the right one is
                        // unwrapped as a matrix; the next case mirrors this with the sides
                        // swapped.
                        c = CoreLibrary.RecursiveCellMatrixOperation(b, (Matrix)(HyMatrix)a.value, op);
                        break;
                    }

                    case 20: {
                        c = CoreLibrary.RecursiveCellMatrixOperation((Matrix)(HyMatrix)b.value, a, op);
                        break;
                    }

                    case 21: { // object, object
                        switch (op) {
                            // Equality for this pairing is by reference: two distinct objects with
                            // identical contents compare unequal.
                            case OperatorTypes.OP_EQUAL: c = new QValue(object.ReferenceEquals(b.value, a.value)); break;
                            case OperatorTypes.OP_NOTEQUAL: c = new QValue(!object.ReferenceEquals(b.value, a.value)); break;
                            default:
                                // Other operators are applied by
                                // CoreLibrary.RecursiveObjectOperation, with the QObject or
                                // QTypedObject overload chosen by the left operand's type and the
                                // right value cast to the same kind.
                                if (b.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                                    c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QObject)b.value, (QObject)a.value, op);
                                } else if (b.type == QValue.Types.QVT_TYPEDOBJECT) {
                                    c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QTypedObject)b.value,
                                    (QTypedObject)a.value, op);
                                } else {
                                    // A left operand that is neither an untyped nor a typed object
                                    // has no rule here and throws.
                                    throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                                } break;
                        } break;
                    }

                    case 22: {
                        switch (op) {
                            // Only equality is defined for this pairing, and it uses
                            // object.Equals, so types that override Equals compare by content and
                            // two nulls compare equal.
                            case OperatorTypes.OP_EQUAL: c = new QValue(object.Equals(b.value, a.value)); break;
                            case OperatorTypes.OP_NOTEQUAL: c = new QValue(!object.Equals(b.value, a.value)); break;
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        } break;
                    }

                    case 23: {
                        // The left operand is passed whole; the overload is picked by whether the
                        // right operand is an untyped object, and any other right type is cast to
                        // QTypedObject.
                        if (a.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QObject)a.value, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QTypedObject)a.value, op);
                        }
                        break;
                    }

                    case 24: {
                        // Mirror of the case above: the left operand is unwrapped as QObject or
                        // QTypedObject and the right operand is passed whole.
                        if (b.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QObject)b.value, a, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QTypedObject)b.value, a, op);
                        }
                        break;
                    }

                    default: {
                        // Default handles every pairing not computed above, including large or
                        // queue-bound matrices sent here by goto. When rre accepts, it has already
                        // placed its result on the stack, so b and a are neither disposed nor
                        // pushed here, and the operation is recorded with LogReductionOp.
                        if (rre.ApplyOperator(op, new QValue[] { b, a })) {
                            LogReductionOp(op, new QValue[] { b, a });
                            return; // All variables are already on the stack, return
                        }

                        switch (op) {
                            // If the reduction engine declines, equality between two matrices
                            // throws, while any other pairing reaching this point counts as
                            // unequal: OP_EQUAL gives false and OP_NOTEQUAL gives true without
                            // inspecting the values.
                            case OperatorTypes.OP_EQUAL:
                                if (b.type == QValue.Types.QVT_MATRIX && a.type == QValue.Types.QVT_MATRIX)
                                    throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                                else {
                                    c = new QValue(false);
                                    break;
                                }
                            case OperatorTypes.OP_NOTEQUAL:
                                if (b.type == QValue.Types.QVT_MATRIX && a.type == QValue.Types.QVT_MATRIX)
                                    throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                                else {
                                    c = new QValue(true);
                                    break;
                                }
                            // Any other operator on a pairing the reduction engine declined is
                            // reported with both type names.
                            default: throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                        } break;
                    }
                }
                // Operands are disposed only on paths that computed c in this method; the
                // reduction-engine paths returned earlier without touching them.
                b.Dispose(); a.Dispose();
                stack.Push(c);
            }

    #endregion

    #region Standard non-binary operators.
            else if (op == OperatorTypes.OP_MULTIPLY) {
                // Unlike the standard binary block, both operands are popped with PopValue, so
                // there is no lazy short-circuit and no scheduling-queue lowering of the
                // threshold.
                QValue a = stack.PopValue(), b = stack.PopValue(), c = new QValue();

                switch (binary_op_lut[(int)b.type, (int)a.type]) {
                    case 1: { // (int)double * (int)double -> (int)double
                        c.type = QValue.Types.QVT_SCALAR;
                        c.value = (double)b.value * (double)a.value;
                        break;
                    }
                    case 2: {
                        HyMatrix m1 = (HyMatrix)b.value;
                        // Scalar-times-matrix compares against VECX_THRESHOLD itself rather than
                        // threshold, so the limit is not lowered when there is pending queued
                        // work.
                        if (m1.numel > VECX_THRESHOLD || IsManagedTransferNeeded(m1)) goto default;
                        double val2 = (double)a.value;
                        c.type = QValue.Types.QVT_MATRIX;
                        c.value = CreateMatrix((Matrix)m1 * val2);
                        break;
                    }

                    case 3: {
                        double val1 = (double)b.value;
                        HyMatrix m2 = (HyMatrix)a.value;
                        // Scalar times matrix is computed as matrix times scalar, since the
                        // product commutes.
                        if (m2.numel > VECX_THRESHOLD || IsManagedTransferNeeded(m2)) goto default;
                        c.type = QValue.Types.QVT_MATRIX;
                        c.value = CreateMatrix((Matrix)m2 * val1);
                        break;
                    }

                    case 4: {
                        HyMatrix val1 = (HyMatrix)b.value;
                        HyMatrix val2 = (HyMatrix)a.value;
                        // Dividing the left side by val1.dim2 gives the multiply-add count when
                        // val2 has that many rows: for a 4×3 by 3×5 product, 12 × 15 = 180 is
                        // compared with VECX_THRESHOLD × 3, which is 60 operations (4·3·5) against
                        // VECX_THRESHOLD. Above that, or when a managed transfer is needed, the
                        // product is left to the reduction engine.
                        if (val1.numel * val2.numel > VECX_THRESHOLD * val1.dim2 || IsManagedTransferNeeded(val1) || IsManagedTransferNeeded(val2))
                            goto default;
                        // Matrix.multiply returns a QValue; only a matrix result is rewrapped
                        // through CreateMatrix, and any other result type is pushed as returned.
                        c = Matrix.multiply((Matrix)val1, (Matrix)val2);
                        if (c.type == QValue.Types.QVT_MATRIX) c.value = CreateMatrix((Matrix)c.value);
                        break;
                    }

                    case 5: { // (int)complex * (int)complex -> (int)complex
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        c.value = (Complex)b.value * (Complex)a.value;
                        break;
                    }

                    case 9: {
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        c.value = (Complex)b.value * (double)a.value;
                        break;
                    }

                    case 10: {
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        // Real times complex is written complex first because multiplication
                        // commutes.
                        c.value = (Complex)a.value * (double)b.value;
                        break;
                    }

                    case 15: {
                        // As in the binary block, the converted operand is not dispatched again;
                        // default offers it to the reduction engine or throws.
                        stack.Push(a);
                        stack.FunctionCall("complex", 1); a = stack.Pop();
                        goto default; // redo
                    }

                    case 16: {
                        stack.Push(b);
                        stack.FunctionCall("complex", 1); b = stack.Pop();
                        goto default; // redo
                    }

                    case 19: {
                        c = CoreLibrary.RecursiveCellMatrixOperation(b, (Matrix)(HyMatrix)a.value, op);
                        break;
                    }

                    case 20: {
                        c = CoreLibrary.RecursiveCellMatrixOperation((Matrix)(HyMatrix)b.value, a, op);
                        break;
                    }

                    case 23: {
                        if (a.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QObject)a.value, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QTypedObject)a.value, op);
                        } break;
                    }

                    case 24: {
                        if (b.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QObject)b.value, a, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QTypedObject)b.value, a, op);
                        } break;
                    }

                    // Any pairing without a case above, including products too large for the CPU
                    // path, must be accepted by the reduction engine or is reported as not
                    // implemented.
                    default:
                        // First we check whether the reduction engine can handle the operation
                        if (rre.ApplyOperator(op, new QValue[] { b, a })) {
                            LogReductionOp(op, new QValue[] { b, a });
                            return; // All variables are already on the stack, return
                        }
                        throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                }
                b.Dispose(); a.Dispose();
                stack.Push(c);
            }
            else if (op == OperatorTypes.OP_DIVIDE) {
                // Right-hand divisor a is popped first and the dividend b second, both as
                // evaluated values.
                QValue a = stack.PopValue(), b = stack.PopValue(), c = new QValue();
                switch (binary_op_lut[(int)b.type, (int)a.type]) {
                    case 1: { // (int)double / (int)double -> (int)double
                        c.type = QValue.Types.QVT_SCALAR;
                        c.value = (double)b.value / (double)a.value;
                        break;
                    }

                    case 2: {
                        // Here the left value is cast straight to Matrix, and BeginRead is called
                        // on it before the element-wise division by the right scalar. Only
                        // matrix-over-scalar has a CPU matrix path; scalar-over-matrix and
                        // matrix-over-matrix go to default.
                        Matrix val2 = (Matrix)b.value;
                        if (val2.numel > VECX_THRESHOLD) goto default;
                        val2.BeginRead();
                        double val1 = (double)a.value;
                        c.type = QValue.Types.QVT_MATRIX;
                        c.value = CreateMatrix(val2 / val1);
                        break;
                    }

                    case 5: {
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        c.value = (Complex)b.value / (Complex)a.value;
                        break;
                    }

                    case 9: {
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        c.value = (Complex)b.value / (double)a.value;
                        break;
                    }

                    case 10: {
                        c.type = QValue.Types.QVT_COMPLEXSCALAR;
                        // A real divided by a complex keeps the real on the left: 1 / (0+1i) = -i.
                        c.value = (double)b.value / (Complex)a.value;
                        break;
                    }

                    case 19: {
                        c = CoreLibrary.RecursiveCellMatrixOperation(b, (Matrix)(HyMatrix)a.value, op);
                        break;
                    }

                    case 20: {
                        c = CoreLibrary.RecursiveCellMatrixOperation((Matrix)(HyMatrix)b.value, a, op);
                        break;
                    }

                    case 23: {
                        if (a.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QObject)a.value, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation(b, (QTypedObject)a.value, op);
                        } break;
                    }

                    case 24: {
                        if (b.type == QValue.Types.QVT_UNTYPEDOBJECT) {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QObject)b.value, a, op);
                        } else {
                            c = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QTypedObject)b.value, a, op);
                        } break;
                    }

                    default:
                        // First we check whether the reduction engine can handle the operation
                        if (rre.ApplyOperator(op, new QValue[] { b, a })) {
                            LogReductionOp(op, new QValue[] { b, a });
                            return; // All variables are already on the stack, return
                        }
                        throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                }
                b.Dispose(); a.Dispose();
                stack.Push(c);
            }
            else if (op == OperatorTypes.OP_POW) {
                // Only real-to-real power has a CPU path, through Math.Pow, so a negative base
                // with a fractional exponent gives NaN; every other pairing must be taken by the
                // reduction engine.
                QValue a = stack.PopValue(), b = stack.PopValue(), c = new QValue();
                switch (binary_op_lut[(int)b.type, (int)a.type]) {
                    case 1: { // (int)double ^ (int)double -> (int)double
                        c.type = QValue.Types.QVT_SCALAR;
                        c.value = Math.Pow((double)b.value, (double)a.value);
                        break;
                    }
                    default:
                        // First we check whether the reduction engine can handle the operation
                        if (rre.ApplyOperator(op, new QValue[] { b, a })) {
                            LogReductionOp(op, new QValue[] { b, a });
                            return; // All variables are already on the stack, return
                        }
                        throw OperatorNotImplemented(op, b.TypeName, a.TypeName);
                }
                b.Dispose(); a.Dispose();
                stack.Push(c);
            }
            else if (op == OperatorTypes.OP_MULTIPLY_ASSIGN || op == OperatorTypes.OP_DIVIDE_ASSIGN || op == OperatorTypes.OP_POW_ASSIGN) {
                // These compound assignments have no CPU path at all; a decline by the reduction
                // engine always ends in the exception below.
                QValue a = stack.PopValue(), b = stack.PopValue();
                // Only the reduction engine handles these operations
                if (rre.ApplyOperator(op, new QValue[] { b, a })) {
                    LogReductionOp(op, new QValue[] { b, a });
                    return; // All variables are already on the stack, return
                }
                // The type names are copied before the operands are disposed so the exception can
                // still report them.
                string[] typeNames = new string[] { b.TypeName, a.TypeName };
                b.Dispose(); a.Dispose();
                throw OperatorNotImplemented(op, typeNames);
            }
            else if (op == OperatorTypes.OP_NEGATE) {
                QValue val = stack.PopValue(), res;
                switch (val.type) {
                    case QValue.Types.QVT_MATRIX: {
                        Matrix m = (Matrix)val.value;
                        // Matrices over VECX_THRESHOLD go to the reduction engine in default; the
                        // full VECX_THRESHOLD applies because no scheduling-queue check is made
                        // for unary operators.
                        if (m.numel > VECX_THRESHOLD) goto default;
                        m.BeginRead();
                        res = (Matrix)CreateMatrix(-m); break;
                    }
                    case QValue.Types.QVT_SCALAR: {
                        res = new QValue(-(double)val.value); break;
                    }
                    case QValue.Types.QVT_COMPLEXSCALAR: {
                        res = new QValue(-(Complex)val.value); break;
                    }
                    case QValue.Types.QVT_CELLMATRIX: {
                        // Cell matrices and objects are negated as 0 - value through the recursive
                        // OP_SUB helpers, so each nested entry x becomes 0 - x.
                        res = Quasar.Computations.CoreLibrary.RecursiveCellMatrixOperation((QValue)0, (Matrix)val, OperatorTypes.OP_SUB); break;
                    }
                    case QValue.Types.QVT_UNTYPEDOBJECT: {
                        res = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QValue)0, (QObject)val.value, OperatorTypes.OP_SUB); break;
                    }
                    case QValue.Types.QVT_TYPEDOBJECT: {
                        res = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QValue)0, (QTypedObject)val.value, OperatorTypes.OP_SUB); break;
                    }
                    default:
                        // First we check whether the reduction engine can handle the operation
                        if (rre.ApplyOperator(op, new QValue[] { val })) {
                            LogReductionOp(op, new QValue[] { val });
                            return; // All variables are already on the stack, return
                        }
                        throw OperatorNotImplemented(op, val.TypeName);
                }
                // On the CPU paths the operand is disposed and the one result pushed; the
                // reduction-engine path returned above.
                val.Dispose(); stack.Push(res);
            }
            else if (op == OperatorTypes.OP_INVERT) {
                QValue val = stack.PopValue(), res;
                switch (val.type) {
                    case QValue.Types.QVT_MATRIX: {
                        Matrix m = (Matrix)val.value;
                        // Same size limit as negation: matrices over VECX_THRESHOLD go to default.
                        if (m.numel > VECX_THRESHOLD) goto default;
                        m.BeginRead();
                        res = (Matrix)CreateMatrix(!m); break;
                    }
                    case QValue.Types.QVT_SCALAR: {
                        // A scalar inverts to a QValue built from a bool: 0.0 gives true and any
                        // nonzero value gives false.
                        res = new QValue(!val.ToBoolean()); break;
                    }
                    case QValue.Types.QVT_CELLMATRIX: {
                        // Containers are inverted as 1 XOR value through OP_LOG_XOR, so under the
                        // scalar XOR rule an entry 0 becomes 1 and an entry 5 becomes 0.
                        res = Quasar.Computations.CoreLibrary.RecursiveCellMatrixOperation((QValue)1, (Matrix)val, OperatorTypes.OP_LOG_XOR); break;
                    }
                    case QValue.Types.QVT_UNTYPEDOBJECT: {
                        res = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QValue)1, (QObject)val.value, OperatorTypes.OP_LOG_XOR); break;
                    }
                    case QValue.Types.QVT_TYPEDOBJECT: {
                        res = Quasar.Computations.CoreLibrary.RecursiveObjectOperation((QValue)1, (QTypedObject)val.value, OperatorTypes.OP_LOG_XOR); break;
                    }
                    default:
                        // First we check whether the reduction engine can handle the operation
                        if (rre.ApplyOperator(op, new QValue[] { val })) {
                            LogReductionOp(op, new QValue[] { val });
                            return; // All variables are already on the stack, return
                        }
                        throw OperatorNotImplemented(op, val.TypeName);
                }
                val.Dispose(); stack.Push(res);
            }
            else if (op == OperatorTypes.OP_DOTDOTDOT || op == OperatorTypes.OP_DOTDOT) {
                // Range construction. For dotdotdot the stack holds from, step and to, with to on top.
                // For dotdot only from and to are popped, and the step is fixed at 1.0.
                QValue to = stack.PopValue(), step = (op == OperatorTypes.OP_DOTDOTDOT) ? stack.PopValue() : new QValue(1.0), from = stack.PopValue(), res = new QValue();
                if (from.type == QValue.Types.QVT_SCALAR && to.type == QValue.Types.QVT_SCALAR && step.type == QValue.Types.QVT_SCALAR) {
                    // n is the element count the sequence would have, truncated toward zero; it
                    // only picks the path, while Matrix.Seq builds the values. From 1, step 2, to
                    // 10 gives (10 - 1) / 2 + 1 = 5.5, so n = 5 (1, 3, 5, 7, 9).
                    int n = (int)((((double)to.value) - ((double)from.value)) / ((double)step.value) + 1.0);
                    // Long ranges, or any range over 16 elements while a global scheduling queue
                    // exists, are offered to the reduction engine first. The operands are passed
                    // as from, step, to under OP_DOTDOTDOT, with the synthesized step of 1.0 for
                    // dotdot; if rre declines, the code falls through to the CPU sequence.
                    if (n > VECX_THRESHOLD || (n > 16 && globalSchedulingQueue != null)) {
                        // Compute on Hyperion
                        if (rre.ApplyOperator(OperatorTypes.OP_DOTDOTDOT, new QValue[] { from, step, to })) {
                            LogReductionOp(OperatorTypes.OP_DOTDOTDOT, new QValue[] { from, step, to });
                            return; // All variables are already on the stack, return
                        }
                    }
                    // Compute on CPU
                    Matrix m = Matrix.Seq(FltType, (double)from.value, (double)to.value, (double)step.value);
                    res.type = QValue.Types.QVT_MATRIX;
                    // The CPU sequence uses FltType as element type, and its raw storage and dims
                    // are handed to a new HyMatrix tied to this engine.
                    res.value = new HyMatrix(this, FltType, m.raw, ElemMaxDims.None, m.dims);
                } else {
                    // Try matrix ranges
                    if (rre.ApplyOperator(OperatorTypes.OP_DOTDOTDOT, new QValue[] { from, step, to })) {
                        LogReductionOp(OperatorTypes.OP_DOTDOTDOT, new QValue[] { from, step, to });
                        return; // All variables are already on the stack, return
                    } else throw OperatorNotImplemented(op, from.TypeName, to.TypeName, step.TypeName);
                }
                // Operands are disposed only after the CPU sequence is built; the reduction-engine
                // returns above leave them alone.
                from.Dispose(); to.Dispose(); step.Dispose();
                stack.Push(res);
            } else if (op == OperatorTypes.OP_COND_IF) {
                // Both branches are popped with Pop so they stay unevaluated; only the condition
                // is taken as a value.
                QValue arg2 = stack.Pop(), arg1 = stack.Pop(), condition = stack.PopValue();
                // The condition must be a real scalar, and any other type throws before either
                // branch is evaluated. Only the chosen branch is run through stack.Evaluate and
                // pushed, so side effects or errors of the other branch never happen.
                if(condition.type == QValue.Types.QVT_SCALAR) {
                    if (condition.ToBoolean()) {
                        condition.Dispose(); arg2.Dispose(); // Dispose unchosen value.
                        stack.Push(stack.Evaluate(arg1));
                    } else {
                        condition.Dispose(); arg1.Dispose();
                        stack.Push(stack.Evaluate(arg2));
                    }
                } else {
                    throw OperatorNotImplemented(op, condition.TypeName, arg1.TypeName, arg2.TypeName);
                }
            }
            else if (op == OperatorTypes.OP_MIN) { FunctionCall("min", 2); }
            else if (op == OperatorTypes.OP_MAX) { FunctionCall("max", 2); }
            else if (op == OperatorTypes.OP_LOG_XOR) { FunctionCall("xor", 2); }
    #endregion

            else throw OperatorNotImplemented(op);
        }

        /// <summary>
        /// Builds, but does not throw, the exception for an unsupported operator; every caller
        /// throws what it returns.
        /// </summary>
        private static NotImplementedException OperatorNotImplemented(OperatorTypes op, params string[] typeNames) {
            // With no type names, the message names op by its enum name alone.
            if (typeNames == null || typeNames.Length == 0)
                return new NotImplementedException("The operator " + op + " is currently not implemented!");
            StringBuilder sb = new StringBuilder();
            foreach (string o in typeNames) {
                if (sb.Length > 0) sb.Append(", ");
                // Each type name is quoted and joined with a comma and space, so names X and Y
                // become "X", "Y" inside the parentheses of the message.
                sb.AppendFormat("\"{0}\"", o);
            }
            // Here the operator is rendered through Quasar.Compiler.Utils.ToCustomString, unlike
            // the no-types message above, which uses its enum name.
            return new NotImplementedException(String.Format("The operator {0} is not implemented for variables of the type ({1})!", Quasar.Compiler.Utils.ToCustomString(op), sb.ToString()));
        }
    }
}
