/*
 * Turns definitions and control keywords into C++ source text, as format strings whose {n}
 * placeholders are bound to expressions and appended to a code block's statements, so literal
 * braces are doubled throughout. Class definitions become a runtime-guarded TypeBuilder block that
 * builds a reflection type once, and the class is recorded so a later definition of the same name
 * reuses it. A global function is emitted as a signature and opening brace in a fresh block,
 * followed by a default-argument preamble and the body generated inside a pushed compiler context.
 * ProcessFunctionReturnVals then emits the closing brace, and a reduction over a call to the
 * function can optionally follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Computations;
using Utils = Quasar.Compiler.Utils;
using Quasar.TypeSystem;
using static Quasar.Compiler.CodeGenerator;

namespace Quasar.Compiler.Backends.Cpp
{
    internal partial class HLCppBackend : ICodeGeneratorBackend
    {
        /// <summary>
        /// Only return, break and continue produce output; any other keyword value emits nothing.
        /// </summary>
        public void EmitKeyword(CodeGenerator.CodeBlock _cb, KeywordTypes keyword)
        {
            var cb = (CodeBlock)_cb;
            Context localContext = cb.context;

            switch (keyword)
            {
                case KeywordTypes.KW_RETURN:
                {
                    var fd = localContext.fd;
                    // Without a function descriptor, as in top-level code, return carries no
                    // value.
                    if (fd == null)
                    {
                        EmitStatement(cb, "return;");
                    }
                    else
                    {
                        // The count of out arguments picks the form: none returns an empty QValue,
                        // one returns that variable, and more are packed by std::make_tuple with
                        // MakeParameterList's placeholders filled by each out variable in
                        // declaration order.
                        switch (fd.outArgs.Length)
                        {
                            case 0:
                                EmitStatement(cb, "return QValue();");
                                break;
                            case 1:
                                var varInfo = localContext[fd.outArgs[0].name];
                                EmitStatement(cb, "return {0};", ExprFromVariable(varInfo));
                                break;
                            default:
                                EmitStatement(cb, string.Format("return std::make_tuple({0});", MakeParameterList(fd.outArgs.Length)),
                                    fd.outArgs.Map(arg => ExprFromVariable(localContext[arg.name])));
                                break;
                        }
                    }
                }
                break;
                case KeywordTypes.KW_BREAK:
                    EmitStatement(cb, "break;");
                    break;
                case KeywordTypes.KW_CONTINUE:
                    EmitStatement(cb, "continue;");
                    break;
            }
        }

        public void EmitStop(CodeGenerator.CodeBlock cb)
        {
            EmitStatement(cb, "DbgBreak();");
        }

        public void EmitReduction(CodeGenerator.CodeBlock _cb, string searchPattern, ExpressionTreeNode searchExpr, bool hasWhereClause)
        {
            var cb = (CodeBlock)_cb;

            // Reads one operand, or two when there is a where clause, and reverses them before
            // binding them to {0} and {1}.
            var args = ReadArgs(cb, hasWhereClause ? 2 : 1).Reverse().ToArray();

            var sb = new StringBuilder();
            sb.Append("Reduction(_T(\"");
            // The pattern lands inside a C++ string literal that is itself part of a format
            // string, so it goes through both escapes first.
            sb.Append(EscapeTrigraphs(EscapeBraces(searchPattern)));
            sb.Append("\"), {0}");

            if (hasWhereClause) sb.Append(", {1}");
            sb.Append(");");

            cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, sb.ToString(), args));
        }


        public void EmitClassDefinition(CodeGenerator.CodeBlock _cb, QTypeInfo classDefTypeInfo)
        {
            var cb = (CodeBlock)_cb;

            var sb = new StringBuilder();
            var args = new List<Expression>();

            TypedObjectInfo classDef = classDefTypeInfo.GetTypedObjectInfo();

            // For a class already defined, a new type-name variable is aliased to the existing
            // <class>_TYPE object and pushed. No builder code is emitted and nothing is added to
            // the context.
            if (userTypeDefinitions.ContainsKey(classDef.name))
            {
                var typeVar = (VariableInfo)DefineVariable(CodeGenerator.VariableTypes.TypeName, classDef.name, QTypeInfo.TypeInfo);
                typeVar.alias = DecorateClassName(classDef.name, classDef.module_name) + typePostFix;
                cb.stack.Push(ExprFromVariable(typeVar));
                return;
            }

            TypeTranslatorDelegate localTypeTranslator = LocalTypeNameLookup;

            CodeGenerator.VariableInfo typenameVarinfo = DefineVariable(CodeGenerator.VariableTypes.TypeName, classDef.name,
                new QTypeInfo(QValue.Types.QVT_TYPEDOBJECT) { constantValue = (QValue)classDefTypeInfo });
            // The type object of a class is <class>_TYPE, beside the struct named after the class.
            ((VariableInfo)typenameVarinfo).alias = DecorateClassName(classDef.name, classDef.module_name) + typePostFix;
            // Placeholder {0} is the type object, so the emitted "if ({0}.IsEmpty())" builds the
            // type at most once at runtime.
            args.Add(ExprFromVariable(typenameVarinfo));


            // Untyped classes are dynamic; typed classes are immutable when declared so,
            // otherwise mutable.
            CreateTypeFlags typeFlags
                = classDef.IsUntyped ? CreateTypeFlags.Dynamic_Class
                    : (classDef.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.Immutable) ? CreateTypeFlags.Immutable_Class : 0);


            sb.AppendFormat("\n// Reflection-aware type definition of {0}\n", classDef.name);
            sb.Append("//\n");

            //emit reflection aware type
            sb.Append("if ({0}.IsEmpty())\n{{\n");
            sb.AppendFormat("TypeBuilder builder(_T(\"{0}\"), _T(\"{1}\"), {2});\n",
                program.module_name, classDef.name, EnumToString("TYPEFLAGS", typeFlags));

            var genericParams = GetGenericTypeParams(classDef).ToArray();


            // Each placeholder index is args.Count taken just before the matching Add, so {n}
            // always names args[n]. For example, with one constrained parameter and two fields,
            // {1} is the constraint and {2} and {3} are the field types.
            foreach (TypeParameter genericParam in genericParams)
            {
                // An unconstrained parameter needs no argument; a constrained one gets its
                // constraint type pushed, with const removed, and popped into args.
                if (genericParam.paramType.Equals(QTypeInfo.Unspecified))
                {
                    sb.AppendFormat(
                        "Type {0} = builder.AddParameter(Type::Parameter(_T(\"{1}\")));\n",
                        DecorateClassName(genericParam.name, null), genericParam.name);
                }
                else
                {
                    sb.AppendFormat(
                        "Type {0} = builder.AddParameter(Type::Parameter(_T(\"{1}\"), {{{2}}}));\n",
                        DecorateClassName(genericParam.name, null), genericParam.name, args.Count);
                    PushTypeName(cb, genericParam.paramType.RemoveAccessModifier(AccessModifiers.@const), localTypeTranslator);
                    args.Add(cb.stack.Pop());
                }
            }

            foreach (string name in classDef.fields.Keys)
            {
                TypedFieldInfo fieldInfo = classDef.fields[name];

                // The field type is pushed with const removed and then popped at once, so the type
                // name goes into args rather than staying on the stack.
                PushTypeName(cb, fieldInfo.type.RemoveAccessModifier(AccessModifiers.@const), localTypeTranslator);
                sb.AppendFormat("builder.AddField(_T(\"{0}\"), {{{1}}});\n", fieldInfo.name, args.Count);
                args.Add(cb.stack.Pop());
            }

            // Assigning the built type fills the object that the IsEmpty guard tests; the
            // following "}}" closes that guarded block.
            sb.AppendFormat("{0} = builder.CreateType();\n", DecorateClassName(classDef.name, classDef.module_name) + typePostFix);
            sb.Append("}}");
            EmitStatement(cb, sb.ToString(), args.ToArray());

            // Recording the class here sends any later definition of the same name down the
            // early-return path above.
            this.userTypeDefinitions.Add(classDef.name, classDef);

            cb.context.Add(typenameVarinfo);
            cb.stack.Push(ExprFromVariable(typenameVarinfo));
        }

        /// <summary>
        /// Enums are only collected here; this method emits no statement for them.
        /// </summary>
        public void EmitEnumDefinition(CodeGenerator.CodeBlock cb, EnumTypeInfo enumDef)
        {
            userEnumDefinitions.Add(enumDef);
        }


        /// <summary>
        /// The expr values are bound to the {n} placeholders in fmt, which is why literal braces in
        /// fmt must be doubled.
        /// </summary>
        private void EmitStatement(CodeGenerator.CodeBlock _cb, string fmt, params Expression[] expr)
        {
            var cb = (CodeBlock)_cb;
            cb.statements.Add(new ExpressionStatement(cb.ip, QTypeInfo.Unspecified, fmt, expr));
        }

        private void ProcessFunctionReturnVals(FunctionDescriptor fd, Context localContext, CodeGenerator.VariableInfo funcVarInfo, InstructionRange body)
        {
            // Opens a block at the body's first instruction so the code generator's context can be
            // popped into the function's variable. It then emits the closing brace and moves the
            // block to the body's last instruction before ending it.
            int beginIp = codeGen.LookupIP(body.First);
            int endIp = codeGen.LookupIP(body.Last);

            CodeBlock cb = (CodeBlock)BeginCodeBlock(codeGen.LocalContext, beginIp);
            funcVarInfo.context = codeGen.PopContext(cb);

            EmitStatement(cb, "}}\n");

            SetCodeBlockIp(cb, endIp);
            EndCodeBlock(cb);
        }


        public void EmitGlobalFunctionDefinition(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo _vi, FunctionDescriptor fd,
            CodeGenerator.Context _localContext, InstructionNodes.Function function)
        {
            // Stub-only functions are skipped entirely; no C++ function is emitted for them.
            if ((fd.flags & FunctionFlags.StubOnly) > 0) return;

            var cb = (CodeBlock)_cb;

            var vi = (VariableInfo)_vi;

            var localContext = (Context)_localContext;
            var newCb = new CodeBlock(localContext, cb.ip);
            // vi.statements shares newCb's list, so everything added to newCb later becomes the
            // function's text.
            vi.statements = newCb.statements;

            var sb = new StringBuilder();
            // A function named MAIN_MODULE is given static linkage.
            if (fd.name == MAIN_MODULE) sb.Append("static ");

            sb.Append(this.GetCppReturnTypeName(fd.outArgs));
            sb.Append(" ");
            sb.Append(vi.alias);
            sb.Append("(");
            // Parameter types come from AddLocalCppTypeName and names from DecorateVariableName,
            // joined by commas.
            fd.inArgs.ForEach((arg, i) =>
            {
                string typeName = this.AddLocalCppTypeName(arg);
                if (i > 0) sb.Append(", ");
                sb.AppendFormat("{0} {1}", typeName, DecorateVariableName(arg.name));
            });
            sb.Append(")");

            EmitStatement(newCb, sb.ToString());
            EmitStatement(newCb, "{{");

            //create a preamble code block for setting up default args for empty params
            int beginIp = codeGen.LookupIP(function.Body.First);
            CodeBlock setupCode = (CodeBlock)BeginCodeBlock(codeGen.LocalContext, beginIp);
            SetCodeBlockIp(setupCode, beginIp);
            // Only arguments that have a default value and a QValue-mapped type get setup code in
            // the preamble.
            fd.inArgs
                .Where(arg => arg.defaultValue != null && IsQValueCppMappedType(arg.type))
                .ForEach(arg => SetupParam(setupCode, arg));

            fd.typeArgs.ForEach(ta =>
            {
                // A type argument T of function f is aliased as T_f. This happens only when the
                // first global type-argument value is a dynamic evaluator; otherwise compilation
                // stops with an exception.
                string varname = ta.name + "_" + fd.name;

                if (
                    PreambleInjector.globalTypeArgsValues != null
                    && PreambleInjector.globalTypeArgsValues.Length > 0
                    && PreambleInjector.globalTypeArgsValues[0].GetType().Name.Contains("_DynamicTypeArgumentEvaluator")
                    )
                {
                    ((VariableInfo)localContext[ta.name]).alias = varname;
                }
                else
                {
                    throw new GenericCompilerException("Failed to run user-defined type-info generation routine for type argument " + ta.name);
                }
            });

            EndCodeBlock(setupCode);




            // The body is analysed before the function's context is pushed. The finally block pops
            // that context even when code generation throws, keeping the context stack balanced.
            ControlFlowAnalyzer.Analyze(function.Body);
            compiler.PushContextFromFunction(function);
            try
            {
                codeGen.EmitCodeForInstructionRange(function.Body);
            }
            finally
            {
                compiler.Contexts.Pop(true);
            }

            // An argument that the body holds as a runtime value (a small vector passed to a
            // kernel: CodeGenerator drops its fixed length) is taken as <name>_in and copied into
            // a QValue of its own name, which the kernel writes and the body reads.
            foreach (var arg in fd.inArgs.Where(a => GetCppTypeName(((VariableInfo)localContext[a.name]).typeInfo) != AddLocalCppTypeName(a)))
            {
                var name = DecorateVariableName(arg.name);
                // The signature in statements[0] is rewritten so the parameter, wherever it is
                // followed by a comma or closing parenthesis, is renamed. For a parameter x, "x)"
                // becomes "x_in)", and "QValue x = (QValue)x_in;" is then emitted after the
                // opening brace.
                newCb.statements[0] = new ExpressionStatement(newCb.ip, QTypeInfo.Unspecified, System.Text.RegularExpressions.Regex.Replace(newCb.statements[0].ToString(), "\\b" + name + "(?=[,)])", name + "_in"));
                EmitStatement(newCb, "QValue " + name + " = (QValue)" + name + "_in;");
            }

            ProcessFunctionReturnVals(fd, localContext, vi, function.Body);


            // The body's statements, held by localContext, follow the signature, brace and
            // parameter copies.
            newCb.statements.AddRange(localContext.statements);

            // The reduction is emitted only when the flag is set and the function has no type
            // arguments.
            if (emitReductionForGlobalFunction && Utils.IsNullOrEmpty(fd.typeArgs))
            {
                PostFixExpressionBuilder lcbPostfixExprBuilder = new Expressions.PostFixExpressionBuilder();

                // The postfix expression pushes each input as a variable reference and then a call
                // to the function with that many arguments.
                foreach (ArgumentDecl p in fd.inArgs)
                {
                    lcbPostfixExprBuilder.variableRef(p.name);
                }

                lcbPostfixExprBuilder.function(fd.name, fd.inArgs.Length);

                var lcbPostFixExpr = (ExpressionTreeNode)lcbPostfixExprBuilder;
                foreach (ArgumentDecl p in fd.inArgs)
                {
                    // Each input variable is typed with every access modifier stripped.
                    lcbPostFixExpr.variables[p.name] = p.type.RemoveAccessModifier(AccessModifiers.all);
                }

                // The function itself is pushed as the reduction's single operand, and the
                // expression's text becomes the search pattern.
                cb.stack.Push(ExprFromSymbol(cb.context, new Symbol(SymbolTypes.Variable, fd.name), fd.typeInfo));
                EmitReduction(_cb, lcbPostFixExpr.ToString(true, false, true), lcbPostFixExpr, false);
            }
        }
    }
}
