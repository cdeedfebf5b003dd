/*
 * Evaluates language operators for the CUDA engine on a value stack. Process pops its operands
 * from `stack`, first offers them to `rre.ApplyOperator`, and then picks an implementation.
 * Operators flagged in `is_std_binary_operator` share one path, which looks up a case number in
 * `binary_op_lut` from the two operand types and branches on the operator inside that case; every
 * other operator has its own block in the else branch. Each block disposes the operands it popped
 * before pushing exactly one result. Unsupported operator and type combinations end in the
 * exception built by OperatorNotImplemented.
 */
using System;
using System.Text;
using Quasar.Computations.Math;
using Quasar.Compiler;

namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
        #region Data type operator implementations
        /// <summary>
        /// Runs one operator against the top of `stack`, consuming its operands and pushing its
        /// result. The caller must have pushed operands left to right, because they are popped in
        /// reverse: for `a - b`, b is popped first. A return caused by `rre.ApplyOperator` or by
        /// the lazy short-circuit leaves this method without reaching the shared dispose-and-push
        /// tail. An unsupported combination throws before anything is pushed.
        /// </summary>
        public void Process(OperatorTypes op)
        {
            // The flag table is indexed by the operator's integer value. A true entry sends the
            // operator through the shared type-pair dispatch below, which covers arithmetic,
            // point-wise, comparison, logical and compound-assignment operators. Operators with a
            // false entry fall to the per-operator switch in the else branch.
            if (is_std_binary_operator[(int)op])
            {
                #region standard binary operators (including assignments)

                // The right operand is the top entry and is taken with Pop instead of PopValue, so
                // it may still be a lazy expression. That lets `&&` and `||` skip evaluating it
                // when the left side already decides the result.
                QValue operand2 = stack.Pop();
                // The left operand was pushed before the right one, so it is popped second.
                // PopValue is used here, unlike the Pop above, so only the right side can arrive
                // unevaluated.
                QValue operand1 = stack.PopValue();
                QValue res = new QValue();

                // The short-circuit applies only while the right operand is still deferred. An
                // operand that was already evaluated goes through normal dispatch even for `&&`
                // and `||`.
                if (operand2.type == QValue.Types.QVT_LAZYEXPRESSION)
                {
                    if (op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR)
                    {
                        // The left value decides the result when it is true for `||` or false for
                        // `&&`. Convert.ToBoolean treats any non-zero double as true. Example: for
                        // `0 && f()`, the value 0.0 converts to false, and `op == OP_LOG_OR` is
                        // also false, so the two sides match and 0.0 is pushed without evaluating
                        // f(). A non-scalar left operand never takes this shortcut.
                        if ((operand1.type == QValue.Types.QVT_SCALAR) && (Convert.ToBoolean(operand1.value) == (op == OperatorTypes.OP_LOG_OR)))
                        {
                            // The short-circuit result is a plain scalar, 1.0 for `||` and 0.0 for
                            // `&&`, which matches what full evaluation in the Scalar-Scalar case
                            // would produce.
                            res.type = QValue.Types.QVT_SCALAR;
                            res.value = op == OperatorTypes.OP_LOG_OR ? 1.0 : 0.0;

                            stack.Push(res);

                            // Dispose operands, since skip lazy evaluation and thus not avoid memory leak
                            operand1.Dispose();
                            operand2.Dispose();
                            // Returning here skips the shared dispose-and-push tail at the end of
                            // this branch, which is why the operands are disposed and the result
                            // pushed inside this block.
                            return;
                        }
                    }
                }

                // From this point the right operand is the value returned by `stack.Evaluate`, so
                // the type lookup below sees that value and not the deferred entry popped above.
                operand2 = stack.Evaluate(operand2);

                // When this call returns true, Process returns at once, without building a result,
                // disposing the operands or pushing anything. Whatever the call did with the two
                // operands is the whole outcome of the operator.
                if (rre.ApplyOperator(op, new QValue[] { operand1, operand2 })) return;

                // `binary_op_lut` is indexed by both operand types and yields a case number. The
                // comment above each case names the type pair, and that case's casts depend on it:
                // a value of another type would make a cast throw InvalidCastException. A number
                // with no case goes to the default branch at the end, which only answers equality
                // tests.
                switch (binary_op_lut[(int)operand1.type, (int)operand2.type])
                {
                    // Scalar + Scalar
                    case 1:
                        {
                            // Arithmetic keeps IEEE double behaviour. Division by zero gives
                            // infinity or NaN instead of throwing. Example: 7 / 2 gives 3.5, and 1
                            // / 0 gives positive infinity.
                            res.type = QValue.Types.QVT_SCALAR;
                            // Unboxing requires the stored object to be exactly a double, so a
                            // scalar stored as another numeric type would throw
                            // InvalidCastException here.
                            double left = (double)operand1.value;
                            double right = (double)operand2.value;

                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    // This is the point-wise division operator. In this case it
                                    // matches OP_DIVIDE because both operands are single numbers.
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    // Math.Pow gives NaN for a negative base with a non-integer
                                    // exponent. Example: 2 and 10 give 1024, while -8 and 1/3 give
                                    // NaN.
                                    res.value = System.Math.Pow(left, right);
                                    break;
                                // Comparisons return numeric truth values, 1.0 or 0.0, not
                                // booleans, so they can be used directly in later arithmetic. Any
                                // comparison involving NaN is false, so NaN == NaN yields 0.0 and
                                // NaN != NaN yields 1.0.
                                case OperatorTypes.OP_LESS:
                                    res.value = left < right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_LESSOREQ:
                                    res.value = left <= right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_GREATER:
                                    res.value = left > right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_GREATEROREQ:
                                    res.value = left >= right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_EQUAL:
                                    res.value = left == right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.value = left != right ? 1.0D : 0.0D;
                                    break;
                                // Both doubles are converted to booleans, with non-zero meaning
                                // true. Example: 2.5 && -1 gives 1.0, and 0 || 0 gives 0.0. The
                                // right side was already evaluated by this point, so nothing
                                // short-circuits here.
                                case OperatorTypes.OP_LOG_AND:
                                    res.value = Convert.ToBoolean(left) && Convert.ToBoolean(right) ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_LOG_OR:
                                    res.value = Convert.ToBoolean(left) || Convert.ToBoolean(right) ? 1.0D : 0.0D;
                                    break;
                                default:
                                    // Assignment operators such as OP_ADD_ASSIGN reach this throw,
                                    // because a plain scalar has no matrix storage to update in
                                    // place.
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Matrix + Scalar
                    case 2:
                        {
                            // The matrix is the left operand, so each result is computed element
                            // by element with the scalar as the second argument of the CuMatrix
                            // operator.
                            CuMatrix left = (CuMatrix)operand1.value;
                            double right = (double)operand2.value;

                            res.type = QValue.Types.QVT_MATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // The compound-assignment operators call the inplace_ methods on
                                // the left matrix and store their return value as the result. The
                                // pushed result is therefore whatever those methods return, not a
                                // separately built matrix.
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_PointwisePow(right);
                                    break;
                                // The comparison operators between a CuMatrix and a double are
                                // stored as the result with type QVT_MATRIX, so comparing a matrix
                                // with a scalar yields a matrix.
                                case OperatorTypes.OP_LESS:
                                    res.value = left < right;
                                    break;
                                case OperatorTypes.OP_LESSOREQ:
                                    res.value = left <= right;
                                    break;
                                case OperatorTypes.OP_GREATER:
                                    res.value = left > right;
                                    break;
                                case OperatorTypes.OP_GREATEROREQ:
                                    res.value = left >= right;
                                    break;
                                case OperatorTypes.OP_EQUAL:
                                    // Equality and inequality use the static Eq and Neq helpers
                                    // instead of the `==` and `!=` operators. The result is still
                                    // tagged as a matrix.
                                    res.value = CuMatrix.Eq(left, right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.value = CuMatrix.Neq(left, right);
                                    break;
                                // The `&` and `|` operators on CuMatrix carry the logical AND and
                                // OR for this pair, replacing the Convert.ToBoolean logic used for
                                // two scalars.
                                case OperatorTypes.OP_LOG_AND:
                                    res.value = left & right;
                                    break;
                                case OperatorTypes.OP_LOG_OR:
                                    res.value = left | right;
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Scalar + Matrix
                    case 3:
                        {
                            // The scalar is on the left here. This case has no compound-assignment
                            // entries, because a scalar left operand cannot be updated in place,
                            // so those operators reach the default throw.
                            double left = (double)operand1.value;
                            CuMatrix right = (CuMatrix)operand2.value;

                            res.type = QValue.Types.QVT_MATRIX;
                            switch (op)
                            {
                                // Addition commutes, so the matrix-plus-scalar operator is reused
                                // with the operands swapped. Example: 2 + M computes M + 2.
                                case OperatorTypes.OP_ADD:
                                    res.value = right + left;
                                    break;
                                // Subtraction does not commute, so the order stays scalar first.
                                // Example: 10 - M computes 10 minus each element, not each element
                                // minus 10.
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = right * left;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;

                                // The scalar stays on the left for comparisons, so `2 < M` tests 2
                                // against each element. The order is not flipped, so the meaning
                                // is kept without rewriting `<` as `>`.
                                case OperatorTypes.OP_LESS:
                                    res.value = left < right;
                                    break;
                                case OperatorTypes.OP_LESSOREQ:
                                    res.value = left <= right;
                                    break;
                                case OperatorTypes.OP_GREATER:
                                    res.value = left > right;
                                    break;
                                case OperatorTypes.OP_GREATEROREQ:
                                    res.value = left >= right;
                                    break;
                                case OperatorTypes.OP_EQUAL:
                                    res.value = CuMatrix.Eq(left, right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.value = CuMatrix.Neq(left, right);
                                    break;
                                // The logical operators are symmetric, so the matrix is put first,
                                // as with addition and multiplication above.
                                case OperatorTypes.OP_LOG_AND:
                                    res.value = right & left;
                                    break;
                                case OperatorTypes.OP_LOG_OR:
                                    res.value = right | left;
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Matrix + Matrix
                    case 4:
                        {
                            // Both operands are real matrices. Any size rules are enforced inside
                            // the CuMatrix operators, not here.
                            CuMatrix left = (CuMatrix)operand1.value;
                            CuMatrix right = (CuMatrix)operand2.value;
                            res.type = QValue.Types.QVT_MATRIX;

                            switch (op)
                            {
                                // These operators are element-wise, including `*`. A matrix
                                // product between two real matrices goes through OP_MULTIPLY in
                                // the else branch, which calls CuMatrix.Multiply.
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // Compound assignment with a matrix right operand also updates the
                                // left matrix through its inplace_ methods, and the returned value
                                // becomes the result.
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_PointwisePow(right);
                                    break;

                                case OperatorTypes.OP_LESS:
                                    res.value = left < right;
                                    break;
                                case OperatorTypes.OP_LESSOREQ:
                                    res.value = left <= right;
                                    break;
                                case OperatorTypes.OP_GREATER:
                                    res.value = left > right;
                                    break;
                                case OperatorTypes.OP_GREATEROREQ:
                                    res.value = left >= right;
                                    break;
                                // Equality between two matrices uses the same Eq and Neq helpers
                                // as the matrix-scalar case, with the left matrix as the first
                                // argument.
                                case OperatorTypes.OP_EQUAL:
                                    res.value = CuMatrix.Eq(left, right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.value = CuMatrix.Neq(left, right);
                                    break;
                                case OperatorTypes.OP_LOG_AND:
                                    res.value = left & right;
                                    break;
                                case OperatorTypes.OP_LOG_OR:
                                    res.value = left | right;
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexScalar + ComplexScalar
                    case 5:
                        {
                            // The result type is set to complex scalar before the switch. Only the
                            // equality branches below change it, to a scalar truth value.
                            res.type = QValue.Types.QVT_COMPLEXSCALAR;
                            Complex left = (Complex)operand1.value;
                            Complex right = (Complex)operand2.value;

                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    // Complex powers use Math2.Pow instead of System.Math.Pow,
                                    // which only accepts doubles.
                                    res.value = Math.Math2.Pow(left, right);
                                    break;
                                // Comparing two complex scalars gives a real 1.0 or 0.0, so the
                                // type set above is overwritten with QVT_SCALAR. Ordering
                                // comparisons such as `<` are not listed and throw.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = left == right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = left != right ? 1.0D : 0.0D;
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexMatrix + ComplexScalar
                    case 6:
                        {
                            // A complex matrix with a complex scalar on the right. The compound
                            // assignments below update the left matrix, as in the real
                            // Matrix-Scalar case.
                            CuComplexMatrix left = (CuComplexMatrix)operand1.value;
                            Complex right = (Complex)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // OP_PW_POW_ASSIGN calls inplace_Pow here, while the real-matrix
                                // cases call inplace_PointwisePow. The method name depends on
                                // which matrix class the left operand belongs to.
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_Pow(right);
                                    break;
                                // Eq and Neq receive the scalar first and the matrix second, and
                                // the result stays tagged as a complex matrix. Ordering
                                // comparisons are not provided for complex values.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Eq(right, left);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Neq(right, left);
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexScalar + ComplexMatrix
                    case 7:
                        {
                            // With the complex scalar on the left there is no compound assignment.
                            // As in the real Scalar-Matrix case, the commutative operators swap
                            // the operands and the rest keep scalar-first order.
                            Complex left = (Complex)operand1.value;
                            CuComplexMatrix right = (CuComplexMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    // Addition and multiplication reuse the matrix-first operators
                                    // by swapping the operands. Subtraction, division and power
                                    // keep `left` first because their order matters.
                                    res.value = right + left;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = right * left;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // These branches set the result type to QVT_COMPLEXMATRIX again
                                // even though it already has that value, so the element-wise
                                // comparison result is tagged as a complex matrix.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Eq(left, right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Neq(left, right);
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexMatrix + ComplexMatrix
                    case 8:
                        {
                            // Both sides are complex matrices. Every arithmetic operator here is
                            // element-wise; the matrix product is handled by OP_MULTIPLY through
                            // CuComplexMatrix.Multiply.
                            CuComplexMatrix left = (CuComplexMatrix)operand1.value;
                            CuComplexMatrix right = (CuComplexMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // The in-place operators modify the left complex matrix, and
                                // whatever they return is stored as the result.
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_Pow(right);
                                    break;
                                // Equality between two complex matrices goes through the static Eq
                                // and Neq helpers with the operands in their original order.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Eq(left, right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Neq(left, right);
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexScalar + Scalar
                    case 9:
                        {
                            // The real scalar on the right is combined through the Complex
                            // operators that take a double. The result stays complex except for
                            // equality tests.
                            res.type = QValue.Types.QVT_COMPLEXSCALAR;
                            Complex left = (Complex)operand1.value;
                            double right = (double)operand2.value;

                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    // The double exponent is turned into a Complex with `new
                                    // Complex(right)` so Math2.Pow can take two complex arguments.
                                    // Example: with left = i and right = 2, the exponent becomes
                                    // the complex value 2.
                                    res.value = Math.Math2.Pow(left, new Complex(right));
                                    break;
                                // Equality between a complex and a real value gives a real truth
                                // value, as in the ComplexScalar-ComplexScalar case.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = left == right ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = left != right ? 1.0D : 0.0D;
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Scalar + ComplexScalar
                    case 10:
                        {
                            // This mirrors the ComplexScalar-Scalar case with the real number on
                            // the left.
                            res.type = QValue.Types.QVT_COMPLEXSCALAR;
                            double left = (double)operand1.value;
                            Complex right = (Complex)operand2.value;

                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    // Addition and multiplication swap the operands to use the
                                    // Complex-with-double operators. Subtraction and division keep
                                    // `left - right` and `left / right` order. Example: 1 - i
                                    // keeps 1 first.
                                    res.value = right + left;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = right * left;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    // The real base is turned into a Complex so that both
                                    // arguments to Math2.Pow are complex.
                                    res.value = Math.Math2.Pow(new Complex(left), right);
                                    break;
                                // The operands are swapped for equality as well. Equality is
                                // symmetric, so this does not change the outcome.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = right == left ? 1.0D : 0.0D;
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    res.value = right != left ? 1.0D : 0.0D;
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexMatrix + Scalar
                    case 11:
                        {
                            // A complex matrix combined with a real scalar. The real value is
                            // passed straight to the CuComplexMatrix operators except in the
                            // equality branches.
                            CuComplexMatrix left = (CuComplexMatrix)operand1.value;
                            double right = (double)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_PointwisePow(right);
                                    break;
                                // For equality the real scalar is turned into a Complex and passed
                                // first, since Eq and Neq are called with a complex scalar and a
                                // complex matrix here.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Eq(new Complex(right), left);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Neq(new Complex(right), left);
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Scalar + ComplexMatrix
                    case 12:
                        {
                            // A real scalar on the left of a complex matrix. No compound
                            // assignment is possible, and addition and multiplication swap the
                            // operands as in the other scalar-left cases.
                            double left = (double)operand1.value;
                            CuComplexMatrix right = (CuComplexMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = right + left;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = right * left;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // The real scalar is turned into a Complex so the Eq and Neq
                                // overloads taking a complex scalar and a complex matrix can be
                                // used.
                                case OperatorTypes.OP_EQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Eq(new Complex(left), right);
                                    break;
                                case OperatorTypes.OP_NOTEQUAL:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = CuComplexMatrix.Neq(new Complex(left), right);
                                    break;
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Matrix + ComplexScalar
                    case 13:
                        {
                            // A real matrix combined with a complex scalar. The result is complex,
                            // so the real matrix cannot be updated in place; no compound
                            // assignment is listed.
                            CuMatrix left = (CuMatrix)operand1.value;
                            Complex right = (Complex)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // Comparisons and compound assignment are not provided for this
                                // mixed real and complex pair and throw here.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexScalar + Matrix
                    case 14:
                        {
                            // A complex scalar on the left of a real matrix. The commutative
                            // operators swap the operands to use the matrix-first operators.
                            Complex left = (Complex)operand1.value;
                            CuMatrix right = (CuMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = right + left;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = right * left;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // Comparisons and compound assignment are not provided for this
                                // pair and throw here.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // ComplexMatrix + Matrix
                    case 15:
                        {
                            // A complex matrix with a real matrix on the right. Because the left
                            // side is already complex, the compound assignments can update it in
                            // place.
                            CuComplexMatrix left = (CuComplexMatrix)operand1.value;
                            CuMatrix right = (CuMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                case OperatorTypes.OP_ADD_ASSIGN:
                                    res.value = left.inplace_Add(right);
                                    break;
                                case OperatorTypes.OP_SUB_ASSIGN:
                                    res.value = left.inplace_Subtract(right);
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    res.value = left.inplace_Multiply(right);
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    res.value = left.inplace_Divide(right);
                                    break;
                                case OperatorTypes.OP_PW_POW_ASSIGN:
                                    res.value = left.inplace_PointwisePow(right);
                                    break;
                                // No comparison operators are provided for this pair, so equality
                                // between a complex matrix and a real matrix throws here.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                    // Matrix + ComplexMatrix
                    case 16:
                        {
                            // A real matrix on the left of a complex matrix. The result type is
                            // complex, so nothing can be assigned back into the real left matrix,
                            // and no compound assignment is listed.
                            CuMatrix left = (CuMatrix)operand1.value;
                            CuComplexMatrix right = (CuComplexMatrix)operand2.value;

                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    res.value = left + right;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    res.value = left - right;
                                    break;
                                case OperatorTypes.OP_PW_MULTIPLY:
                                    res.value = left * right;
                                    break;
                                case OperatorTypes.OP_PW_DIVIDE:
                                    res.value = left / right;
                                    break;
                                case OperatorTypes.OP_PW_POW:
                                    res.value = left ^ right;
                                    break;
                                // Comparisons and compound assignment are not provided for this
                                // pair and throw here.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;

                    // CellMatrix
                    case 17:
                        {
                            // Both values are cast to CuMatrix and passed to
                            // RecursiveCellMatrixOperation. The QValue it returns replaces `res`
                            // entirely, so the type set at the top is not used.
                            res = CoreLibrary.RecursiveCellMatrixOperation((CuMatrix)operand1.value, (CuMatrix)operand2.value, op);
                        }
                        break;

                    // full String support
                    case 18:
                        {
                            // Both casts require the stored objects to be strings.
                            string stringl = (string)operand1.value;
                            string stringr = (string)operand2.value;
                            res.type = QValue.Types.QVT_STRING;

                            switch (op)
                            {
                                case OperatorTypes.OP_ADD:
                                    // `+` concatenates. Example: "ab" + "cd" gives "abcd". The
                                    // result type was set to QVT_STRING above.
                                    res.value = stringl + stringr;
                                    break;

                                // String.Equals compares ordinally and is case-sensitive, so "A"
                                // and "a" are not equal. The result is a new QValue built from a
                                // bool, replacing the string-typed `res`.
                                case OperatorTypes.OP_EQUAL:
                                    res = new QValue(stringl.Equals(stringr));
                                    break;

                                case OperatorTypes.OP_NOTEQUAL:
                                    res = new QValue(!stringl.Equals(stringr));
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        }
                        break;

                    // CellMatrix involved
                    case 19:
                        {
                            // Here only the right operand is passed as a CuMatrix; the left QValue
                            // is passed whole and the operator is passed along, so the
                            // element-wise work is done inside RecursiveCellMatrixOperation.
                            res = CoreLibrary.RecursiveCellMatrixOperation(operand1, (CuMatrix)operand2.value, op);
                        }
                        break;
                    case 20:
                        {
                            // The mirror image of the case above: the left value is the CuMatrix
                            // and the right QValue is passed unchanged.
                            res = CoreLibrary.RecursiveCellMatrixOperation((CuMatrix)operand1.value, operand2, op);
                        }
                        break;

                    // Untyped Object Equality
                    case 21:
                        {
                            // Equality tests here are by reference. Two separately built objects
                            // with identical contents compare unequal unless they are the same
                            // instance.
                            switch (op)
                            {
                                case OperatorTypes.OP_EQUAL:
                                    // ReferenceEquals only checks identity. Example: the same
                                    // object pushed twice gives true, while two copies give false.
                                    res = new QValue(object.ReferenceEquals(operand1.value, operand2.value));
                                    break;

                                case OperatorTypes.OP_NOTEQUAL:
                                    res = new QValue(!object.ReferenceEquals(operand1.value, operand2.value));
                                    break;

                                default:
                                    {
                                        // Other operators are delegated by the type of the left
                                        // operand, and the right value is cast to that same object
                                        // class. A left operand of any other type throws.
                                        if (operand1.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation((QObject)operand1.value, (QObject)operand2.value, op);
                                        else if (operand1.type == QValue.Types.QVT_TYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation((QTypedObject)operand1.value, (QTypedObject)operand2.value, op);
                                        else
                                            throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                                    } break;
                            }
                        } break;

                    // Object Equality
                    case 22:
                        {
                            // Unlike the case above, equality here uses object.Equals, which
                            // returns true when both are null and otherwise calls the first
                            // value's Equals method, so value-based equality from that type
                            // applies.
                            switch (op)
                            {
                                case OperatorTypes.OP_EQUAL:
                                    res = new QValue(object.Equals(operand1.value, operand2.value));
                                    break;

                                case OperatorTypes.OP_NOTEQUAL:
                                    res = new QValue(!object.Equals(operand1.value, operand2.value));
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;

                    // Untyped Object involved
                    case 23:
                        {
                            // The right operand is an object and the left one is passed as a whole
                            // QValue. QVT_UNTYPEDOBJECT selects the QObject overload, and any
                            // other right type is cast to QTypedObject.
                            if (operand2.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                res = CoreLibrary.RecursiveObjectOperation(operand1, (QObject)operand2.value, op);
                            else
                                res = CoreLibrary.RecursiveObjectOperation(operand1, (QTypedObject)operand2.value, op);
                        } break;
                    case 24:
                        {
                            // The mirror of the case above: the left operand is the object, chosen
                            // by QVT_UNTYPEDOBJECT, and the right operand is passed whole.
                            if (operand1.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                res = CoreLibrary.RecursiveObjectOperation((QObject)operand1.value, operand2, op);
                            else
                                res = CoreLibrary.RecursiveObjectOperation((QTypedObject)operand1.value, operand2, op);
                        } break;

                    default:
                        {
                            // Any type pair with no case above is treated as unequal: `==` gives
                            // false and `!=` gives true instead of throwing. Every other operator
                            // on such a pair throws.
                            switch (op)
                            {
                                case OperatorTypes.OP_EQUAL:
                                    res = new QValue(false);
                                    break;

                                case OperatorTypes.OP_NOTEQUAL:
                                    res = new QValue(true);
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }
                        } break;
                }

                // Both operands are disposed before the result is pushed, including in the
                // compound-assignment cases where the result came from an inplace_ call on the
                // left operand. Any value that must outlive the operator has to be carried by
                // `res`.
                operand1.Dispose();
                operand2.Dispose();
                stack.Push(res);
                #endregion
            }
            else
            {
                // Operators not flagged as standard binary operators are handled one by one. Each
                // block pops only what it needs and ends by pushing one result, except the three
                // that delegate to FunctionCall.
                switch (op)
                {
                    #region mathematical operators
                    case OperatorTypes.OP_MULTIPLY:
                        {
                            // Both operands are taken with PopValue, so this operator has no lazy
                            // short-circuit; the right one is popped first because it was pushed
                            // last.
                            QValue operand2 = stack.PopValue();
                            QValue operand1 = stack.PopValue();
                            QValue res = new QValue();

                            // As in the shared path, a true return leaves this block without
                            // disposing the operands or pushing a result.
                            if (rre.ApplyOperator(op, new QValue[] { operand1, operand2 })) return;

                            // The same type-pair table is used, but only the pairs listed here are
                            // accepted. Strings, plain object equality and pure cell-matrix pairs
                            // go to the default throw.
                            switch (binary_op_lut[(int)operand1.type, (int)operand2.type])
                            {
                                // Scalar * Scalar
                                case 1:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    // With two scalars the product is an ordinary double
                                    // multiplication. Example: 3 * 4 gives 12.
                                    res.value = (double)operand1.value * (double)operand2.value;
                                    break;

                                // Matrix * Scalar
                                case 2:
                                    res.type = QValue.Types.QVT_MATRIX;
                                    res.value = (CuMatrix)operand1.value * (double)operand2.value;
                                    break;

                                // Scalar * Matrix
                                case 3:
                                    res.type = QValue.Types.QVT_MATRIX;
                                    // Scaling commutes, so the scalar-left case reuses the
                                    // matrix-times-double operator with the operands swapped.
                                    res.value = (CuMatrix)operand2.value * (double)operand1.value;
                                    break;

                                // Matrix * Matrix
                                case 4:
                                    // Two real matrices go through CuMatrix.Multiply, whose QValue
                                    // result replaces `res`, instead of the `*` operator used by
                                    // the element-wise OP_PW_MULTIPLY.
                                    res = CuMatrix.Multiply((CuMatrix)operand1.value, (CuMatrix)operand2.value);
                                    break;

                                // ComplexScalar * ComplexScalar
                                case 5:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    res.value = (Complex)operand1.value * (Complex)operand2.value;
                                    break;

                                // ComplexMatrix * ComplexScalar
                                case 6:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuComplexMatrix)operand1.value * (Complex)operand2.value;
                                    break;

                                // ComplexScalar * ComplexMatrix
                                case 7:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    // As with real matrices, a complex scalar on the left is
                                    // applied by putting the matrix first.
                                    res.value = (CuComplexMatrix)operand2.value * (Complex)operand1.value;
                                    break;

                                // ComplexMatrix * ComplexMatrix
                                case 8:
                                    // Two complex matrices are multiplied through
                                    // CuComplexMatrix.Multiply, and its result replaces `res`.
                                    res = CuComplexMatrix.Multiply((CuComplexMatrix)operand1.value, (CuComplexMatrix)operand2.value);
                                    break;

                                // ComplexScalar * Scalar
                                case 9:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    res.value = (Complex)operand1.value * (double)operand2.value;
                                    break;

                                // Scalar * ComplexScalar
                                case 10:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    res.value = (Complex)operand2.value * (double)operand1.value;
                                    break;

                                // ComplexMatrix * Scalar
                                case 11:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuComplexMatrix)operand1.value * (double)operand2.value;
                                    break;

                                // Scalar * ComplexMatrix
                                case 12:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuComplexMatrix)operand2.value * (double)operand1.value;
                                    break;

                                // Matrix * ComplexScalar
                                case 13:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuMatrix)operand1.value * (Complex)operand2.value;
                                    break;

                                // ComplexScalar * Matrix
                                case 14:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuMatrix)operand2.value * (Complex)operand1.value;
                                    break;

                                // ComplexMatrix * Matrix
                                case 15:
                                    {
                                        // The real right matrix is converted with
                                        // CoreLibrary.complex into a temporary complex matrix so
                                        // both arguments to CuComplexMatrix.Multiply are complex.
                                        // The temporary is disposed right after; the original
                                        // operand is still disposed below.
                                        QValue c2 = CoreLibrary.complex(operand2);
                                        res = CuComplexMatrix.Multiply((CuComplexMatrix)operand1.value, (CuComplexMatrix)c2.value);
                                        c2.Dispose();
                                    } break;
                                // Matrix * ComplexMatrix
                                case 16:
                                    {
                                        // The mirror case: the real left matrix is converted into
                                        // a temporary complex matrix, used for the product, and
                                        // then disposed.
                                        QValue c1 = CoreLibrary.complex(operand1);
                                        res = CuComplexMatrix.Multiply((CuComplexMatrix)c1.value, (CuComplexMatrix)operand2.value);
                                        c1.Dispose();
                                    } break;


                                // CellMatrix involved
                                case 19:
                                    {
                                        // If one operand is a cell matrix, the multiplication is
                                        // handed to RecursiveCellMatrixOperation together with
                                        // OP_MULTIPLY, so the same operator is applied inside the
                                        // cell structure.
                                        res = CoreLibrary.RecursiveCellMatrixOperation(operand1, (CuMatrix)operand2.value, op);
                                    }
                                    break;
                                case 20:
                                    {
                                        res = CoreLibrary.RecursiveCellMatrixOperation((CuMatrix)operand1.value, operand2, op);
                                    }
                                    break;

                                // Untyped Object involved
                                case 23:
                                    {
                                        if (operand2.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation(operand1, (QObject)operand2.value, op);
                                        else
                                            res = CoreLibrary.RecursiveObjectOperation(operand1, (QTypedObject)operand2.value, op);
                                    } break;
                                case 24:
                                    {
                                        if (operand1.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation((QObject)operand1.value, operand2, op);
                                        else
                                            res = CoreLibrary.RecursiveObjectOperation((QTypedObject)operand1.value, operand2, op);
                                    } break;

                                // Pairs without an entry throw. Among these are string operands
                                // and the pure cell-matrix case 17 accepted by the shared path.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }


                            // The operands are disposed only after the result is computed, because
                            // the matrix products above read from them.
                            operand1.Dispose();
                            operand2.Dispose();
                            stack.Push(res);
                        }
                        break;

                    // The right operand is popped first, so for `a / b` the divisor is taken from
                    // the top of the stack.
                    case OperatorTypes.OP_DIVIDE:
                        {
                            QValue operand2 = stack.PopValue();
                            QValue operand1 = stack.PopValue();
                            QValue res = new QValue();

                            if (rre.ApplyOperator(op, new QValue[] { operand1, operand2 })) return;

                            // Division accepts fewer pairs than multiplication. A scalar or matrix
                            // divided by a matrix, case 3 or 4, reaches the default throw, as does
                            // any complex-matrix divisor.
                            switch (binary_op_lut[(int)operand1.type, (int)operand2.type])
                            {
                                // Scalar / Scalar
                                case 1:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    // Scalar division follows IEEE rules. Example: 1 / 0 gives
                                    // positive infinity, and 0 / 0 gives NaN, without an
                                    // exception.
                                    res.value = (double)operand1.value / (double)operand2.value;
                                    break;

                                // Matrix / Scalar
                                case 2:
                                    res.type = QValue.Types.QVT_MATRIX;
                                    res.value = (CuMatrix)operand1.value / (double)operand2.value;
                                    break;

                                // ComplexScalar / ComplexScalar
                                case 5:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    res.value = (Complex)operand1.value / (Complex)operand2.value;
                                    break;

                                // ComplexMatrix / ComplexScalar
                                case 6:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuComplexMatrix)operand1.value / (Complex)operand2.value;
                                    break;

                                // ComplexScalar / Scalar
                                case 9:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    res.value = (Complex)operand1.value / (double)operand2.value;
                                    break;

                                // Scalar / ComplexScalar
                                case 10:
                                    res.type = QValue.Types.QVT_COMPLEXSCALAR;
                                    // A real number divided by a complex one uses the Complex
                                    // operator that takes the double first, so the order 1 / z is
                                    // kept.
                                    res.value = (double)operand1.value / (Complex)operand2.value;
                                    break;

                                // ComplexMatrix / Scalar
                                case 11:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuComplexMatrix)operand1.value / (double)operand2.value;
                                    break;

                                // Matrix / ComplexScalar
                                case 13:
                                    res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                    res.value = (CuMatrix)operand1.value / (Complex)operand2.value;
                                    break;

                                // CellMatrix involved
                                case 19:
                                    {
                                        res = CoreLibrary.RecursiveCellMatrixOperation(operand1, (CuMatrix)operand2.value, op);
                                    }
                                    break;
                                case 20:
                                    {
                                        res = CoreLibrary.RecursiveCellMatrixOperation((CuMatrix)operand1.value, operand2, op);
                                    }
                                    break;

                                // Untyped Object involved
                                case 23:
                                    {
                                        if (operand2.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation(operand1, (QObject)operand2.value, op);
                                        else
                                            res = CoreLibrary.RecursiveObjectOperation(operand1, (QTypedObject)operand2.value, op);
                                    } break;
                                case 24:
                                    {
                                        if (operand1.type == QValue.Types.QVT_UNTYPEDOBJECT)
                                            res = CoreLibrary.RecursiveObjectOperation((QObject)operand1.value, operand2, op);
                                        else
                                            res = CoreLibrary.RecursiveObjectOperation((QTypedObject)operand1.value, operand2, op);
                                    } break;


                                // Any pair without a case above throws here, including the string
                                // and plain-object cases the shared path handles.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }

                            operand1.Dispose();
                            operand2.Dispose();
                            stack.Push(res);
                        }
                        break;

                    // This power operator supports only two scalars. Every matrix or complex pair
                    // throws in the default branch below.
                    case OperatorTypes.OP_POW:
                        {
                            QValue operand2 = stack.PopValue();
                            QValue operand1 = stack.PopValue();
                            QValue res = new QValue();

                            if (rre.ApplyOperator(op, new QValue[] { operand1, operand2 })) return;

                            switch (binary_op_lut[(int)operand1.type, (int)operand2.type])
                            {
                                // Scalar ^ Scalar
                                case 1:
                                    res.type = QValue.Types.QVT_SCALAR;
                                    // Example: 2 ^ 3 gives 8. A negative base with a fractional
                                    // exponent gives NaN, as Math.Pow defines.
                                    res.value = System.Math.Pow((double)operand1.value, (double)operand2.value);
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }

                            operand1.Dispose();
                            operand2.Dispose();
                            stack.Push(res);
                        }
                        break;
                    #endregion

                    #region mathematical self-assignment operators
                    // The three operators share one block. They are accepted only when a real or
                    // complex matrix is on the left and a scalar on the right, cases 2, 6 and 11,
                    // since the left value is updated in place.
                    case OperatorTypes.OP_MULTIPLY_ASSIGN:
                    case OperatorTypes.OP_DIVIDE_ASSIGN:
                    case OperatorTypes.OP_POW_ASSIGN:
                        {
                            QValue operand2 = stack.PopValue();
                            QValue operand1 = stack.PopValue();
                            QValue res = new QValue();

                            if (rre.ApplyOperator(op, new QValue[] { operand1, operand2 })) return;

                            // Pairs outside cases 2, 6 and 11, such as two scalars or two
                            // matrices, reach the default throw.
                            switch (binary_op_lut[(int)operand1.type, (int)operand2.type])
                            {
                                // Matrix * Scalar
                                case 2:
                                    // OP_POW_ASSIGN has no inner entry, so it leaves `res.value`
                                    // unset and reaches the throw after the null check.
                                    switch (op)
                                    {
                                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                            res.type = QValue.Types.QVT_MATRIX;
                                            res.value = ((CuMatrix)operand1.value).inplace_Multiply((double)operand2.value);
                                            break;

                                        case OperatorTypes.OP_DIVIDE_ASSIGN:
                                            res.type = QValue.Types.QVT_MATRIX;
                                            res.value = ((CuMatrix)operand1.value).inplace_Divide((double)operand2.value);
                                            break;
                                    }

                                    // The null test decides whether an inner case matched. A match
                                    // breaks out to the shared dispose-and-push code, and no match
                                    // continues to the throw.
                                    if (res.value != null)
                                        break;

                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);

                                // ComplexMatrix * ComplexScalar
                                case 6:
                                    switch (op)
                                    {
                                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                            res.value = ((CuComplexMatrix)operand1.value).inplace_Multiply((Complex)operand2.value);
                                            break;

                                        case OperatorTypes.OP_DIVIDE_ASSIGN:
                                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                            res.value = ((CuComplexMatrix)operand1.value).inplace_Divide((Complex)operand2.value);
                                            break;
                                    }

                                    if (res.value != null)
                                        break;

                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);

                                // ComplexMatrix * Scalar
                                case 11:
                                    switch (op)
                                    {
                                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                            res.value = ((CuComplexMatrix)operand1.value).inplace_Multiply((double)operand2.value);
                                            break;

                                        case OperatorTypes.OP_DIVIDE_ASSIGN:
                                            res.type = QValue.Types.QVT_COMPLEXMATRIX;
                                            res.value = ((CuComplexMatrix)operand1.value).inplace_Divide((double)operand2.value);
                                            break;
                                    }

                                    if (res.value != null)
                                        break;

                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);

                                // The default case covers every pair without an in-place
                                // implementation for these three operators.
                                default:
                                    throw OperatorNotImplemented(op, operand1.TypeName, operand2.TypeName);
                            }

                            operand1.Dispose();
                            operand2.Dispose();
                            stack.Push(res);
                        }
                        break;
                    #endregion

                    #region unary operators
                    // Unary minus pops a single operand and handles each value type separately.
                    case OperatorTypes.OP_NEGATE:
                        {
                            QValue operand = stack.PopValue();
                            QValue res = new QValue();

                            // The operand is offered to `rre.ApplyOperator` as a one-element
                            // array. A true return leaves it undisposed and pushes nothing.
                            if (rre.ApplyOperator(op, new QValue[] { operand })) return;

                            switch (operand.type)
                            {
                                case QValue.Types.QVT_SCALAR:
                                    // A scalar is negated as a double and wrapped in a new QValue.
                                    // Example: 2.5 becomes -2.5.
                                    res = new QValue(-(double)operand.value);
                                    break;

                                case QValue.Types.QVT_MATRIX:
                                    res = -(CuMatrix)operand.value;
                                    break;

                                case QValue.Types.QVT_COMPLEXSCALAR:
                                    res = new QValue(-(Complex)operand.value);
                                    break;

                                case QValue.Types.QVT_COMPLEXMATRIX:
                                    res = -(CuComplexMatrix)operand.value;
                                    break;

                                case QValue.Types.QVT_CELLMATRIX:
                                    // A cell matrix is negated by rewriting the operation as 0 - x
                                    // through RecursiveCellMatrixOperation with OP_SUB. The QValue
                                    // is converted to Matrix by an explicit cast.
                                    res = CoreLibrary.RecursiveCellMatrixOperation(new QValue(0), (Matrix)operand, OperatorTypes.OP_SUB);
                                    break;

                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                    // Objects are negated the same way, as 0 - x using OP_SUB, so
                                    // the recursion reuses the binary subtraction rules.
                                    res = CoreLibrary.RecursiveObjectOperation(new QValue(0), (QObject)operand.value, OperatorTypes.OP_SUB);
                                    break;

                                case QValue.Types.QVT_TYPEDOBJECT:
                                    res = CoreLibrary.RecursiveObjectOperation(new QValue(0), (QTypedObject)operand.value, OperatorTypes.OP_SUB);
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand.TypeName);
                            }

                            operand.Dispose();
                            stack.Push(res);
                        }
                        break;

                    // Logical NOT. It pops one operand and, after the `rre.ApplyOperator` check,
                    // turns it into a truth value of the same kind.
                    case OperatorTypes.OP_INVERT:
                        {
                            QValue operand = stack.PopValue();
                            QValue res = new QValue();

                            if (rre.ApplyOperator(op, new QValue[] { operand })) return;

                            switch (operand.type)
                            {
                                case QValue.Types.QVT_SCALAR:
                                    // A scalar is converted with ToBoolean and inverted. Example:
                                    // 0 becomes true and 2.5 becomes false. The result is a QValue
                                    // built from a bool.
                                    res = new QValue(!operand.ToBoolean());
                                    break;

                                case QValue.Types.QVT_MATRIX:
                                    // Real matrices use the CuMatrix `!` operator. Complex scalars
                                    // and complex matrices are not listed and throw in the default
                                    // branch.
                                    res = !(CuMatrix)operand.value;
                                    break;

                                case QValue.Types.QVT_CELLMATRIX:
                                    // Inverting a cell or an object is expressed as an
                                    // element-wise comparison 0 == x. An element equal to 0
                                    // becomes true and every other value becomes false.
                                    res = CoreLibrary.RecursiveCellMatrixOperation(new QValue(0), (Matrix)operand, OperatorTypes.OP_EQUAL);
                                    break;

                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                    res = CoreLibrary.RecursiveObjectOperation(new QValue(0), (QObject)operand.value, OperatorTypes.OP_EQUAL);
                                    break;

                                case QValue.Types.QVT_TYPEDOBJECT:
                                    res = CoreLibrary.RecursiveObjectOperation(new QValue(0), (QTypedObject)operand.value, OperatorTypes.OP_EQUAL);
                                    break;

                                default:
                                    throw OperatorNotImplemented(op, operand.TypeName);
                            }

                            operand.Dispose();
                            stack.Push(res);
                        }
                        break;
                    #endregion

                    #region misc

                    // The range operators build a sequence. `..` uses an implicit step of 1.0, and
                    // `...` takes an explicit step pushed between the two bounds.
                    case OperatorTypes.OP_DOTDOT:
                    case OperatorTypes.OP_DOTDOTDOT:
                        {
                            // The pop order is right bound, then step (only for OP_DOTDOTDOT),
                            // then left bound, which means operands were pushed as left, step,
                            // right.
                            QValue right = stack.PopValue();
                            QValue stepSize = op == OperatorTypes.OP_DOTDOTDOT ? stack.PopValue() : new QValue(1.0);
                            QValue left = stack.PopValue();
                            QValue res = new QValue();

                            // Only the two bounds are type-checked. The step is unboxed as a
                            // double below and throws InvalidCastException if it holds anything
                            // else.
                            if ((left.type == QValue.Types.QVT_SCALAR) && (right.type == QValue.Types.QVT_SCALAR))
                            {
                                double l = (double)left.value;
                                double s = (double)stepSize.value;
                                double r = (double)right.value;

                                res.type = QValue.Types.QVT_SEQUENCE;
                                // The sequence is defined by its start, step and element count,
                                // and Math2.CalcSequenceLength derives the count from the left
                                // bound, right bound and step. Example: 1..5 starts at 1.0 with
                                // step 1.0, and its length comes from CalcSequenceLength(1, 5, 1).
                                res.value = new QSequenceObject(runtimeAPI.GetAllocationFlags(), FltType, (double)left.value, (double)stepSize.value, Math.Math2.CalcSequenceLength(l, r, s));
                            }
                            else
                                throw OperatorNotImplemented(op, left.TypeName, right.TypeName, stepSize.TypeName);

                            // The implicit step created for `..` is disposed along with the popped
                            // values.
                            left.Dispose();
                            right.Dispose();
                            stepSize.Dispose();
                            stack.Push(res);
                        }
                        break;

                    // The conditional operator evaluates only the branch it selects.
                    case OperatorTypes.OP_COND_IF:
                        {
                            // Both branches are taken with Pop, so they can stay unevaluated. The
                            // condition, pushed first, is popped last with PopValue.
                            QValue iffalse = stack.Pop();
                            QValue iftrue = stack.Pop();
                            QValue cond = stack.PopValue();

                            // Only a scalar condition is accepted. Any other type throws, naming
                            // the types of all three operands.
                            if (cond.type == QValue.Types.QVT_SCALAR)
                            {
                                // The condition and the branch not taken are disposed first, and
                                // then only the chosen branch goes through `stack.Evaluate`.
                                // Example: with a condition of 0, only `iffalse` is evaluated.
                                if (cond.ToBoolean())
                                {
                                    cond.Dispose();
                                    iffalse.Dispose();
                                    stack.Push(stack.Evaluate(iftrue));
                                }
                                else
                                {
                                    cond.Dispose();
                                    iftrue.Dispose();
                                    stack.Push(stack.Evaluate(iffalse));
                                }
                            }
                            else
                                throw OperatorNotImplemented(op, cond.TypeName, iftrue.TypeName, iffalse.TypeName);
                        }
                        break;

                    // These three operators pop nothing here. Their two operands stay on the
                    // stack, and FunctionCall is called with the function name and an argument
                    // count of 2.
                    case OperatorTypes.OP_MIN:
                        FunctionCall("min", 2);
                        break;

                    case OperatorTypes.OP_MAX:
                        FunctionCall("max", 2);
                        break;

                    // Logical exclusive OR goes through the function named "xor", not the
                    // type-pair dispatch.
                    case OperatorTypes.OP_LOG_XOR:
                        FunctionCall("xor", 2);
                        break;

                    // An operator that is neither flagged as standard binary nor listed above
                    // throws, and the message names only the operator.
                    default:
                        throw OperatorNotImplemented(op);

                    #endregion
                }
            }
        }

        /// <summary>
        /// Builds the exception instead of throwing it, so callers write `throw
        /// OperatorNotImplemented(...)`, which the compiler treats as ending a switch case. The
        /// optional type names say which operand types were involved.
        /// </summary>
        private static NotImplementedException OperatorNotImplemented(OperatorTypes op, params string[] typeNames)
        {
            // Without type names the message uses the operator's default ToString, which is its
            // enum member name.
            if (typeNames.Length == 0)
                return new NotImplementedException("The operator " + op + " is currently not implemented!");

            // The type names are joined into a comma-separated list with each name in double
            // quotes. Example: types A and B give "A", "B".
            StringBuilder types = new StringBuilder();
            foreach (string typeName in typeNames)
            {
                if (types.Length > 0)
                    types.Append(", ");
                // A comma separator is added before every name except the first, based on whether
                // the builder is still empty.
                types.AppendFormat("\"{0}\"", typeName);
            }
            // With type names present, the operator is shown through
            // Compiler.Utils.ToCustomString, and the quoted list appears in parentheses after it.
            return new NotImplementedException(string.Format("The operator {0} is not implemented for variables of the type ({1})!", Compiler.Utils.ToCustomString(op), types.ToString()));
        }
        #endregion
    }
}
