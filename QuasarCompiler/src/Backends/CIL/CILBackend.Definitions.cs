/*
 * Generates the C# source text that the CIL backend emits for definitions: try/catch block
 * endings, runtime reduction rules, class and enum type descriptors, global and local (lambda)
 * functions, variable cleanup and module run calls. Text is collected in CodeBlock statement lists
 * through EmitStatement, whose strings double literal braces because they are formatted again with
 * argument expressions as {0}, {1} and so on. Each CodeBlock carries a compile-time expression
 * stack (cb.stack) that tracks the runtime stack es: operands are popped from it, and definitions
 * push a TypeInfo result with PushResult. Function output is split into a header, a preamble keyed
 * to the body's first instruction pointer, the body, and a postamble keyed to its last, joined by
 * try/finally and es.PushContext/PopContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CIL
{
    public partial class CILBackend : ICodeGeneratorBackend
    {
        #region ICodeGeneratorBackend implementation
        /// <summary>
        /// Closes the C# text opened for a try or catch construct. For Catch, the popped
        /// catchBlockIndex count and the constant on top of cb.stack decide whether every open
        /// branch is closed or another else branch is opened. Any other structure throws
        /// NotSupportedException.
        /// </summary>
        public void EndControlStructureBlock(ControlStructures controlStructure, CodeGenerator.CodeBlock _cb)
        {
            CodeBlock cb = (CodeBlock)_cb;
            switch (controlStructure)
            {
                case ControlStructures.Try:
                    // "}}" becomes a single closing brace once EmitStatement formats the text.
                    EmitStatement(cb, "}}");
                    break;
                case ControlStructures.Catch:
                    // The popped count plus one; e.g. a popped 0 gives instances = 1.
                    var instances = 1 + catchBlockIndex.Pop();

                    // The condition comes from the compile-time constant of the popped expression,
                    // so the choice is made while generating, not at run time.
                    var root = cb.stack.Pop().typeInfo.constantValue.Value.ToBoolean();
                    if (root)
                    {
                        // Closes all nested branches at once; with a popped 1, instances is 2 and
                        // three closing braces are emitted.
                        EmitStatement(cb, Utils_II.Repeat("}}\n", 1 + instances));
                    }
                    else
                    {
                        // Otherwise opens an else branch for the next handler and pushes the
                        // raised count back, so the following Catch builds on it.
                        EmitStatement(cb, "}}\nelse\n{{");
                        catchBlockIndex.Push(instances);
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        #region CodeGeneratorProperties

        /// <summary>
        /// No generator properties are recognised, so every set request reports failure.
        /// </summary>
        public bool SetProperty(CodeGeneratorProperties property, object value)
        {
            return false;
        }

        /// <summary>
        /// Reports failure for every property, with value set to null.
        /// </summary>
        public bool GetProperty(CodeGeneratorProperties property, out object value)
        {
            var success = false;
            value = null;
            return success;
        }

        #endregion

        /// <summary>
        /// Registers a reduction rule at run time: one lambda operand, or two with a where clause,
        /// is taken from cb.stack and pushed onto es by generated code. The same operands are then
        /// popped again as arguments of RuntimeReductionEngine.Add, which also receives the search
        /// pattern.
        /// </summary>
        public void EmitReduction(CodeGenerator.CodeBlock _cb, string searchPattern, ExpressionTreeNode searchExpr, bool hasWhereClause)
        {
            var cb = (CodeBlock)_cb;
            Expression[] args = ReadArgs(cb, hasWhereClause ? 2 : 1);
            EmitStackPush(cb, args);

            var sb = new StringBuilder();
            sb.Append("ce.RuntimeReductionEngine.Add(\"");
            // Braces in the pattern are doubled because the statement text is formatted again; a
            // pattern "{x}" is written as "{{x}}" and comes out as "{x}".
            sb.Append(searchPattern.Replace("{", "{{").Replace("}", "}}"));
            // Without a where clause the second lambda argument is null. The two pops read the
            // operands in reverse of their push order.
            sb.Append(hasWhereClause ? "\", (QLambdaExpression) es.Pop(), (QLambdaExpression) es.Pop(), ce.FindType);" : "\", (QLambdaExpression) es.Pop(), null, ce.FindType);");

            EmitStatement(cb, sb.ToString());
        }

        /// <summary>
        /// Emits C# that builds a TypedObjectInfo for a user class once, behind a null check on its
        /// decorated variable. The class's CLR type is finalized only when the class is typed, and
        /// the type info is pushed onto es. The class is then recorded in userTypeDefinitions and
        /// userTypeLookup, and a TypeInfo result goes onto cb.stack.
        /// </summary>
        public void EmitClassDefinition(CodeGenerator.CodeBlock _cb, QTypeInfo classDefTypeInfo)
        {
            CodeBlock cb = (CodeBlock)_cb;
            var sb = new StringBuilder();
            var args = new List<Expression>();

            var classDef = classDefTypeInfo.GetTypedObjectInfo();

            cb.context.Remove(classDef.name); // remove value (class) from stack

            // A field type that is a TypeParameter is mapped to the generated local of the same
            // decorated name, which is declared below. Other types give false and are translated
            // the usual way.
            var typeParamTranslator = new TypeTranslatorDelegate((QTypeInfo typeParam, out Expression expr) => { expr = typeParam is TypeParameter ? new Expression(QTypeInfo.TypeInfo, DecorateClassName(classDef.module_name, ((TypeParameter)typeParam).name)) : null; return expr != null; });

            // "{{{{" leaves "{{" after AppendFormat and "{" after EmitStatement's formatting.
            // While the descriptor variable is non-null, the guarded block is skipped.
            sb.AppendFormat("if ({0} == null)\n{{{{\n", DecorateClassName(classDef.module_name, classDef.name));
            sb.AppendFormat("// class {0}\n", classDef.name);
            // Includes parameters inherited from base classes, so a field typed with a base-class
            // parameter still finds a declared local.
            TypeParameter[] typeParams = GetGenericTypeParams(classDef).ToArray();
            foreach (TypeParameter param in typeParams)
            {
                sb.AppendFormat("TypeParameter {0} = new TypeParameter(\"{1}\");\n",
                    DecorateClassName(classDef.module_name, param.name), param.name);
            }
            // The flags are rendered as C# enum text by EnumToString and set through an object
            // initializer. The module name written here is program.module_name, while variable
            // names use classDef.module_name.
            sb.AppendFormat("{0} = new TypedObjectInfo(\"{1}\", \"{2}\") {{{{ flags = {3}}}}};\n",
                DecorateClassName(classDef.module_name, classDef.name),
                program.module_name,
                classDef.name,
                EnumToString<TypedObjectInfo.TypedObjectFlags>("TypedObjectInfo.TypedObjectFlags", classDef.flags));

            foreach (string name in classDef.fields.Keys)
            {
                TypedFieldInfo field = classDef.fields[name];
                // The field's type expression is pushed onto cb.stack and popped into args a few
                // lines later. Its position in args becomes the placeholder index.
                PushTypeName(cb, field.type, false, false, typeParamTranslator);
                // "({{{2}}})" leaves "({n})" in the text, which EmitStatement replaces with the
                // n-th collected type expression; e.g. the third field refers to {2}.
                sb.AppendFormat("{0}.AddField(new TypedFieldInfo(\"{1}\", ({{{2}}})));\n",
                    DecorateClassName(classDef.module_name, classDef.name),
                    DecorateMemberName(field.name).TrimStart('@'),
                    args.Count);
                args.Add(cb.stack.Pop()); // remove field type
            }

            // Only the class's own generic parameters are attached here, unlike the inherited list
            // used for the local declarations.
            if (classDef.GenericTypeParamCount > 0)
            {
                sb.AppendFormat("{0}.genericTypeParams = new [] {{{{",
                    DecorateClassName(classDef.module_name, classDef.name));
                sb.Append(string.Join(", ", 
                    classDef.genericTypeParams.Map(param => DecorateClassName(classDef.module_name, param.name))));
                sb.AppendFormat("}}}};\n");
            }
            // Closes the null-check guard; everything after it runs on each execution of the
            // statement.
            sb.Append("}}\n");

            if (!classDef.IsUntyped)
            {
                // Untyped classes skip finalization against a generated C# type.
                sb.AppendFormat("ce.FinalizeType({0}.GetInstanceType(), typeof({1}));\n", 
                    GetCSharpTypeName(classDef), GetCSharpTypeName(classDef, true));
            }

            sb.AppendFormat("es.Push(new QValue(QValue.Types.QVT_TYPEINFO, {0}.GetInstanceType()));\n",
                DecorateClassName(classDef.module_name, classDef.name));

            // args supplies the field type expressions that the {n} placeholders refer to.
            EmitStatement(cb, sb.ToString(), args.ToArray());
            userTypeDefinitions.Add(classDef);
            userTypeLookup.Add(classDef.name, classDef);
            PushResult(cb, QTypeInfo.TypeInfo);
        }

        /// <summary>
        /// Walks the base-class chain, yielding each class's own generic parameters before those of
        /// its base. Classes without parameters contribute nothing, and a null classDef yields an
        /// empty sequence.
        /// </summary>
        IEnumerable<TypeParameter> GetGenericTypeParams(TypedObjectInfo classDef)
        {
            while (classDef != null)
            {
                if (classDef.genericTypeParams != null)
                {
                    foreach (TypeParameter param in classDef.genericTypeParams)
                    {
                        yield return param;
                    }
                }
                classDef = classDef.BaseClass;
            }            
        }

        /// <summary>
        /// Emits C# that builds an EnumTypeInfo once behind a null check and adds each named value.
        /// The instance type is then cached under the enum's plain name, and the enum descriptor
        /// itself, not its instance type, is pushed onto es. A TypeInfo result goes onto cb.stack.
        /// </summary>
        public void EmitEnumDefinition(CodeGenerator.CodeBlock cb, EnumTypeInfo enumDef)
        {
            string enumDefName = DecorateClassName(enumDef.module_name, enumDef.name);
            var sb = new StringBuilder();

            sb.AppendFormat("if ({0} == null)\n{{{{\n", DecorateClassName(enumDef.module_name, enumDef.name));
            sb.AppendFormat("// enum {0}\n", enumDef.name);
            sb.AppendFormat("{0} = new EnumTypeInfo(\"{1}\", \"{2}\") {{{{ flags = {3}}}}};\n",
                enumDefName,
                enumDef.module_name,
                enumDef.name,
                EnumToString<QTypeInfo.Flags>("QTypeInfo.Flags", enumDef.flags));

            foreach (string name in enumDef.Keys)
            {
                sb.AppendFormat("{0}.Add(\"{1}\", {2});\n", enumDefName, name, enumDef.GetValue(name));
            }

            sb.Append("}}\n");
            // The cache call sits outside the guard, so it runs on every execution, not only when
            // the descriptor is created.
            sb.AppendFormat("ce.TypeCache.Cache(\"{0}\", {1}.GetInstanceType());\n", enumDef.name, enumDefName);
            sb.AppendFormat("es.Push(new QValue(QValue.Types.QVT_TYPEINFO, {0}));\n", enumDefName);

            EmitStatement(cb, sb.ToString());
            userEnumDefinitions.Add(enumDef);
            PushResult(cb, QTypeInfo.TypeInfo);
        }

        /// <summary>
        /// Emits a public static C# method for a global function and routes its code through
        /// functionBlock. The output is ordered as header, argument addrefs, then the statements
        /// gathered in localContext, with the preamble, body and postamble keyed to the body's
        /// instruction pointers.
        /// </summary>
        public void EmitGlobalFunctionDefinition(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo funcVarInfo, FunctionDescriptor fd,
            CodeGenerator.Context _localContext, InstructionNodes.Function function)
        {
            var cb = (CodeBlock)_cb;
            var localContext = (Context)_localContext;
            var sb = new StringBuilder();
            
            // note: we must separate preamble, because otherwise the stack won't be loaded with function arguments
            var functionBlock = new CodeBlock(localContext, cb.ip);
            // Restarts the try-block counter for the new function.
            tryBlockIndex = 0;

            ((VariableInfo)funcVarInfo).statements = functionBlock.statements; // all expressions will be written to this block which references the actual code!

            // function header
            sb.AppendFormat("[Function(hidden={0}, returnValueOnStack=true, isVariadic={1}, alias=\"{2}\")]\n",
                BoolToString(fd.flags.HasFlag(FunctionFlags.Concealed)),
                BoolToString(fd.flags.HasFlag(FunctionFlags.VariadicArguments)),
                fd.name);

            // Concealed functions get hidden=true and no MemberVisible attribute; all others are
            // marked visible.
            if (!fd.flags.HasFlag(FunctionFlags.Concealed))
                sb.Append("[QObject.MemberVisible]\n");
            // Each type argument is declared as a TypeParameter attribute on the method.
            foreach (TypeParameter param in fd.typeArgs)
            {
                sb.AppendFormat("[TypeParameter(\"{0}\")]\n", param.name);
            }
            sb.Append("public static void ");
            sb.Append(DecorateFunctionName(fd.name, program.module_name));

            sb.Append("(");
            // function arguments
            Utils_II.ForEach(fd.inArgs, (arg, index) =>
            {
                if (index > 0) sb.Append(", ");
                // an argument with a default is optional: the preamble assigns the default when none was passed
                sb.Append(arg.defaultValue != null ? "[Optional] QValue" : GetCSharpVariableTypeName(arg.type));
                sb.Append(" ");
                // The parameter name is the C# expression of the argument's local variable, so
                // body code refers to the argument directly.
                ExprFromVariable(localContext[arg.name]).Build(sb);
            });
            // After formatting, "{{" becomes the method's opening brace.
            sb.Append(") {{");
            EmitStatement(functionBlock, sb.ToString());
            
            // The preamble is keyed to the body's first instruction pointer so its statements sort
            // ahead of the body's code.
            int ipFrom = codeGen.LookupIP(function.Body.First);
            var preambleBlock = (CodeBlock)BeginCodeBlock(codeGen.LocalContext, ipFrom);
            SetCodeBlockIp(preambleBlock, ipFrom);
            // The try opened here is closed by the finally that ProcessFunctionReturnVals emits,
            // which also pops the context pushed next.
            EmitStatement(preambleBlock, "try {{");
            EmitStatement(preambleBlock, "es.PushContext();");
            Utils_II.ForEach(fd.inArgs.Where(arg => arg.defaultValue != null), arg =>
            {
                EmitVariableAssignment(preambleBlock, localContext[arg.name], true);
            });

            // set type parameters
            Utils_II.ForEach(fd.typeArgs, param =>
            {
                // Each type parameter's runtime value is pushed and then assigned to the local
                // variable of the same name, where body code can read it.
                PushTypeParameter(preambleBlock, param);
                var varInfo = ((CILBackend.VariableInfo)localContext[param.name]);
                EmitVariableAssignment(preambleBlock, varInfo, true);
            });
            EndCodeBlock(preambleBlock);
            // Body code is generated between preamble and postamble. ProcessFunctionReturnVals
            // must follow it to close the try and the method.
            codeGen.EmitCodeForInstructionRange(function.Body);
            ProcessFunctionReturnVals(fd, localContext, funcVarInfo, function.Body);

            // add addreference calls to all formal parameters
            foreach (ArgumentDecl arg in fd.inArgs)
            {
                // The addref calls go into functionBlock right after the signature, ahead of the
                // statements collected in localContext.
                EmitVariableAddref(functionBlock, localContext[arg.name]);
            }

            // combine code in C#
            functionBlock.statements.AddRange(localContext.statements);
        }

        /// <summary>
        /// Emits a function's closing text. In the finally branch, return values are pushed onto es
        /// and the runtime context is popped. The generator context is restored into
        /// funcVarInfo.context, cleanup is emitted, and both the finally and the function body are
        /// closed. The block starts at the body's first instruction pointer and is re-keyed to its
        /// last.
        /// </summary>
        private void ProcessFunctionReturnVals(FunctionDescriptor fd, Context localContext, CodeGenerator.VariableInfo funcVarInfo, InstructionRange body)
        {
            CodeBlock postambleBlock = (CodeBlock)BeginCodeBlock(codeGen.LocalContext, codeGen.LookupIP(body.First));
            // Closes the try from the preamble. Being in finally, the return-value push and
            // context pop also run when the body throws.
            EmitStatement(postambleBlock, "}} finally {{");

            int retValCount = fd.outArgs.Length;
            // Each case pushes exactly one value, so a caller finds one result on es whatever the
            // output count.
            switch (retValCount)
            {
                case 0:
                    // With no outputs, QValue.Empty is pushed.
                    EmitStackPush(postambleBlock, new Expression(QTypeInfo.Unspecified, "QValue.Empty"), true);
                    break;
                case 1:
                    VariableInfo mvarInfo = (VariableInfo) localContext[fd.outArgs[0].name];
                    // The flag passed along is false only when the variable is a declared output
                    // argument.
                    EmitStackPush(postambleBlock, ExprFromVariable(mvarInfo), mvarInfo.type != CodeGenerator.VariableTypes.OutputArgument);
                    break;
                default:
                    // Several outputs are packed into one QMultiVarRef; e.g. outputs a and b
                    // produce "new QValue[] {a, b}" after formatting.
                    StringBuilder psb = new StringBuilder("es.Push(new QValue(QValue.Types.QVT_MULTIVAR_REF, new QMultiVarRef(");
                    psb.Append("new QValue[] {{");
                    Utils_II.ForEach(fd.outArgs, (arg, index) =>
                    {
                        if (index > 0) psb.Append(", ");
                        ExprFromVariable(localContext[arg.name]).Build(psb);
                    });
                    psb.Append("}})));");
                    EmitStatement(postambleBlock, psb.ToString());
                    break;
            }
            EmitStatement(postambleBlock, "es.PopContext();");
            // The generator's context is popped and stored on funcVarInfo, and its cleanup is
            // emitted into the same postamble before the closing braces.
            funcVarInfo.context = codeGen.PopContext(postambleBlock);
            codeGen.Cleanup(postambleBlock);
            // The first brace closes the finally, the second the method or delegate body opened in
            // the header.
            EmitStatement(postambleBlock, "}}");
            EmitStatement(postambleBlock, "}}");

            // Re-keys the block to the body's last instruction pointer so it is ordered after the
            // body.
            SetCodeBlockIp(postambleBlock, codeGen.LookupIP(body.Last));
            EndCodeBlock(postambleBlock);
        }

        /// <summary>
        /// Renders dimensions as a C# array literal; e.g. {2, 3} gives "new [] {2, 3}".
        /// </summary>
        private static string FormatDimensions(int[] dims)
        {
            return string.Format("new [] {{{0}}}", string.Join(", ", dims));
        }

        /// <summary>
        /// True when the type has an inferable matrix size of at most 64 elements.
        /// </summary>
        private static bool IsFixedLength(QTypeInfo type)
        {
            int length;
            return IsFixedLength(type, out length);
        }

        /// <summary>
        /// A null size from InferMatrixSize gives length 0 and false. Otherwise length is the
        /// product of the dimensions even above 64; e.g. 4x4 gives 16 and true, while 10x10 gives
        /// 100 and false.
        /// </summary>
        private static bool IsFixedLength(QTypeInfo type, out int length)
        {
            int[] size = type.InferMatrixSize();

            if (size == null)
            {
                length = 0;
                return false;
            }
            length = CoreUtils.Prod(size);
            return length <= 64;
        }

        /// <summary>
        /// Emits a local function as a QLambdaExpression wrapping a C# delegate and assigns it to
        /// the function's variable. Host or kernel functions already found in
        /// program.kernelFunctions are instead bound to a pushed kernel function. With closure
        /// variables, the delegate reads its bound variables from the lambda instance's closure
        /// object.
        /// </summary>
        public void EmitLocalFunctionDefinition(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo funcVarInfo, FunctionDescriptor fd,
            CodeGenerator.Context _localContext, InstructionNodes.Function function)
        {
            var cb = (CodeBlock)_cb;
            var sb = new StringBuilder();
            var localContext = (Context)_localContext;
            var functionBlock = new CodeBlock(localContext, cb.ip);

            // check whether lifted to parent context
            if (fd.functionType == FunctionTypes.HostFunction || fd.functionType == FunctionTypes.KernelFunction)
            {
                FunctionDescriptor lifted_descriptor;
                if (program.kernelFunctions.TryGetValue(fd.refSymbol, out lifted_descriptor))
                {
                    // The context is popped with no block, since this path generates no body code.
                    codeGen.PopContext(null);
                    PlatformTargets targets = PlatformTargets.None;
                    // Follows the chain of same-named Function nodes through ExitJump and ORs the
                    // platform targets of each variant registered as a kernel function. For
                    // example, two variants with different targets yield both flags.
                    for (InstructionNode node = function; node is InstructionNodes.Function && ((InstructionNodes.Function)node).Name == function.Name; node = ((InstructionNodes.Function)node).ExitJump)
                    {
                        FunctionDescriptor got_descriptor = ((InstructionNodes.Function)node).descriptor;
                        FunctionDescriptor kernel_descriptor;
                        if (program.kernelFunctions.TryGetValue(got_descriptor.refSymbol, out kernel_descriptor))
                        {
                            targets |= kernel_descriptor.platformTargets;
                        }
                    }
                    // The pushed kernel function is popped straight into an assignment to the
                    // function variable. The statements then go to cb, and the method returns
                    // before any delegate is built.
                    PushKernelFunction(functionBlock, lifted_descriptor, targets);
                    functionBlock.statements.Add(new VariableAssignmentStatement(functionBlock.ip, this,
                        ToVariable((VariableInfo)funcVarInfo), functionBlock.stack.Pop(), false, false));
                    cb.statements.AddRange(functionBlock.statements);
                    return;
                }
            }

            // declaration
            if (!Utils_II.HasClosureVariables(fd))
                ExprFromVariable(funcVarInfo).Build(sb);
            else
            {
                // With closures, the lambda is also held in a local named after the alias plus
                // "_inst", inside a new C# scope, so the delegate body can reach its own closure
                // object. These MiscStatement texts use single braces, unlike the doubled ones in
                // EmitStatement strings.
                functionBlock.statements.Add(new MiscStatement(functionBlock.ip, "{"));
                functionBlock.statements.Add(new MiscStatement(functionBlock.ip, string.Format("QLambdaExpression {0}_inst = null;", ((VariableInfo)funcVarInfo).alias)));
                // For alias f this produces the chained assignment "f_inst = f = (new
                // QLambdaExpression(".
                sb.AppendFormat("{0}_inst = {0}", ((VariableInfo)funcVarInfo).alias);
            }

            // assignment + constructor
            sb.Append(" = (new QLambdaExpression(");


            sb.Append("(");
            // The delegate is cast to a type chosen from the argument list before it is passed to
            // the QLambdaExpression constructor.
            sb.Append(GetCSharpDelegateType(fd.inArgs));
            sb.Append(") (delegate (");
            // Beyond CSHARP_ACTION_MAXARGS arguments, the delegate takes a single QValue[] named
            // _args, and each argument is copied out of it further below.
            if (fd.inArgs.Length > CSHARP_ACTION_MAXARGS)
            {
                sb.Append("QValue[] _args");
            }
            else
            {
                Utils_II.ForEach(fd.inArgs, (arg, index) =>
                {
                    if (index > 0) sb.Append(", ");
                    sb.Append(GetCSharpVariableTypeName(arg.type));
                    sb.Append(" ");
                    ExprFromVariable(localContext[arg.name]).Build(sb);
                });
            }
            sb.Append(") {{");

            EmitStatement(functionBlock, sb.ToString());
            
            // if this function declares a closure, then we have to fetch all the bound variables and make them accessible
            if (Utils_II.HasClosureVariables(fd))
            {
                // Defines a _closure local typed as the closure class and fills it from the lambda
                // instance's closure through GetRawNoRelease. "{{0}}" becomes a {0} placeholder,
                // filled with the function variable's expression.
                var varInfo = (VariableInfo)DefineVariable(CodeGenerator.VariableTypes.Variable, "_closure", fd.closureVars.GetInstanceType());
                functionBlock.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo,
                    new ParametrizedExpression(varInfo.typeInfo, string.Format("aux.GetRawNoRelease<{0}>({1}, ((QLambdaExpression){{0}}_inst).closure)",
                        GetCSharpTypeName(fd.closureVars, true), GetCSharpTypeName(fd.closureVars, false)), ExprFromVariable(funcVarInfo)),
                            true, false) { customType = GetCSharpTypeName(fd.closureVars, true) });

                // wire closure fields
                foreach (var field in fd.closureVars.fields.Values)
                {
                    var finv = (VariableInfo)localContext[field.name];
                    string expr = varInfo.alias + "." + DecorateMemberName(field.name);

                    // unpack small vectors
                    int numEls;
                    // Small fixed-length values with more than one element, and not of void type,
                    // are copied into a local matrix. For example, a real field of size [3,1]
                    // becomes aux.VecXToMatrix(<closure field>, new [] {3, 1}).
                    if (IsFixedLength(field.type, out numEls) && (field.type.typeSpec != QValue.Types.QVT_VOID && numEls > 1))
                    {
                        // Complex scalars use CVecXToMatrix, integer types IVecXToMatrix, and all
                        // others VecXToMatrix.
                        string unpackFunc =
                            field.type.typeSpec == QValue.Types.QVT_COMPLEXSCALAR ? "CVecXToMatrix" :
                                (field.type.flags.HasFlag(QTypeInfo.Flags.Integer) ? "IVecXToMatrix" : "VecXToMatrix");

                        VariableInfo mvarInfo = (VariableInfo)DefineVariable(CodeGenerator.VariableTypes.Variable, field.name, field.type);
                        functionBlock.statements.Add(new VariableAssignmentStatement(cb.ip, this, mvarInfo,
                            new Expression(mvarInfo.typeInfo, string.Format("aux.{0}({1},{2})", unpackFunc, expr, FormatDimensions(field.type.InferMatrixSize()))), true, false));
                        // The unpacked local joins the context, and its alias replaces the field
                        // path.
                        localContext.Add(mvarInfo);
                        expr = mvarInfo.alias;
                    }

                    // Redirecting the alias makes body code use the closure field, or its unpacked
                    // copy, in place of a separate local.
                    finv.@alias = expr;
                }
            }

            codeGen.EmitCodeForInstructionRange(function.Body);
            ProcessFunctionReturnVals(fd, localContext, funcVarInfo, function.Body);

            // process local variables
            Utils_II.ForEach(localContext.Values.Where(varInfo => varInfo.type != CodeGenerator.VariableTypes.InputArgument && !fd.closureVars.fields.ContainsKey(varInfo.name)),
                varInfo =>
                {
                    functionBlock.statements.Add(new VariableAssignmentStatement(cb.ip, this, (VariableInfo)varInfo, DefaultValue(varInfo), true, false));
                }
            );

            // process CSHARP_ACTION_MAXARGS+ variables
            if (fd.inArgs.Length > CSHARP_ACTION_MAXARGS)
            {
                // Each argument is read by position; e.g. the third argument is assigned from
                // _args[2].
                Utils_II.ForEach(fd.inArgs, (arg, index) =>
                {
                    var varInfo = (VariableInfo)localContext[arg.name];
                    functionBlock.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo,
                        new ParametrizedExpression(QTypeInfo.Unspecified, string.Format("_args[{0}]", index)), true, false));
                });
            }

            // Unlike the global case, the try and context push go directly into functionBlock,
            // after the local setup, keyed to the body's first instruction. The matching finally
            // comes from ProcessFunctionReturnVals.
            SetCodeBlockIp(functionBlock, codeGen.LookupIP(function.Body.First));
            EmitStatement(functionBlock, "try {{");
            EmitStatement(functionBlock, "es.PushContext();");
            // add addreference calls to all formal parameters
            foreach (ArgumentDecl arg in fd.inArgs)
            {
                EmitVariableAddref(functionBlock, localContext[arg.name]);
            }
            functionBlock.statements.AddRange(localContext.statements);

            // finish off
            EmitStatement(functionBlock, Utils_II.HasClosureVariables(fd) ? "), (QTypedObject)es.Pop()));" : ")));");

            if (Utils_II.HasClosureVariables(fd))
            {
                // Closes the scope opened for the _inst local.
                functionBlock.statements.Add(new MiscStatement(functionBlock.ip, "}"));
            }

            // combine code in C#
            cb.statements.AddRange(functionBlock.statements);
        }

        /// <summary>
        /// Emits a release for each variable in the block's context that passes filter and is a
        /// plain variable or an output argument. Input arguments and other kinds are never released
        /// here.
        /// </summary>
        public void EmitCleanup(CodeGenerator.CodeBlock _cb, Predicate<CodeGenerator.VariableInfo> filter)
        {
            var cb = (CodeBlock)_cb;
            var releaseList = cb.context.Keys.Select(key => ((CILBackend.VariableInfo)cb.context[key])).Where(varInfo => filter(varInfo))
                .Where(varInfo => varInfo.type == CodeGenerator.VariableTypes.Variable || varInfo.type == CodeGenerator.VariableTypes.OutputArgument);

            foreach (var varInfo in releaseList)
            {
                EmitVariableRelease(cb, varInfo);
            }
        }

        /// <summary>
        /// Uses the same selection as EmitCleanup but assigns each variable its default value
        /// instead of releasing it.
        /// </summary>
        public void EmitAssignNull(CodeGenerator.CodeBlock _cb, Predicate<CodeGenerator.VariableInfo> filter)
        {
            var cb = (CodeBlock)_cb;
            var releaseList = cb.context.Keys.Select(key => ((CILBackend.VariableInfo)cb.context[key])).Where(varInfo => filter(varInfo))
                .Where(varInfo => varInfo.type == CodeGenerator.VariableTypes.Variable || varInfo.type == CodeGenerator.VariableTypes.OutputArgument);

            foreach (var varInfo in releaseList)
            {
                // ExprFromVariable and DefaultValue fill the {0} and {1} placeholders.
                EmitStatement(cb, "{0} = {1};", ExprFromVariable(varInfo), DefaultValue(varInfo));
            }
        }

        /// <summary>
        /// Emits a call to the named module's decorated run function, passing ce and es.
        /// </summary>
        public void EmitRun(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo module)
        {
            EmitStatement(cb, string.Format("{0}(ce, es);", DecorateFunctionName("run", module.moduleName)));
        }

        public void EmitRun(CodeGenerator.CodeBlock cb, Type type)
        {
            EmitStatement(cb, string.Format("global::{0}.@run(ce, es);", type.FullName));
        }

        #endregion
    }
}
