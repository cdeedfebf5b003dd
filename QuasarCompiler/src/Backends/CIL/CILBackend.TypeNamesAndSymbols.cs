/*
 * Turns compiler type descriptions and symbols into C# source-text expressions on a code block's
 * expression stack, and emits result and reference-count statements. PushTypeName is the core. It
 * either uses a translator's native form, or looks up a typed object's variable in scope, or
 * recursively pushes type parameters and then builds a constructor expression for the type's kind.
 * ExprFromSymbol renders literals and variables, and PushSymbol and PushReference push what it and
 * context lookups produce. Callers that need a type's text as a value push it and pop it straight
 * back, as GetTypeName does. PushResult declares a temporary filled from the runtime evaluation
 * stack and pushes a reference to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CIL
{
    public partial class CILBackend : ICodeGeneratorBackend
    {
        /// <summary>
        /// Leaves the expression for typeInfo on top of cb.stack. asQValue wraps it in a QValue of
        /// kind QVT_TYPEINFO. regenerate skips the typed-object variable shortcut. typeTranslator
        /// may be null.
        /// </summary>
        private void PushTypeName(CodeGenerator.CodeBlock _cb, QTypeInfo typeInfo, bool asQValue, bool regenerate, TypeTranslatorDelegate typeTranslator)
        {
            // The generic code block must be this backend's CodeBlock, since its stack and context
            // are used directly.
            var cb = _cb as CodeBlock;

            // try to translate to native type
            Expression nativeTypeRepr;
            // A translator that accepts the type fully decides the result: the native expression
            // is pushed and returned without the asQValue wrapping applied further down.
            if (typeTranslator != null && typeTranslator(typeInfo, out nativeTypeRepr))
            {
                cb.stack.Push(nativeTypeRepr);
                return;
            }

            // fast-path for object typeinfo
            if (typeInfo.typeSpec == QValue.Types.QVT_TYPEINFO || typeInfo.typeSpec == QValue.Types.QVT_TYPEINFO)
            {
                // With regenerate set, or without an object definition, control falls through to
                // the general construction path below.
                if (typeInfo.typedObjectDef != null && !regenerate)
                {
                    var toi = typeInfo.GetTypedObjectInfo();

                    CodeGenerator.Context unused;
                    // The variable named after the typed object's definition supplies the runtime
                    // type; if none is found, the general path below is used instead.
                    var obj_var = cb.context.findVar(toi.name, out unused, false) as VariableInfo;

                    if (obj_var != null)
                    {
                        // When the variable's type has a raw CLR type, the runtime type comes from
                        // aux.TypeFor on that type; otherwise the variable's own value is the
                        // type.
                        var objType = GetRawType(obj_var.typeInfo);

                        if (objType != null)
                        {
                            cb.stack.Push(new Expression(obj_var.typeInfo, String.Format("aux.TypeFor(typeof({0}))", objType.FullName)));
                        }
                        else
                        {
                            cb.stack.Push(ExprFromVariable(obj_var));
                        }

                        // construct an xte
                        if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
                        {
                            foreach (var typeParam in typeInfo.typeParameters)
                            {
                                // Parameters are pushed without QValue wrapping because they
                                // become direct arguments of the generic instantiation call.
                                PushTypeName(cb, typeParam, false, regenerate, typeTranslator);
                            }

                            // The array holds the base type plus one slot per parameter, filled
                            // back to front so push order is restored: with two parameters the
                            // stack [obj, T1, T2] pops into slots 2, 1 and 0.
                            var param_list = new Expression[typeInfo.typeParameters.Length + 1];
                            for (int i = 0; i < param_list.Length; ++i)
                                param_list[param_list.Length - 1 - i] = cb.stack.Pop();

                            // Placeholder {0} is the base type and MakeParameterList starting at 1
                            // supplies the parameter slots; the doubled braces become single ones
                            // so the expression's own placeholder substitution can fill them.
                            cb.stack.Push(new ParametrizedExpression(obj_var.typeInfo,
                                String.Format("((QTypeInfo)aux.InstantiateGenericType({{0}}, {0}))",
                                MakeParameterList(typeInfo.typeParameters.Length, 1, String.Empty)),
                                param_list));
                        }

                        // construct a ptr
                        if (typeInfo.IsPointer)
                        {
                            // Wraps whatever is on top, base or instantiated type, so the pointer
                            // type is derived from the complete type.
                            cb.stack.Push(new ParametrizedExpression(obj_var.typeInfo,
                                "{0}.GetPointerReferenceType()",
                                cb.stack.Pop()));
                        }

                        if (asQValue)
                        {
                            var b = cb.stack.Pop();
                            cb.stack.Push(new ParametrizedExpression(b.typeInfo, "new QValue(QValue.Types.QVT_TYPEINFO, {0})", b));
                        }

                        // The typed-object result is complete, so the general construction below
                        // must not also push one.
                        return;
                    }
                }
            }

            // push parameter names
            if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
            {
                // Parameters are pushed first with the caller's asQValue setting; the branches
                // below read them back from the stack or discard them.
                foreach (var typeParam in typeInfo.typeParameters)
                {
                    PushTypeName(cb, typeParam, asQValue, regenerate, typeTranslator);
                }
            }

            // Only one of these casts drives the result, tested in the order type class, fixed
            // cell, void, function, alias, then everything else.
            var typeClass = typeInfo as TypeClass;
            var funcTypeInfo = typeInfo as FunctionTypeInfo;
            var fixedCellTypeInfo = typeInfo as FixedCellTypeInfo;
            var genericTypeAlias = typeInfo as GenericTypeAlias;

            if (typeClass != null)
            {
                // Each option is rendered through GetTypeName, which pushes and then pops, so the
                // stack is unchanged and the options fill placeholders from {0}.
                Expression[] type_options_exprs = typeClass.options.ToArray().Map<QTypeInfo, Expression>(t => GetTypeName(t, regenerate, typeTranslator, _cb));
                cb.stack.Push(
                    new ParametrizedExpression(
                        QTypeInfo.TypeInfo,
                        String.Format("new TypeClass({0})",
                            MakeParameterList(type_options_exprs.Length, 0, String.Empty)), type_options_exprs));
            }
            else if (fixedCellTypeInfo != null)
            {
                QTypeInfo[] elemTypes = fixedCellTypeInfo.elemTypes.ToArray();
                for (int i = 0; i < typeInfo.typeParameters.Length; i++)
                {
                    // The parameter expressions pushed above are discarded here; element types are
                    // rendered afresh through GetTypeName.
                    cb.stack.Pop();
                }

                Expression[] elemTypeNames = elemTypes.Map<QTypeInfo, Expression>(t => GetTypeName(t, regenerate, typeTranslator, cb));
                // The quadruple braces reach the expression text as doubled braces, so dims 2 and
                // 3 give new int[] {{2,3}}, which survives the later substitution of the element
                // placeholders.
                cb.stack.Push(
                    new ParametrizedExpression(
                        QTypeInfo.TypeInfo,
                        String.Format("FixedCellTypeInfo.Create({0}, new int[] {{{{{1}}}}}, new QTypeInfo[] {{{{{2}}}}}, {3})",
                            fixedCellTypeInfo.max_dims, string.Join(",", fixedCellTypeInfo.dims),
                            MakeParameterList(elemTypeNames.Length, 0, String.Empty), (!fixedCellTypeInfo.isReturnType) ? "false" : "true"),
                        elemTypeNames));
            }
            else if (typeInfo.typeSpec == QValue.Types.QVT_VOID)
            {
                cb.stack.Push(new Expression(QTypeInfo.TypeInfo, "QTypeInfo.Unspecified"));
            }
            else if (funcTypeInfo != null)
            {
                // var_index is the running placeholder offset: with two in-arguments, one
                // out-argument and one type parameter, in-arguments use {0} and {1}, the
                // out-argument {2} and the type parameter {3}.
                int var_index = 0;

                var outer_sb = new StringBuilder();
                outer_sb.AppendLine("new FunctionTypeInfo");
                // AppendLine does no formatting, so this doubled brace stays doubled until the
                // expression's own placeholder substitution reduces it to one.
                outer_sb.AppendLine("{{");
                outer_sb.AppendFormat("\tinArgTypes = new QTypeInfo[] {{{{ {0} }}}},",
                    MakeParameterList(funcTypeInfo.inArgTypes.Length, var_index, string.Empty)).AppendLine();
                outer_sb.AppendFormat("\toutArgTypes = new QTypeInfo[] {{{{ {0} }}}},",
                    MakeParameterList(funcTypeInfo.outArgTypes.Length, var_index += funcTypeInfo.inArgTypes.Length, string.Empty)).AppendLine();
                outer_sb.AppendFormat("\tfunctionType = {0},", EnumToString("FunctionTypes", funcTypeInfo.functionType)).AppendLine();
                outer_sb.AppendFormat("\ttypeParameters = new TypeParameter[] {{{{ {0} }}}},",
                    MakeParameterList(funcTypeInfo.typeParameters.Length, var_index += funcTypeInfo.outArgTypes.Length, string.Empty)).AppendLine();
                outer_sb.AppendFormat("\tfunctionFlags = {0},", EnumToString("FunctionTypeFlags", funcTypeInfo.functionFlags)).AppendLine();
                outer_sb.AppendLine("}}");

                // Expressions must be added in the same in, out, type-parameter order as the
                // placeholder offsets built above.
                var exprs = new List<Expression>();

                exprs.AddRange(funcTypeInfo.inArgTypes.Select(argType =>
                    ConvertTypeNameToExpression(cb, argType)));
                exprs.AddRange(funcTypeInfo.outArgTypes.Select(argType =>
                    ConvertTypeNameToExpression(cb, argType)));
                exprs.AddRange(funcTypeInfo.typeParameters.Select(argType =>
                    ConvertTypeNameToExpression(cb, argType)));

                cb.stack.Push(new ParametrizedExpression(QTypeInfo.TypeInfo, outer_sb.ToString(), exprs.ToArray()));
            }
            else if (genericTypeAlias != null)
            {
                var sb = new StringBuilder();

                sb.Append("new GenericTypeAlias(");
                BuildMatrixTypeName(sb, typeInfo);
                // The matrix constructor text may already contain braces, such as new int[] {3,3},
                // so they are escaped before placeholders are appended.
                sb = new StringBuilder(Quasar.Compiler.Backends.Cpp.HLCppBackend.EscapeBraces(sb.ToString()));

                var args = new List<Expression>();

                if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
                {
                    // The pushed parameter expressions are read off the stack and occupy
                    // placeholders {0} through n-1.
                    args.AddRange(BuildTypeParameterNames(sb, cb, typeInfo));
                }
                else if (typeInfo.typedObjectDef != null)
                {
                    // Four braces are needed because this text is always used as a parametrized
                    // format; at the similar step further down only two are used, since that text
                    // is pushed as a plain expression.
                    sb.AppendFormat(" {{{{ typedObjectDef = {0} }}}}",
                        DecorateClassName(typeInfo.typedObjectDef.module_name, typeInfo.typedObjectDef.name));
                }

                sb.Append(", new TypeParameter[] {{ ");
                // Generic parameter placeholders are numbered after the arguments already
                // collected: with two type-parameter arguments, the first generic parameter
                // becomes (TypeParameter){2}.
                sb.Append(String.Join(", ", Utils_II.Select(genericTypeAlias.genericTypeParams, (int index, TypeParameter typeParam) =>
                        String.Format("(TypeParameter){{{0}}}", args.Count + index))));

                // Appended in the same order as the placeholders just written, so each index
                // refers to its translated parameter.
                args.AddRange(genericTypeAlias.genericTypeParams.Select(typeParam => { Expression expr; typeTranslator(typeParam, out expr); return expr; }));

                sb.Append(" }}");
                sb.Append(")");

                cb.stack.Push(new ParametrizedExpression(QTypeInfo.TypeInfo, sb.ToString(), args.ToArray()));
            }
            else
            {
                Expression[] templateArgs = new Expression[0];
                var sb = new System.Text.StringBuilder();

                // Well-known scalar, integer, complex and string types refer to existing static
                // instances instead of constructing a new QTypeInfo.
                if (typeInfo.Equals(QTypeInfo.Scalar))
                    sb.Append("QTypeInfo.Scalar");
                else if (typeInfo.Equals(QTypeInfo.Int))
                    sb.Append("QTypeInfo.Int");
                else if (typeInfo.Equals(QTypeInfo.Cscalar))
                    sb.Append("QTypeInfo.Cscalar");
                else if (typeInfo.Equals(QTypeInfo.String))
                    sb.Append("QTypeInfo.String");
                else if (typeInfo.typedObjectDef != null && typeInfo.typedObjectDef.module_name != program.module_name)
                {
                    sb.AppendFormat("host.LookupType(\"{0}\")", "object");

                    // has type parameters?, (@$T, @$Q) xxx
                    if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
                    {
                        ReadArgs(cb, typeInfo.typeParameters.Length);
                    }
                }
                else
                {
                    BuildMatrixTypeName(sb, typeInfo);

                    if (typeInfo.typeParameters != null && typeInfo.typeParameters.Length > 0)
                    {
                        // Escaping is only needed when the text becomes a parametrized format,
                        // which is the case exactly when type parameters are present.
                        sb = new StringBuilder(Quasar.Compiler.Backends.Cpp.HLCppBackend.EscapeBraces(sb.ToString()));
                        templateArgs = BuildTypeParameterNames(sb, cb, typeInfo);
                    }
                    else if (typeInfo.typedObjectDef != null)
                    {
                        sb.AppendFormat(" {{ typedObjectDef = {0} }}",
                            DecorateClassName(typeInfo.typedObjectDef.module_name, typeInfo.typedObjectDef.name));
                    }
                }

                if (templateArgs.Length > 0)
                    cb.stack.Push(new ParametrizedExpression(QTypeInfo.TypeInfo, sb.ToString(), templateArgs));
                else
                    cb.stack.Push(new Expression(QTypeInfo.TypeInfo, sb.ToString()));
            }

            // Applied after any branch, so the whole constructed type is what gets wrapped.
            if (asQValue)
            {
                var a = cb.stack.Pop();
                cb.stack.Push(new ParametrizedExpression(a.typeInfo, "new QValue(QValue.Types.QVT_TYPEINFO, {0})", a));
            }
        }

        /// <summary>
        /// Pushes and immediately pops, so the type's expression is returned while the stack is
        /// left as it was.
        /// </summary>
        private Expression GetTypeName(QTypeInfo t, bool regenerate, TypeTranslatorDelegate typeTranslator, CodeGenerator.CodeBlock cb)
        {
            PushTypeName(cb, t, false, regenerate);
            return (cb as CodeBlock).stack.Pop();
        }

        /// <summary>
        /// Emits a runtime TypeParameter built from the parameter's name.
        /// </summary>
        public void PushTypeParameter(CodeGenerator.CodeBlock cb, TypeParameter tp)
        {
            (cb as CodeBlock).stack.Push(new Expression(QTypeInfo.TypeInfo, String.Format("new TypeParameter(\"{0}\")", tp.name)));
        }

        /// <summary>
        /// Pops the type-parameter expressions and appends a typeParameters initializer whose
        /// placeholders {0} onward are each cast to QTypeInfo. Braces are doubled because the text
        /// is used as a format.
        /// </summary>
        private Expression[] BuildTypeParameterNames(StringBuilder sb, CodeBlock cb, QTypeInfo typeInfo)
        {
            var templateArgs = ReadArgs(cb, typeInfo.typeParameters.Length);
            sb.Append("{{ typeParameters = new QTypeInfo[] {{");
            sb.Append(MakeParameterList(typeInfo.typeParameters.Length, 0, "(QTypeInfo)"));
            sb.Append("}}");
            if (typeInfo.typedObjectDef != null)
            {
                sb.AppendFormat(", typedObjectDef = {0}",
                    DecorateClassName(typeInfo.typedObjectDef.module_name, typeInfo.typedObjectDef.name));
            }
            sb.Append(" }}");
            return templateArgs;
        }

        /// <summary>
        /// Chooses a QTypeInfo constructor. Types of unknown size, of 64 or more elements, or
        /// scalars use the general form with max_dims and length. A known length uses the
        /// one-dimensional form. Otherwise explicit dims are used, so a 3x3 size gives new int[]
        /// {3,3}.
        /// </summary>
        private static void BuildMatrixTypeName(StringBuilder sb, QTypeInfo typeInfo)
        {
            var size = typeInfo.InferMatrixSize();
            if (size == null || size.Prod() >= 64 || Utils_II.IsScalar(typeInfo))
            {
                sb.AppendFormat("new QTypeInfo(QValue.Types.{0}, {1}, {2}, {3})",
                    typeInfo.typeSpec, typeInfo.max_dims, TypeInfoFlagsToString(typeInfo.flags),
                    (typeInfo.typeLength == null) ? "null" : typeInfo.typeLength.Value.ToString());
            }
            else if (typeInfo.typeLength != null)
            {
                sb.AppendFormat("new QTypeInfo(QValue.Types.{0}, 1, {1}, {2}, {3})",
                    typeInfo.typeSpec, TypeInfoFlagsToString(typeInfo.flags),
                    typeInfo.typeLength.Value, SizeFlagsToString(typeInfo.sizeFlags));
            }
            else
            {
                sb.AppendFormat("new QTypeInfo(QValue.Types.{0}, {1}, new int[] {{{2}}}, {3})",
                    typeInfo.typeSpec, TypeInfoFlagsToString(typeInfo.flags), string.Join(",", size), SizeFlagsToString(typeInfo.sizeFlags));
            }
        }

        /// <summary>
        /// Pushes the expression ExprFromSymbol builds for the symbol.
        /// </summary>
        public void PushSymbol(CodeGenerator.CodeBlock _cb, Quasar.Compiler.Expressions.Symbol symbol, QTypeInfo typeInfo)
        {
            CodeBlock cb = _cb as CodeBlock;
            var expr = ExprFromSymbol(cb, symbol);
            cb.stack.Push(expr);
        }

        /// <summary>
        /// Wraps the variable in a Reference whose symbol carries the variable's name.
        /// </summary>
        private static Expression ExprFromVariable(CodeGenerator.VariableInfo _variable)
        {
            var variable = _variable as VariableInfo;
            return new Reference(variable, new Quasar.Compiler.Expressions.Symbol(Quasar.Compiler.Expressions.SymbolTypes.Variable, variable.name));
        }

        private Expression ExprFromSymbol(CodeBlock cb, Quasar.Compiler.Expressions.Symbol symbol)
        {
            StringBuilder sb = new StringBuilder();
            Context context = cb.context;

            switch(symbol.type)
            {
                case Quasar.Compiler.Expressions.SymbolTypes.Scalar:

                // Numeric literals go through double, so every scalar symbol value must be
                // convertible to double.
                double val = System.Convert.ToDouble(symbol.value);
                // Negative literals are parenthesized so they stay a single operand when placed
                // after an operator, for example x - (-2).
                if (val < 0)
                {
                    sb.Append("(");
                }

                // Integral values print without a fraction, so 3.0 becomes 3; other finite values
                // use the invariant culture with at least one decimal digit, so 1.5 prints as 1.5
                // with a dot in any locale.
                if (val == (int)val)
                    sb.Append(val.ToString());
                else if (Double.IsPositiveInfinity(val))
                    sb.Append("double.PositiveInfinity");
                else if (Double.IsNegativeInfinity(val))
                    sb.Append("double.NegativeInfinity");
                else if (Double.IsNaN(val))
                    sb.Append("double.NaN");
                else
                    sb.Append(val.ToString("0.0###########", System.Globalization.CultureInfo.InvariantCulture));

                if (val < 0)
                {
                    sb.Append(")");
                }

                // Copying keeps the constant value from being set on the shared Scalar instance.
                QTypeInfo scalarInfo = QTypeInfo.Scalar.Copy();
                scalarInfo.constantValue = QValue.FromSymbol(symbol);

                return new Expression(scalarInfo, sb.ToString());

                case Quasar.Compiler.Expressions.SymbolTypes.ComplexScalar:

                QTypeInfo cscalarInfo = QTypeInfo.Cscalar.Copy();
                cscalarInfo.constantValue = QValue.FromSymbol(symbol);

                // Real and imaginary parts are rendered through the scalar case, so a negative
                // part gets its parentheses.
                return new ParametrizedExpression(cscalarInfo, "new Complex({0}, {1})",
                    ExprFromSymbol(cb, new Quasar.Compiler.Expressions.Symbol(((Computations.Math.Complex)symbol.value).re)),
                    ExprFromSymbol(cb, new Quasar.Compiler.Expressions.Symbol(((Computations.Math.Complex)symbol.value).im)));

                case Quasar.Compiler.Expressions.SymbolTypes.String:

                string str = symbol.value as string;

                QTypeInfo stringInfo = QTypeInfo.String.Copy();
                stringInfo.constantValue = QValue.FromSymbol(symbol);

                sb.Append("\"");
                // The string is escaped before quoting so quotes or control characters inside it
                // do not end the literal.
                sb.Append(Utils.Escape(str));
                sb.Append("\"");
                return new Expression(QTypeInfo.String, sb.ToString());

                case Quasar.Compiler.Expressions.SymbolTypes.Variable:

                string name = symbol.value as string;

                // The bare colon is the index that selects a whole dimension, rendered as the
                // QValue all-slice constant.
                if (name == ":")
                {
                    return new Expression(QTypeInfo.Vec, "QValue.SliceIndexAll");
                }
                else
                {
                    CodeGenerator.Context context_var;
                    var variable = context.findVar(name, out context_var, true) as VariableInfo;

                    // Type-name variables hold their QTypeInfo as their constant value; it is
                    // rendered through PushTypeName and taken back off the stack.
                    if (variable.type == CodeGenerator.VariableTypes.TypeName)
                    {
                        PushTypeName(cb, variable.typeInfo.constantValue.HasValue ? (QTypeInfo)variable.typeInfo.constantValue.GetValueOrDefault() : null, false, false);
                        return cb.stack.Pop();
                    }
                    // Named functions that are neither lambda-backed nor closure variables are
                    // referenced by alias, cast to a delegate type built from their input
                    // arguments and wrapped in a QLambdaExpression so they can be passed as
                    // values.
                    if (variable.type == CodeGenerator.VariableTypes.Function &&
                        !variable.flags.HasFlag(CodeGenerator.VariableFlags.UseLambdaExpression) &&
                        !variable.flags.HasFlag(CodeGenerator.VariableFlags.IsClosureVariable))
                    {
                        sb = new StringBuilder();
                        sb.Append("new QLambdaExpression((").Append(GetCSharpDelegateType(variable.fd.inArgs)).Append(")");
                        sb.Append(variable.alias);
                        sb.Append(")");

                        return new Expression(variable.typeInfo, sb.ToString());
                    }
                    else
                    {
                        return ExprFromVariable(variable);
                    }
                }
            }
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pushes an assignable Reference for variables, indexers and member references, or a
        /// MultiReference built from references already on the stack.
        /// </summary>
        public void PushReference(CodeGenerator.CodeBlock _cb, Quasar.Compiler.Expressions.Symbol symbol)
        {
            var cb = _cb as CodeBlock;

            switch(symbol.type)
            {
                case Quasar.Compiler.Expressions.SymbolTypes.ArrayIndexer:
                case Quasar.Compiler.Expressions.SymbolTypes.Variable:
                case Quasar.Compiler.Expressions.SymbolTypes.MemberReference:
                {
                    CodeGenerator.VariableInfo variable;
                        CodeGenerator.Context findContext;

                    // The current context is checked first; only when the name is not there is
                    // findVar used to search further.
                    if (!cb.context.TryGetValue((string)symbol.value, out variable))
                    {
                            variable = cb.context.findVar((string)symbol.value, out findContext, false);
                    }

                    cb.stack.Push(new Reference(variable as VariableInfo, symbol));
                        break;
                }
                case Quasar.Compiler.Expressions.SymbolTypes.Referencer:
                {
                    // A Referencer combines its num_args operands, already pushed as references,
                    // into a single multi-target reference.
                    var args = ReadArgs(cb, symbol.num_args);
                    var args2 = args.Map(x => x as Reference);
                    cb.stack.Push(new MultiReference(args2));
                        break;
                }
                default:
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Declares a temporary, emits an assignment that pops the call's result from the runtime
        /// evaluation stack into it, and pushes a reference to it. The variable is returned to the
        /// caller.
        /// </summary>
        private VariableInfo PushResult(CodeGenerator.CodeBlock _cb, QTypeInfo typeInfo)
        {
            var cb = _cb as CodeBlock;
            var result = DefineVariable(CodeGenerator.VariableTypes.Variable, GenerateVarName(), typeInfo) as VariableInfo;
            result.temporary = true;

            // Registering the temporary in the current context lets later name lookups resolve it.
            cb.context.Add(result.name, result);

            if (IsRefCountable(result))
            {
                // AddRef on the returned object has already been performed
                EmitVariableRelease(cb, result);
            }

            // support delegate return values, using native typings where necessary
            string acquireExpr;
            // The C# type name of the temporary decides whether the value is popped as a native
            // type or as a QValue.
            string variableTypeName = GetCSharpVariableTypeName(result.typeInfo);

            if (result.isStaticallyTyped && variableTypeName != "QValue")
            {
                // Integer scalars are read from the evaluation stack as double and then cast to the
                // native type.
                if (result.typeInfo.typeSpec == QValue.Types.QVT_SCALAR && (result.typeInfo.flags & QTypeInfo.Flags.Integer) > 0)
                {
                    acquireExpr = String.Format("({0})es.Pop<double>()", variableTypeName);
                }
                else
                {
                    acquireExpr = String.Format("es.Pop<{0}>()", variableTypeName);
                }
            }
            else
            {
                // Dynamically typed results, and statically typed ones whose C# type is QValue,
                // are popped as a QValue.
                acquireExpr = "es.PopValue()";
            }

            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, result, new StackPopExpression(typeInfo, acquireExpr), setType: false, setRef: false));
            // The reference is pushed only after the assignment statement, so later uses read the
            // filled temporary.
            cb.stack.Push(ExprFromVariable(result));

            // return value
            return result;
        }

        /// <summary>
        /// Appends a statement built from a format string and expressions, tagged with the block's
        /// current ip.
        /// </summary>
        private void EmitStatement(CodeGenerator.CodeBlock _cb, string fmt, params Expression[] expr)
        {
            var cb = _cb as CodeBlock;
            cb.statements.Add(new ExpressionStatement(cb.ip, fmt, expr));
        }

        /// <summary>
        /// Emits a reference-count statement in release mode (false) for ref-countable variables
        /// and nothing for others; EmitVariableAddref below does the same with true.
        /// </summary>
        public void EmitVariableRelease(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo variable)
        {
            // high-level object
            if (IsRefCountable(variable))
            {
                CodeBlock cb = _cb as CodeBlock;
                cb.statements.Add(new VariableRefCountStatement(cb.ip, variable as VariableInfo, this, false));
            }
        }

        public void EmitVariableAddref(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo variable)
        {
            // high-level object
            if (IsRefCountable(variable))
            {
                CodeBlock cb = _cb as CodeBlock;
                cb.statements.Add(new VariableRefCountStatement(cb.ip, variable as VariableInfo, this, true));
            }
        }
    }
}
