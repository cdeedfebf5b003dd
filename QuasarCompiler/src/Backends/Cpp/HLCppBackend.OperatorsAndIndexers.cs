/*
 * Translates operators, named arguments, matrix and vector literals, indexing and constructor
 * calls into C++ expression templates for the HLC++ backend, working on the code block's
 * expression stack. Each Push method pops its operands with ReadArgs or Pop and may wrap them in
 * AutoCast to reconcile types. It then pushes a ParametrizedExpression (or a boolean, reference or
 * slice variant) whose template holds {n} placeholders for those operands. PushOperator first
 * settles operand and result types through an else-if chain of type rules, then picks a C++
 * spelling per operator. PushArrayIndexer resolves a variable and hands off to
 * PushArray2ndLevelIndexer, which the spread operator also calls once per element.
 */
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Linq;
using System.Text;

namespace Quasar.Compiler.Backends.Cpp
{
    internal partial class HLCppBackend : ICodeGeneratorBackend
    {
        /// <summary>
        /// Consumes as many stack expressions as the operator's arity and normally leaves one
        /// result expression. OP_SPREAD instead leaves one expression per vector element. Operators
        /// without a case below end in NotSupportedException.
        /// </summary>
        public void PushOperator(CodeGenerator.CodeBlock _cb, OperatorTypes op, QTypeInfo resultType) {
            var cb = (CodeBlock)_cb;
            // A named argument (name := value) becomes a NamedParam of the call that takes it.
            if (op == OperatorTypes.OP_DEF_ASSIGN) { PushDefAssign(cb); return; }

            // args[0] is treated as the left operand and args[1] as the right one in every rule
            // and template below.
            var numOperands = PostFixExpression.GetNumOperands(op);
            var args = ReadArgs(cb, numOperands);

            // The type rules form a single else-if chain, so only the first matching rule applies
            // and their order matters. If exactly one of two operands is void, the typed operand
            // is cast to a dynamic value and the result becomes Unspecified, so both sides are
            // combined dynamically. OP_PW_MULTIPLY always takes this branch, which casts only
            // args[0].
            if ((args.Length == 2 && args[0].typeInfo.typeSpec != QValue.Types.QVT_VOID && args[1].typeInfo.typeSpec == QValue.Types.QVT_VOID)
                || op == OperatorTypes.OP_PW_MULTIPLY) {
                    args[0] = AutoCast(args[0], QTypeInfo.Unspecified);
                    resultType = QTypeInfo.Unspecified;
            }
            else if (args.Length == 2 && args[0].typeInfo.typeSpec == QValue.Types.QVT_VOID && args[1].typeInfo.typeSpec != QValue.Types.QVT_VOID) {
                args[1] = AutoCast(args[1], QTypeInfo.Unspecified);
                resultType = QTypeInfo.Unspecified;
            }
            else if (args.Length == 2 && args[0].typeInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT && args[1].typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT) {
                args[0] = AutoCast(args[0], QTypeInfo.Unspecified);
                resultType = QTypeInfo.Unspecified;
            }
            else if (args.Length == 2 && args[0].typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT && args[1].typeInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT) {
                args[1] = AutoCast(args[1], QTypeInfo.Unspecified);
                resultType = QTypeInfo.Unspecified;
            }
            else if (args.Length == 2 &&
                ((byte)op >= (byte)OperatorTypes.OP_LESS && (byte)op <= (byte)OperatorTypes.OP_NOTEQUAL)) {

                // Comparisons cover every operator whose byte value lies from OP_LESS to
                // OP_NOTEQUAL, so this relies on those enum members being contiguous. Two void
                // operands give an Unspecified result.
                if (args[0].typeInfo.typeSpec == QValue.Types.QVT_VOID && args[1].typeInfo.typeSpec == QValue.Types.QVT_VOID) {
                    resultType = QTypeInfo.Unspecified;
                }
                else {
                    // A matrix-typed operand lends its type to the result. Scalar or matrix
                    // results then get integer int32 flags, so comparing a matrix with a scalar
                    // yields an integer-flagged matrix of the same shape.
                    if (Utils_II.IsMatrixType(args[0].typeInfo))
                        resultType = args[0].typeInfo.Copy();
                    else if (Utils_II.IsMatrixType(args[1].typeInfo))
                        resultType = args[1].typeInfo.Copy();

                    if (resultType.typeSpec == QValue.Types.QVT_SCALAR || resultType.typeSpec == QValue.Types.QVT_MATRIX)
                        resultType.flags |= QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int32;
                }
            }
            else if (args.Length == 2 && (args[0].typeInfo.flags & QTypeInfo.Flags.Integer) > 0 && (args[1].typeInfo.flags & QTypeInfo.Flags.Integer)>0
                && (Utils_II.IsScalar(args[0].typeInfo) || IsVecX(args[0].typeInfo, true))
                && (Utils_II.IsScalar(args[1].typeInfo) || IsVecX(args[1].typeInfo, true))
                && op!=OperatorTypes.OP_DIVIDE && op != OperatorTypes.OP_PW_DIVIDE && op != OperatorTypes.OP_POW && op != OperatorTypes.OP_PW_POW) {

                if (Utils_II.IsMatrixType(args[0].typeInfo))
                    resultType = args[0].typeInfo;
                else if (Utils_II.IsMatrixType(args[1].typeInfo))
                    resultType = args[1].typeInfo;
                else
                    resultType = args[0].typeInfo;
            }
            else if (args.Length == 2
                && ((args[0].typeInfo.flags & QTypeInfo.Flags.Integer) > 0) != ((args[1].typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                && (Utils_II.IsScalar(args[0].typeInfo) || IsVecX(args[0].typeInfo, true))
                && (Utils_II.IsScalar(args[1].typeInfo) || IsVecX(args[1].typeInfo, true))
                && op != OperatorTypes.OP_DIVIDE && op != OperatorTypes.OP_PW_DIVIDE) {

                if (Utils_II.IsMatrixType(args[0].typeInfo))
                    resultType = args[0].typeInfo.Copy();
                else if (Utils_II.IsMatrixType(args[1].typeInfo))
                    resultType = args[1].typeInfo.Copy();
                resultType.flags &= ~(QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_PrecisionMask);
            }
            else if (args.Length == 2
                && (Utils_II.IsMatrixType(args[0].typeInfo) || Utils_II.IsMatrixType(args[1].typeInfo))
                && (
                (Utils_II.IsMatrixType(args[0].typeInfo) && !IsVecX(args[0].typeInfo, true))
                || (Utils_II.IsMatrixType(args[1].typeInfo) && !IsVecX(args[1].typeInfo, true))
                )) {

                //How it is handled depends on the actually involved operator
                for (var i = 0; i < 2; ++i)
                    args[i] = AutoCast(args[i], QTypeInfo.Unspecified);
                resultType = QTypeInfo.Unspecified;

            }
            else if (args.Any(o => o.typeInfo.typeSpec == QValue.Types.QVT_VOID) && op != OperatorTypes.OP_SPREAD) {
                resultType = QTypeInfo.Unspecified;
            }
            else if (args.Length == 2 && Utils_II.IsComplexScalar(args[0].typeInfo) && (args[1].typeInfo.flags & QTypeInfo.Flags.Integer) > 0) {
                args[1] = AutoCast(args[1], QTypeInfo.Scalar);
            }
            else if (args.Length == 2 && (args[0].typeInfo.flags & QTypeInfo.Flags.Integer) > 0 && Utils_II.IsComplexScalar(args[1].typeInfo)) {
                args[0] = AutoCast(args[0], QTypeInfo.Scalar);
            }


            // Stays false for operators that have no case in the switch, which triggers the
            // exception at the end.
            var implemented = false;

            switch (op) {
                case OperatorTypes.OP_ADD:
                case OperatorTypes.OP_SUB:
                case OperatorTypes.OP_MULTIPLY:

                    // The table is indexed directly by the operator's byte value, so it relies on
                    // OP_ADD, OP_SUB and OP_MULTIPLY being the enum's first values, in that order.
                    var OpSyms = new[] { "+", "-", "*", "/", String.Empty, String.Empty };

                    // The escaped format produces a two-placeholder template; for OP_SUB it gives
                    // "{0}-{1}".
                    cb.stack.Push(new ParametrizedExpression(resultType,
                        String.Format("{{0}}{0}{{1}}",
                                      OpSyms[(byte)op]),
                        args));
                    implemented = true;
                    break;

                case OperatorTypes.OP_DIVIDE:
                case OperatorTypes.OP_PW_DIVIDE:

                    // Both operands integer: the divisor is cast to scalar so C++ does floating
                    // division. For example, 7 and 2 give 3.5 rather than integer 3.
                    if (IsInteger(args[0].typeInfo) && IsInteger(args[1].typeInfo)) {
                        cb.stack.Push(new ParametrizedExpression(resultType, "{0}/((scalar){1})", args));
                    }
                    else if ((args[0].typeInfo.flags & QTypeInfo.Flags.Integer) > 0 || (args[1].typeInfo.flags & QTypeInfo.Flags.Integer) > 0) {

                        // Only one side is integer: that side is cast to its scalar counterpart
                        // via ToScalarType, so both sides are floating.
                        if ((args[0].typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                            args[0] = AutoCast(args[0], ToScalarType(args[0].typeInfo));
                        if ((args[1].typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                            args[1] = AutoCast(args[1], ToScalarType(args[1].typeInfo));

                        cb.stack.Push(new ParametrizedExpression(resultType, "{0}/{1}", args));
                    }
                    else if (Utils_II.IsScalar(args[1].typeInfo) || args.All(p => IsScalar(p) || IsVecX(p.typeInfo, true))) {
                        cb.stack.Push(new ParametrizedExpression(resultType, "{0}/{1}", args));
                    }
                    else {
                        //force ariethmetic type evaluation if the two are incompatible

                        if (op == OperatorTypes.OP_DIVIDE)
                            cb.stack.Push(new ParametrizedExpression(resultType, "{0}/{1}", AutoCast(args, QTypeInfo.Unspecified)));
                        else
                            cb.stack.Push(new ParametrizedExpression(resultType, "({0}).ElemWise()/{1}", AutoCast(args, QTypeInfo.Unspecified)));
                    }

                    implemented = true;
                    break;

                case OperatorTypes.OP_PW_MULTIPLY:

                    // Element-wise multiply follows the same pattern: plain "*" for a scalar right
                    // operand or all scalar/vecX operands, otherwise ElemWise() on dynamic
                    // operands.
                    if (Utils_II.IsScalar(args[1].typeInfo) || args.All(p => IsScalar(p) || IsVecX(p.typeInfo, true)))
                        cb.stack.Push(new ParametrizedExpression(resultType, "{0}*{1}", args));
                    else
                        cb.stack.Push(new ParametrizedExpression(resultType, "({0}).ElemWise()*{1}", AutoCast(args, QTypeInfo.Unspecified)));

                    implemented = true;
                    break;

                case OperatorTypes.OP_POW:
                case OperatorTypes.OP_PW_POW:

                    // Both power operators become a call to the builtin "pow" with the operands as
                    // its arguments.
                    PushBuiltinFunctionCall(cb, "pow", resultType, args);
                    implemented = true;
                    break;

                case OperatorTypes.OP_NEGATE:
                    // When the result type is Unspecified, the operand is cast to a dynamic value
                    // before negation.
                    cb.stack.Push(new ParametrizedExpression(resultType, "-{0}", !IsUnspecifiedType(resultType) ? args : AutoCast(args, QTypeInfo.Unspecified)));
                    implemented = true;
                    break;

                case OperatorTypes.OP_INVERT:
                    // The int type (ignoring const) and void use C++ "!". Every other operand type
                    // goes through the lognot helper.
                    if (!ConstInvariantEqualType(args[0].typeInfo, QTypeInfo.Int) && args[0].typeInfo.typeSpec != QValue.Types.QVT_VOID) {
                        cb.stack.Push(new ParametrizedExpression(resultType, "lognot({0})", args));
                    } else {
                        cb.stack.Push(new ParametrizedExpression(resultType, "!{0}", args));
                    }
                    implemented = true;
                    break;

                case OperatorTypes.OP_LESS:
                case OperatorTypes.OP_LESSOREQ:
                case OperatorTypes.OP_GREATER:
                case OperatorTypes.OP_GREATEROREQ:
                case OperatorTypes.OP_EQUAL:
                case OperatorTypes.OP_NOTEQUAL:

                    // Indexed by offset from OP_LESS, so the enum order must match this table;
                    // OP_GREATEROREQ is offset 3 and gives ">=".
                    var CompOps = new[] { "<", "<=", ">", ">=", "==", "!=" };

                    // A scalar result becomes a BooleanExpression. Non-scalar results, such as the
                    // integer-flagged matrix types set earlier, stay ParametrizedExpressions. Both
                    // paths first equalize operand types with AutoCastVecXOrScalarEqualType.
                    if (Utils_II.IsScalar(resultType)) {
                        args = AutoCastVecXOrScalarEqualType(args);
                        cb.stack.Push(new BooleanExpression(resultType,
                          String.Format("{{0}}{0}{{1}}",
                                        CompOps[(byte)op - (byte)OperatorTypes.OP_LESS]),
                          args));
                    }
                    else {
                        cb.stack.Push(new ParametrizedExpression(resultType,
                          String.Format("{{0}}{0}{{1}}",
                                        CompOps[(byte)op - (byte)OperatorTypes.OP_LESS]),
                          AutoCastVecXOrScalarEqualType(args)));
                    }

                    implemented = true;
                    break;

                case OperatorTypes.OP_SPREAD:

                    // Expands only when the result's vector length is known. For each index it
                    // pushes the source expression and a constant int index, then lets the
                    // second-level indexer pop both and push the element access. A length-3
                    // argument leaves three element expressions on the stack.
                    if (args.Length == 1 && resultType.typeLength.HasValue) {
                        //emit expanded version but only if vector-length is known

                        for (int i = 0; i < resultType.typeLength.Value; ++i) {
                            cb.stack.Push(args[0]);
                            PushSymbol(cb, new Symbol(i), QTypeInfo.Int);
                            PushArray2ndLevelIndexer(cb, 1, false, null, resultType.GetElementTypeAtPosition(new[] { i }));
                        }
                        // Records on the backend that the stack now holds several arguments
                        // produced by one operand, with their count.
                        hasVariadicArgs = true;
                        variadicArgCount = resultType.typeLength.Value;
                        implemented = true;
                    }
                    else
                        throw new GenericCompilerException("The HLC++ backend currently does not support the use of the " +
                                      "spread operator `...` in this context, because the vector length of the argument could " +
                                      "not be statically determined. No trivial mapping onto C++ exists.");
                    break;
                case OperatorTypes.OP_LOG_XOR:
                case OperatorTypes.OP_LOG_OR:
                case OperatorTypes.OP_LOG_AND:
                    // Operands that are all int, scalar or vecX use the helper functions logand,
                    // logor and logxor. The exception is AND or OR with only int operands, which
                    // use native "&&" or "||". XOR with only int operands still calls logxor,
                    // because the inner All is false whenever the operator is XOR. Any other
                    // operand types fall back to native "&&", "||" or "^".
                    if (args.All(o => ConstInvariantEqualType(o.typeInfo, QTypeInfo.Int) ||
                                      ConstInvariantEqualType(o.typeInfo, QTypeInfo.Scalar) ||
                                      IsVecX(o.typeInfo, true)) &&
                        !args.All(o => ConstInvariantEqualType(o.typeInfo, QTypeInfo.Int) &&
                                      op != OperatorTypes.OP_LOG_XOR)) {
                        var funcName = op == OperatorTypes.OP_LOG_AND ? "logand" : op == OperatorTypes.OP_LOG_OR ? "logor" : "logxor";
                        cb.stack.Push(new ParametrizedExpression(resultType, funcName + "({0},{1})", args));
                    } else {
                        var opSym = op == OperatorTypes.OP_LOG_AND ? "&&" : op == OperatorTypes.OP_LOG_OR ? "||" : "^";
                        cb.stack.Push(new ParametrizedExpression(resultType, String.Format("{{0}}{0}{{1}}", opSym), args));
                    }
                    implemented = true;
                    break;
                case OperatorTypes.OP_COND_IF:
                    // The condition is cast to Int and both branches are cast to the result type,
                    // so the C++ ternary receives matching branch types.
                    cb.stack.Push(new ParametrizedExpression(resultType, "{0}?{1}:{2}",
                                                              new[] { AutoCast(args[0], QTypeInfo.Int),
                                                                      AutoCast(args[1], resultType),
                                                                      AutoCast(args[2], resultType) }));
                    implemented = true;
                    break;
                case OperatorTypes.OP_DOTDOT:
                case OperatorTypes.OP_DOTDOTDOT:

                    // With a vecX result and constant operands, a seq<T> over the result's C++
                    // type is emitted. Its first argument is args[0]'s constant. Its second is 1.0
                    // for OP_DOTDOT and args[1]'s constant otherwise. Both are read as double and
                    // rebuilt as symbols of the element type.
                    if (IsVecX(resultType, true) && IsConstantValue(args[0])
                        && (args.Length == 2 || IsConstantValue(args[1]))) {

                        var a = GetConstantValue<double>(args[0]);
                        var b = op == OperatorTypes.OP_DOTDOT ? 1.0 : GetConstantValue<double>(args[1]);

                        cb.stack.Push(new ParametrizedExpression(resultType, String.Format("seq<{0}>({{0}},{{1}})", GetCppTypeName(resultType, false, false, false)),
                                                                      new[] { ExprFromSymbol(cb.context, new Symbol(a), resultType.GetElementType()),
                                                                              ExprFromSymbol(cb.context, new Symbol(b), resultType.GetElementType()) }));
                    }
                    else {
                        // Otherwise the operands are brought to a common type from Unspecified,
                        // Int or Scalar, and a dynamic Range is emitted. For the three-operand
                        // form the arguments are passed as args[0], args[2], args[1], so the
                        // middle operand goes last.
                        args = AutoCastEqualType(args, QTypeInfo.Unspecified, QTypeInfo.Int, QTypeInfo.Scalar);

                        if (op == OperatorTypes.OP_DOTDOT)
                            cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified, "Range({0}, {1})",
                                   new[] { args[0], args[1] }));
                        else
                            cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified, "Range({0}, {1}, {2})",
                                                                         new[] { args[0], args[2], args[1] }));
                    }
                    implemented = true;
                    break;
            }

            // The message names the operator and lists all operand types to aid diagnosis.
            if (!implemented)
                throw new NotSupportedException("Operator not implemented yet: " + Utils.ToCustomString(op)
                                                + " operand types: " + String.Join(",", args.Select(p => p.typeInfo.ToString())));
        }

        /// <summary>
        /// Works only on a ConstantExpression and throws InvalidOperationException for anything
        /// else, so callers check IsConstantValue first. Convert.ChangeType throws when the stored
        /// value cannot be converted to T.
        /// </summary>
        private static T GetConstantValue<T>(Expression expr) {
            var constExpr = expr as ConstantExpression;
            if(constExpr == null) {
                throw new InvalidOperationException();
            }

            return (T)Convert.ChangeType(constExpr.constantValue, typeof(T));
        }

        /// <summary>
        /// Expects the value on top of the stack and the target reference beneath it. The cast to
        /// Reference fails if that entry is not a reference, and a non-variable symbol is rejected.
        /// The resulting VariableDefAssignExpression is later collected by PushConstructorCall into
        /// a NamedParam array.
        /// </summary>
        public void PushDefAssign(CodeGenerator.CodeBlock _cb) {
            var cb = (CodeBlock)_cb;
            var stackV = cb.stack.Pop();
            var stackR = (Reference)cb.stack.Pop();

            if (stackR.symbol.type != SymbolTypes.Variable)
                throw new InvalidOperationException("Variable name expected on the left handed side of the assignment!");

            cb.stack.Push(new VariableDefAssignExpression((string)stackR.symbol.value, stackV));
        }


        /// <summary>
        /// A vecX result emits make_ plus the part of its C++ type name before '&lt;', with one
        /// placeholder per argument, each cast to the element type. The pushed type drops the
        /// Integer flag.
        /// </summary>
        public void PushMatrixConstructor(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType) {
            var cb = (CodeBlock)_cb;

            if (IsVecX(resultType, true)) {
                var name = GetCppTypeName(resultType, false,false,false);
                var qtui = Utils_II.RemoveFlag(resultType, QTypeInfo.Flags.Integer);

                var args = ReadArgs(cb, num_args);
                cb.stack.Push(new ParametrizedExpression(qtui,
                    String.Format("make_{0}({1})", name.Split('<')[0], MakeParameterList(args.Length)),
                    AutoCast(args, resultType.GetElementType())) { IsComplex = false });
            }
            else {
                var args = ReadArgs(cb, num_args);

                // Otherwise all elements become dynamic values inside QValue::CreateMatrix.
                // AppendFormat halves the four opening braces to two, matching the two closing
                // braces appended literally, so the brace pair stays escaped alongside the {n}
                // placeholders.
                var heredoc = new StringBuilder();
                heredoc.AppendFormat("QValue::CreateMatrix({{{{ ");
                heredoc.Append(MakeParameterList(args.Length));
                heredoc.Append(" }})");
                cb.stack.Push(new ParametrizedExpression(resultType, heredoc.ToString(), AutoCast(args, QTypeInfo.Unspecified)));
            }
        }


        /// <summary>
        /// Indices are read before the switch. A type-info variable means the indexing names a
        /// type, so its type name is pushed. Functions and untyped objects push only the variable's
        /// expression with the expected result type. All other variables push the variable and then
        /// its indices, in the order the second-level indexer expects.
        /// </summary>
        public void PushArrayIndexer(CodeGenerator.CodeBlock _cb, string arrayName, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType) {
            var cb = (CodeBlock)_cb;

            CodeGenerator.Context matrixDef;
            var varInfo = cb.context.findVar(arrayName, out matrixDef);
            var args = ReadArgs(cb, num_indices);
            //call 2nd level indexer

            switch (varInfo.typeInfo.typeSpec) {
                case QValue.Types.QVT_TYPEINFO:
                    PushTypeName(cb, resultType);
                    break;
                case QValue.Types.QVT_FUNCTION:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    cb.stack.Push(ExprFromSymbol(cb.context, new Symbol(SymbolTypes.Variable, arrayName), resultType));
                    break;
                default:
                    cb.stack.Push(ExprFromVariable(varInfo));
                    args.ForEach(cb.stack.Push);
                    PushArray2ndLevelIndexer(cb, args.Length, isAssignment, s, resultType);
                    
                    break;
            }
        }

        /// <summary>
        /// The indexed expression must sit on the stack beneath its indices, since the indices are
        /// popped first. A single scalar index into a vecX is emitted inline.
        /// </summary>
        public void PushArray2ndLevelIndexer(CodeGenerator.CodeBlock _cb, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType) {
            var cb = (CodeBlock)_cb;

            var inputs = ReadArgs(cb, num_indices);
            var matrix = cb.stack.Pop();

            if (inputs.Length == 1 && IsVecX(matrix.typeInfo, true) && IsScalar(inputs[0].typeInfo)) {
                //emit inline to save function call overhead

                int index;
                // A constant index inside [0, length) becomes a member accessor, so index 2 on a
                // length-3 vector gives "(v).z". Otherwise a Reference uses vecX_get_ref_at,
                // giving an assignable element, and other expressions use vecX_get_at.
                if (IsConstantValue(inputs[0].typeInfo, out index)
                    && index>=0
                    && index<matrix.typeInfo.typeLength.Value) {
                    cb.stack.Push(new ParametrizedExpression(resultType, "({0})."+ GetVecXAccessor(matrix.typeInfo,index),
                       matrix));
                }
                else if (matrix is Reference) {
                    cb.stack.Push(new ParametrizedExpression(resultType, 
                        String.Format("(vecX_get_ref_at<{0}, {1}, Default>({{0}}, {{1}}))",
                            GetCppElementTypeName(matrix.typeInfo, false),
                            matrix.typeInfo.typeLength.Value), matrix, inputs[0]));
                }
                else {
                    cb.stack.Push(new ParametrizedExpression(resultType,
                        String.Format("(vecX_get_at<{0}, {1}, Default>({{0}}, {{1}}))",
                            GetCppElementTypeName(matrix.typeInfo, false),
                            matrix.typeInfo.typeLength.Value), matrix, inputs[0]));
                }
            }
            else if (inputs.Length==1 && IsVecX(matrix.typeInfo,true)
                && IsVecX(inputs[0].typeInfo, true)) {

                // A vecX indexed by another vecX becomes a slice reference built from the source
                // length and the index vector's element type and length.
                cb.stack.Push(new VecXSliceReference(resultType, matrix, inputs[0],
                    String.Format("(vecX_get_slice<{0}, {1}, {2}, {3}, Default>({{0}}, {{1}}))",
                        GetCppTypeName(QTypeInfo.Scalar,false,false,false),
                        matrix.typeInfo.typeLength.Value,
                        GetCppTypeName(inputs[0].typeInfo.GetElementType(),false,false,false),
                        inputs[0].typeInfo.typeLength.Value
                    ), matrix, inputs[0]));
            }
            else if (inputs.All(arg => IsInteger(arg.typeInfo))) {
                // With all-integer indices, only the indexed value is cast to dynamic and the
                // indices keep their types. Otherwise the value and the indices are all cast, and
                // in both cases the template is call syntax "{0}(...)" with indices starting at
                // placeholder 1.
                cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified,
                    String.Format("{{0}}({0})", MakeParameterList(num_indices, 1)), CoreUtils.Prepend(inputs, AutoCast(matrix, QTypeInfo.Unspecified))));
            }
            else
                cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified,
                    String.Format("{{0}}({0})", MakeParameterList(num_indices, 1)), AutoCast(CoreUtils.Prepend(inputs, matrix), QTypeInfo.Unspecified)));

            // For assignments, the access is wrapped as a MatrixElemReference holding the indices.
            // Reads are cast to a scalar result type when one is expected, and otherwise to a
            // dynamic value.
            if (isAssignment)
                cb.stack.Push(new MatrixElemReference(cb.stack.Pop(), inputs));
            else {
                if (Utils_II.IsScalar(resultType))
                    cb.stack.Push(AutoCast(cb.stack.Pop(), resultType));
                else
                    cb.stack.Push(AutoCast(cb.stack.Pop(), QTypeInfo.Unspecified));

            }
        }

        /// <summary>
        /// Vectors longer than four elements use el[index]; shorter ones use x, y, z, w, so index 1
        /// gives "y" and index 5 of a length-6 vector gives "el[5]".
        /// </summary>
        private static string GetVecXAccessor(QTypeInfo typeInfo, int index) {
            if (typeInfo.typeLength.Value > 4) {
                return String.Format("el[{0}]", index);
            }
            else {
                return new[] {"x", "y", "z", "w"}[index];
            }
        }

        /// <summary>
        /// Returns true when a constructor expression was pushed. It returns false when a type-info
        /// value does not qualify for construction, leaving the stack unchanged.
        /// </summary>
        private bool PushConstructorCall(CodeBlock cb, QTypeInfo typeInfo, Expression[] args, QTypeInfo resultType) {

            bool emittedCtorCall = true;

            switch (typeInfo.typeSpec) {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    //Le sigh, Matlab syntax is not unique, but it works ;-)   

                    String type;
                    // A matrix without a type parameter gets the scalar element type. A cell
                    // matrix must have one.
                    if (typeInfo.typeParameters.Length == 0) {
                        if (typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX)
                            throw new InvalidOperationException("Cell matrix type without type argument!");
                        // construct scalar type
                        type = GetCppTypeName(QTypeInfo.Scalar,false, false, false);
                    } else {
                        var typedObjInfo = typeInfo.typeParameters[0].typedObjectDef;
                        if (typedObjInfo != null) {
                            // Typed-object element types that need marshalling are rejected. Other
                            // typed objects use a different form of the C++ type name.
                            if (typedObjInfo.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.RequiresMarshalling))
                                throw new ArgumentException($"Matrix construction cannot be performed for type `{typedObjInfo.name}` because it requires marshalling - which is currently not supported.");
                            type = GetCppTypeName(typeInfo.typeParameters[0],false, true, false);
                        } else {
                            type = GetCppTypeName(typeInfo.typeParameters[0],false, false, false);
                        }
                    }

                    // max_dims selects the factory: 1 is Vector, 2 is Matrix, 3 is Cube, and 4 or
                    // more is NCube; max_dims 5 gives Min(4,3), which is NCube.
                    string kind = new[] { "Vector", "Matrix", "Cube", "NCube" }[Math.Min(resultType.max_dims-1,3)];

                    // A single vecX or void argument is handled by the QVT_TYPEINFO logic on this
                    // same typeInfo. That logic recurses only if typeInfo carries a type-info
                    // constant and otherwise returns false.
                    if (args.Length == 1 && (IsVecX(args[0].typeInfo, true) || args[0].typeInfo.typeSpec == QValue.Types.QVT_VOID)) {
                        goto case QValue.Types.QVT_TYPEINFO; // hack: recursion is the cleanest way here...
                    }

                    // Arguments beyond the dimension count are ignored: max_dims 2 with three size
                    // arguments passes only the first two. Above three dimensions the sizes are
                    // packed with make_intN.
                    var n = Math.Min(args.Length, resultType.max_dims);

                    cb.stack.Push(new ParametrizedExpression(resultType,
                        (resultType.max_dims > 3) ? String.Format("QValue::Create{0}<{1}>(make_intN({2}))", kind, type, MakeParameterList(n))
                        : String.Format("QValue::Create{0}<{1}>({2})", kind, type, MakeParameterList(n)),
                        Utils.Subarray(args, 0, n)));
                    break;

                // Complex matrices use the complex scalar element type and the host's factory. A
                // single vecX size argument is not supported.
                case QValue.Types.QVT_COMPLEXMATRIX:
                    kind = new[] { "Vector", "Matrix", "Cube", "NCube" }[Math.Min(resultType.max_dims-1,3)];
                    type = GetCppTypeName(QTypeInfo.Cscalar,false, false, false);

                    if (args.Length == 1 && IsVecX(args[0].typeInfo, true)) {
                        throw new NotSupportedException();
                    }



                    cb.stack.Push(new ParametrizedExpression(resultType,
                        String.Format("host->Create{0}<{1}>({2})", kind, type, MakeParameterList(args.Length)),
                        args));
                    break;
                case QValue.Types.QVT_UNTYPEDOBJECT:
                case QValue.Types.QVT_TYPEDOBJECT:
                    // Named arguments, if any, become a uniquely named NamedParam array declared
                    // as a statement before the expression. Their values fill that statement's
                    // placeholders by position among the named arguments, so a second named
                    // argument maps to {1}.
                    var typedObj = typeInfo.GetTypedObjectInfo();
                    if (typedObj == null)
                        throw new NotSupportedException();
                    string symbol = null;
                    //generate `addRef`-alike behavior: `typeInfo` owns the `typedObject`

                    var paramBuilder = new StringBuilder();

                    if (args.OfType<VariableDefAssignExpression>().Any()) {
                        symbol = GetUniqueVariableName(cb.context, "params", false);
                        paramBuilder.AppendFormat("NamedParam {0}[] = {{{{ ", symbol);
                        paramBuilder.Append(String.Join(", ", Utils_II.Select(args.OfType<VariableDefAssignExpression>(), (int index, VariableDefAssignExpression arg) => $"NamedParam(_T(\"{arg.name}\"), {{{index}}})")));
                        paramBuilder.Append(" }};");
                    }

                    cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, paramBuilder.ToString(), args.OfType<VariableDefAssignExpression>().Select(arg => arg.value).ToArray()));

                    // The type name is pushed and immediately popped again, so it becomes
                    // placeholder {0} of CreateObject, followed by the parameter array when one
                    // was declared.
                    PushTypeName(cb, typeInfo);
                    cb.stack.Push(new ParametrizedExpression(resultType, symbol==null? "QValue::CreateObject({0})" : $"QValue::CreateObject({{0}}, {symbol})", cb.stack.Pop()));
                    break;
                case QValue.Types.QVT_TYPEINFO:
               
                    // A type-info constant recurses with the type it holds. Non-matrix types
                    // always qualify. Real or complex matrix types qualify only with two or more
                    // arguments, or one argument that is Int or a matrix of known length; for
                    // example, constructing a matrix type with one int size recurses into the
                    // QVT_MATRIX case.
                    if (typeInfo.constantValue.HasValue
                        && typeInfo.constantValue.Value.type == QValue.Types.QVT_TYPEINFO
                        && (
                        (((QTypeInfo)typeInfo.constantValue.Value).typeSpec != QValue.Types.QVT_MATRIX
                        && ((QTypeInfo)typeInfo.constantValue.Value).typeSpec != QValue.Types.QVT_COMPLEXMATRIX)
                        || args.Length > 1 || args.Length==1 && (
                            args[0].typeInfo.Equals(QTypeInfo.Int)
                            || (args[0].typeInfo.typeSpec == QValue.Types.QVT_MATRIX && args[0].typeInfo.typeLength.HasValue)
                        ))) {
                        return PushConstructorCall(cb, ((QTypeInfo)typeInfo.constantValue.Value), args, resultType);
                    }
                    else {
                        emittedCtorCall = false;
                    }
                    break;
                default:
                    // Every other type kind is rejected with NotSupportedException.
                    throw new NotSupportedException();
            }

            return emittedCtorCall;
        }
    }
}
