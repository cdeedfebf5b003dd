using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CIL
{
    /// <summary>
    /// The statements of the C# translation that the code generator asks for by instruction:
    /// assignments, operators, constructors, branches and keywords. Statically typed scalars are
    /// written as C# expressions; every other value goes through the evaluation stack (es), the
    /// computation engine (ce) and the interpreter helpers (aux) as the interpreter would do.
    /// </summary>
    public partial class CILBackend : ICodeGeneratorBackend
    {
        #region Evaluation stack

        /// <summary>
        /// True if one of the values is a variadic pack made by the spread operator (x...).
        /// </summary>
        private static bool HasVariadicArgs(Expression[] args)
        {
            return args.Any(arg => arg.typeInfo != null && arg.typeInfo.typeSpec == QValue.Types.QVT_VARIADIC_VALS);
        }

        /// <summary>
        /// The C# expression that counts the values pushed for args: their number, plus the extra
        /// values of the variadic packs, which aux counts while it pushes them (aux.PushPack).
        /// </summary>
        private string ReadVariadicArgs(Expression[] args)
        {
            if (!HasVariadicArgs(args))
                return args.Length.ToString();
            return string.Format("{0} + aux.ReadVariadicArgs()", args.Length);
        }

        /// <summary>
        /// Pushes the value of expr onto the evaluation stack. With preserveIdentity, a reference
        /// counted value is pushed with its own reference (es.PushRef), so that the variable it
        /// comes from keeps the object. A variadic pack pushes each of its values. With popArg, the
        /// value goes below the value on top of the stack.
        /// </summary>
        private void EmitStackPush(CodeGenerator.CodeBlock _cb, Expression expr, bool preserveIdentity = true, bool popArg = false)
        {
            var cb = (CodeBlock)_cb;
            var typeInfo = expr.typeInfo ?? QTypeInfo.Unspecified;
            if (typeInfo.typeSpec == QValue.Types.QVT_VARIADIC_VALS)
            {
                EmitStatement(cb, popArg ? "aux.PushPack({0}, true);" : "aux.PushPack({0});", expr);
                return;
            }
            bool addRef = preserveIdentity && (typeInfo.typeSpec == QValue.Types.QVT_VOID || typeInfo.IsRefCountable(ImplementationLayer.Interpreter));
            cb.statements.Add(new StackPushStatement(cb.ip, addRef, expr));
            if (popArg)
                EmitStatement(cb, "aux.Swap2();");
        }

        /// <summary>
        /// Assigns a value to a variable in the preamble of a function: the value on top of the
        /// code block stack (e.g. a type parameter) or, when the stack is empty, the default value
        /// of the input argument. A dynamically typed argument receives its default only when the
        /// caller passed no value; a statically typed one always gets a value from its caller
        /// (PushFunctionCall fills in the defaults), so nothing is emitted for it. With setRef, a
        /// reference counted value is stored with its own reference (aux.SetRef).
        /// </summary>
        private void EmitVariableAssignment(CodeGenerator.CodeBlock _cb, CodeGenerator.VariableInfo _varInfo, bool setRef)
        {
            var cb = (CodeBlock)_cb;
            var varInfo = (VariableInfo)_varInfo;
            if (cb.stack.Count > 0)
            {
                cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo, cb.stack.Pop(), false, setRef));
                return;
            }

            var fd = cb.context.fd;
            var arg = fd == null ? null : fd.inArgs.FirstOrDefault(a => a.name == varInfo.name && a.defaultValue != null);
            if (arg == null || varInfo.isStaticallyTyped && GetCSharpVariableTypeName(varInfo.typeInfo) != "QValue")
                return;

            EmitStatement(cb, "if ({0}.type == QValue.Types.QVT_VOID) {{", ExprFromVariable(varInfo));
            var argTypeInfo = new PostFixExpressionTypeInfo(arg.defaultValue);
            argTypeInfo.items[argTypeInfo.items.Length - 1] = arg.type;
            pushExpressionHandlers(cb, arg.defaultValue, argTypeInfo);
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo, cb.stack.Pop(), false, setRef));
            EmitStatement(cb, "}}");
        }

        #endregion

        #region Assignments

        public void EmitAssignment(CodeGenerator.CodeBlock _cb, bool pushToStack, QTypeInfo sType)
        {
            var cb = (CodeBlock)_cb;
            var exp = cb.stack.Pop();
            var reference = (Reference)cb.stack.Pop();

            // Several variables at once: [a, b] = f(x)
            var multiRef = reference as MultiReference;
            if (multiRef != null)
            {
                // The value is unpacked onto the stack (a QMultiVarRef or a vector) and the values
                // are taken back from the last target to the first.
                EmitStackPush(cb, exp);
                EmitStatement(cb, "aux.Unpack(es.Pop());");
                EmitStatement(cb, "es.Push((QValue[])es.PopValue().value);");
                for (int i = multiRef.references.Length - 1; i >= 0; i--)
                {
                    var target = multiRef.references[i];
                    var targetType = target.typeInfo ?? QTypeInfo.Unspecified;
                    PushResult(cb, targetType);
                    var value = cb.stack.Pop();
                    cb.stack.Push(target);
                    cb.stack.Push(value);
                    EmitAssignment(cb, false, targetType);
                }
                return;
            }

            // Element of a matrix: A[i, j] = x
            var elemRef = reference as MatrixElemReference;
            if (elemRef != null)
            {
                var memberRef = elemRef.matrix as MemberReference;
                if (memberRef != null)
                {
                    if (memberRef.indices.Length > 0)
                        throw new NotSupportedException("Assignment to an element of an indexed member (a.b[i][j] = x) is not supported by the CIL backend!");
                    EmitMemberAssignment(cb, memberRef.obj, memberRef.fieldName, elemRef.indices, exp);
                }
                else
                {
                    EmitStackPush(cb, elemRef.indices);
                    EmitStackPush(cb, exp);
                    EmitStatement(cb, string.Format("ce.ArraySetAt({{0}}, {0}, BoundaryAccessMode.Default);", ReadVariadicArgs(elemRef.indices)), elemRef.matrix);
                }
                EndStackAssignment(cb, pushToStack, sType);
                return;
            }

            // Field of an object: a.b = x, a.b[i] = x
            var fieldRef = reference as MemberReference;
            if (fieldRef != null)
            {
                EmitMemberAssignment(cb, fieldRef.obj, fieldRef.fieldName, fieldRef.indices, exp);
                EndStackAssignment(cb, pushToStack, sType);
                return;
            }

            // Plain variable: the first assignment to an unknown name declares it here.
            var varInfo = reference.varInfo;
            if (varInfo == null)
            {
                var varName = (string)reference.symbol.value;
                CodeGenerator.VariableInfo variable;
                if (!cb.context.TryGetValue(varName, out variable))
                {
                    variable = DefineVariable(CodeGenerator.VariableTypes.Variable, varName, sType);
                    cb.context.Add(variable);
                }
                varInfo = (VariableInfo)variable;
            }
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo, exp, false, true));
            if (pushToStack)
                cb.stack.Push(ExprFromVariable(varInfo));
        }

        /// <summary>
        /// Stack for aux.StructFieldAssign: object, indices, value.
        /// </summary>
        private void EmitMemberAssignment(CodeBlock cb, Reference obj, string fieldName, Expression[] indices, Expression value)
        {
            EmitStackPush(cb, obj);
            EmitStackPush(cb, indices);
            EmitStackPush(cb, value);
            EmitStatement(cb, string.Format("aux.StructFieldAssign(\"{0}\", {1});", fieldName, ReadVariadicArgs(indices)));
        }

        /// <summary>
        /// The runtime leaves the assigned value on the evaluation stack: it is the result of the
        /// expression, or it is dropped.
        /// </summary>
        private void EndStackAssignment(CodeBlock cb, bool pushToStack, QTypeInfo sType)
        {
            if (pushToStack)
                PushResult(cb, sType);
            else
                EmitStatement(cb, "es.Pop().Dispose();");
        }

        public void PushDefAssign(CodeGenerator.CodeBlock _cb)
        {
            var cb = (CodeBlock)_cb;
            var value = cb.stack.Pop();
            var reference = cb.stack.Pop() as Reference;
            if (reference == null || !(reference.symbol.value is string))
                throw new InvalidOperationException("Variable name expected on the left handed side of the assignment!");

            cb.stack.Push(new VariableDefAssignExpression((string)reference.symbol.value, value));
        }

        /// <summary>
        /// x += y and the other in-place operators. A statically typed scalar variable is updated
        /// with the C# operator; anything else goes through aux.AtomicOp (variables),
        /// aux.ArrayAtomicOp (matrix elements) or aux.MemberAtomicOp (fields). The stack holds the
        /// target, then for compare-exchange the comparand, then the operand.
        /// </summary>
        public void PushAtomicOperation(CodeGenerator.CodeBlock _cb, OperatorTypes op, QTypeInfo sType)
        {
            var cb = (CodeBlock)_cb;
            var val = cb.stack.Pop();
            var val2 = (op == OperatorTypes.OP_COMPAREEXCHANGE) ? cb.stack.Pop() : null;
            var mref = (Reference)cb.stack.Pop();
            var operands = val2 == null ? new[] { val } : new[] { val2, val };
            bool exchange = op == OperatorTypes.OP_COMPAREEXCHANGE || op == OperatorTypes.OP_EXCHANGE;

            var elemRef = mref as MatrixElemReference;
            var fieldRef = mref as MemberReference;
            if (elemRef != null && !(elemRef.matrix is MemberReference))
            {
                EmitStackPush(cb, elemRef.indices);
                EmitStackPush(cb, operands);
                EmitStatement(cb, string.Format("aux.ArrayAtomicOp({{0}}, {0}, OperatorTypes.{1});", ReadVariadicArgs(elemRef.indices), op), elemRef.matrix);
                PushResult(cb, sType);
                return;
            }
            if (fieldRef != null || elemRef != null)
            {
                var member = fieldRef ?? (MemberReference)elemRef.matrix;
                var indices = fieldRef != null ? fieldRef.indices : member.indices.Concat(elemRef.indices).ToArray();
                EmitStackPush(cb, indices);
                EmitStackPush(cb, operands);
                EmitStatement(cb, string.Format("aux.MemberAtomicOp({{0}}, \"{0}\", {1}, OperatorTypes.{2});", member.fieldName, ReadVariadicArgs(indices), op), member.obj);
                PushResult(cb, sType);
                return;
            }

            var varInfo = mref.varInfo;
            string opstr;
            if (!exchange && varInfo.isStaticallyTyped && IsScalar(varInfo.typeInfo) && IsScalar(val)
                && atomicScalarOperators.TryGetValue(op, out opstr))
            {
                cb.statements.Add(new AtomicAssignmentStatement(cb.ip, this, varInfo, val, opstr));
                cb.stack.Push(ExprFromVariable(varInfo));
                return;
            }

            // The interpreter's order: the variable, the operands, then the value to store on top
            // (for an exchange, the previous value stays below it as the result).
            EmitStackPush(cb, ExprFromVariable(varInfo));
            EmitStackPush(cb, operands);
            EmitStatement(cb, string.Format("aux.AtomicOp(OperatorTypes.{0});", op));
            string acquireExpr = varInfo.isStaticallyTyped && GetCSharpVariableTypeName(varInfo.typeInfo) != "QValue"
                ? string.Format("es.Pop<{0}>()", GetCSharpVariableTypeName(varInfo.typeInfo)) : "es.PopValue()";
            cb.statements.Add(new VariableAssignmentStatement(cb.ip, this, varInfo, new StackPopExpression(varInfo.typeInfo, acquireExpr), false, true));
            if (exchange)
                PushResult(cb, sType);
            else
                cb.stack.Push(ExprFromVariable(varInfo));
        }

        /// <summary>
        /// The C# form of the in-place operators on scalars: a compound assignment, or a function
        /// of the old value and the operand.
        /// </summary>
        private static readonly Dictionary<OperatorTypes, string> atomicScalarOperators = new Dictionary<OperatorTypes, string>
        {
            { OperatorTypes.OP_ADD_ASSIGN, "+=" },
            { OperatorTypes.OP_SUB_ASSIGN, "-=" },
            { OperatorTypes.OP_MULTIPLY_ASSIGN, "*=" },
            { OperatorTypes.OP_PW_MULTIPLY_ASSIGN, "*=" },
            { OperatorTypes.OP_DIVIDE_ASSIGN, "/=" },
            { OperatorTypes.OP_PW_DIVIDE_ASSIGN, "/=" },
            { OperatorTypes.OP_POW_ASSIGN, "Math.Pow" },
            { OperatorTypes.OP_PW_POW_ASSIGN, "Math.Pow" },
            { OperatorTypes.OP_MIN_ASSIGN, "Math.Min" },
            { OperatorTypes.OP_MAX_ASSIGN, "Math.Max" }
        };

        #endregion

        #region Operators and constructors

        /// <summary>
        /// The C# operators for statically typed scalar operands ({0}, {1}: the operands).
        /// Comparisons and logical operators give 1 or 0 (BooleanExpression).
        /// </summary>
        private static readonly Dictionary<OperatorTypes, string> scalarOperators = new Dictionary<OperatorTypes, string>
        {
            { OperatorTypes.OP_ADD, "{0} + {1}" },
            { OperatorTypes.OP_SUB, "{0} - {1}" },
            { OperatorTypes.OP_MULTIPLY, "{0} * {1}" },
            { OperatorTypes.OP_PW_MULTIPLY, "{0} * {1}" },
            { OperatorTypes.OP_DIVIDE, "{0} / {1}" },
            { OperatorTypes.OP_PW_DIVIDE, "{0} / {1}" },
            { OperatorTypes.OP_RDIVIDE, "{1} / {0}" },
            { OperatorTypes.OP_POW, "Math.Pow({0}, {1})" },
            { OperatorTypes.OP_PW_POW, "Math.Pow({0}, {1})" },
            { OperatorTypes.OP_MIN, "Math.Min({0}, {1})" },
            { OperatorTypes.OP_MAX, "Math.Max({0}, {1})" },
            { OperatorTypes.OP_NEGATE, "-{0}" },
            { OperatorTypes.OP_LESS, "{0} < {1}" },
            { OperatorTypes.OP_LESSOREQ, "{0} <= {1}" },
            { OperatorTypes.OP_GREATER, "{0} > {1}" },
            { OperatorTypes.OP_GREATEROREQ, "{0} >= {1}" },
            { OperatorTypes.OP_EQUAL, "{0} == {1}" },
            { OperatorTypes.OP_NOTEQUAL, "{0} != {1}" },
            { OperatorTypes.OP_INVERT, "{0} == 0" },
            { OperatorTypes.OP_LOG_AND, "{0} != 0 && {1} != 0" },
            { OperatorTypes.OP_LOG_OR, "{0} != 0 || {1} != 0" },
            { OperatorTypes.OP_LOG_XOR, "({0} != 0) != ({1} != 0)" }
        };

        public void PushOperator(CodeGenerator.CodeBlock _cb, OperatorTypes op, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;
            if (op == OperatorTypes.OP_DEF_ASSIGN)
            {
                PushDefAssign(cb);
                return;
            }

            var args = ReadArgs(cb, PostFixExpression.GetNumOperands(op));

            // x... : the vector is unpacked into a variadic pack, which a call pushes as separate
            // arguments.
            if (op == OperatorTypes.OP_SPREAD)
            {
                EmitStackPush(cb, args);
                EmitStatement(cb, "aux.Unpack(es.Pop());");
                PushResult(cb, new QTypeInfo(QValue.Types.QVT_VARIADIC_VALS));
                return;
            }

            // a && b, a || b: the right operand is a lazy expression, evaluated only when needed.
            var lazyOperand = args.Length == 2 ? args[1] as Reference : null;
            if ((op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR) && lazyOperand != null && lazyOperand.varInfo != null
                && lazyOperand.varInfo.flags.HasFlag(CodeGenerator.VariableFlags.LazyExpression))
            {
                EmitStackPush(cb, args);
                EmitStatement(cb, string.Format("aux.ProcessShortCircuitingOp(OperatorTypes.{0});", op));
                PushResult(cb, resultType);
                return;
            }

            string format;
            if (args.Length > 0 && args.All(IsStaticScalar) && (resultType.typeSpec == QValue.Types.QVT_VOID || IsScalar(resultType))
                && scalarOperators.TryGetValue(op, out format))
            {
                bool isBoolean = (op >= OperatorTypes.OP_LESS && op <= OperatorTypes.OP_NOTEQUAL) || op == OperatorTypes.OP_INVERT
                    || op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR || op == OperatorTypes.OP_LOG_XOR;
                bool isFloating = op == OperatorTypes.OP_DIVIDE || op == OperatorTypes.OP_PW_DIVIDE || op == OperatorTypes.OP_RDIVIDE
                    || op == OperatorTypes.OP_POW || op == OperatorTypes.OP_PW_POW || args.Any(arg => !arg.typeInfo.flags.HasFlag(QTypeInfo.Flags.Integer));

                // The C# type of the result: int for comparisons, double when an operand is
                // floating or the operator divides, otherwise the (common) integer type.
                QTypeInfo exprType;
                if (isBoolean)
                    exprType = QTypeInfo.Int;
                else if (isFloating)
                {
                    exprType = QTypeInfo.Scalar;
                    args = args.Map(arg => (Expression)new AutoCastExpression(this, arg, QTypeInfo.Scalar));
                }
                else if (args.All(arg => GetCSharpVariableTypeName(arg.typeInfo) == GetCSharpVariableTypeName(args[0].typeInfo)))
                    exprType = args[0].typeInfo;
                else
                    exprType = null;

                if (exprType != null)
                {
                    Expression expr = isBoolean ? new BooleanExpression(exprType, format, args) : new ParametrizedExpression(exprType, format, args);
                    cb.stack.Push(resultType.typeSpec == QValue.Types.QVT_VOID ? expr : new AutoCastExpression(this, expr, resultType));
                    return;
                }
            }

            // Every other operator is evaluated by the runtime, as in the interpreter.
            EmitStackPush(cb, args);
            EmitStatement(cb, string.Format("es.Process(OperatorTypes.{0});", op));
            PushResult(cb, resultType);
        }

        /// <summary>
        /// A scalar value whose C# variable has a numeric type (not QValue).
        /// </summary>
        private bool IsStaticScalar(Expression arg)
        {
            if (arg.typeInfo == null || !IsScalar(arg.typeInfo))
                return false;
            var reference = arg as Reference;
            return reference == null || reference.varInfo == null || reference.varInfo.isStaticallyTyped;
        }

        public void PushMatrixConstructor(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;
            var args = ReadArgs(cb, num_args);
            EmitStackPush(cb, args);
            EmitStatement(cb, string.Format("ce.ConstructMatrix({0});", ReadVariadicArgs(args)));
            PushResult(cb, resultType);
        }

        public void PushCellConstructor(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock)_cb;
            var args = ReadArgs(cb, num_args);
            EmitStackPush(cb, args);
            EmitStatement(cb, string.Format("ce.ConstructCellMatrix({0});", ReadVariadicArgs(args)));
            PushResult(cb, resultType);
        }

        #endregion

        #region Control flow

        /// <summary>
        /// The generated comments show the source of each expression; user comments are kept as
        /// they are written.
        /// </summary>
        public void EmitComment(CodeGenerator.CodeBlock _cb, string text, bool userComment = false)
        {
            var cb = (CodeBlock)_cb;
            foreach (var line in text.Split('\n'))
                cb.statements.Add(new MiscStatement(cb.ip, "// " + line.TrimEnd('\r')));
        }

        public void ConvertToBoolean(CodeGenerator.CodeBlock _cb)
        {
            var cb = (CodeBlock)_cb;
            var value = cb.stack.Pop();
            var bexp = value as BooleanExpression;
            if (bexp != null)
                cb.stack.Push(new ParametrizedExpression(bexp.typeInfo, bexp.value, bexp.args));
            else if (IsStaticScalar(value))
                cb.stack.Push(new ParametrizedExpression("{0} != 0", value));
            else
                cb.stack.Push(new ParametrizedExpression("((QValue){0}).ToBoolean()", value));
        }

        public void EmitBranchIfFalse(CodeGenerator.CodeBlock _cb, int offset)
        {
            var cb = (CodeBlock)_cb;
            EmitStatement(cb, string.Format("if (!{{0}}) goto {0};", GetLabel(offset)), cb.stack.Pop());
            referencedLabels.Add(offset);
        }

        public void EmitBranch(CodeGenerator.CodeBlock _cb, int offset)
        {
            var cb = (CodeBlock)_cb;
            cb.statements.Add(new MiscStatement(cb.ip, string.Format("goto {0};", GetLabel(offset))));
            referencedLabels.Add(offset);
        }

        /// <summary>
        /// The value is compared with each case in turn, and the first match jumps to its block.
        /// A case without a value (default) jumps unconditionally.
        /// </summary>
        public void EmitSwitch(CodeGenerator.CodeBlock _cb, Case[] cases)
        {
            var cb = (CodeBlock)_cb;
            var value = cb.stack.Pop();
            bool scalar = IsStaticScalar(value);
            var args = new List<Expression> { value };
            var sb = new StringBuilder();
            sb.AppendFormat("{{{{ {0} __switch{1} = {{0}};\n", GetCSharpVariableTypeName(value.typeInfo ?? QTypeInfo.Unspecified), cb.ip);
            foreach (var @case in cases)
            {
                referencedLabels.Add(@case.jump.offset);
                if (@case.value == null)
                {
                    sb.AppendFormat("goto {0};\n", GetLabel(@case.jump.offset));
                    continue;
                }
                sb.AppendFormat(scalar && @case.value.type == SymbolTypes.Scalar ? "if (__switch{0} == {{{1}}}) goto {2};\n" : "if ((QValue)__switch{0} == (QValue)({{{1}}})) goto {2};\n",
                    cb.ip, args.Count, GetLabel(@case.jump.offset));
                args.Add(ExprFromSymbol(cb, @case.value));
            }
            sb.Append("}}");
            EmitStatement(cb, sb.ToString(), args.ToArray());
        }

        /// <summary>
        /// return leaves the function through its finally block, which pushes the results.
        /// </summary>
        public void EmitKeyword(CodeGenerator.CodeBlock _cb, KeywordTypes keywordType)
        {
            var cb = (CodeBlock)_cb;
            switch (keywordType)
            {
                case KeywordTypes.KW_RETURN:
                    EmitStatement(cb, "return;");
                    break;
                case KeywordTypes.KW_BREAK:
                    EmitStatement(cb, "break;");
                    break;
                case KeywordTypes.KW_CONTINUE:
                    EmitStatement(cb, "continue;");
                    break;
                default:
                    // The other keywords (synchronization, memory fences ...) need no code in the
                    // host program, which runs in one thread: only their name is kept.
                    EmitComment(cb, keywordType.ToString());
                    break;
            }
        }

        /// <summary>
        /// stop: a breakpoint, when a debugger is attached.
        /// </summary>
        public void EmitStop(CodeGenerator.CodeBlock cb)
        {
            EmitStatement(cb, "if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();");
        }

        public void EmitSynchronize(CodeGenerator.CodeBlock cb)
        {
            EmitStatement(cb, "ce.Synchronize();");
        }

        /// <summary>
        /// A native library is loaded into the engine when the program runs, so that its functions
        /// are found by name. A .NET library is referenced by the generated assembly and started
        /// by EmitRun; Quasar modules are compiled into the same assembly. Each module is imported once.
        /// </summary>
        public void EmitImport(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo moduleInfo)
        {
            if (!referencedImports.Add(moduleInfo.moduleName))
                return;
            if (moduleInfo.moduleType == ModuleTypes.NativeLibrary && moduleInfo.fullFileName != null)
            {
                EmitStatement(cb, string.Format("ce.LoadModule(null, @\"{0}\", \"{1}\", RegisterModuleFlags.RMF_LOAD_CPUMODULE);",
                    EscapeBraces(moduleInfo.fullFileName.Replace("\"", "\"\"")), EscapeBraces(Utils.Escape(moduleInfo.moduleName))));
            }
            // The classes of a .NET module (qxmlnode, ...) are registered with the runtime as the
            // interpreter's import does, so that objects the program or the module creates know
            // their class and its methods (the runtime's own classes are registered at start-up).
            if (moduleInfo.moduleType != ModuleTypes.ManagedLibrary || moduleInfo.assembly == null || moduleInfo.assembly == typeof(QObject).Assembly)
                return;
            var classType = moduleInfo.assembly.GetTypes().FirstOrDefault(t => t.IsPublic && Attribute.IsDefined(t, typeof(QObject.ClassVisibleAttribute), false));
            if (classType != null)
                EmitStatement(cb, string.Format("QObject.ImportDllModule(typeof(global::{0}).Assembly.Location);", classType.FullName));
        }

        #endregion
    }
}
