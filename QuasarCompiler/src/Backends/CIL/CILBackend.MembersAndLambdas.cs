/*
 * Generates C# source text for constructors, member access, method calls, lazy and lambda
 * expressions, kernel-function loading, closure capture and try/catch headers. Each method takes
 * its operands off the compile-time stack of a CodeBlock and emits statement text whose {n} slots
 * are bound to the expressions passed with it. Each method then leaves a result expression on that
 * stack. Values also move between generated statements through the runtime stack es, so the order
 * in which the text pushes values must match the order in which the consuming code pops them.
 * PushLambdaExpression emits closure capture before the delegate, so that the generated
 * QLambdaExpression constructor can pop the closure object that the capture code pushed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar;
using Microsoft.CSharp;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Collections;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CIL
{
    #region CIL
    public partial class CILBackend : ICodeGeneratorBackend
    {
        /// <summary>
        /// Chooses construction code by typeSpec. A typed or untyped object whose definition cannot
        /// be resolved leaves the switch through break and ends in NotSupportedException, as does
        /// any typeSpec without a case.
        /// </summary>
        private void PushConstructorCall(CodeBlock cb, QTypeInfo typeInfo, Expression[] args, QTypeInfo resultType)
        {
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // Picks the element dimension limit. Without a type argument, a plain
                        // matrix has no limit and a cell matrix is rejected. Elements that are
                        // typed objects have no limit. Any other element type supplies its own
                        // max_dims.
                        ElemMaxDims maxDims;
                        if (typeInfo.typeParameters.Length == 0)
                        {
                            if(typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX) throw new InvalidOperationException("Cell matrix type without type argument!");
                            maxDims = ElemMaxDims.None;
                        }
                        else
                        {
                            var typedObjectInfo = typeInfo.typeParameters[0].typedObjectDef;
                            if (typedObjectInfo != null)
                            {
                                // Rejects element types flagged RequiresMarshalling before any
                                // code is emitted, so no partial construction text is left behind.
                                if (typedObjectInfo.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.RequiresMarshalling))
                                    throw new ArgumentException(string.Format("Matrix construction cannot be performed for type `{0}` because it requires marshalling - which is currently not supported.", typedObjectInfo.name));
                                maxDims = ElemMaxDims.None;
                            }
                            else maxDims = new ElemMaxDims(typeInfo.typeParameters[0].max_dims);
                        }

                        // With no explicit arguments, a declared fixed length becomes the only
                        // argument. For example, typeLength 3 becomes a single constant-3
                        // expression, and the generated constructor receives 3.
                        if (args.Length == 0 && typeInfo.typeLength.HasValue)
                            args = new Expression[] { ExprFromSymbol(cb, new Symbol(typeInfo.typeLength.Value)) };

                        // Arguments go onto the runtime stack before the element type name is
                        // pushed onto the compile-time stack. cb.stack.Pop() below then takes that
                        // type name back as the statement's {0} slot.
                        EmitStackPush(cb, args, false);
                        if (typeInfo.typeParameters.Length == 0)
                            PushTypeName(cb, typeInfo.GetElementType(), false, false);
                        else
                            PushTypeName(cb, typeInfo.typeParameters[0], false);
                        // The doubled braces leave a {0} slot for the popped type name. maxDims is
                        // cast to int so that its numeric value is written into the source.
                        EmitStatement(
                            cb,
                            string.Format("es.Push(aux.MatrixCtor({0}, QValue.Types.{1}, {{0}}, new ElemMaxDims({2})));", ReadVariadicArgs(args), typeInfo.typeSpec, (int)maxDims),
                            cb.stack.Pop());
                        PushResult(cb, resultType);
                    }
                    return;

                case QValue.Types.QVT_COMPLEXSCALAR:
                    {
                        // The raw C# type behind the complex scalar in the current type
                        // environment is written into typeof(...), so the generated constructor
                        // knows the concrete element type.
                        string concreteType = QTypeInfo.Cscalar.GetRawType(typeEnvironment).ToString();
                        EmitStackPush(cb, args, false);
                        EmitStatement(
                            cb,
                            string.Format("es.Push(aux.ComplexMatrixCtor({0}, QValue.Types.{1}, typeof({2})));", ReadVariadicArgs(args), typeInfo.typeSpec, concreteType),
                            new Expression[0]);
                        PushResult(cb, resultType);
                    }
                    return;

                case QValue.Types.QVT_TYPEDOBJECT:
                    if (typeInfo.typedObjectDef != null)
                    {
                        // Builds a single CreateInstanceFromRaw call over an object initializer of
                        // the raw type. Each named argument becomes one field assignment, and each
                        // value becomes one {n} slot.
                        var typedObject = typeInfo.GetTypedObjectInfo();

                        var argsStr = new StringBuilder();
                        // Four braces collapse to two here, and to one brace when the statement
                        // text is formatted again with its expressions.
                        argsStr.AppendFormat("es.Push({0}.CreateInstanceFromRaw(new {1} {{{{", 
                            GetCSharpTypeName(typedObject), GetCSharpTypeName(typedObject, true));
                        var constructorVarargs = new List<Expression>();
                        // Fields are written in reverse argument order. The first one visited is
                        // args.Last(), and it gets no leading comma. For example, (a = x, b = y)
                        // yields "b = …({0}), a = …({1})" with the value list [y, x].
                        foreach (var arg in args.Reverse())
                        {
                            var localArg = arg as VariableDefAssignExpression;
                            if (localArg == null)
                                throw new InvalidOperationException("Constructor expects named parameter list!");
                            TypedFieldInfo fInfo;
                            // Each name must match a field of the object definition, otherwise
                            // compilation fails with the offending member and type named.
                            if (!FindField(typedObject, localArg.name, out fInfo))
                                throw new GenericCompilerException(string.Format("Error in object constructor: `{0}` is not a member of `{1}`!",
                                    localArg.name, typedObject.name));
                            if (arg != args.Last()) argsStr.Append(", ");
                            argsStr.Append(localArg.name);
                            argsStr.Append(" = ");
                            switch (fInfo.type.typeSpec)
                            {
                                case QValue.Types.QVT_MATRIX:
                                    if (!IsFixedLength(fInfo.type))
                                        goto default;
                                    // The slot index is the value count before this value is
                                    // added, so slot numbers and list positions stay aligned.
                                    argsStr.AppendFormat("aux.MatrixToVecX<{0}>({{{1}}})", GetCSharpTypeName(fInfo.type, true), constructorVarargs.Count);
                                    break;
                                case QValue.Types.QVT_COMPLEXSCALAR:
                                    if (!IsFixedLength(fInfo.type))
                                        goto default;
                                    argsStr.AppendFormat("aux.ComplexMatrixToVecX<{0}>({{{1}}})", GetCSharpTypeName(fInfo.type, true), constructorVarargs.Count);
                                    break;

                                case QValue.Types.QVT_TYPEDOBJECT:
                                    // A typed-object field that is not a bound C# type is
                                    // converted through aux.GetRaw. Its value is added here, and
                                    // continue skips the shared Add below so that it is not added
                                    // twice.
                                    if (!IsCSharpType(fInfo.type, out _))
                                    {
                                        argsStr.AppendFormat("aux.GetRaw<{0}>({1}, ", GetCSharpTypeName(fInfo.type.typedObjectDef, true), GetCSharpTypeName(fInfo.type.typedObjectDef));
                                        argsStr.AppendFormat("({0})({{{1}}}))", GetCSharpTypeName(fInfo.type, true), constructorVarargs.Count);
                                        constructorVarargs.Add(localArg.value);
                                        continue;
                                    }
                                    else goto default;

                                default:
                                    // Reference-countable field types are wrapped in host.Addref;
                                    // all other field types are only cast.
                                    argsStr.AppendFormat(!fInfo.type.IsRefCountable(ImplementationLayer.Interpreter) ? "({0})({{{1}}})" : "({0})host.Addref({{{1}}})",
                                        GetCSharpTypeName(fInfo.type, true), constructorVarargs.Count);
                                    break;
                            }
                            constructorVarargs.Add(localArg.value);
                        }
                        // Closes the initializer and the call. Without formatting, "}}" becomes a
                        // single brace when the statement is formatted.
                        argsStr.Append("}}, true));");

                        EmitStatement(cb, argsStr.ToString(), constructorVarargs.ToArray());
                        PushResult(cb, resultType);
                        return;
                    }
                    else
                        break;

                
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    {
                        // An untyped object is created empty through its parameterless
                        // constructor, and each named argument is then emitted as an ordinary
                        // member assignment.
                        var typedObject = typeInfo.GetTypedObjectInfo();
                        if(typedObject == null) break;
                        EmitStatement(cb, string.Format("es.Push(new {0}());", GetCSharpTypeName(typedObject)), new Expression[0]);
                        PushResult(cb, resultType);

                        // The cast relies on PushResult leaving a Reference on the stack. Peek,
                        // rather than Pop, keeps that reference as the constructor's result after
                        // the assignments.
                        var matrix = (Reference)cb.stack.Peek();

                        foreach (var arg in args.Reverse())
                        {
                            var localArg = arg as VariableDefAssignExpression;
                            if (localArg == null)
                                throw new InvalidOperationException("Constructor expects named parameter list!");
                            var memberRef = new MemberReference(matrix, new Symbol(SymbolTypes.MemberReference, localArg.name));
                            // EmitAssignment consumes the member reference and the value pushed
                            // just before it, in that order.
                            cb.stack.Push(memberRef);
                            cb.stack.Push(localArg.value);

                            EmitAssignment(cb, false, localArg.value.typeInfo);
                        }
                        return;
                    }
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Calls a value that is itself callable. The callee is pushed onto the runtime stack first
        /// and its arguments after it, and aux.CallValue receives the variadic argument list.
        /// </summary>
        public void PushFunction2ndLevelCall(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;
            var args = ReadArgs(cb, num_args);
            var lhs = cb.stack.Pop();
            EmitStackPush(cb, lhs);
            EmitStackPush(cb, args, false);
            EmitStatement(cb, string.Format("aux.CallValue({0});", ReadVariadicArgs(args)));
            PushResult(cb, resultType);
        }

        public void PushMemberReference(CodeGenerator.CodeBlock _cb, string memberName, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;

            // The indices are read before the object expression, because the object lies beneath
            // them on the compile-time stack.
            var args = ReadArgs(cb, num_indices);
            var lhs = cb.stack.Pop();

            TypedObjectInfo csharpTypedObject;
            TypedFieldInfo fieldInfo;
            // Fast path: a plain read of a field or property bound to a real C# member becomes
            // direct member-access text instead of a runtime lookup.
            if (!isAssignment && num_indices == 0 
                && IsCSharpType(lhs.typeInfo, out csharpTypedObject) 
                && csharpTypedObject.fields.TryGetValue(memberName, out fieldInfo) && fieldInfo.boundField != null)
            {
                if (fieldInfo.boundField.MemberType == MemberTypes.Field)
                {
                    var fld = (FieldInfo)fieldInfo.boundField;
                    if (fld.FieldType == typeof(bool))
                    {
                        // Boolean members are turned into 1 or 0, so a true field reads as the
                        // number 1.
                        cb.stack.Push(new ParametrizedExpression(fieldInfo.type,
                            string.Format("(({{0}}).{0} ? 1 : 0)", DecorateMemberName(memberName)), lhs));
                        return;
                    }
                }
                else if (fieldInfo.boundField.MemberType == MemberTypes.Property)
                {
                    var prop = (PropertyInfo)fieldInfo.boundField;
                    if (prop.PropertyType == typeof(bool))
                    {
                        cb.stack.Push(new ParametrizedExpression(fieldInfo.type,
                            string.Format("(({{0}}).{0} ? 1 : 0)", DecorateMemberName(memberName)), lhs));
                        return;
                    }
                }
                // All other bound members are read directly, typed with the field's declared
                // QTypeInfo.
                cb.stack.Push(new ParametrizedExpression(fieldInfo.type,
                    string.Format("({{0}}).{0}", DecorateMemberName(memberName)), lhs));
            }
            else if (!isAssignment && lhs.typeInfo is EnumTypeInfo && num_indices==0)
            {
                // An enum member read is folded to its constant value at compile time.
                var eti = (EnumTypeInfo)lhs.typeInfo;
                PushSymbol(cb, new Symbol(eti.GetValue(memberName)), eti);
            }
            else
            {
                if (!isAssignment)
                {
                    EmitStackPush(cb, lhs);
                    EmitStackPush(cb, args, false);
                    // Any other read is resolved at runtime by name. The member name is placed
                    // inside a string literal, and any indices follow as variadic arguments.
                    EmitStatement(cb, string.Format("aux.StructFieldGet(\"{0}\", {1});", memberName, ReadVariadicArgs(args)));
                    PushResult(cb, resultType);
                }
                else
                {
                    // For an assignment, no code is emitted. A MemberReference carrying the
                    // indices is left for the later assignment to consume.
                    cb.stack.Push(new MemberReference((Reference)lhs, s, args));
                }
            }
        }

        /// <summary>
        /// Returns false only for the six code-attribute names listed. For any other name it
        /// returns true.
        /// </summary>
        private bool FilterCodeAttribute(string methodName, Expression[] args)
        {
            return methodName != "tuning" && methodName != "tuning_param"
                && methodName != "meta" && methodName != "require_specialization"
                && methodName != "function_transform" && methodName != "kernel_transform";
        }

        public void PushMemberFunctionCall(CodeGenerator.CodeBlock _cb, string methodName, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;

            var args = ReadArgs(cb, num_args);
            var lhs = cb.stack.Pop();

            // A code-attribute call on the $rt variable emits nothing and pushes nothing onto the
            // compile-time stack.
            if (lhs is Reference && ((Reference)lhs).varInfo != null && ((Reference)lhs).varInfo.name == "$rt" && !FilterCodeAttribute(methodName, args))
                return;// Skip code attributes in CIL backend

            TypedObjectInfo csharpTypedObject;
            TypedMethodInfo csharpMethod;
            if (IsCSharpType(lhs.typeInfo, out csharpTypedObject)
                && csharpTypedObject.methods.TryGetValue(methodName, out csharpMethod))
            {
                var sb = new StringBuilder();
                // Parameter types are only used for a non-variadic method with a bound MethodInfo.
                // Otherwise all arguments are packed into a QValue array.
                var parameters = csharpMethod.flags.HasFlag(TypedMethodFlags.VariadicArguments) || csharpMethod.boundMethod == null ? null : csharpMethod.boundMethod.GetParameters();

                // Slot {0} is the receiver, because lhs is prepended to args. Arguments therefore
                // start at slot {1}.
                sb.AppendFormat("({{0}}).{0}(", methodName);
                if (parameters == null) sb.Append("new QValue [] {{");
                for (int i = 0; i < num_args; i++)
                {
                    if (i > 0) sb.Append(", ");
                    if (parameters != null)
                    {
                        // A scalar passed to a bool parameter goes through Convert.ToBoolean. For
                        // example, with parameters (bool, double) and a scalar first argument, the
                        // text becomes "({0}).f(Convert.ToBoolean({1}), (System.Double)({2}))".
                        if (parameters[i].ParameterType == typeof(bool) && args[i].typeInfo.typeSpec == QValue.Types.QVT_SCALAR)
                            sb.AppendFormat("Convert.ToBoolean({{{0}}})", i + 1);
                        else
                            sb.AppendFormat("({0})({{{1}}})", parameters[i].ParameterType.FullName, i + 1);
                    }
                    else
                        sb.AppendFormat("{{{0}}}", i + 1);
                }
                if(parameters == null) sb.Append("}}");
                sb.Append(")");

                // Void methods become a standalone statement, and a VoidExpression stands in as
                // the result. Other methods push their call expression onto the runtime stack.
                if((csharpMethod.flags & TypedMethodFlags.VoidReturn) > 0)
                {
                    sb.Append(";");
                    EmitStatement(cb, sb.ToString(), args.Prepend(lhs));
                    cb.stack.Push(new VoidExpression());
                }
                else
                {
                    EmitStackPush(cb, new ParametrizedExpression(resultType, sb.ToString(), args.Prepend(lhs)));
                    PushResult(cb, resultType);
                }
                return;
            }
            else
            {
                // Methods not known statically are dispatched at runtime by name through
                // aux.StructMethodCall, with the receiver pushed before the arguments.
                EmitStackPush(cb, lhs);
                EmitStackPush(cb, args, false);
                EmitStatement(cb, string.Format("aux.StructMethodCall(\"{0}\", {1});", methodName, ReadVariadicArgs(args)));
                PushResult(cb, resultType);
            }
        }

        public void PushDynamicTypeName(CodeGenerator.CodeBlock cb, string typeName)
        {
            ((CodeBlock)cb).stack.Push(new Expression(QTypeInfo.TypeInfo, string.Format("QTypeInfo.Parse(\"{0}\", ce.FindType)", typeName)));
        }

        public void PushLazyExpression(CodeGenerator.CodeBlock _cb, PostFixExpression lazyExpr,
            PostFixExpressionTypeInfo lazyExprTypeInfo, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;

            var sb = new System.Text.StringBuilder();

            // Opens the delegate that wraps the lazy expression. Its body is completed later, once
            // the nested scope's statements have been collected.
            sb.Append("es.Push(new QLambdaExpression(");
            sb.Append("(QLambdaDelegate) (delegate ");
            sb.Append("{{");
            EmitStatement(cb, sb.ToString());

            // The nested context is one level deeper than the enclosing one. It is pushed onto the
            // code generator so that variables defined while generating the expression belong to
            // it.
            var scope = (Context)CreateContext(CodeGenerator.ContextTypes.LambdaExpression, cb.context.findVar, "lazyexpr");
            scope.depth = cb.context.depth + 1;
            codeGen.PushContext(scope);
            CodeBlock subScopeCb = (CodeBlock)BeginCodeBlock(scope, cb.ip);

            this.codeGen.PushExpression(subScopeCb, lazyExpr, lazyExprTypeInfo, 1, true);
            // The expression's value is pushed onto the runtime stack, where the delegate leaves
            // its result.
            EmitStackPush(subScopeCb, subScopeCb.stack.Pop());

            sb = new System.Text.StringBuilder();
            // Closes the try that is opened below, so es.PopContext runs even when evaluation
            // throws.
            sb.Append("}} finally {{\n");
            sb.Append("es.PopContext();");
            EmitStatement(subScopeCb, sb.ToString());

            codeGen.Cleanup(subScopeCb);

            EndCodeBlock(subScopeCb);
            codeGen.PopContext(subScopeCb);

            // Every local of the nested scope except input arguments gets a default-value
            // assignment. These assignments are added to the outer block after the delegate
            // header, so they land inside the delegate body before the try.
            foreach (var ksvar in subScopeCb.context.Values.OfType<VariableInfo>())
            {
                if (ksvar.type != CodeGenerator.VariableTypes.InputArgument)
                    cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, ksvar, DefaultValue(ksvar), true));
            }

            sb = new System.Text.StringBuilder();
            // The try header is emitted after the hoisted locals, and the nested statements are
            // spliced in after it. The body thus reads try { es.PushContext(); … } finally {
            // es.PopContext(); }.
            sb.Append("try {{\n");
            sb.Append("es.PushContext();");
            EmitStatement(cb, sb.ToString());

            cb.statements.AddRange(scope.statements);

            sb = new System.Text.StringBuilder();
            sb.Append("}}");
            // Closes the finally block and the delegate body, then closes the delegate
            // parenthesis, the QLambdaExpression constructor and es.Push.
            sb.Append(";\n}})));");
            EmitStatement(cb, sb.ToString());

            // The result variable is marked LazyExpression so that later code can tell it holds a
            // deferred computation.
            PushResult(cb, resultType).flags |= CodeGenerator.VariableFlags.LazyExpression;
        }

        /// <summary>
        /// PushLazyExpression already closes all the text it opens, so no closing step remains
        /// here.
        /// </summary>
        public void EndLazyExpression(CodeGenerator.CodeBlock cb)
        {
        }

        public void PushLambdaExpression(CodeGenerator.CodeBlock _cb, FunctionDescriptor ld, Quasar.Compiler.Expressions.PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, QTypeInfo resultType, IDictionary<string, string> closureNameBindings)
        {
            // Capture code runs first. Its last statement pushes the closure object, which the
            // constructor emitted below pops as its second argument.
            if (ld.HasClosureVariables())
            {
                this.EmitClosureTypeDefinition(_cb, ld.closureVars);
                this.EmitClosureVarAssignment(_cb, ld.closureVars, closureNameBindings);
            }

            var cb = (CodeBlock)_cb;
            int stackCount = cb.stack.Count;

            var sb = new System.Text.StringBuilder();

            sb.Append("es.Push(new QLambdaExpression(");
            sb.Append("(");
            // The delegate type is derived from the declared argument types, so the generated
            // delegate signature matches the lambda's parameters.
            sb.Append(GetCSharpDelegateType(ld.inArgs));
            sb.Append(") (delegate (");

            var scope = (Context)CreateContext(CodeGenerator.ContextTypes.LambdaExpression, cb.context.findVar, ld.name);
            scope.depth = cb.context.depth + 1;
            
            this.codeGen.PushContext(scope);
            // Beyond CSHARP_ACTION_MAXARGS arguments, the delegate takes a single QValue array.
            // The parameters then become ordinary variables rather than input arguments.
            if (ld.inArgs.Length > CSHARP_ACTION_MAXARGS)
            {
                sb.Append("QValue [] _args");
                Utils_II.ForEach(ld.inArgs, (ArgumentDecl arg) =>
                {
                    scope.Add(DefineVariable(CodeGenerator.VariableTypes.Variable, arg.name, arg.type));
                });
            }
            else {
                Utils_II.ForEach(ld.inArgs, (ArgumentDecl arg, int index) =>
                {
                    if (index > 0) sb.Append(", ");
                    sb.Append(GetCSharpVariableTypeName(arg.type));
                    sb.Append(" ");

                    // Each typed parameter is written under the alias of its variable, so that
                    // code referring to the argument inside the body uses the same name.
                    var lambdaArgVar = (VariableInfo)DefineVariable(CodeGenerator.VariableTypes.InputArgument, arg.name, arg.type);
                    scope.Add(lambdaArgVar);

                    sb.Append(lambdaArgVar.alias);
                });
            }
            sb.Append(") {{\n");
            EmitStatement(cb, sb.ToString());

            CodeBlock subScopeCb = (CodeBlock)BeginCodeBlock(scope, cb.ip);
            
            int substackCount = subScopeCb.stack.Count;
            if (ld.inArgs.Length > CSHARP_ACTION_MAXARGS)
            {
                Utils_II.ForEach(ld.inArgs, (ArgumentDecl arg, int index) =>
                {
                    // In the array form, each parameter variable is loaded from _args by position.
                    // For example, the third declared argument reads _args[2].
                    subScopeCb.statements.Add(new VariableAssignmentStatement(subScopeCb.ip, this, (VariableInfo)scope[arg.name], new ParametrizedExpression(QTypeInfo.Unspecified, string.Format("_args[{0}]", index))));
                });
            }

            // Only the lambda's own symbols are generated. They are the expression's
            // symbols.Length symbols that end at ld.end_marker.
            this.codeGen.PushExpression(subScopeCb, ld.expression, new PostFixExpressionTypeInfo(expressionTypeInfo, ld.end_marker - ld.expression.symbols.Length, ld.expression.symbols.Length), stackCount + 1, true);
            // If generation left nothing new on the sub-block's stack, the lambda returns
            // QValue.Empty.
            EmitStackPush(subScopeCb, subScopeCb.stack.Count <= substackCount ? new DefaultValueExpression(QTypeInfo.Unspecified, "QValue.Empty") : subScopeCb.stack.Pop());

            sb = new System.Text.StringBuilder();
            sb.Append("}} finally {{\n");
            sb.Append("es.PopContext();");
            EmitStatement(subScopeCb, sb.ToString());

            this.codeGen.Cleanup(subScopeCb);

            EndCodeBlock(subScopeCb);
            codeGen.PopContext(subScopeCb);

            foreach (var ksvar in subScopeCb.context.Values.OfType<VariableInfo>())
            {
                if (ksvar.type != CodeGenerator.VariableTypes.InputArgument)
                    cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, ksvar, DefaultValue(ksvar), true));
            }

            sb = new System.Text.StringBuilder();
            sb.Append("try {{\n");
            sb.Append("es.PushContext();");
            EmitStatement(cb, sb.ToString());

            // Each argument gets an Addref right after es.PushContext, before the body statements
            // run.
            foreach (var arg in ld.inArgs)
            {
                EmitVariableAddref(cb, scope[arg.name]);
            }

            cb.statements.AddRange(scope.statements);

            sb = new System.Text.StringBuilder();
            sb.Append("}}");
            sb.Append(";\n}})");

            // A lambda with closure variables passes the closure object popped from es to the
            // QLambdaExpression constructor.
            if (ld.HasClosureVariables())
                sb.Append(", (QTypedObject)es.Pop()");

            sb.Append("));");
            EmitStatement(cb, sb.ToString());

            PushResult(cb, resultType);
        }

        /// <summary>
        /// Cached predicate of PushKernelFunction: does an argument hold a typed object?
        /// </summary>
        private static Func<ArgumentDecl, bool> argHoldsTypedObject;

        bool PushKernelFunction(CodeBlock cb, FunctionDescriptor kf, Quasar.Computations.PlatformTargets platformTargets)
        {
            // A function is linked, meaning it is loaded once and reused through an alias, only
            // when it is a kernel function with no closure and no typed-object arguments. argHoldsTypedObject
            // caches the predicate lambda between calls.
            var useLinkedFunction = kf.functionType == FunctionTypes.KernelFunction && !kf.HasClosureVariables()
                 && !kf.inArgs.Any(argHoldsTypedObject ?? (argHoldsTypedObject = arg => ContainsTypedObject(arg.type)));

            // Linked functions are registered once per alias. A repeated alias ORs in new flags
            // and platform targets, so the shared load call covers every use.
            LinkedKernelFunction f = null;
            if (useLinkedFunction)
            {
                string alias = string.Format("kernel_{0}", DecorateFunctionName(kf.symbol_name, this.program.module_name));
                if (!linkedKernelFunctions.TryGetValue(alias, out f))
                {
                    f = new LinkedKernelFunction() { 
                         alias = alias,
                         flags = kf.flags,
                         platformTargets = platformTargets,
                    };
                    linkedKernelFunctions.Add(alias, f);
                }
                else
                {
                    f.flags |= kf.flags;
                    f.platformTargets |= platformTargets;
                }
            }

            var sb = new System.Text.StringBuilder();
            sb.Append("host.LoadFunction(");
            // Only a non-linked function with closure variables pops a closure object from es. All
            // other functions pass null.
            sb.Append(!useLinkedFunction && kf.HasClosureVariables() ? "(QTypedObject) es.Pop()" : "null");
            sb.Append(", \"");
            sb.Append(GetMangledModuleName(kf.declaring_module));
            sb.Append("\",\n\t\"");
            sb.Append(kf.ToString());
            sb.Append("\", \"");
            sb.Append(kf.symbol_name);
            sb.Append("\",\n\t");
            // A linked function reports the merged flags and targets of all uses so far. A
            // non-linked one reports only its own.
            sb.Append(FunctionFlagsToString(f == null ? kf.flags : f.flags));
            sb.Append(",\n\t");
            sb.Append(PlatformTargetsToString(f == null ? platformTargets : f.platformTargets));
            sb.Append(",\n\t");
            sb.Append(kf.complexity_level);
            sb.Append(", ");
            sb.Append(kf.sharedMemSize);
            sb.Append(", ");
            // The invariant culture keeps '.' as the decimal separator in the generated source,
            // whatever the compiler's locale.
            sb.Append(kf.GetMetaData<double>("warp_time_prediction").ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(")");

            if (f != null)
            {
                // For a linked function, the latest full load call is stored as the alias's
                // right-hand side, and only the alias name is pushed. Otherwise the whole call
                // expression is pushed.
                f.rhs = sb.ToString();
                cb.stack.Push(new Expression(QTypeInfo.Unspecified, f.alias));
            }
            else
                cb.stack.Push(new Expression(QTypeInfo.Unspecified, sb.ToString()));

            // Tells the caller whether the pushed expression is an alias or a full load call.
            return useLinkedFunction;
        }

        public void EmitClosureVarAssignment(CodeGenerator.CodeBlock _cb, TypedObjectInfo closureVars, IDictionary<string, string> closureNameBindings)
        {
            var cb = (CodeBlock)_cb;
            EmitComment(cb, "Closure variables");
            // The raw closure struct is declared once per context, at the top of the block.
            // definedClosureTypes records the name so that later captures reuse the variable.
            var objRawName = "_" + closureVars.name + RAW_TYPE;

            if (!cb.context.definedClosureTypes.Contains(objRawName))
            {
                cb.statements.Insert(0,
                    new MiscStatement(cb.ip, string.Format("{0}{1} {2} = default({0}{1});", DecorateClassName(closureVars.module_name, closureVars.name), RAW_TYPE, objRawName)));
                cb.context.definedClosureTypes.Add(objRawName);
            }

            var args = new List<Expression>();
            var sb = new System.Text.StringBuilder();
            sb.AppendFormat("{0} = new {1}();\n", objRawName, GetCSharpTypeName(closureVars, true));
            // Fields whose access flags are read-only are skipped. Fields that are written, and
            // fields with neither flag, are copied into the struct.
            foreach (var field in closureVars.fields.Values.Where(x => (x.flags & (TypedFieldFlags.ReadAccessed | TypedFieldFlags.WriteAccessed)) != TypedFieldFlags.ReadAccessed))
            {
                string aliasedVarName = field.name;
                // closureNameBindings may map a field to a differently named outer variable. A
                // failed or null lookup falls back to the field name, restoring it after the out
                // parameter has been cleared.
                if (!((closureNameBindings?.TryGetValue(field.name, out aliasedVarName)).GetValueOrDefault(false)))
                    aliasedVarName = field.name;

                CodeGenerator.Context declScope;
                var var = cb.context.findVar(aliasedVarName, out declScope, false);
                int argIdx = args.Count;
                var varAlias = DecorateMemberName(field.name);
                // Fields whose variable is not found emit nothing. Slot numbers are still taken
                // from args.Count, so they stay contiguous.
                if (var == null) continue;
                args.Add(ExprFromVariable(var));
                switch (field.type.typeSpec)
                {
                    case QValue.Types.QVT_MATRIX:
                        if (!IsFixedLength(field.type))
                            goto default;
                        // Fixed-length matrices are converted to vectors, and other matrices take
                        // the default branch with Addref.
                        sb.AppendFormat("{0}.{1} = aux.MatrixToVecX<{2}>({{{3}}});\n", objRawName, varAlias, GetCSharpTypeName(field.type, true), argIdx);
                        break;
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        if (!IsFixedLength(field.type))
                            goto default;
                        sb.AppendFormat("{0}.{1} = aux.ComplexMatrixToVecX<{2}>({{{3}}});\n", objRawName, varAlias, GetCSharpTypeName(field.type, true), argIdx, objRawName);
                        break;
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        sb.AppendFormat("{0}.{1} = ({2}){{{3}}};\n", objRawName, varAlias, GetCSharpTypeName(field.type, true), argIdx);
                        break;
                    case QValue.Types.QVT_FUNCTION:
                        // A field bound to a named function is wrapped in a new QLambdaExpression.
                        // That function's own closure is forwarded when it has one; any other
                        // function value takes the default branch.
                        if (var.type == CodeGenerator.VariableTypes.Function)
                        {
                            var ft = (FunctionTypeInfo)field.type;
                            sb.AppendFormat("{0}.{1} = new QLambdaExpression((", objRawName, DecorateMemberName(field.name));
                            sb.Append(GetCSharpDelegateType(ft.inArgTypes));
                            sb.Append(")");
                            sb.AppendFormat("{{{0}}}", argIdx);
                            if (var.fd != null && var.fd.HasClosureVariables())
                                sb.AppendFormat(", {{{0}}}.closure", argIdx);
                            sb.Append(");\n");
                        }
                        else goto default;
                        break;
                    default:
                        sb.AppendFormat("{0}.{1} = ({2})host.Addref({{{3}}});\n", objRawName, varAlias, GetCSharpTypeName(field.type, true), argIdx);
                        break;
                }
            }
            // The filled struct becomes a closure object on the runtime stack, where the code
            // emitted next pops it.
            sb.AppendFormat("es.Push({0}.CreateInstanceFromRaw({1}, true));\n", DecorateClassName(closureVars.module_name, closureVars.name), objRawName);

            EmitStatement(cb, sb.ToString(), args.ToArray());
        }

        public void BeginControlStructureBlock(ControlStructures controlStructure, CodeGenerator.CodeBlock _cb)
        {
            var cb = (CodeBlock)_cb;
            switch (controlStructure)
            {
                case ControlStructures.Try:
                    EmitStatement(cb, "try\n{{");
                    // A new try starts with catch count 0 on catchBlockIndex. tryBlockIndex
                    // numbers the generated exception variables, so a second try uses __ex2 and
                    // ex_dispatch2.
                    catchBlockIndex.Push(0);
                    tryBlockIndex++;
                    break;

                case ControlStructures.Catch:
                    {
                        // The popped expression receives the converted exception, and its type
                        // names the C# type that is tested.
                        var exType = cb.stack.Pop();
                        var sb = new StringBuilder();
                        var statementArgs = new List<Expression>();
                        // Only when the top of catchBlockIndex is 0 does this emit the shared
                        // catch (Exception) header and the conversion to QException.
                        if (catchBlockIndex.Peek() == 0)
                        {
                            sb.AppendFormat("catch (Exception __ex{0})\n", tryBlockIndex);
                            sb.AppendLine("{{");
                            sb.AppendFormat("QException ex_dispatch{0} = QException.FromException(__ex{0});\n", tryBlockIndex);
                        }

                        // Each catch casts the dispatched exception to its own type with as. A
                        // null result means this catch does not match, and its body is skipped.
                        sb.AppendFormat("{{0}} = ex_dispatch{0} as {{1}};\n", tryBlockIndex);

                        sb.AppendLine("if ({0} != null)");
                        sb.Append("{{");
                        statementArgs.Add(exType);
                        statementArgs.Add(new Expression(QTypeInfo.TypeInfo, GetCSharpVariableTypeName(exType.typeInfo)));
                        EmitStatement(cb, sb.ToString(), statementArgs.ToArray());
                    }
                    break;

                default:
                    throw new NotSupportedException();
            }
        }
    }

    #endregion
}
