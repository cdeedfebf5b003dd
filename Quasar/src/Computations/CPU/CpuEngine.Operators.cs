/*
 * Runs one operator instruction of the CPU engine against its value stack. It pops the operands,
 * computes a result that depends on their runtime types, and pushes the result back. Process first
 * checks the is_std_binary_operator table. Those operators share one path: pop two operands, offer
 * them to rre.ApplyOperator, and otherwise choose a case from binary_op_lut using the pair of
 * operand types. Every other operator has its own case with its own pop count and its own set of
 * accepted types. Operands are disposed and the result pushed only on success; an unsupported type
 * combination records its type names and falls through to a NotImplementedException at the end.
 */
using System;
using System.Text;

using Quasar.Compiler;

using Quasar.Computations.Math;

namespace Quasar.Computations.CPU
{
	using QValueTypeCombination = QRuntime.QValueTypeCombination;

    public sealed partial class CpuEngine : IComputationEngine, IDisposable
    {
		/// <summary>
		/// Every path ends in one of three ways: a pushed result, an early return after
		/// rre.ApplyOperator or FunctionCall has handled the operator, or a NotImplementedException
		/// thrown at the bottom. No path returns silently after popping without doing one of these.
		/// </summary>
		public void Process(OperatorTypes op)
		{
			// Non-null means the operator matched but the operand types did not. Null when control
			// reaches the bottom means the operator itself had no case.
			string[] typeCombinationNames = null; // We save the types we use for the operator for the cases we throw an exception.

			// The table is indexed by the operator's enum value, so every OperatorTypes member
			// needs an entry in it.
			if (is_std_binary_operator[(int)op])
			{
				// The right operand is on top of the stack, so it is popped first. It is taken
				// with Pop rather than PopValue, so a lazy expression stays unevaluated until the
				// short-circuit check below has run.
				QValue secondOperand = stack.Pop();
				// The left operand is taken with PopValue and is always a concrete value by the
				// time the short-circuit test reads its type.
				QValue firstOperand = stack.PopValue();

				QValue result = new QValue();

				// Short-circuit evaluation of logical and/or: a lazy second operand is skipped when the scalar first operand already decides the result.
				if (secondOperand.type == QValue.Types.QVT_LAZYEXPRESSION)
				{
					if (op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR)
					{
						// The first operand decides the result when its truth equals op == OR:
						// zero with AND, or non-zero with OR. Example: first 0 with AND gives
						// false == false, so 0 is pushed. First 2.5 with OR gives true == true, so
						// 1 is pushed. Convert.ToBoolean(double) treats any non-zero value, NaN
						// included, as true. A non-scalar first operand never short-circuits.
						if(firstOperand.type == QValue.Types.QVT_SCALAR && Convert.ToBoolean((double)firstOperand.value) == (op == OperatorTypes.OP_LOG_OR))
						{
							result.type = QValue.Types.QVT_SCALAR;
							// The short-circuit result is always a plain scalar, 1.0 for OR and
							// 0.0 for AND, and never a copy of the first operand.
							result.value = (op == OperatorTypes.OP_LOG_OR ? (double)1 : (double)0) ;
							stack.Push(result);

                            // Both operands are released here because neither reaches the later
                            // Dispose calls, and the lazy second operand is dropped without ever
                            // being evaluated.
                            firstOperand.Dispose();
                            secondOperand.Dispose();

							return;
						}
					}
				}

				// From here on the second operand is concrete. This covers lazy operands of every
				// operator, and of AND/OR when the first value did not decide the result.
				secondOperand = stack.Evaluate(secondOperand);

				// When this returns true, Process returns at once. It does not dispose the
				// operands or push anything, so the outcome is left entirely to that call.
				if (rre.ApplyOperator(op, firstOperand, secondOperand))
				{
					return;
				}


				// Ingore this big switch statement, it just runs the inner operators.
				switch (binary_op_lut[(int)firstOperand.type, (int)secondOperand.type])
				{
				// Scalar pairs produce plain doubles. Comparisons and logical operators encode
				// truth as 1.0 or 0.0 rather than as a bool value.
				case QValueTypeCombination.ScalarScalar:
					{
						result.type = QValue.Types.QVT_SCALAR;

						double first = (double)firstOperand.value;
						double second = (double)secondOperand.value;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							// Plain IEEE division: 1/0 yields positive infinity and 0/0 yields
							// NaN, with no exception.
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							// Math.Pow follows IEEE rules; for example, Pow(-8, 1.0/3) is NaN
							// rather than -2.
							result.value = System.Math.Pow(first, second);
							break;
						case OperatorTypes.OP_LESS:
							result.value = (first < second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_LESSOREQ:
							result.value = (first <= second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_GREATER:
							result.value = (first > second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_GREATEROREQ:
							result.value = (first >= second ? 1.0 : 0.0);
							break;
						// Exact double comparison, so NaN == NaN yields 0.0 and NaN != NaN yields
						// 1.0.
						case OperatorTypes.OP_EQUAL:
							result.value = (first == second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.value = (first != second ? 1.0 : 0.0);
							break;
						// Both sides are already evaluated here, so && and || only pick the
						// boolean result. For example, 0 and 3 gives false && true, which is 0.0.
						case OperatorTypes.OP_LOG_AND:
							result.value = Convert.ToBoolean(first) && Convert.ToBoolean(second) ? 1.0 : 0.0;
							break;
						case OperatorTypes.OP_LOG_OR:
							result.value = Convert.ToBoolean(first) || Convert.ToBoolean(second) ? 1.0 : 0.0;
							break;
						// Only the operators listed in this case succeed for two scalars. Any
						// other operator records the names and reaches the throw at the end.
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Matrix with scalar operands produce a matrix-typed result. The arithmetic comes
				// from Matrix operator overloads that take a double, so the scalar applies to
				// every element.
				case QValueTypeCombination.MatrixScalar:
					{
						Matrix first = (Matrix)firstOperand.value;
						double second = (double)secondOperand.value;

						result.type = QValue.Types.QVT_MATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						// The compound-assignment operators go through the inplace_ methods, and
						// whatever those methods return becomes the pushed result.
						case OperatorTypes.OP_ADD_ASSIGN:
							result.value = first.inplace_Add(second);
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(second);
							break;
						// Plain and pointwise multiply-assign share a case because, with a scalar
						// right side, both scale each element by the same value.
						case OperatorTypes.OP_MULTIPLY_ASSIGN:
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							result.value = first.inplace_Multiply(second);
							break;
						case OperatorTypes.OP_DIVIDE_ASSIGN:
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_Divide(second);
							break;
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_PointwisePow(second);
							break;
						case OperatorTypes.OP_LESS:
							result.value = first < second;
							break;
						case OperatorTypes.OP_LESSOREQ:
							result.value = first <= second;
							break;
						case OperatorTypes.OP_GREATER:
							result.value = first > second;
							break;
						case OperatorTypes.OP_GREATEROREQ:
							result.value = first >= second;
							break;
						case OperatorTypes.OP_EQUAL:
							result.value = Matrix.Eq(first, second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.value = Matrix.Neq(first, second);
							break;
						case OperatorTypes.OP_LOG_AND:
							result.value = second & first;
							break;
						case OperatorTypes.OP_LOG_OR:
							result.value = second | first;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Addition and multiplication commute, so the matrix is written first to reuse the
				// matrix-first overloads. Subtraction, division and power keep scalar-first order
				// because their operands cannot be swapped.
				case QValueTypeCombination.ScalarMatrix:
					{
						double first = (double)firstOperand.value;
						Matrix second = (Matrix)secondOperand.value;

						result.type = QValue.Types.QVT_MATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = second + first;
							break;
						case OperatorTypes.OP_SUB:
							// Scalar minus matrix, for example 10 - [1 2] gives [9 8], so the
							// order must stay first - second.
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = second * first;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_LESS:
							result.value = first < second;
							break;
						case OperatorTypes.OP_LESSOREQ:
							result.value = first <= second;
							break;
						case OperatorTypes.OP_GREATER:
							result.value = first > second;
							break;
						case OperatorTypes.OP_GREATEROREQ:
							result.value = first >= second;
							break;
						case OperatorTypes.OP_EQUAL:
							result.value = Matrix.Eq(first, second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.value = Matrix.Neq(first, second);
							break;
						case OperatorTypes.OP_LOG_AND:
							result.value = first & second;
							break;
						case OperatorTypes.OP_LOG_OR:
							result.value = first | second;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// With two matrices, PW_MULTIPLY and PW_DIVIDE use the * and / overloads. True
				// matrix multiplication and division are handled separately under OP_MULTIPLY and
				// OP_DIVIDE in the non-standard branch.
				case QValueTypeCombination.MatrixMatrix:
					{
						Matrix first = (Matrix)firstOperand.value;
						Matrix second = (Matrix)secondOperand.value;

						result.type = QValue.Types.QVT_MATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_ADD_ASSIGN:
							result.value = first.inplace_Add(second);
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(second);
							break;
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							result.value = first.inplace_Multiply(second);
							break;
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_Divide(second);
							break;
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_PointwisePow(second);
							break;
						case OperatorTypes.OP_LESS:
							result.value = first < second;
							break;
						case OperatorTypes.OP_LESSOREQ:
							result.value = first <= second;
							break;
						case OperatorTypes.OP_GREATER:
							result.value = first > second;
							break;
						case OperatorTypes.OP_GREATEROREQ:
							result.value = first >= second;
							break;
						case OperatorTypes.OP_EQUAL:
							result.value = Matrix.Eq(first, second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.value = Matrix.Neq(first, second);
							break;
						case OperatorTypes.OP_LOG_AND:
							result.value = first & second;
							break;
						case OperatorTypes.OP_LOG_OR:
							result.value = first | second;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Complex arithmetic gives a complex scalar. Only the equality tests switch the
				// result type to a plain scalar 1.0 or 0.0.
				case QValueTypeCombination.ComplexComplex:
					{
						result.type = QValue.Types.QVT_COMPLEXSCALAR;

						Complex first = (Complex)firstOperand.value;
						Complex second = (Complex)secondOperand.value;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = Math2.Pow(first, second);
							break;
						// Overrides the complex type set above so that the truth value is pushed
						// as an ordinary scalar.
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (first == second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (first != second ? 1.0 : 0.0);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Complex matrix with complex scalar operands always produce a complex matrix, and
				// even the equality operators keep that type.
				case QValueTypeCombination.ComplexMatrixComplex:
					{
						ComplexMatrix first = (ComplexMatrix)firstOperand.value;
						Complex second = (Complex)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_ADD_ASSIGN:
							result.value = first.inplace_Add(second);
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(second);
							break;
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							result.value = first.inplace_Multiply(second);
							break;
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_Divide(second);
							break;
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_PointwisePow(second);
							break;
						// Eq and Neq return the comparison as a complex matrix value, and the type
						// stays complex matrix to match.
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Eq(second, first);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Neq(second, first);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// As in the real case, addition and multiplication swap to matrix-first order,
				// while the other operators keep scalar-first order.
				case QValueTypeCombination.ComplexComplexMatrix:
					{
						Complex first = (Complex)firstOperand.value;
						ComplexMatrix second = (ComplexMatrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;
						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = second + first;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = second * first;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Eq(first, second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Neq(first, second);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// The only matrix-with-matrix case whose power-assign calls inplace_Pow. The other
				// in-place power cases call inplace_PointwisePow.
				case QValueTypeCombination.ComplexMatrixComplexMatrix:
					{
						ComplexMatrix first = (ComplexMatrix)firstOperand.value;
						ComplexMatrix second = (ComplexMatrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;
						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_ADD_ASSIGN:
							result.value = first.inplace_Add(second);
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(second);
							break;
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							result.value = first.inplace_Multiply(second);
							break;
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_Divide(second);
							break;
						// With a complex matrix on the right, inplace_Pow receives a whole matrix
						// as the exponent rather than a scalar.
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_Pow(second);
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Eq(first, second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Neq(first, second);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// A complex left operand with a real right operand gives a complex result. For
				// power, the double is wrapped in a Complex so that Math2.Pow receives two complex
				// arguments.
				case QValueTypeCombination.ComplexScalarScalar:
					{
						result.type = QValue.Types.QVT_COMPLEXSCALAR;

						Complex first = (Complex)firstOperand.value;
						double second = (double)secondOperand.value;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							// For example, i raised to the real power 2 becomes Pow(i, 2+0i).
							result.value = Math2.Pow(first, new Complex(second));
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (first == second ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (first != second ? 1.0 : 0.0);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Real scalar first with complex second. Equality compares with the complex value
				// on the left of ==, and a false comparison still yields a scalar 0.0.
				case QValueTypeCombination.ScalarComplexScalar:
					{
						result.type = QValue.Types.QVT_COMPLEXSCALAR;

						double first = (double)firstOperand.value;
						Complex second = (Complex)secondOperand.value;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = second + first;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = second * first;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = Math2.Pow(new Complex(first), second);
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (second == first ? 1.0 : 0.0);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (second != first ? 1.0 : 0.0);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Complex matrix with real scalar: the in-place and equality calls wrap the double
				// in a Complex with zero imaginary part, so they can use the complex-argument
				// overloads.
				case QValueTypeCombination.ComplexMatrixScalar:
					{
						ComplexMatrix first = (ComplexMatrix)firstOperand.value;
						double second = (double)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_ADD_ASSIGN:
							// The real scalar becomes a Complex before the in-place add, so the
							// complex-matrix method receives its usual argument type.
							result.value = first.inplace_Add(new Complex(second));
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(new Complex(second));
							break;
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							result.value = first.inplace_Multiply(new Complex(second));
							break;
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_Divide(new Complex(second));
							break;
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_PointwisePow(new Complex(second));
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							// Eq receives the wrapped scalar first and the matrix second, the same
							// argument order as the scalar-first case below.
							result.value = ComplexMatrix.Eq(new Complex(second), first);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Neq(new Complex(second), first);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				case QValueTypeCombination.ScalarComplexMatrix:
					{
						double first = (double)firstOperand.value;
						ComplexMatrix second = (ComplexMatrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;
						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = second + first;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = second * first;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_EQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Eq(new Complex(first), second);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = ComplexMatrix.Neq(new Complex(first), second);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Mixing a real matrix with a complex scalar promotes the result to a complex
				// matrix. No in-place or comparison operators are accepted for this pair.
				case QValueTypeCombination.MatrixComplex:
					{
						Matrix first = (Matrix)firstOperand.value;
						Complex second = (Complex)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				case QValueTypeCombination.ComplexMatrix:
					{
						Complex first = (Complex)firstOperand.value;
						Matrix second = (Matrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = second + first;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = second * first;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Complex matrix with real matrix. The pointwise multiply and divide assignments
				// call inplace_PointwiseMultiply and inplace_PointwiseDivide here, while other
				// pairs call inplace_Multiply and inplace_Divide.
				case QValueTypeCombination.ComplexMatrixMatrix:
					{
						ComplexMatrix first = (ComplexMatrix)firstOperand.value;
						Matrix second = (Matrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						case OperatorTypes.OP_ADD_ASSIGN:
							result.value = first.inplace_Add(second);
							break;
						case OperatorTypes.OP_SUB_ASSIGN:
							result.value = first.inplace_Subtract(second);
							break;
						case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
							// With a matrix on the right, the explicit pointwise methods are
							// called so that the operation works element by element.
							result.value = first.inplace_PointwiseMultiply(second);
							break;
						case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
							result.value = first.inplace_PointwiseDivide(second);
							break;
						case OperatorTypes.OP_PW_POW_ASSIGN:
							result.value = first.inplace_PointwisePow(second);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				case QValueTypeCombination.MatrixComplexMatrix:
					{
						Matrix first = (Matrix)firstOperand.value;
						ComplexMatrix second = (ComplexMatrix)secondOperand.value;

						result.type = QValue.Types.QVT_COMPLEXMATRIX;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						case OperatorTypes.OP_SUB:
							result.value = first - second;
							break;
						case OperatorTypes.OP_PW_MULTIPLY:
							result.value = first * second;
							break;
						case OperatorTypes.OP_PW_DIVIDE:
							result.value = first / second;
							break;
						case OperatorTypes.OP_PW_POW:
							result.value = first ^ second;
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// Two cell matrices are handled by CoreLibrary.RecursiveCellMatrixOperation, and
				// the QValue it returns, type included, replaces result as a whole.
				case QValueTypeCombination.CellMatrixCellMatrix:
					{
						Matrix first = (Matrix)firstOperand.value;
						Matrix second = (Matrix)secondOperand.value;

						result = CoreLibrary.RecursiveCellMatrixOperation(first, second, op);

						break;
					}
				// Only concatenation and equality work on strings. For example, "ab" + "cd" gives
				// "abcd", and ordering operators reach the error.
				case QValueTypeCombination.StringString:
					{
						string first = (string)firstOperand.value;
						string second = (string)secondOperand.value;

						result.type = QValue.Types.QVT_STRING;

						switch (op)
						{
						case OperatorTypes.OP_ADD:
							result.value = first + second;
							break;
						// The string type set above is discarded: the result is a new QValue built
						// from the bool.
						case OperatorTypes.OP_EQUAL:
							result = new QValue(first.Equals(second));
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result = new QValue(!first.Equals(second));
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// The scalar stays wrapped as a QValue and is passed with the cell matrix to the
				// recursive cell operation. The argument order matches the operand order, so
				// non-commutative operators keep their sense.
				case QValueTypeCombination.ScalarCellMatrix:
					{
						Matrix second = (Matrix)secondOperand.value;

						result = CoreLibrary.RecursiveCellMatrixOperation(firstOperand, second, op);

						break;
					}
				case QValueTypeCombination.CellMatrixScalar:
					{
						Matrix first = (Matrix)firstOperand.value;

						result = CoreLibrary.RecursiveCellMatrixOperation(first, secondOperand, op);

						break;
					}
				// References compare by object identity, so two distinct objects with equal
				// contents are not equal.
				case QValueTypeCombination.ReferenceReference:
					{
						switch (op)
						{
						case OperatorTypes.OP_EQUAL:
							result = new QValue(object.ReferenceEquals(firstOperand.value, secondOperand.value));
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result = new QValue(!object.ReferenceEquals(firstOperand.value, secondOperand.value));
							break;
						// Every other operator is dispatched on the first operand's kind, and the
						// second operand is cast to that same kind.
						default:
							if (firstOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
							{
								QObject first = (QObject)firstOperand.value;
								QObject second = (QObject)secondOperand.value;

								result = CoreLibrary.RecursiveObjectOperation(first, second, op);
							}
							else if (firstOperand.type == QValue.Types.QVT_TYPEDOBJECT)
							{
								QTypedObject first = (QTypedObject)firstOperand.value;
								QTypedObject second = (QTypedObject)secondOperand.value;

								result = CoreLibrary.RecursiveObjectOperation(first, second, op);
							}
							else
							{
								typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							}
							break;
						}

						break;
					}
				// object.Equals on the raw values makes two null values equal.
				case QValueTypeCombination.UndefinedUndefined:
					{
						switch (op)
						{
						case OperatorTypes.OP_EQUAL:
							result = new QValue(object.Equals(firstOperand.value, secondOperand.value));
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result = new QValue(!object.Equals(firstOperand.value, secondOperand.value));
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						break;
					}
				// A scalar paired with an object goes to the recursive object operation. The
				// second operand's type chooses between the QObject and QTypedObject overloads.
				case QValueTypeCombination.ScalarReference:
					{
						if (secondOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
						{
							result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QObject)secondOperand.value, op);
						}
						else
						{
							result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QTypedObject)secondOperand.value, op);
						}

						break;
					}
				case QValueTypeCombination.ReferenceScalar:
					{
						if (firstOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
						{
							result = CoreLibrary.RecursiveObjectOperation((QObject)firstOperand.value, secondOperand, op);
						}
						else
						{
							result = CoreLibrary.RecursiveObjectOperation((QTypedObject)firstOperand.value, secondOperand, op);
						}

						break;
					}
				// Any pair not handled above can still be compared: equality yields false and
				// inequality yields true, so comparing unrelated types never throws. Any other
				// operator reports the pair as unsupported.
				default:
					{
						switch (op)
						{
						case OperatorTypes.OP_EQUAL:
							result = new QValue(false);
							break;
						case OperatorTypes.OP_NOTEQUAL:
							result = new QValue(true);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}
						break;
					}
				}

				// Success is the only way out of the standard binary branch besides the early
				// returns. A failure leaves the operands undisposed and falls to the throw below.
				if (typeCombinationNames == null)
				{
					firstOperand.Dispose();
					secondOperand.Dispose();

					stack.Push(result);

					return;
				}
			}
			else
			{
				// The operators in this branch have their own pop counts and their own type rules,
				// and none of them uses the lazy short-circuit path.
				switch (op)
				{
				// Matrix multiplication, as opposed to the pointwise multiply in the standard
				// branch. Scalars still scale, and matrix pairs use the Multiply methods, which
				// return a QValue.
				case OperatorTypes.OP_MULTIPLY:
					{
						QValue secondOperand = stack.PopValue();
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						// Both operands were popped with PopValue, so they are already evaluated
						// when offered to rre.
						if (rre.ApplyOperator(op, firstOperand, secondOperand))
						{
							return;
						}

						switch (binary_op_lut[(int)firstOperand.type, (int)secondOperand.type])
						{
						case QValueTypeCombination.ScalarScalar:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (double)firstOperand.value * (double)secondOperand.value;
							break;
						case QValueTypeCombination.MatrixScalar:
							result.type = QValue.Types.QVT_MATRIX;
							result.value = (Matrix)firstOperand.value * (double)secondOperand.value;
							break;
						case QValueTypeCombination.ScalarMatrix:
							result.type = QValue.Types.QVT_MATRIX;
							result.value = (Matrix)secondOperand.value * (double)firstOperand.value;
							break;
						// Matrix.multiply returns a whole QValue, which replaces result, so no
						// type is set here.
						case QValueTypeCombination.MatrixMatrix:
							result = Matrix.multiply((Matrix)firstOperand.value, (Matrix)secondOperand.value);
							break;
						case QValueTypeCombination.ComplexComplex:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (Complex)firstOperand.value * (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrixComplex:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)firstOperand.value * (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexComplexMatrix:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)secondOperand.value * (Complex)firstOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrixComplexMatrix:
							result = ComplexMatrix.Multiply((ComplexMatrix)firstOperand.value, (ComplexMatrix)secondOperand.value);
							break;
						case QValueTypeCombination.ComplexScalarScalar:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (Complex)firstOperand.value * (double)secondOperand.value;
							break;
						case QValueTypeCombination.ScalarComplexScalar:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (Complex)secondOperand.value * (double)firstOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrixScalar:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)firstOperand.value * (double)secondOperand.value;
							break;
						case QValueTypeCombination.ScalarComplexMatrix:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)secondOperand.value * (double)firstOperand.value;
							break;
						case QValueTypeCombination.MatrixComplex:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (Matrix)firstOperand.value * (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrix:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (Matrix)secondOperand.value * (Complex)firstOperand.value;
							break;
						// Real and complex matrices are multiplied by first converting the real
						// one with CoreLibrary.complex. The temporary conversion is disposed after
						// ComplexMatrix.Multiply, and the original operand is disposed later.
						case QValueTypeCombination.ComplexMatrixMatrix:
							{
								QValue secondComplex = CoreLibrary.complex(secondOperand);
								result = ComplexMatrix.Multiply((ComplexMatrix)firstOperand.value, (ComplexMatrix)secondComplex.value);
								secondComplex.Dispose();
								break;
							}
						// The same promotion with the real matrix on the left: it is converted to
						// complex, multiplied, and the temporary is released.
						case QValueTypeCombination.MatrixComplexMatrix:
							{
								QValue firstComplex = CoreLibrary.complex(firstOperand);
								result = ComplexMatrix.Multiply((ComplexMatrix)firstComplex.value, (ComplexMatrix)secondOperand.value);
								firstComplex.Dispose();
								break;
							}
						case QValueTypeCombination.ScalarCellMatrix:
							result = CoreLibrary.RecursiveCellMatrixOperation(firstOperand, (Matrix)secondOperand.value, op);
							break;
						case QValueTypeCombination.CellMatrixScalar:
							result = CoreLibrary.RecursiveCellMatrixOperation((Matrix)firstOperand.value, secondOperand, op);
							break;
						case QValueTypeCombination.ScalarReference:
							if (secondOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
							{
								result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QObject)secondOperand.value, op);
							}
							else
							{
								result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QTypedObject)secondOperand.value, op);
							}
							break;
						case QValueTypeCombination.ReferenceScalar:
							if (firstOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
							{
								result = CoreLibrary.RecursiveObjectOperation((QObject)firstOperand.value, secondOperand, op);
							}
							else
							{
								result = CoreLibrary.RecursiveObjectOperation((QTypedObject)firstOperand.value, secondOperand, op);
							}
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						// break leaves switch(op) and reaches the throw at the end, with the
						// operands still undisposed.
						if (typeCombinationNames != null)
						{
							break;
						}

						firstOperand.Dispose();
						secondOperand.Dispose();

						stack.Push(result);

						return;
					}
				// Plain division accepts a smaller set of pairs than multiplication. A matrix or
				// complex-matrix divisor has no case here, except where the recursive cell and
				// object operations handle it.
				case OperatorTypes.OP_DIVIDE:
					{
						QValue secondOperand = stack.PopValue();
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						if (rre.ApplyOperator(op, firstOperand, secondOperand))
						{
							return;
						}

						// The same binary_op_lut lookup as above: the first operand's type is the
						// row and the second's is the column.
						switch (binary_op_lut[(int)firstOperand.type, (int)secondOperand.type])
						{
						case QValueTypeCombination.ScalarScalar:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = (double)firstOperand.value / (double)secondOperand.value;
							break;
						case QValueTypeCombination.MatrixScalar:
							result.type = QValue.Types.QVT_MATRIX;
							result.value = (Matrix)firstOperand.value / (double)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexComplex:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (Complex)firstOperand.value / (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrixComplex:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)firstOperand.value / (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexScalarScalar:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (Complex)firstOperand.value / (double)secondOperand.value;
							break;
						case QValueTypeCombination.ScalarComplexScalar:
							result.type = QValue.Types.QVT_COMPLEXSCALAR;
							result.value = (double)firstOperand.value / (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ComplexMatrixScalar:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (ComplexMatrix)firstOperand.value / (double)secondOperand.value;
							break;
						case QValueTypeCombination.MatrixComplex:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							result.value = (Matrix)firstOperand.value / (Complex)secondOperand.value;
							break;
						case QValueTypeCombination.ScalarCellMatrix:
							result = CoreLibrary.RecursiveCellMatrixOperation(firstOperand, (Matrix)secondOperand.value, op);
							break;
						case QValueTypeCombination.CellMatrixScalar:
							result = CoreLibrary.RecursiveCellMatrixOperation((Matrix)firstOperand.value, secondOperand, op);
							break;
						case QValueTypeCombination.ScalarReference:
							if (secondOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
							{
								result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QObject)secondOperand.value, op);
							}
							else
							{
								result = CoreLibrary.RecursiveObjectOperation(firstOperand, (QTypedObject)secondOperand.value, op);
							}
							break;
						case QValueTypeCombination.ReferenceScalar:
							if (firstOperand.type == QValue.Types.QVT_UNTYPEDOBJECT)
							{
								result = CoreLibrary.RecursiveObjectOperation((QObject)firstOperand.value, secondOperand, op);
							}
							else
							{
								result = CoreLibrary.RecursiveObjectOperation((QTypedObject)firstOperand.value, secondOperand, op);
							}
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						if (typeCombinationNames != null)
						{
							break;
						}

						firstOperand.Dispose();
						secondOperand.Dispose();

						stack.Push(result);

						return;
					}
				// Only two scalars are accepted. For example, 2 and 10 give Math.Pow(2, 10) =
				// 1024, and any matrix operand raises the error.
				case OperatorTypes.OP_POW:
					{
						QValue secondOperand = stack.PopValue();
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						if (rre.ApplyOperator(op, firstOperand, secondOperand))
						{
							return;
						}

						switch (binary_op_lut[(int)firstOperand.type, (int)secondOperand.type])
						{
						case QValueTypeCombination.ScalarScalar:
							result.type = QValue.Types.QVT_SCALAR;
							result.value = System.Math.Pow((double)firstOperand.value, (double)secondOperand.value);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
							break;
						}

						if (typeCombinationNames != null)
						{
							break;
						}

						firstOperand.Dispose();
						secondOperand.Dispose();

						stack.Push(result);

						return;
					}
				// The three compound-assignment operators share the pops and the rre hook. The
				// inner switches then choose the in-place method for each operator.
				case OperatorTypes.OP_MULTIPLY_ASSIGN:
				case OperatorTypes.OP_DIVIDE_ASSIGN:
				case OperatorTypes.OP_POW_ASSIGN:
					{
						QValue secondOperand = stack.PopValue();
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						if (rre.ApplyOperator(op, firstOperand, secondOperand))
						{
							return;
						}

						// Only matrix or complex-matrix left operands with scalar or complex right
						// operands appear here. Every other pair leaves result.value null.
						switch (binary_op_lut[(int)firstOperand.type, (int)secondOperand.type])
						{
						case QValueTypeCombination.MatrixScalar:
							result.type = QValue.Types.QVT_MATRIX;
							switch (op)
							{
							case OperatorTypes.OP_MULTIPLY_ASSIGN:
								result.value = ((Matrix)firstOperand.value).inplace_Multiply((double)secondOperand.value);
								break;
							case OperatorTypes.OP_DIVIDE_ASSIGN:
								result.value = ((Matrix)firstOperand.value).inplace_Divide((double)secondOperand.value);
								break;
							default:
								break;
							}

							break;
						case QValueTypeCombination.ComplexMatrixComplex:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							switch (op)
							{
							case OperatorTypes.OP_MULTIPLY_ASSIGN:
								result.value = ((ComplexMatrix)firstOperand.value).inplace_Multiply((Complex)secondOperand.value);
								break;
							case OperatorTypes.OP_DIVIDE_ASSIGN:
								result.value = ((ComplexMatrix)firstOperand.value).inplace_Divide((Complex)secondOperand.value);
								break;
							default:
								break;
							}

							break;
						case QValueTypeCombination.ComplexMatrixScalar:
							result.type = QValue.Types.QVT_COMPLEXMATRIX;
							switch (op)
							{
							case OperatorTypes.OP_MULTIPLY_ASSIGN:
								result.value = ((ComplexMatrix)firstOperand.value).inplace_Multiply((double)secondOperand.value);
								break;
							case OperatorTypes.OP_DIVIDE_ASSIGN:
								result.value = ((ComplexMatrix)firstOperand.value).inplace_Divide((double)secondOperand.value);
								break;
							default:
								break;
							}
							break;
						default:
							break;
						}

						// A null value is used as the failure signal: an operator or pair with no
						// matching inner case never assigns result.value, so it falls to the error
						// record.
						if (result.value != null)
						{
							firstOperand.Dispose();
							secondOperand.Dispose();

							stack.Push(result);

							return;
						}

						typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName };
						break;
					}

				// Unary minus pops a single operand, and only that operand's type name goes into
				// the error message.
				case OperatorTypes.OP_NEGATE:
					{
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						if (rre.ApplyOperator(op, firstOperand))
						{
							return;
						}

						switch (firstOperand.type)
						{
						case QValue.Types.QVT_SCALAR:
							result = new QValue(-Convert.ToDouble(firstOperand.value));
							break;
						case QValue.Types.QVT_MATRIX:
							result = -(Matrix)firstOperand.value;
							break;
						case QValue.Types.QVT_COMPLEXSCALAR:
							result = new QValue(-(Complex)firstOperand.value);
							break;
						case QValue.Types.QVT_COMPLEXMATRIX:
							result = -(ComplexMatrix)firstOperand.value;
							break;
						// Cell matrices and objects have no direct negation. Negation is expressed
						// as 0 minus the operand and passed through the recursive operations, so
						// each element x becomes 0 - x.
						case QValue.Types.QVT_CELLMATRIX:
							result = CoreLibrary.RecursiveCellMatrixOperation((QValue)0, (Matrix)firstOperand, OperatorTypes.OP_SUB);
							break;
						case QValue.Types.QVT_UNTYPEDOBJECT:
							result = CoreLibrary.RecursiveObjectOperation((QValue)0, (QObject)firstOperand.value, OperatorTypes.OP_SUB);
							break;
						case QValue.Types.QVT_TYPEDOBJECT:
							result = CoreLibrary.RecursiveObjectOperation((QValue)0, (QTypedObject)firstOperand.value, OperatorTypes.OP_SUB);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName };
							break;
						}

						if (typeCombinationNames != null)
						{
							break;
						}

						firstOperand.Dispose();

						stack.Push(result);

						return;
					}
				// Logical not: a scalar becomes a bool QValue, and a matrix uses the Matrix !
				// overload.
				case OperatorTypes.OP_INVERT:
					{
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						if (rre.ApplyOperator(op, firstOperand))
						{
							return;
						}

						switch (firstOperand.type)
						{
						case QValue.Types.QVT_SCALAR:
							// ToBoolean decides the truth of the scalar, and the result holds its
							// negation.
							result = new QValue(!firstOperand.ToBoolean());
							break;
						case QValue.Types.QVT_MATRIX:
							result = !(Matrix)firstOperand.value;
							break;
						// For cells and objects, inversion is expressed as 1 != element through
						// the recursive operations. An element of 1 gives 0, and an element of 0
						// gives 1.
						case QValue.Types.QVT_CELLMATRIX:
							result = CoreLibrary.RecursiveCellMatrixOperation((QValue)1, (Matrix)firstOperand, OperatorTypes.OP_NOTEQUAL);
							break;
						case QValue.Types.QVT_UNTYPEDOBJECT:
							result = CoreLibrary.RecursiveObjectOperation((QValue)1, (QObject)firstOperand.value, OperatorTypes.OP_NOTEQUAL);
							break;
						case QValue.Types.QVT_TYPEDOBJECT:
							result = CoreLibrary.RecursiveObjectOperation((QValue)1, (QTypedObject)firstOperand.value, OperatorTypes.OP_NOTEQUAL);
							break;
						default:
							typeCombinationNames = new string[] { firstOperand.TypeName };
							break;
						}

						if (typeCombinationNames != null)
						{
							break;
						}

						firstOperand.Dispose();

						stack.Push(result);

						return;
					}
				// Ranges. The two-part form pops start and end and uses a step of 1.0. The
				// three-part form pops end, step and start, in that order from the top of the
				// stack.
				case OperatorTypes.OP_DOTDOT:
				case OperatorTypes.OP_DOTDOTDOT:
					{
						// The end value is on top because it was pushed last.
						QValue thirdOperand = stack.PopValue();
						QValue secondOperand = op == OperatorTypes.OP_DOTDOTDOT ? stack.PopValue() : new QValue(1.0);
						QValue firstOperand = stack.PopValue();

						QValue result = new QValue();

						// Verify types of interval inputs.
						if (firstOperand.type == QValue.Types.QVT_SCALAR &&
							thirdOperand.type == QValue.Types.QVT_SCALAR)
						{
							result.type = QValue.Types.QVT_MATRIX;
							// Matrix.Seq receives start, end and then step. For example, operands
							// 0, 2, 10 pushed in that order give Seq(FltType, 0, 10, 2).
							result.value = Matrix.Seq(FltType, (double)firstOperand.value, (double)thirdOperand.value, (double)secondOperand.value);
						}
						else
						{
							// Only start and end have their types checked. The names are listed as
							// start, end, step, which is not the pop order.
							typeCombinationNames = new string[] { firstOperand.TypeName, thirdOperand.TypeName, secondOperand.TypeName };
							break;
						}

						firstOperand.Dispose();
						thirdOperand.Dispose();
						secondOperand.Dispose();

						stack.Push(result);

						return;
					}
				// The conditional operator pops the two branch values with Pop, so they stay
				// unevaluated, and the condition with PopValue.
				case OperatorTypes.OP_COND_IF:
					{
						// The else branch is on top, the then branch below it, and the condition
						// below both.
						QValue thirdOperand = stack.Pop();
						QValue secondOperand = stack.Pop();
						QValue firstOperand = stack.PopValue();

						if (firstOperand.type == QValue.Types.QVT_SCALAR)
						{
							// Only the chosen branch is passed through stack.Evaluate and pushed.
							// The other branch is disposed without being evaluated.
							if (firstOperand.ToBoolean())
							{
								firstOperand.Dispose();
								thirdOperand.Dispose();
								stack.Push(stack.Evaluate(secondOperand));
							}
							else
							{
								firstOperand.Dispose();
								secondOperand.Dispose();
								stack.Push(stack.Evaluate(thirdOperand));
							}
						}
						else
						{
							// A condition that is not a scalar, such as a matrix, is rejected
							// rather than reduced to a truth value.
							typeCombinationNames = new string[] { firstOperand.TypeName, secondOperand.TypeName, thirdOperand.TypeName };
							break;
						}

						return;
					}

				// min, max and xor are forwarded to FunctionCall with the function name and an
				// argument count of 2. Process pops nothing itself in these cases.
				case OperatorTypes.OP_MIN:
					{
						FunctionCall("min", 2);
						return;
					}
				case OperatorTypes.OP_MAX:
					{
						FunctionCall("max", 2);
						return;
					}

				case OperatorTypes.OP_LOG_XOR:
					{
						FunctionCall("xor", 2);
						return;
					}

				// The only path that reaches the bottom with a null list, which produces the
				// "currently not implemented" message.
				default:
					typeCombinationNames = null;
					break;
				}
			}

			// Non-null means a matched operator met unsupported operand types. The names are
			// listed in the order they were recorded.
			if (typeCombinationNames != null)
			{
				StringBuilder typesList = new StringBuilder();

				foreach (string name in typeCombinationNames)
				{
					if (typesList.Length > 0)
					{
						typesList.Append(", ");
					}

					// Each name is quoted and separated by a comma, so the names X and Y become
					// "X", "Y".
					typesList.AppendFormat("\"{0}\"", name);
				}

				// Utils.ToCustomString formats the operator for the message, while the fallback
				// below uses the enum's own ToString.
				throw new NotImplementedException(string.Format("The operator {0} is not implemented for variables of the type ({1})!", 
					Quasar.Compiler.Utils.ToCustomString(op), typesList.ToString()));
			}
			else
			{
				// Reached only for operators that neither the standard-binary table nor the switch
				// above handles.
				throw new NotImplementedException("The operator " + op + " is currently not implemented!");
			}
		}
    }
}
