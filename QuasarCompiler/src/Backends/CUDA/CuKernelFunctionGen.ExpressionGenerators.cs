/*
 * Translates expression nodes of a kernel function into CUDA source text. Most Emit methods
 * resolve their KRef operands to Variables with GetVariable, pick a CUDA helper or operator form,
 * create a fresh result variable with CreateVariable and record an assignment with
 * AddAssignmentStatement. They then return the result's reference. Operand side-effect freedom is
 * carried into the expression flags, and compile-time knowledge (constant, mtx_constant,
 * is_linear_sequence) is attached to result variables for later steps. Vector constructors and
 * static sequences are limited to FLOATN_MAXSIZE elements. Sequences may go past that limit, or be
 * computed at run time, only when dynamic kernel memory is enabled.
 */
using System;
using System.Linq;
using System.Reflection;

using Quasar.Compiler;
using Quasar.Runtime;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.Compiler.Backends.CUDA
{       
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        #region Expression Generators

        /// <summary>
        /// Cases are tested in order and the first match wins: power, integer division,
        /// vector-times-matrix with a scalar result, other vector/matrix products, mixed
        /// integer/float remainder, logical operators on non-scalars, then a plain binary
        /// expression. The scalar dot-product case must stay ahead of the general vector/matrix
        /// rejection, or it would never be reached.
        /// </summary>
        public KRefId EmitBinaryOperation(OperatorTypes op, KRef val1, KRef val2, KRef typeR)
        {
            Variable var1 = GetVariable(val1);
            Variable var2 = GetVariable(val2);
            Variable varR;

            // A single operand with side effects marks the whole expression as having side
            // effects.
            ExpressionFlags flags = (var1.HasNoSideEffects && var2.HasNoSideEffects) ? 
                ExpressionFlags.HasNoSideEffects : ExpressionFlags.None;

            if (op == OperatorTypes.OP_PW_POW || op == OperatorTypes.OP_POW)
            {
                // a^b -> pow(a, b), we abuse the fact that we can pass KRefs (converted to Variables behind the scenes)
                KRef[] refs = this.EmitFunctionCall("pow", val1, val2);
                // EmitFunctionCall returns an array of references whose first entry holds the pow
                // result, so no separate result variable is created on this path.
                varR = GetVariable(refs[0]);
            }
            else if ((op == OperatorTypes.OP_PW_DIVIDE || op == OperatorTypes.OP_DIVIDE) &&
                    val1.is_integer() && val2.is_integer())
            {
                // create a temporary variable which holds the variable.
                varR = CreateVariable(typeR, null, true);
                // This branch is entered only when both operands are integers. The declared result
                // type picks the helper: an integer typeR gives idiv, anything else gives sdiv
                // with a floating result.
                if (typeR.is_integer())
                {
                    // int : int -> idiv(int, int) -> int
                    AddAssignmentStatement(varR, flags, "idiv({0},{1})", var1, var2);
                }
                else
                {
                    // int : int -> sdiv(int, int) -> float
                    AddAssignmentStatement(varR, flags, "sdiv({0},{1})", var1, var2);
                }
            }
            else if (op == OperatorTypes.OP_MULTIPLY &&
                (val1.type == KTypeId.vec || val1.type == KTypeId.cvec) &&
                (val2.type == KTypeId.mat || val2.type == KTypeId.cmat) &&
                typeR.is_scalar())
            {
                // vector times matrix with a scalar return value -> dot product
                varR = CreateVariable(typeR, null, true);
                // dotprod is emitted only when the declared result is scalar; a vector or matrix
                // result falls through to the rejection below.
                AddAssignmentStatement(varR, flags, "dotprod({0},{1})", var1, var2);
            }
            else if (op == OperatorTypes.OP_MULTIPLY &&
                    (val1.type == KTypeId.mat || val1.type == KTypeId.cmat || val1.type == KTypeId.vec || val1.type == KTypeId.cvec) &&
                    (val2.type == KTypeId.mat || val2.type == KTypeId.cmat || val2.type == KTypeId.vec || val2.type == KTypeId.cvec))
            {
                // Any other product whose operands are both vector or matrix types ends here,
                // because no matrix product is generated inside a kernel.
                throw new NotSupportedException("Matrix multiplication with incompatible matrix dimensions.");
            }
            else if (op == OperatorTypes.OP_REMAINDER && 
                ((val1.type == KTypeId.iscalar && val2.type == KTypeId.scalar) || (val1.type == KTypeId.scalar && val2.type == KTypeId.iscalar)))
            {
                varR = CreateVariable(typeR, null, true);
                // The result keeps the linear-sequence mark if either operand carries it.
                varR.is_linear_sequence = var1.is_linear_sequence || var2.is_linear_sequence;
                AddAssignmentStatement(varR, new BinaryOpExpression(op, flags, var1, var2));
            }
            else if (Utils_II.IsLogicalOperator(op) && (var1.data.type != KTypeId.scalar || var2.data.type != KTypeId.scalar))
            {
                // Any logical operator other than AND and OR is mapped to logxor.
                string funcName = (op == OperatorTypes.OP_LOG_AND) ? "logand" : (
                                      (op == OperatorTypes.OP_LOG_OR) ? "logor" : "logxor");
                CastTypes castType;
                // see comment at bit32_t in convert.h
                if (!var1.data.SameType(typeR))
                {
                    // An operand not already of the result type is cast first, so the helper gets
                    // both arguments in typeR. Only the cast result's reference is kept; castType
                    // is discarded.
                    var1 = GetVariable(EmitCast(var1.ref_id, typeR, out castType));
                }
                if (!var2.data.SameType(typeR))
                {
                    var2 = GetVariable(EmitCast(var2.ref_id, typeR, out castType));
                }
                varR = CreateVariable(typeR, null, true);
                AddAssignmentStatement(varR, flags, "{0}({1}, {2})", funcName, var1, var2);
            }
            else
            {
                varR = CreateVariable(typeR, null, true);
                AddAssignmentStatement(varR,
                    new BinaryOpExpression(op, flags, var1, var2)
                );
            }            

            return varR.ref_id;
        }

        /// <summary>
        /// Each item must be a length-1 vector. The scan stops at the first item that is not one,
        /// and that leads to the exception below. Type facts about all items are gathered in a
        /// single pass and handed on to EmitVectorConstructor.
        /// </summary>
        public KRef EmitMatrixConstructor(params KRef[] items)
        {
            if (items.Length > FLOATN_MAXSIZE)
            {
                throw new KernelFunctionGeneratorException(
                    "Vector constructor accepts at most {0} elements!", FLOATN_MAXSIZE);
            }

            Variable[] vals = new Variable[items.Length];
            bool all_integers = true;
            bool any_complex = false; // one item is complex -> constructor/coupler is complex
            bool all_constant = true; // is every element constant.
            bool all_half = true;
            bool all_scalar = true;
            bool all_same_precision = true;
            // Holds the precision bits of the first item; every later item is compared against it
            // to decide all_same_precision.
            QTypeInfo.Flags precision = QTypeInfo.Flags.None;

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i].is_vec_of_length(1))
                {
                    vals[i] = GetVariable(items[i]);
                }
                else
                {
                    all_scalar = false;
                    break;
                }
                if (i == 0) 
                {
                    precision = items[i].precision & QTypeInfo.Flags.PrecisionMask;
                }
                all_integers = all_integers && items[i].is_integer();
                all_same_precision = all_same_precision && ((items[i].precision & QTypeInfo.Flags.PrecisionMask) == precision);
                all_half = all_half && items[i].is_half();               
                any_complex = any_complex || items[i].is_complex();
                // The vector counts as constant only if every element variable carries a scalar
                // constant.
                all_constant = all_constant && (vals[i].constant != null);
            }
            if (all_scalar)
            {
                return EmitVectorConstructor(items, vals, any_complex, all_integers, all_constant, all_same_precision, precision);
            }
            else 
            {
                throw new KernelFunctionGeneratorException("Matrix construction inside a kernel function is not supported.");
            }
        }

        /// <summary>
        /// The make_ prefix is chosen in priority order: complex, uniform half precision, any
        /// non-integer, uniform integer precision, default int. The element count is then appended,
        /// or N beyond four. For example, three float items a, b, c give make_scalar3(a,b,c).
        /// </summary>
        private KRef EmitVectorConstructor(KRef[] items, Variable[] vals, bool any_complex, bool all_integers, bool all_constant, 
            bool all_same_precision, QTypeInfo.Flags precision)
        {
            ExpressionBuilder builder = new ExpressionBuilder();
            Variable varR;

            if (any_complex)
            {
                varR = CreateVariable(new KRef(KTypeId.cvecX, items.Length), null, true);
                builder.Append("make_cscalar");
            }
            else if (all_same_precision && precision == QTypeInfo.Flags.Float_Half)
            {
                varR = CreateVariable(new KRef(KTypeId.vecX, items.Length, QTypeInfo.Flags.Float_Half), null, true);
                builder.Append("make___half");
            }
            else if (!all_integers)
            {
                varR = CreateVariable(new KRef(KTypeId.vecX, items.Length), null, true);
                builder.Append("make_scalar");
            }
            else if (all_same_precision && precision != QTypeInfo.Flags.None)
            {
                // All items have the same integer precision
                KRef refR = new KRef(KTypeId.ivecX, items.Length);
                refR.precision = precision;
                varR = CreateVariable(refR, null, true);
                // Uniform uint8 items, for instance, give make_uchar, followed by the count
                // suffix.
                builder.AppendFormat("make_{0}", GetNativeIntegerType(precision));
            }
            else // we use the default integer precision
            {
                varR = CreateVariable(new KRef(KTypeId.ivecX, items.Length), null, true);
                builder.Append("make_int");
            }
            // Counts from 1 to 4 become a digit suffix; six items give a name such as
            // make_scalarN(...).
            if (items.Length <= 4)
            {
                builder.Append(items.Length.ToString());
            }
            else
            {
                builder.Append("N");
            }

            builder.Append("(");
            builder.Append(vals[0]); // first element is always defined (we assume)
            for (int k = 1; k < items.Length; k++)
            {               
                builder.Append(",");
                builder.Append(vals[k]);
            }
            builder.Append(")");

            // With all elements known, the values are also folded into a 1 x n Matrix on
            // mtx_constant, so later steps can use them at compile time. The matrix holds int
            // values when all items are integers and double values otherwise.
            if (all_constant) 
            {
                // all elements are constant -> vector (or matrix value) is constant
                Array linear_data;
                if (all_integers)
                {
                    linear_data = new int[items.Length];
                    for (int k = 0; k < items.Length; k++) ((int[])linear_data)[k] = Convert.ToInt32(vals[k].constant);
                }
                else
                {
                    linear_data = new double[items.Length];
                    for (int k = 0; k < items.Length; k++) ((double[])linear_data)[k] = Convert.ToDouble(vals[k].constant);
                }
                varR.mtx_constant = new Matrix(linear_data, 1, items.Length);
                // is_linear_sequence is derived from that constant matrix, as IsSequence reports
                // it.
                varR.is_linear_sequence = IsSequence(varR.mtx_constant); 
            }

            // The constructor is side-effect free only if every element variable is.
            if (vals.All(v => v.HasNoSideEffects))
            {
                builder.flags |= ExpressionFlags.HasNoSideEffects;
            }

            // The built text is wrapped in a VectorConstrExpression carrying the element count.
            // The method returns the variable's KRef data, not its reference id.
            AddAssignmentStatement(varR, new VectorConstrExpression(builder.ToExpression(), items.Length));
            return varR.data;
        }

        /// <summary>
        /// Only the integer precision bits are examined. No precision bits and int32 both map to
        /// int, and any other combination raises NotSupportedException.
        /// </summary>
        private static string GetNativeIntegerType(QTypeInfo.Flags precision)
        {
            switch (precision & QTypeInfo.Flags.Integer_PrecisionMask)
            {
                case QTypeInfo.Flags.None:
                case QTypeInfo.Flags.Integer_int32:
                    return "int";
                case QTypeInfo.Flags.Integer_uint8:
                    return "uchar";
                case QTypeInfo.Flags.Integer_uint16:
                    return "ushort";
                case QTypeInfo.Flags.Integer_uint32:
                    return "uint";
                case QTypeInfo.Flags.Integer_uint64:
                    return "ulonglong";
                case QTypeInfo.Flags.Integer_int8:
                    return "char";
                case QTypeInfo.Flags.Integer_int16:
                    return "short";
                case QTypeInfo.Flags.Integer_int64:
                    return "longlong";
                default:
                    throw new NotSupportedException("The following precision is not supported: " + precision);
            }
        }

        /// <summary>
        /// Extension of EmitMatrixConstructor to higher dimensional matrices.
        /// </summary>
        public KRef EmitMatrixConstructor(QTypeInfo matrixType, KRef[] dims)
        {
            // When no dimensions are given but the type has a fixed length, that length becomes a
            // single constant dimension.
            if(dims.Length == 0 && matrixType.typeLength != null)
            {
                dims = new[] { this.EmitConstant(matrixType.typeLength.Value) };
            }
            // The matrix is created as a zero-filled allocation, and the first reference returned
            // by the allocation call is the result.
            return this.EmitMemAllocCall(AllocationTypes.Zeros,matrixType.ToString(), matrixType, dims)[0];
        }

        /// <summary>
        /// The static path is taken only when start, end and step are all compile-time constants.
        /// Otherwise, or when the static length is too large, the sequence goes to
        /// EmitDynamicSequence if dynamic kernel memory is enabled, and an exception is thrown if
        /// not.
        /// </summary>
        public KRef EmitSequence(KRef start, KRef end, KRef step)
        {
            Variable varStart = GetVariable(start);
            Variable varEnd = GetVariable(end);
            // An undefined step reference leaves varStep null, and the step is then treated as the
            // constant 1.
            Variable varStep = step.ref_id.Equals(KRefId.Undefined) ? null : GetVariable(step);

            double? startR = varStart.GetConstantDouble();
            double? endR = varEnd.GetConstantDouble();
            double? stepR = varStep != null ? varStep.GetConstantDouble() : 1;

            if (startR != null && endR != null && stepR != null) // entirely static evaluation
            {
                // The element count is floor((end - start) / step + 1). For example, start 1, step
                // 2 and end 9 give floor(8 / 2 + 1) = 5, and start 0, step 0.5 and end 1 give 3.
                int numel = (int)Math.Floor((endR.Value - startR.Value) / stepR.Value + 1);

                if (numel > FLOATN_MAXSIZE)
                {
                    if (this.compilerSettings.EnableKernelDynamicMemory)
                    {
                        return this.EmitDynamicSequence(varStart, varEnd, varStep);
                    }
                    else
                    {
                        throw new KernelFunctionGeneratorException("The maximal number of elements for a sequence in a kernel function is {0}!", FLOATN_MAXSIZE);
                    }
                }
                // The sequence is an integer sequence only if start, end and step are all whole
                // numbers. Its constants are then emitted as int and its type is ivecX; otherwise
                // they are doubles and the type is vecX.
                bool integerSequence = Utils_II.IsInteger(startR.Value) && Utils_II.IsInteger(endR.Value) && Utils_II.IsInteger(stepR.Value);
                KRef refStart = !integerSequence ? this.EmitConstant(startR.Value) : this.EmitConstant((int)startR.Value);
                KRef refStep = !integerSequence ? this.EmitConstant(stepR.Value) : this.EmitConstant((int)stepR.Value);
                KRef refR = new KRef(!integerSequence ? KTypeId.vecX : KTypeId.ivecX, numel);
                
                ExpressionBuilder builder = new ExpressionBuilder { flags = ExpressionFlags.HasNoSideEffects};
                // The emitted call is seq<T>(start, step). The length is carried by the translated
                // type T built from refR (numel elements), so the end value is not passed.
                builder.AppendFormat("seq<{0}>(", this.TranslateTypeName(refR, this.TypeConverter, true, false, false, null));
                builder.Append(this.GetVariable(refStart)); builder.Append(",");
                builder.Append(this.GetVariable(refStep)); builder.Append(")");

                // for optimization purposes, we have to hardwire the AST into the sequence
                Variable varR = CreateVariable(refR, null, true);
                // The concrete values from Utils_II.Seq are stored as the constant matrix.
                // is_linear_sequence is set only when the step is exactly 1.
                varR.mtx_constant = new Matrix(Utils_II.Seq(numel, startR.Value, stepR.Value), numel);                
                varR.is_linear_sequence = stepR.Value == 1;
                AddAssignmentStatement(varR, builder.ToExpression());
                return varR.data;
            }
            else // dynamically evaluated sequences
            {
                // Any non-constant bound or step lands here, so run-time sequences depend entirely
                // on the dynamic memory setting.
                if (this.compilerSettings.EnableKernelDynamicMemory)
                {
                    return this.EmitDynamicSequence(varStart, varEnd, varStep);
                }
                else
                {
                    throw new KernelFunctionGeneratorException("Arithmetic in sequence generation currently not supported in __kernel__ context. You may obtain this functionality by enabling the dynamic kernel memory compiler setting.");
                }
            }
        }

        /// <summary>
        /// Sets useDynamicMem and shows a performance hint naming the sequence form. It then emits
        /// seq(start, end, step) with a one-dimensional vec result, passing the literal 1 when no
        /// step variable exists.
        /// </summary>
        protected KRef EmitDynamicSequence(Variable varStart, Variable varEnd, Variable varStep)
        {
            this.useDynamicMem = true;
            ShowDynamicMemoryPerformanceHint(varStep != null ? "sequence a..b..c" : "sequence a..b");
            return this.EmitExpression("seq({0}, {1}, {2})", new KRef(KTypeId.vec) { num_dims = 1 }, varStart, varEnd, varStep == null ? (Expression)1 : new VariableRefExpression(varStep));
        }

        public KRef EmitConditionalIf(KRef condition, KRef expr_true, KRef expr_false)
        {
            Variable varCond = GetVariable(condition);
            Variable varT = GetVariable(expr_true);
            Variable varF = GetVariable(expr_false);

            // Differing types are accepted only when both branches are scalar; the result then
            // takes the length of the true branch and the non-integer type if either branch has one.
            if (!varT.data.SameType(varF.data))
            {
                if (!(varT.data.is_scalar() && varF.data.is_scalar()))
                {
                    throw new KernelFunctionGeneratorException(
                        "Conditional if: true and false expressions should return a value of the same type (got types `{0}` and `{1}`)!", varT.data.GetTypeInfo().ToString(), varF.data.GetTypeInfo().ToString());
                }
            }
            KTypeId typeR = (varT.data.is_integer() && !varF.data.is_integer()) ? varF.data.type : varT.data.type;
            Variable varR = CreateVariable(new KRef(typeR, varT.data.length), null, true);
            // Each part of the ternary is parenthesised, so compound sub-expressions keep their
            // meaning once substituted into the template.
            AddAssignmentStatement(varR, "(({0})?({1}):({2}))", varCond, varT, varF);
            return varR.data;
        }

        /// <summary>
        /// Looks up a function amongst builtin / custom implemented functions.
        /// </summary>
        protected bool LookupBuiltinFunction(string function_name, int num_args, out BuiltinFunctionDescriptor fd)
        {
            // An exact name-and-arity match is tried first. A key with arity -1 serves as a
            // fallback entry that matches any argument count.
            bool found = builtinFunctions.TryGetValue(new QFunctionKey(function_name, num_args), out fd);
            if (!found) found = builtinFunctions.TryGetValue(new QFunctionKey(function_name, -1), out fd);
            return found;
        }

        /// <summary>
        /// Convenience overload that discards the descriptor and reports only whether a match
        /// exists.
        /// </summary>
        public bool LookupBuiltinFunction(string function_name, int num_args)
        {
            BuiltinFunctionDescriptor fd;
            return LookupBuiltinFunction(function_name, num_args, out fd);
        }

        public bool IsFunctionImplemented(string function_name, int num_args, FunctionImplementedFlags flags)
        {
            // Builtins are checked before user functions, and each check runs only if its flag bit
            // is set. User functions are matched by name alone, so num_args plays no part in that
            // check.
            if ((flags & FunctionImplementedFlags.CheckBuiltinFunctions) > 0 && LookupBuiltinFunction(function_name, num_args)){
                return true;
            }
            else if ((flags & FunctionImplementedFlags.CheckUserFunctions) > 0 && userFunctions.ContainsKey(function_name)){
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Returns true if the value has a constant.
        /// </summary>
        public bool IsConstantValue(KRef value)
        {
            // Only the scalar constant field is tested; a value known only through mtx_constant
            // returns false here.
            Variable variable = GetVariable(value);
            return (variable.constant != null);
        }

        #endregion
    }
}
