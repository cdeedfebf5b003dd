/*
 * Emits C++ text for structured control flow, and provides the type, cast and string helpers used
 * across the rest of the backend. BeginControlStructureBlock pops the operands that the front end
 * left on the code block's stack, appends a header statement and then an opening brace.
 * EndControlStructureBlock closes that brace, adding break; for switch cases and a trailing while
 * for repeat blocks. Each Begin must therefore be matched by one End, and a repeat condition must
 * be pushed in between. WriteStatements turns the collected statements into lines and inserts
 * labels from the shared referencedLabels set, removing each label as it is printed. The cast
 * helpers wrap an expression in AutoCastExpression only when its type differs from the target
 * type. GetCppTypeName maps Quasar types to the C++ type names used in the generated code.
 */
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Compiler.Backends.CUDA;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Quasar.Compiler.Backends.Cpp
{
    internal partial class HLCppBackend : ICodeGeneratorBackend
    {
        /// <summary>
        /// Every case except the throwing default appends a header (or nothing, for switch cases
        /// beyond their labels), and the method then appends "{". ElseIf and Else first close the
        /// previous branch's brace themselves.
        /// </summary>
        public void BeginControlStructureBlock(ControlStructures type, CodeGenerator.CodeBlock _cb)
        {
            var cb = (CodeBlock)_cb;

            switch (type)
            {
                case ControlStructures.For:
                    // Operands come off the stack in reverse push order. The first pop is the loop
                    // variable (placeholder {0}), the second is the increment ({3}), the third is
                    // the bound ({2}) and the fourth is the initial value ({1}).
                    var step = (Reference)cb.stack.Pop();
                    var end = cb.stack.Pop();
                    var start = AutoCast(cb.stack.Pop(), step.typeInfo);
                    var init = AutoCast(cb.stack.Pop(), step.typeInfo);

                    // Only a constant increment fixes the loop direction. Example: an increment of
                    // 2 selects "for (i = a; i <= b; i += 2)". A constant 1 on a non-scalar loop
                    // variable falls through to the += form.
                    int? stepValue = null;
                    int initValueConstant;
                    bool isLoopVarScalar = Utils_II.IsScalar(step.typeInfo);

                    // for loops with constant steps
                    if (IsConstantValue(end.typeInfo, out initValueConstant)) stepValue = initValueConstant;

                    // When stepValue is null, every lifted comparison below is false, so the
                    // sign-based form is chosen. That form multiplies both sides by sign(step), so
                    // one test works for either direction.
                    cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified,
                        stepValue == 1 && isLoopVarScalar ? "for ({0} = {1}; {4} <= {2}; {0}++)" :
                        stepValue == -1 && isLoopVarScalar ? "for ({0} = {1}; {4} >= {2}; {0}--)" :
                        stepValue < 0 ? "for ({0} = {1}; {4} >= {2}; {0} += {3})" :
                        stepValue >= 0 ? "for ({0} = {1}; {4} <= {2}; {0} += {3})" :
                        // loops with dynamic steps: find out direction of loop
                        "for ({0} = {1}; (scalar)(sign({3}) * {0}) <= (scalar)(sign({3}) * {2}); {0} += {3})",
                        new[] { step, init, start, AutoCast(end, step.typeInfo), AutoCast(step, step.typeInfo) }));

                    break;

                case ControlStructures.If:
                    EmitStatement(cb, "if ({0})", cb.stack.Pop());
                    break;

                case ControlStructures.ElseIf:
                    var cond = cb.stack.Pop();

                    cb.statements.Add(new MiscStatement(cb.ip, "}"));
                    EmitStatement(cb, "else if ({0})", cond);
                    break;

                case ControlStructures.Else:
                    cb.statements.Add(new MiscStatement(cb.ip, "}"));
                    cb.statements.Add(new MiscStatement(cb.ip, "else"));
                    break;

                case ControlStructures.While:
                   EmitStatement(cb, "while ({0})", cb.stack.Pop());
                   break;
                case ControlStructures.Repeat:
                    cb.statements.Add(new MiscStatement(cb.ip, "do"));
                    break;

                case ControlStructures.Switch:
                    // The popped expression's nested argument lists are flattened into one array;
                    // everything except its last element is treated as the case values.
                    var sw_args = ((ParametrizedExpression)cb.stack.Pop()).args.OfType<ParametrizedExpression>().SelectMany(arg => arg.args).ToArray();
                    var sw_cond = cb.stack.Pop();

                    // A plain C++ switch is used only when the case values are the constants 0, 1,
                    // 2, … in order and the condition is an integer. The case labels emitted for
                    // SwitchCase are such consecutive indices.
                    if (IsSequence(sw_args.Take(sw_args.Length-1)) && IsInteger(sw_cond.typeInfo))
                    {
                        EmitStatement(cb, "switch ({0})", sw_cond);
                    }
                    else
                    {
                        // generate jump table for non-constant condition
                        EmitStatement(cb, $"switch (QValue::SwitchSelector({{{{{MakeParameterList(sw_args.Length - 1, 1)}}}}}, {{0}}))", 
                                      CoreUtils.Prepend(Utils.Subarray(sw_args, 0, sw_args.Length - 1), sw_cond));
                    }  
                    break;

                case ControlStructures.SwitchCase:
                    // pop match values in reversed order since they are pushed last to first
                    var sw_case_tests_count = GetConstantValue<int>(cb.stack.Pop());
                    // Labels run from this start index over the popped count. Example: start 2
                    // with count 3 emits case 2:, case 3:, case 4:.
                    var sw_case_tests = GetConstantValue<int>(cb.stack.Pop());

                    for (int i = sw_case_tests; i < sw_case_tests + sw_case_tests_count; i++)
                    {
                        // The index is pushed as an int symbol and immediately popped back, so
                        // that it reaches the statement as an expression.
                        PushSymbol(cb, new Symbol(i), QTypeInfo.Int);
                        cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, "case {0}:", cb.stack.Pop()));
                    }

                    break;

                default:
                    // Control structures without a case here are rejected rather than emitted.
                    throw new NotImplementedException();
            }

            cb.statements.Add(new MiscStatement(cb.ip, "{"));
        }

        public void EndControlStructureBlock(ControlStructures type, CodeGenerator.CodeBlock _cb)
        {            
            var cb = (CodeBlock)_cb;

            // The break; sits inside the case's braces, so control does not fall into the next
            // case.
            if (type == ControlStructures.SwitchCase) cb.statements.Add(new MiscStatement(cb.ip, "break;"));

            cb.statements.Add(new MiscStatement(cb.ip, "}"));

            // repeat-until introduces while(cond) as the final structure statement
            if(type == ControlStructures.Repeat)
            {
                // The repeat condition is popped only after the body has been closed, so it must
                // be on the stack when End is called. The negation turns "until cond" into "while
                // (!cond)", and addSemicolon terminates the do-while.
                var cond = cb.stack.Pop();

                cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, "while (!{0})", cond) { addSemicolon = true });
            }
        }

        public bool SetProperty(CodeGeneratorProperties property, object value)
        {
            // The backend accepts no property changes and reports every one as unhandled.
            return false;
        }

        public bool GetProperty(CodeGeneratorProperties property, out object value)
        {
            // Only the two properties below are answered, both with true; any other property
            // returns false with a null value.
            bool handled = false;
            value = null;

            switch (property)
            {
                case CodeGeneratorProperties.SupportsHighlevelControlFlow:
                    value = true;
                    handled = true;
                    break;

                case CodeGeneratorProperties.ReprocessMultiplatformFunctions:
                    value = true;
                    handled = true;
                    break;
            }

            return handled;
        }

        private static void WriteArgs(CodeGenerator.CodeBlock _cb, Expression[] args)
        {
            var cb = (CodeBlock)_cb;

            // Arguments are pushed in array order, so the last argument ends up on top of the
            // stack.
            foreach (var arg in args) cb.stack.Push(arg);
        }

        protected void CallCppCompiler(BackEndTaskQueue taskQueue, string inputFile, params string[] _linkModules)
        {
            // The native program goes beside the source (prog.64 on Linux) unless named by the user.
            var outputFile = outputBinaryFileName = outputBinaryFileName ?? program.GetFileName(CompiledProgram.FileTypes.HLNativeExecutable, typeEnvironment.ScalarType, false);

            var ec = new CppExtCompilerInterface(
                   typeEnvironment,
                   compilerSettings,
                   program.module_name,
                   inputFile,
                   outputFile,
                   compiler.stdOut);

            ec.useDynMem = true;
            ec.useHostAPI = true;
            ec.useCpp17 = true;
            ec.preprocessorDefines.Add("__QUASAR_NO_EXPORTS__");
            // The params array is copied into a new list for the compiler interface.
            ec.linkModules = new List<string>(_linkModules);
            ec.CallExternalCompiler(taskQueue);
        }

        #region Utility Functions

        public event PushExpressionDelegate PushExpression;


        private static bool IsAtomicOperator(OperatorTypes op)
        {
            // Casts are never treated as atomic here, even though every other operator defers to
            // the shared check.
            if (op == OperatorTypes.OP_CAST) return false;

            return Utils_II.IsAtomicOperator(op);
        }

        private static bool IsConstantValue(Expression expr)
        {
            return expr.typeInfo.constantValue.HasValue;
        }

        private static bool IsConstantValue(QTypeInfo typeInfo, out int value)
        {
            // catch constant integers, especially in switch statements
            if (typeInfo.constantValue.HasValue)
            {
                // The constant is converted with ToInt; on failure the out value is 0.
                value = typeInfo.constantValue.Value.ToInt();
                return true;
            }
            value = 0;
            return false;
        }

        private static string GetHeaderFileName(string fileName)
        {
            // Replaces the extension while keeping the directory, e.g. "out/prog.cpp" becomes
            // "out/prog.h".
            return Path.ChangeExtension(Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName)) , ".h");
        }

        private static string FunctionTypeToString(QTypeInfo typeInfo, bool escapeBraces = true)
        {
            // remove constant modifier form function types for decorated names
            var fti = typeInfo as FunctionTypeInfo;

            // The type is copied only when some argument carries hwconst, so the caller's type
            // object is never modified.
            if (fti != null && (fti.inArgTypes.Any(arg => ((arg.access_modifier & AccessModifiers.hwconst) > 0))
                             || fti.outArgTypes.Any(arg => ((arg.access_modifier & AccessModifiers.hwconst) > 0))))
            {
                fti = (FunctionTypeInfo)fti.Copy();
                fti.inArgTypes = fti.inArgTypes.Map(arg => arg.RemoveAccessModifier(AccessModifiers.hwconst));
                fti.outArgTypes = fti.outArgTypes.Map(arg => arg.RemoveAccessModifier(AccessModifiers.hwconst));
            }
            
            var str = (fti ?? typeInfo).ToString();

            // Braces are doubled because the result is later used inside format strings; "??" is
            // split so the C++ compiler cannot read it as a trigraph.
            return EscapeTrigraphs(escapeBraces ? EscapeBraces(str) : str);
        }

        private void WriteStatements(IndentedWriter writer, List<Statement> list, bool mainBody)
        {
            foreach (var statement in list)
            {
                // A label is written just before the statement at its address and removed from the
                // set, so it appears only once. It is outdented one level and given an empty
                // statement, because a C++ label must precede a statement.
                if (referencedLabels.Contains(statement.localAddress))
                {
                    referencedLabels.Remove(statement.localAddress);

                    writer.Indent(-1);
                    writer.WriteLine(GetLabel(statement.localAddress) + ": ;");
                    writer.Indent(1);
                }

                var sb = new StringBuilder();
                statement.Build(sb);

                if(sb.Length > 0) writer.WriteLine(sb.ToString());
            }

            // print last label if it is merly a pointer to the return address
            if (mainBody && referencedLabels.Count == 1 && list.Count > 0 && referencedLabels.First() >= list.Last().localAddress - 1)
            {
                writer.Indent(-1);
                writer.WriteLine(GetLabel(referencedLabels.First()) + ": ;");
                writer.Indent(1);
                referencedLabels.Clear();
            }
        }

        private static string MakeParameterList(int num_args, int offset = 0)
        {
            // Builds format placeholders, e.g. (3, 1) gives "{1}, {2}, {3}" and a count of 0 gives
            // an empty string.
            return string.Join(", ", Enumerable.Range(0, num_args).Select(i => "{" + (offset + i) + "}"));
        }

        private static string EnumToString<T>(string prefix, T enumValue) where T: struct, IConvertible, IFormattable
        {
            var enumInt = enumValue.ToInt32(null);
            var enums = Enum.GetValues(typeof(T));
            // A defined member maps directly to PREFIX_NAME in upper case. GetValues and GetNames
            // list members in the same order, so the index is valid for both.
            int valueIndex = Array.IndexOf(enums, enumValue);

            if (valueIndex >= 0)
            {
                var names = Enum.GetNames(typeof(T));
                return $"{prefix}_{names[valueIndex].ToUpper()}";
            }
            else
            {
                var sb = new StringBuilder();
                int i = 0;

                // Otherwise each set bit is tested as its own value. Example: with members A = 1
                // and C = 4, the value 5 yields "PREFIX_A | PREFIX_C". Bits without a member are
                // dropped, and zero or negative values give an empty string.
                while (enumInt > 0)
                {
                    if ((enumInt & 1) > 0)
                    {
                        var val = (T)Enum.ToObject(typeof(T), (enumInt & 1) << i);
                        if (Array.IndexOf(enums, val) >= 0)
                        {
                            if (sb.Length > 0) sb.Append(" | ");

                            sb.AppendFormat("{0}_{1}", prefix, val.ToString("F", null).ToUpper());
                        }
                    }
                    enumInt = enumInt >> 1;
                    ++i;
                }

                return sb.ToString();
            }
        }

        public static string EscapeCString(string value)
        {
            // escape C preprocessor backslash
            value = Utils.Escape(value);

            return value;
        }

        public static string EscapeBraces(string value)
        {
            // Doubles braces so that literal text survives string.Format.
            return value.Replace("{", "{{").Replace("}", "}}");
        }

        public static string EscapeTrigraphs(string value)
        {
            return value.Replace("??", "?\\?");
        }

        private static bool IsScalar(QTypeInfo typeInfo)
        {
            // Both real and complex scalars count.
            return typeInfo.typeSpec == QValue.Types.QVT_SCALAR || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXSCALAR;
        }

        private static bool IsScalar(Expression p)
        {
            return IsScalar(p.typeInfo);
        }

        private static bool IsInteger(QTypeInfo typeInfo)
        {
            // Only real scalars carrying the Integer flag qualify; complex scalars never do.
            return typeInfo.typeSpec == QValue.Types.QVT_SCALAR && typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer);
        }

        private static bool IsVecX(QTypeInfo typeInfo, bool rowVectorOnly = true)
        {
            // A VecX is a real or complex matrix whose length is known. With rowVectorOnly it must
            // also have a non-singleton second dimension.
            return (typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                    && typeInfo.typeLength.HasValue && (!rowVectorOnly || ((typeInfo.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim2) > 0));
        }

        private static bool IsMatrix(QTypeInfo typeInfo)
        {
            // Matrix types whose length is unknown, or which lack the non-singleton
            // second-dimension flag, so they are not VecX.
            return (typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX ||
                    typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                   && (!typeInfo.typeLength.HasValue || (typeInfo.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim2) == 0);                   
        }

        private static bool IsVecX(Expression p)
        {
            return IsVecX(p.typeInfo);
        }

        private static bool IsScalarOrVecX(Expression p)
        {
            return IsScalar(p) || IsVecX(p);
        }

        private static bool IsScalarOrVecX(QTypeInfo typeInfo)
        {
            return IsScalar(typeInfo) || IsVecX(typeInfo);
        }

        private static QTypeInfo ToScalarType(QTypeInfo typeInfo)
        {
            // The copy keeps the caller's type unchanged while the Integer flag is cleared,
            // turning an int type into its scalar counterpart.
            typeInfo = typeInfo.Copy();
            typeInfo.flags &= ~QTypeInfo.Flags.Integer;

            return typeInfo;
        }        

        private static bool IsSequence(IEnumerable<Expression> sequence)
        {
            // Returns true only for the constants 0, 1, 2, … in order. Example: [0, 1, 2] passes
            // but [1, 2] fails; an empty sequence passes.
            var enm = sequence.GetEnumerator();
            int i = 0;

            while(enm.MoveNext())
            {
                int value;

                if (!IsConstantValue(enm.Current.typeInfo, out value) || value != i)
                    return false;
                
                ++i;
            }

            return true;
        }

        Expression[] AutoCast(Expression[] expr, QTypeInfo newType)
        {
            return expr.Map(e => AutoCast(e, newType));
        }

        Expression AutoCast(Expression expr, QTypeInfo newType)
        {
            // Any two VecX types whose Integer flags agree are left uncast; the XOR is set exactly
            // when the flags differ.
            if ((IsVecX(expr.typeInfo) && IsVecX(newType)) && !(expr.typeInfo.flags ^ newType.flags).HasFlag(QTypeInfo.Flags.Integer))
                return expr;
            
            if (ConstInvariantEqualType(expr.typeInfo, newType))
                return expr;

            // Uncast strips an existing cast first, so casts are not stacked.
            return new AutoCastExpression(this, expr.Uncast, newType);
        }

        Expression[] AutoCastFunctionArg(Expression[] expr, QTypeInfo newType)
        {
            return expr.Map(e => AutoCastFunctionArg(e, newType));
        }

        Expression AutoCastFunctionArg(Expression expr, QTypeInfo newType)
        {
            // An Unspecified parameter type accepts the argument as it is.
            if (IsUnspecifiedType(newType)) return expr;

            return AutoCast(expr, newType);
        }

        static bool IsUnspecifiedType(QTypeInfo typeInfo)
        {
            return ConstInvariantEqualType(typeInfo, QTypeInfo.Unspecified);
        }

        static bool ConstInvariantEqualType(QTypeInfo a, QTypeInfo b)
        {
            // Types are compared after removing const from both sides, so a const and a non-const
            // version of the same type are equal.
            return a.RemoveAccessModifier(AccessModifiers.@const).Equals(b.RemoveAccessModifier(AccessModifiers.@const));
        }

        static bool IntegerConstInvariantEqualType(QTypeInfo a, QTypeInfo b)
        {
            return a.RemoveFlag(QTypeInfo.Flags.None).RemoveAccessModifier(AccessModifiers.@const)
                .Equals(b.RemoveFlag(QTypeInfo.Flags.None).RemoveAccessModifier(AccessModifiers.@const));
        }

        static bool IsQValueCppMappedType(QTypeInfo a)
        {
            // True for real or complex matrices with length 0 or unknown, for any complex matrix,
            // and for typed objects, cell matrices and void.
            return (a.typeSpec == QValue.Types.QVT_MATRIX && (a.typeLength ?? 0) == 0) ||
                        (a.typeSpec == QValue.Types.QVT_COMPLEXMATRIX && (a.typeLength ?? 0) == 0) ||
                        a.typeSpec == QValue.Types.QVT_COMPLEXMATRIX || a.typeSpec == QValue.Types.QVT_TYPEDOBJECT || a.typeSpec == QValue.Types.QVT_CELLMATRIX
                        || a.typeSpec == QValue.Types.QVT_VOID;
        }

        Expression[] AutoCastVecXOrScalarEqualType(Expression[] expr)
        {

            // The rules are tried in order. Matching types are returned unchanged, and an empty
            // array is also returned as is. If every element is a scalar, all are cast to Scalar.
            if (expr.All(e => ConstInvariantEqualType(e.typeInfo, expr[0].typeInfo)))  return expr;
            if (expr.All(e => e.typeInfo.IsScalar())) return AutoCast(expr, QTypeInfo.Scalar);

            // The first VecX type found becomes the target when the others are scalars or that
            // same type. Example: a scalar with a scalar3 casts both to that scalar3 type.
            var vecXType = expr.FirstOrDefault(arg => arg.typeInfo.IsVecXType())?.typeInfo;
            if (vecXType != null && expr.All(e => e.typeInfo.IsScalar() || ConstInvariantEqualType(e.typeInfo, vecXType)))
                return AutoCast(expr, vecXType);

            // VecX operands that match once flags are normalized are cast to the VecX type without
            // its Integer flag. Anything else falls back to Unspecified.
            if (vecXType != null && expr.All(e => e.typeInfo.IsVecXType() && IntegerConstInvariantEqualType(e.typeInfo, vecXType)))
                return AutoCast(expr, vecXType.RemoveFlag(QTypeInfo.Flags.Integer));

            return AutoCast(expr, QTypeInfo.Unspecified);
        }

        Expression[] AutoCastEqualType(Expression[] expr,  ref QTypeInfo resultType)
        {
            // resultType changes only when the types differ; it then becomes Unspecified and every
            // element is cast to it.
            if (expr.All(e => ConstInvariantEqualType(e.typeInfo, expr[0].typeInfo)))  return expr;
            resultType = QTypeInfo.Unspecified;
            return AutoCast(expr, resultType);
        }

        Expression[] AutoCastEqualType(Expression[] expr, params QTypeInfo[] supportedTypes)
        {

            // The array is kept as is only when its first type is among the supported types and
            // all elements share that type.
            if (supportedTypes.Any(t => ConstInvariantEqualType(t, expr[0].typeInfo)) && expr.All(e => ConstInvariantEqualType(e.typeInfo, expr[0].typeInfo))) return expr;
            return AutoCast(expr, QTypeInfo.Unspecified);
        }


        public string GetCppTypeName(QTypeInfo typeInfo, bool lockedType = false, bool structFieldType = false, bool allowIntVecTypes = false)
        {
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_VOID:
                    return "QValue";

                case QValue.Types.QVT_SCALAR:
                    // Enum scalars use their decorated class name followed by enumPostFix.
                    if (typeInfo is EnumTypeInfo eti) return DecorateClassName(eti.name, eti.module_name) + enumPostFix;
                    else return typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer) ? "int" : "scalar";

                case QValue.Types.QVT_COMPLEXSCALAR:
                    return "cscalar";

                case QValue.Types.QVT_MATRIX:
                    // Integer VecX types get int names only when allowIntVecTypes is set. Example:
                    // length 3 gives "int3" and length 6 gives "intN<6>". Otherwise they fall
                    // through to the scalar names.
                    if(IsVecX(typeInfo) && (typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                    {
                        if (allowIntVecTypes)
                        {
                            if (typeInfo.typeLength == 0) return "QValue";

                            else if (typeInfo.typeLength <= 4) return "int" + typeInfo.typeLength.Value;
                            else return "intN<" + typeInfo.typeLength.Value + ">";
                        }                        
                    }
                    if (IsVecX(typeInfo))
                    {
                        if (typeInfo.typeLength == 0) return "QValue";

                        else if (typeInfo.typeLength <= 4) return "scalar" + typeInfo.typeLength.Value;
                        else return "scalarN<" + typeInfo.typeLength.Value + ">";
                    }
                    if (lockedType)
                    {
                        // Parametric matrices recurse on their element type and choose a base
                        // template by dimension count, using NCubeBase for more than three
                        // dimensions.
                        if(typeInfo.IsParametricMatrixType(out QTypeInfo elementType))
                        {
                            var typenName = GetCppTypeName(elementType, lockedType);

                            if (typenName.EndsWith(">")) typenName += " "; // fixes parsing error with ambiguity of '>>' token and double nested templates

                            return typeInfo.max_dims == 1 ? $"VectorBase<{ typenName }>" :
                                   typeInfo.max_dims == 2 ? $"MatrixBase<{ typenName }>" :
                                   typeInfo.max_dims == 3 ? $"CubeBase<{ typenName }>" : $"NCubeBase<scalar,{ typenName },{ typeInfo.max_dims }>";
                        }

                        return typeInfo.max_dims == 1 ? "Vector" :
                               typeInfo.max_dims == 2 ? "Matrix" :
                               typeInfo.max_dims == 3 ? "Cube" : $"NCubeBase<scalar,{ typeInfo.max_dims }>";
                    }
                    else return "QValue";

                case QValue.Types.QVT_COMPLEXMATRIX:
                    if (IsVecX(typeInfo))
                    {
                        if (typeInfo.typeLength == 0) return "QValue";

                        else if (typeInfo.typeLength <= 4) return "cscalar" + typeInfo.typeLength.Value;
                        else return "cscalarN<" + typeInfo.typeLength.Value + ">";
                    }
                    if (lockedType)
                    {
                        return typeInfo.max_dims == 1 ? "CVector" :
                               typeInfo.max_dims == 2 ? "CMatrix" :
                               typeInfo.max_dims == 3 ? "CCube" : $"NCubeBase<cscalar,{ typeInfo.max_dims }>";
                    }
                    else return "QValue";

                case QValue.Types.QVT_CELLMATRIX:
                    return "QValue";

                case QValue.Types.QVT_TYPEDOBJECT:
                    // Typed objects get their own class name only as non-pointer struct fields
                    // with a known definition; otherwise they are QValue.
                    if (typeInfo.IsPointer || typeInfo.typedObjectDef == null || !structFieldType) return "QValue";
                    else return DecorateClassName(typeInfo.typedObjectDef.name, typeInfo.typedObjectDef.module_name);

                case QValue.Types.QVT_FUNCTION:
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    return "Function";

                case QValue.Types.QVT_TYPEINFO:
                    return "Type";

                case QValue.Types.QVT_STRING:
                    return "string_t";

                default:
                    // Types not listed here, for which no C++ name exists, are rejected.
                    throw new NotImplementedException();
            }
        }

        #endregion
    }
}
