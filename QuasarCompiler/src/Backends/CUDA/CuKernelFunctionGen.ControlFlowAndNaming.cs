using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

using CPUBackEndCompiler = Quasar.Compiler.CPUBackEndCompiler;
using CodeAttribute = Quasar.Compiler.CodeFactory.CodeAttribute;
using CodeAttributeParameters = Quasar.Compiler.CodeFactory.CodeAttributeParameters;

using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using QValueType = Quasar.Computations.QValue.Types;
using static Quasar.Compiler.Utils;
using Quasar.Compiler.Backends;
using Quasar.Computations;
using Quasar.Compiler.Backends.Cpp;

namespace Quasar.Compiler.Backends.CUDA {
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable {
		private static readonly string[] operatorList =
		{
			"+", "-", "*", "/", "\\", "pow", "*", "/", "pow", "^",
			"||", "&&", "min", "max", "<", "<=", ">", ">=", "==", "!=",
			"=", "-", "!", "..", "../..", "->", "->|"
		};
		/// <summary>
		/// Vector component names by position: index 0 is x, 1 is y, 2 is z and 3 is w.
		/// </summary>
		private static readonly string[] vector_indexer = new string[] { "x", "y", "z", "w" };
        /// <summary>
        /// CUDA intrinsics that extract one half of a __half2: index 0 gives the low half and index
        /// 1 the high half.
        /// </summary>
        private static readonly string[] __half2_vector_indexer = new string[] { "low2half", "high2half" };

        public void BeginForLoop (KRef iterator, KRef lbound, KRef ubound, KRef step,
                                  bool assumePositiveStepValue) {
            // Taken before anything is added, so the statement just before the loop can be
            // inspected below and folded into the loop header.
            int numStatements = statements.Count;
            // This flag goes `false` if a step is computed and is not constant
            bool is_step_constant = true;
            bool emitExceptionHandling = false;

            var stepVar = GetVariable(step);
            double? stepValue = stepVar.GetConstantDouble();
            if (stepValue == null) {
                is_step_constant = false;
            }

            if (emitParallelFor && platformTarget == PlatformTargets.CPU) {
                if (is_step_constant) {
                    var parallel_clause = new ExpressionBuilder();

                    parallel_clause.Append("#pragma omp parallel for ");

                    // Input arguments that are not memory references are passed by value into
                    // every thread. Because the clause is late-bound, names added to this list
                    // after this point are rendered too.
                    foreach (var inArg in inArgs) {
                        if ((inArg.flags & VariableFlags.IsMemoryReference) == 0) {
                            firstPrivateVariables.Add(inArg.name);
                        }
                    }
                    // Lazy caches its value on first use, so the clause text is fixed the first
                    // time the expression is rendered, not when it is appended.
                    parallel_clause.Append(
                        new LateBindingExpr(
                            new Lazy<string>(() =>
                                (firstPrivateVariables.Count > 0) ?
                                    string.Format("firstprivate({0})", string.Join(", ", firstPrivateVariables))
                                    : string.Empty
                            )
                        )
                    );

                    var parallelParams = (IEnumerable<KeyValuePair<string, ExpressionTreeNode>>) emitParallelForAttribute.@params;

                    List<string> privateVars = new List<string>();
                    foreach (ExpressionTreeNode name in parallelParams.Where(p => p.Key == "private").Select(p => p.Value)) {
                        if (name.symbol.type != SymbolTypes.Variable) {
                            throw new KernelFunctionGeneratorException("`{{!parallel for}}`: variable name expected for attribute `private`!");
                        }
                        // Decorated with LOCAL_VAR so the clause names match the identifiers
                        // emitted for local variables.
                        privateVars.Add(DecorateName(LOCAL_VAR, name.GetVariableName()));
                    }

                    string nlTab = enableHumanReadableCode ? " \\\n" : " ";
                    // Temporaries are added only on the outermost parallel loop, as firstprivate:
                    // those computed before the loop (its bounds, constants) keep their values in
                    // each thread. The lazy expression means temporaries created later in the body
                    // are still listed.
                    if (!loopStack.Where(s => s.parallelForLoop).Any()) {
                        parallel_clause.Append(new CollapsableExpr(nlTab + " private({0}) ", new LateBindingExpr(new Lazy<string>(() => string.Join(", ", privateVars)))));
                        parallel_clause.Append(new CollapsableExpr(nlTab + " firstprivate({0}) ", new LateBindingExpr(new Lazy<string>(() => string.Join(", ", tempVariables)))));
                    } else {
                        parallel_clause.Append(new CollapsableExpr(nlTab + " private({0}) ", string.Join(", ", privateVars)));
                    }
                    // Registered so that Discard can later remove a variable from every private
                    // list collected for open parallel loops.
                    if(privateVars.Count > 0)
                        allPrivateVariables.Add(privateVars);

                    var reductionVars = new List<string>();
                    foreach (ExpressionTreeNode node in parallelParams.Where(p => p.Key == "reduction").Select(p => p.Value)) {
                        if (node.symbol.type != SymbolTypes.CellArrayConstructor || node.symbol.num_args != 2 ||
                            node.children[0].symbol.type != SymbolTypes.Variable || node.children[1].symbol.type != SymbolTypes.String) {
                            throw new KernelFunctionGeneratorException("`{{!parallel for}}`: invalid value for attribute `reduction`!");
                        }
                        string oper = (string) node.children[1].symbol.value;
                        string varName = (string) node.children[0].symbol.value;
                        // Matches against the source-level name, and the first match wins.
                        Variable variable = variables.Values.FirstOrDefault(v => v.originalName == varName);
                        if (variable == null) {
                            throw new KernelFunctionGeneratorException("`{{!parallel for}}`: could not find a local variable with name `{0}`!", varName);
                        }
                        // The operators with no OpenMP spelling are mapped explicitly. "__="
                        // becomes min, "^^=" becomes max and "~=" becomes ^. Any other operator
                        // has its "=" stripped, so "+=" on variable x yields reduction(+:x).
                        switch (oper) {
                            case "__=":
                                reductionVars.Add(string.Format("reduction(min:{0})", variable.name));
                                break;

                            case "^^=":
                                reductionVars.Add(string.Format("reduction(max:{0})", variable.name));
                                break;

                            case "~=":
                                reductionVars.Add(string.Format("reduction(^:{0})", variable.name));
                                break;

                            default:
                                reductionVars.Add(string.Format("reduction({0}:{1})", oper.Replace("=", string.Empty), variable.name));
                                break;
                        }
                    }

                    parallel_clause.Append(string.Join(", ", reductionVars));

                    var scheduleParam = parallelParams.Where(p => p.Key == "schedule").Select(p => p.Value);
                    // The break means only the first schedule entry is used; it must be one of the
                    // four OpenMP modes, or generation fails.
                    foreach (ExpressionTreeNode node in scheduleParam) {
                        if (node.symbol.type != SymbolTypes.String) {
                            throw new KernelFunctionGeneratorException("`{{!parallel for}}`: string expected for attribute `schedule`!");
                        }
                        string mode = (string) node.symbol.value;
                        if (mode == "auto" || mode == "static" || mode == "dynamic" || mode == "guided") {
                            parallel_clause.AppendFormat(" schedule({0})", mode);
                        } else {
                            throw new KernelFunctionGeneratorException("`{{!parallel for}}`: invalid OpenMP scheduling mode: `{0}`!", mode);
                        }
                        break;
                    }

                    if (functionType == FunctionTypes.KernelFunction) {
                        // In kernel functions the team size comes from _nThreads, and OpenMP's if
                        // clause runs the region serially when _nThreads is 1 or less.
                        parallel_clause.Append("num_threads(_nThreads) if (_nThreads > 1)");
                    }
                    AddMiscStatement(parallel_clause, requiresSemiColon: false);
                    emitExceptionHandling = true;
                    // When a reduction is present and the CPU back end is a Microsoft, Intel or
                    // Default/DefaultDebug compiler, the try/catch wrapper around the loop body is
                    // not emitted.
                    if (reductionVars.Count > 0 && (compilerSettings.CPUBackEnd.ToString().StartsWith("Microsoft") || compilerSettings.CPUBackEnd.ToString().StartsWith("Intel") ||
                        compilerSettings.CPUBackEnd == CPUBackEndCompiler.Default || compilerSettings.CPUBackEnd == CPUBackEndCompiler.DefaultDebug)) {
                        emitExceptionHandling = false;
                    }
                }
            }
            emitParallelFor = false;

            var myVar = GetVariable(iterator);
            // Protected so the iterator variable is not treated like an ordinary temporary while
            // the loop is open.
            myVar.flags |= VariableFlags.IsProtected;

            loopStack.Push(new LoopInfo { emitExceptionHandling = emitExceptionHandling, iteratorVar = myVar, parallelForLoop = emitParallelFor && is_step_constant });

            AssignmentStatement lastAssignment = null;
            if (numStatements > 0) {
                lastAssignment = statements[numStatements - 1] as AssignmentStatement;
            }
            // If the statement just before the loop assigned the iterator, it is removed and its
            // expression becomes the loop initializer. With assumePositiveStepValue false and a
            // constant step of -1, this yields for (i = a; i >= b; i += -1). A step of 2 uses <=.
            // A non-constant step uses sign(step) * i <= sign(step) * b, which works in either
            // direction.
            if (lastAssignment != null && lastAssignment.var == myVar) {
                statements.RemoveAt(numStatements - 1);
                AddForLoopStatement(myVar, !assumePositiveStepValue && !(stepValue >= 0d) ? (stepValue != null && stepValue < 0d ? "for ({0} = {1}; {0} >= {2}; {0} += {3})" : "for ({0} = {1}; sign({3}) * {0} <= sign({3}) * {2}; {0} += {3})") : "for ({0} = {1}; {0} <= {2}; {0} += {3})",
                    myVar, lastAssignment.expr, GetVariable(ubound), GetVariable(step));
            }
            else {
                // Without a foldable assignment the initializer is left empty ({1} is not used),
                // so the iterator keeps its current value. Here the condition is chosen from the
                // constant step alone.
                AddMiscStatement(stepValue != null && stepValue >= 0d ? "for (; {0} <= {2}; {0} += {3})" : stepValue != null && stepValue < 0d ? "for (; {0} >= {2}; {0} += {3})" : "for (; sign({3}) * {0} <= sign({3}) * {2}; {0} += {3})", myVar, GetVariable(lbound), GetVariable(ubound), GetVariable(step));
            }

            if (GetVariable(ubound).definition != null) {
                // Marks the upper bound's defining expression so it is not substituted into the
                // loop header.
                GetVariable(ubound).definition.expr.SetDisableSubstitution();
            }
            AddMiscStatement("{");

            // The try block opened here is closed by EndForLoop. Its predicate reads
            // useExceptionHandling when it is evaluated, not at this point.
            if (emitExceptionHandling) {
                Predicate<MiscStatement> pred = (s => !useExceptionHandling);
                AddCondMiscStatement(new ParametricExpression("try"), pred, requiresSemiColon: false);
                AddCondMiscStatement("{", pred);
            }

        }
        /// <summary>
        /// Pops the LoopInfo pushed by the matching BeginForLoop and closes the optional try block
        /// with a catch for const char * before closing the loop body.
        /// </summary>
        public void EndForLoop () {
            LoopInfo info = loopStack.Pop();

            if (info.emitExceptionHandling) {
                Predicate<MiscStatement> pred = (s => !useExceptionHandling);
                AddCondMiscStatement("}", pred);
                AddCondMiscStatement("catch (const char *msg) {}", pred);
            }
            AddMiscStatement("}");
        }

        /// <summary>
        /// Writes the C header for the structure and opens its block. EndControlStructureBlock must
        /// close it with the same type.
        /// </summary>
        public void BeginControlStructureBlock (ControlStructures type, KRef[] args) {
            switch (type) {
                case ControlStructures.If: {
                        var condition = GetVariable(args[0]);
                        AddMiscStatement("if ({0})", false, condition);
                        break;
                    }
                case ControlStructures.ElseIf: {
                        var condition = GetVariable(args[0]);
                        AddMiscStatement("else if ({0})", false, condition);
                        break;
                    }
                case ControlStructures.Else: {
                        AddMiscStatement("else", false);
                        break;
                    }
                case ControlStructures.While: {
                        var condition = GetVariable(args[0]);
                        AddMiscStatement("while ({0})", false, condition);
                        break;
                    }
                case ControlStructures.Repeat: {
                        AddMiscStatement("do", false);
                        break;
                    }
                case ControlStructures.Switch: {
                        var condition = GetVariable(args[0]);
                        AddMiscStatement("switch ({0})", false, condition);
                        break;
                    }
                case ControlStructures.SwitchCase: {
                        if (args.Length > 0) {
                            // Several values produce stacked case labels that share one body,
                            // while no values produce the default label.
                            for (int i = 0; i < args.Length; ++i) {
                                AddMiscStatement("case {0}:", false, GetVariable(args[i]));
                            }
                        }
                        else {
                            AddMiscStatement("default:", false);
                        }
                        break;
                    }
            }

            AddMiscStatement("{");

        }
        /// <summary>
        /// Each case block ends with break, so control never falls through to the next case. A
        /// Repeat block is closed as do { ... } while (!cond), which runs the body until the
        /// condition becomes true.
        /// </summary>
        public void EndControlStructureBlock (ControlStructures type, KRef condition) {
            if (type == ControlStructures.SwitchCase) {
                AddMiscStatement("break");
            }

            AddMiscStatement("}");

            if (type == ControlStructures.Repeat) {
                Variable condVar = GetVariable(condition);
                AddMiscStatement("while (!{0})", condVar);
            }
        }

        /// <summary>
        /// Label hints are accepted and ignored.
        /// </summary>
        void IKernelFunctionGenerator.BranchLabelHint(IEnumerable<int> labels) {
        }

        public bool SupportsHighlevelControlFlow {
            get;
            set;
        }

        #region IFunctionGenerator Members

        public virtual bool SetProperty (KernelFunctionGenProperties property, object value) {
            return false;
        }
        /// <summary>
        /// Returns true and sets value for each property listed below; for any other property it
        /// returns false and value stays null. Nested kernel calls are reported when the CUDA or
        /// OpenCL flag is set, and the runtime load balancer when the CPU flag is set.
        /// </summary>
        public virtual bool GetProperty (KernelFunctionGenProperties property, out object value) {
            bool result = false;
            value = null;
            switch (property) {
                case KernelFunctionGenProperties.SupportsNestedKernelFunctionCalls:
                    value = ((platformTarget & (PlatformTargets.NVidia_CUDA | PlatformTargets.OpenCL)) != 0);
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsRuntimeLoadBalancer:
                    value = ((platformTarget & PlatformTargets.CPU) != 0);
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsFunctionPointerParameters:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsStructsWithPointers:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsDynKernelMemory:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsHighlevelForLoops:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsHighlevelControlFlow:
                    value = SupportsHighlevelControlFlow;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsAutoCastAtomicOp:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsClassConstructorArguments:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.SupportsVariadicFunctionCall:
                    value = true;
                    result = true;
                    break;
                case KernelFunctionGenProperties.UsesDynParallelism:
                    value = useDynamicParallelism;
                    result = true;
                    break;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// A missing node or a value that is not a constant bool counts as false.
        /// </summary>
        static bool GetBoolean(ExpressionTreeNode value) {
            bool result;
            if ((value == null) || !value.IsConstantBool(out result))
                return false;
            return result;

        }

        /// <summary>
        /// Returns true only when the attribute changed generator state. "parallel" is stored until
        /// the next BeginForLoop. "kernel" returns true only if noprime or num_blocks_pow_of_2 is
        /// constant true. "cuda_launch_bounds" is honoured only for CUDA kernel functions, and each
        /// of its two parameters is optional.
        /// </summary>
        public virtual bool ProcessCodeAttribute(CodeAttribute attr) {
            bool result = false;
            switch (attr.name) {
                case "parallel":
                    this.emitParallelFor = true;
                    emitParallelForAttribute = attr;
                    result = true;
                    break;
                case "kernel":
                    if (GetBoolean((ExpressionTreeNode)attr.@params["noprime"])) {
                        noPrimeFunction = true;
                        result = true;
                    }
                    if (GetBoolean((ExpressionTreeNode)attr.@params["num_blocks_pow_of_2"])) {
                        numBlocksPowOfTwo = true;
                        result = true;
                    }
                    break;
                case "cuda_launch_bounds": {
                        if (platformTarget.HasFlag(PlatformTargets.NVidia_CUDA) &&
                            functionType == FunctionTypes.KernelFunction) {
                            Quasar.Compiler.Expressions.Expression maxTPBlock;
                            if (attr.@params.TryGetValue("max_threads_per_block", out maxTPBlock)) {
                                this.cudaKernelMaxThreadsPerBlock = (int?)maxTPBlock;
                            }
                            if (attr.@params.TryGetValue("min_blocks_per_sm", out maxTPBlock)) {
                                this.cudaKernelMinBlocksPerSm = (int?)maxTPBlock;
                            }
                            result = true;
                        }
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// For a const value, creates a non-const copy through a new variable and an assignment,
        /// and returns the copy; otherwise returns the input unchanged.
        /// </summary>
        private KRef RemoveConstModifier(KRef type) {
            if (type.modifiers.HasFlag(AccessModifiers.@const)) {

                type = type.RemoveAccessModifier(AccessModifiers.@const);
                var var = CreateVariable(type, null, true);
                AddAssignmentStatement(var, GetVariable(type));

                return var.data;
            }

            return type;

        }

        #region IKernelFunctionBuilder Members

        public FunctionResolverDelegate FunctionResolver {
            get;
            set;
        }

        public TypeConverterDelegate TypeConverter {
            get;
            set;
        }

        public ShowInformationDelegate ShowInformation {
            get;
            set;
        }



        public TextWriter OutputWriter {
            get {
                return fileWriter;
            }
            set {
                fileWriter = value;
            }
        }
        #endregion

        /// <summary>
        /// Maps every '$' to '_' when the back end cannot use '$' in identifiers.
        /// </summary>
        protected void DollarReplacement (ref string name) {
            if (!backendSupportsDollarSign) {
                name = name.Replace('$', '_');
            }
        }
        internal string DecorateFunctionName (string name) {
            DollarReplacement(ref name);
            return name + functionSuffix;
        }
        /// <summary>
        /// Joins the context name and the name with an underscore. For example, with no '$'
        /// support, context "a$b" and name "f" give "a_b_f" followed by functionSuffix.
        /// </summary>
        protected string DecorateFunctionName (string contextName, string name) {
            DollarReplacement(ref contextName);
            DollarReplacement(ref name);

            return contextName + "_" + name + functionSuffix;
        }

        /// <summary>
        /// Only an undecorated name can collide with a C++ keyword or reserved word, so only then
        /// is "_" appended, turning "int" into "int_". A non-empty decorator is simply prepended.
        /// </summary>
        protected virtual string DecorateName(string decorator, string name) {
            DollarReplacement(ref name);
            if (decorator.Length == 0) {
                if (HLCppBackend.CppKeywords.Contains(name) || HLCppBackend.AdditionalReservedWords.Contains(name)) {
                    return name + "_";
                }
            }
            return decorator + name;
        }

        protected void DecorateArgumentName (Variable arg) {
            if (arg.name.StartsWith("@")) {
                arg.name = DecorateName(ARG_VAR, "_" + arg.name.Substring(1));
            } else {
                arg.name = DecorateName(ARG_VAR, arg.name);
            }
            DollarReplacement(ref arg.name);
        }
        /// <summary>
        /// Same '@' handling as argument names, but with the FIELD_VAR prefix.
        /// </summary>
        protected string DecorateFieldName (string fieldName) {
            DollarReplacement(ref fieldName);
            if (fieldName.StartsWith("@")) {
                fieldName = DecorateName(FIELD_VAR, "_" + fieldName.Substring(1));
            } else {
                fieldName = DecorateName(FIELD_VAR, fieldName);
            }
            return fieldName;
        }
        /// <summary>
        /// Type parameters are appended after '$' and joined with '_'. Every non-word character,
        /// including that '$', is then replaced by '_'. For example, "List" with parameters int and
        /// vec gives "List" + classSuffix + "_int_vec". The context name is prefixed afterwards and
        /// is not filtered by the regex.
        /// </summary>
        protected string DecorateClassName (QTypeInfo classTypeInfo) {
            var toi = classTypeInfo.GetTypedObjectInfo();
            string name = toi.name + classSuffix;
            if (classTypeInfo.typeParameters.Length > 0) {
                name += "$" + string.Join("_", from t in classTypeInfo.typeParameters select t.ToString());
                name = Regex.Replace(name, @"[^\w]", "_");
            }
            if (!string.IsNullOrEmpty(toi.context_name)) {
                name = toi.context_name + "_" + name;
            }
            DollarReplacement(ref name);
            return name;
        }
        protected string DecorateClassName (TypedObjectInfo typedObjectInfo) {
            return DecorateClassName(typedObjectInfo.GetInstanceType());
        }

		/// <summary>
		/// Appends a space after a trailing '&gt;', so that nesting, as in
		/// vector&lt;vector&lt;int&gt; &gt;, never produces the "&gt;&gt;" token that older C++
		/// parsers reject.
		/// </summary>
		protected static string RightAngleBracketFix(string text) {
			if (text.EndsWith (">")) {
				text += " ";
			}
			return text;
		}

        /// <summary>
        /// Literals are never reference-counted, and addref statements are emitted only under the
        /// Concurrent memory model.
        /// </summary>
        public void EmitAddref (KRef obj) {
            if ((obj.modifiers & AccessModifiers.literal) > 0) {
                return;
            }

            if (currentMemoryModel == KernelMemoryModels.Concurrent) {
                Variable objVar = GetVariable(obj);
                AddMemMgtStatement(objVar, MemMgtStatementType.Addref);
            }
        }

        /// <summary>
        /// Emits a release only for a variable flagged IsAddreffed. For a lambda, the ref-countable
        /// closure variables are released instead of the function pointer itself.
        /// </summary>
        public void EmitRelease (KRef obj) {
            if ((obj.modifiers & AccessModifiers.literal) > 0) {
                return;
            }

            if (currentMemoryModel == KernelMemoryModels.Concurrent) {
                Variable objVar = GetVariable(obj);
                if ((objVar.flags & VariableFlags.IsAddreffed) > 0) {
                    if (obj.type == KTypeId.lambda_expression) {
                        var fptrd = objVar.constant as FunctionPointerData;
                        if (fptrd != null && fptrd.closureVars != null && fptrd.closureVars.flags.HasFlag(VariableFlags.IsRefCountable)) {
                            AddMemMgtStatement(fptrd.closureVars, MemMgtStatementType.Release);
                        }
                    } else {
                        AddMemMgtStatement(objVar, MemMgtStatementType.Release);
                    }
                }
            }
        }

        /// <summary>
        /// A user variable is one that is neither temporary nor an output argument.
        /// </summary>
        public bool IsUserVariable(KRef value) {
            Variable webble = GetVariable(value);
            return !webble.isTemporary && (webble.flags & VariableFlags.IsOutputArg) == 0;
        }

        /// <summary>
        /// Besides marking the variable temporary, removes its original name from every private
        /// list registered by BeginForLoop. The lazily rendered private clauses then omit it if
        /// rendering happens after this call.
        /// </summary>
        public void Discard(KRef value) {
            Variable variable = GetVariable(value);
            variable.flags |= VariableFlags.IsTemporary;
            if (variable.originalName != null) {
                foreach (var privateList in allPrivateVariables) {
                    privateList.Remove(variable.originalName);
                }
            }
        }

		private bool IsStaticCastEnabled(QTypeInfo typeInfo) {
			return (typeInfo.access_modifier & AccessModifiers.local) != 0;
		}

        public bool IsUserTypeDefined(string typeName) {
            return userTypes.ContainsKey(typeName);
        }

        public KernelMemoryModels MemoryModel {
            get {
                return currentMemoryModel;
            }
            set {
                currentMemoryModel = value;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes the writer before the stream. An ObjectDisposedException raised during this is
        /// ignored.
        /// </summary>
        public void Dispose () {
            try {
                CoreUtils.DisposeObj(ref fileWriter);
                CoreUtils.DisposeObj(ref outputStream);
            }
            catch (ObjectDisposedException) {
            }
        }

        #endregion

        /// <summary>
        /// Collects one generated function. The body is written through an IndentedWriter into a
        /// StringBuilder, and the argument list is kept both with and without types.
        /// </summary>
        protected sealed class FunctionWriter {
            public string functionName;
            private readonly StringBuilder body;
            private StringBuilder argList;
            private StringBuilder argListWithoutType;
            private readonly IndentedWriter indentedWriter;
            private int numArgs;
            private string returnType = "void";

            public FunctionWriter(string functionName) {
                this.functionName = functionName;
                this.body = new StringBuilder();
                this.argList = new StringBuilder();
                this.argListWithoutType = new StringBuilder();
                this.indentedWriter = new IndentedWriter(new StringWriter(this.body), 0);
            }

            public void WriteLine(string format, params object[] args) {
                this.indentedWriter.WriteLine(format, args);
            }

            public void WriteLine(string text) {
                this.indentedWriter.WriteLine(text);
            }

            /// <summary>
            /// Setting the list replaces the typed text and clears the untyped text. NumArgs is not
            /// changed by the setter.
            /// </summary>
            public string ArgumentList {
                get {
                    return this.argList.ToString();
                }
                set {
                    this.argList = new StringBuilder(value);
                    this.argListWithoutType = new StringBuilder();
                }
            }

            public string ArgumentListWithoutType {
                get {
                    return this.argListWithoutType.ToString();
                }
            }

            /// <summary>
            /// Adds a comma separator only after the first argument. AddArgument("a","int")
            /// followed by AddArgument("b","float") gives "int a, float b" and "a, b".
            /// </summary>
            public void AddArgument(string name, string type) {
                if (this.argList.Length > 0) {
                    this.argList.Append(", ");
                    this.argListWithoutType.Append(", ");
                }
                this.argList.AppendFormat("{0} {1}", type, name);
                this.argListWithoutType.Append(name);
                this.numArgs++;
            }

            public int NumArgs {
                get {
                    return this.numArgs;
                }
            }

            /// <summary>
            /// Writes "returnType name(args)" on its own line, followed by the body as written. No
            /// braces are added, so the body must supply them. It always returns true.
            /// </summary>
            public bool Flush(StringBuilder output) {
                output.AppendFormat("{0} {1}({2})", this.returnType, this.functionName, this.argList.ToString());
                output.AppendLine();
                output.Append(this.body.ToString());
                output.AppendLine(string.Empty);
                return true;
            }

            /// <summary>
            /// Indentation changes affect only the lines written to the body after the call.
            /// </summary>
            public void Indent() {
                this.indentedWriter.Indent(1);
            }

            public void Outdent() {
                this.indentedWriter.Indent(-1);
            }

            public string ReturnType {
                get {
                    return this.returnType;
                }
                set {
                    this.returnType = value;
                }
            }

            public string Body {
                get {
                    return this.body.ToString();
                }
            }
        }
    }
}
