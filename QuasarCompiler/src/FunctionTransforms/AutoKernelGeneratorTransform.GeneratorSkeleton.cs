/*
 * Builds the code skeleton for an automatically generated kernel: a host function wrapping a
 * matched expression and, unless a plain for-loop is requested, a kernel function placed inside it
 * that evaluates one element at position pos. GeneratorBase holds the match, its typed variables
 * and the generation options. Initialize runs first to pick the output argument name, rename
 * special arguments and choose the kernel name; GenerateSkeleton then appends instructions to a
 * CodeBlock in a fixed order. ExpandExpression rewrites each matrix variable in the expression
 * into an element read at pos and collects each variable's extent, from which dimExpr is chosen,
 * while abstract members let subclasses add kernel arguments, supply the root expression and place
 * the parallel launch. DefaultCallback answers type and function queries from the compiler or a
 * context provider, and filters maps function names to AKGFilter instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.Logic.TruthValueSystem;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Profiler;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms {
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase {

        #region AutoKernelGenerator

        /// <summary>
        /// Forwards each query to the compiler, except variable types, which come from
        /// contextProvider when one is given.
        /// </summary>
        sealed class DefaultCallback : ICallback {

            readonly Compiler compiler;
            IContextProvider contextProvider;

            public DefaultCallback(Compiler compiler, IContextProvider contextProvider) {
                this.compiler = compiler;
                this.contextProvider = contextProvider;
            }

            public bool IsStdBinaryOperator(OperatorTypes op) {
                return compiler.IsStdBinaryOperator(op);
            }

            public bool IsPolymorphic(String varName) {
                return compiler.IsPolymorphic(varName);
            }

            public bool IsUserFunction(String functionName) {
                // The first context holding the name decides: the result is true only if that
                // context is not the global one. If no context holds the name, the
                // null-conditional gives null, and null == false is false, so unknown names are
                // not user functions.
                return (compiler.Contexts.FirstOrDefault(c => c.ContainsKey(functionName))?.IsGlobalContext) == false;
            }

            public BuiltinFunctionDescriptor LookupBuiltinFunction(String function_name, int num_args) {
                return compiler.LookupBuiltinFunction(function_name, num_args);
            }

            public QTypeInfo GetVariableType(String varName) {
                // With no context provider, the name is wrapped as a string value, evaluated on
                // the compiler's stack, and the type is derived from the resulting value.
                if (contextProvider == null)
                    return Compiler.TypeInfoFromValue(compiler.Stack.Evaluate(new QValue(QValue.Types.QVT_STRING, varName)));

                return contextProvider.GetLocalVariableType(varName);
            }
        }

        /// <summary>
        /// Keys are compared with the default ordinal, case-sensitive string comparison. zeros,
        /// vec, mat, cube, cvec, cmat and ccube each get their own ConstantVal of real 0.0, cones
        /// and czeros use complex constants, and the aggregation names differ only in the two
        /// integers passed to Aggregator.
        /// </summary>
        static readonly Dictionary<String, AKGFilter> filters = new Dictionary<string, AKGFilter>()
        {
            {"transpose", new Transpose() },
            {"copy", new Copy()},
            {"repmat", new Repmat()},
            {"reshape", new Reshape()},
            {"squeeze", new Squeeze()},

            {"shuffledims", new ShuffleDims()},

            {"ones", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(1.0, false)) },
            {"cones", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(new Complex(1.0))) },

            {"zeros", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"vec", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"mat", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"cube", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"cvec", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"cmat", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"ccube", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(0.0, false)) },
            {"czeros", new ConstantVal(ExpressionTreeNodeUtils.MakeConstant(new Complex(0.0))) },

            {"eye", new Eye()},

            {"linspace", new Linspace()},

            {"sum", new Aggregator(1, 2)},
            {"mean", new Aggregator(1, 2)},
            {"prod", new Aggregator(1, 2)},

            {"min", new Aggregator(1, 1)},
            {"max", new Aggregator(1, 1)},
            {"mindim", new Aggregator(2, 2)},
            {"maxdim", new Aggregator(2, 2)},

            {"cumsum", new Aggregator(1, 2)},
            {"cumprod", new Aggregator(1, 2)},

            {"cummin", new Aggregator(1, 2)},
            {"cummax", new Aggregator(1, 2)},

            {"dotprod", new MultiAggregator()},
        };

        protected abstract partial class GeneratorBase {

            /// <summary>
            /// Mask of access modifiers that CreateArgumentDecl strips from every argument type,
            /// for host and kernel descriptors alike.
            /// </summary>
            const AccessModifiers RemovedArgumentModifiers = (AccessModifiers)0xFFFBDBC0u;

            protected Compiler compiler;
            protected ExpressionTreeNode match;
            protected ExpressionTreeNode searchExpr;
            protected LineNumberRange line_number;
            protected bool addToGlobalContext, isHostFunction, performChecks, autoInlining = true, reportInfoAndWarnings;
            protected AutoKernelGeneratorTransform.GenerateReductionModes generateReduction;
            protected int simdWidth = 1;
            protected string candidateName;
            protected InstructionNode insertionPoint;
            protected int dimensionality;
            /// <summary>
            /// Line range 0 is given to every generated Function, return and nop instruction;
            /// messages and metadata use line_number instead.
            /// </summary>
            protected LineNumberRange autoKernelLineNumber = new LineNumberRange(0);
            protected AutoKernelGeneratorTransform.GeneratorTypes generatorType;
            protected IContextProvider contextProvider;
            protected String contextName;

            /// <summary>
            /// Both stay null until Initialize runs, and the descriptors built later read them.
            /// </summary>
            protected String OUTPUT_ARG_NAME, kernel_name;
            /// <summary>
            /// Either flag gives the host function its single output argument; has_kernel_retval
            /// also makes ExpandExpression wrap the root of a DefaultGenerator in an assignment to
            /// that output.
            /// </summary>
            protected bool has_output, has_kernel_retval;

            /// <summary>
            /// Chosen by ExpandExpression from the collected extents and reshaped by
            /// GetParallelDoDimExpr.
            /// </summary>
            protected ExpressionTreeNode dimExpr;

            protected ExpressionTreeNode[] dimensions;
            /// <summary>
            /// hostFuncDef is set by BeginHostFunction and kernelFuncDef by BeginKernelFunction;
            /// the for-loop path of GenerateSkeleton never sets kernelFuncDef.
            /// </summary>
            protected InstructionNodes.Function hostFuncDef, kernelFuncDef;

            /// <summary>
            /// Called by GenerateKernelFunctionDescriptor before any match variable is added, so
            /// custom arguments come first in the kernel's argument lists.
            /// </summary>
            protected abstract void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs);
            protected abstract ExpressionTreeNode GetRootExpression();
            protected abstract void PlaceParallelDo(CodeBlock snippet, InstructionNodes.Function kernelFuncDef);

            protected AKGContext context;

            /// <summary>
            /// Only stores the options; dimensionality, has_output and has_kernel_retval keep their
            /// defaults here, and OUTPUT_ARG_NAME and kernel_name stay unset until Initialize.
            /// </summary>
            protected GeneratorBase(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number,
                InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings,
                AutoKernelGeneratorTransform.GenerateReductionModes generateReduction, int simdWidth, String candidateName, IContextProvider contextProvider, AutoKernelGeneratorTransform.GeneratorTypes generatorType) {

                this.compiler = compiler;
                this.match = match;
                this.searchExpr = searchExpr;
                this.line_number = line_number;
                this.insertionPoint = insertionPoint;
                this.addToGlobalContext = addToGlobalContext;
                this.isHostFunction = isHostFunction;
                this.autoInlining = autoInlining;
                this.reportInfoAndWarnings = reportInfoAndWarnings;

                this.simdWidth = simdWidth;
                this.generateReduction = generateReduction;
                this.performChecks = performChecks;
                this.candidateName = candidateName;
                this.contextProvider = contextProvider;
                this.generatorType = generatorType;

                // The host descriptor takes this empty string as its context name.
                contextName = String.Empty;

                // Code generated by a non-host generator is marked as device or kernel code.
                context = new AKGContext()
                {
                    isDeviceOrKernelFunction = !isHostFunction
                };
            }

            public virtual void Initialize() {
                // Derives a unique local name from "$out" with "$" as separator and passes it
                // through the compiler's symbol cache.
                OUTPUT_ARG_NAME = compiler.symbolCache.GetCachedString(IContextProviderUtils.GetUniqueLocalVariableName(contextProvider, "$out", "$"));

                // The information message is shown only for host functions and only when reporting
                // is enabled.
                if(isHostFunction && reportInfoAndWarnings) {
                    compiler.ShowInformation(line_number, match.symbol,
                        compiler.showReductions, CompilerMessage.Types.Information, 1,
                        "A kernel function has been automatically generated for `{0}`", match);
                }

                // Filter the special arguments
                if(match.variables.Keys.Any(KernelFunctionDefs.IsSpecialArg)) {
                    var sub = new Dictionary<string, string>();
                    HashSet<string> localVarNamesCache = new HashSet<string>(match.variables.Keys);
                    // Iterates a ToArray snapshot because the loop adds and removes keys of
                    // match.variables; localVarNamesCache holds the names already in use, so a new
                    // name cannot collide with an existing variable.
                    foreach(var kv in match.variables.ToArray()) {
                        String argName = kv.Key;
                        var ti = kv.Value;
                        if(KernelFunctionDefs.IsSpecialArg(argName)) {
                            // The special argument keeps its type under the new name, the old key
                            // is removed, and sub records the rename.
                            String uniqueArgName = Utils_II.GetUniqueName(localVarNamesCache, argName, null);
                            sub[argName] = uniqueArgName;
                            match.variables[uniqueArgName] = ti;
                            match.variables.Remove(argName);
                        }
                    }
                    // Applies every recorded rename to the references inside match, so the
                    // expression and match.variables use the same names.
                    CodeBlock.SubstituteVariables(sub, match);
                }

                // The kernel name is chosen only after the renaming.
                this.kernel_name = GetKernelName();
            }

            /// <summary>
            /// Priority is candidateName, then the function name of a Referencer match, then the
            /// operator's description, else a null base; every result goes through
            /// GenerateUniqueKernelName.
            /// </summary>
            public virtual String GetKernelName() {
                if(candidateName != null) {
                    return compiler.GenerateUniqueKernelName(candidateName);
                }
                if(match.symbol.type == SymbolTypes.Referencer) /* Custom functions*/ {
                    return compiler.GenerateUniqueKernelName(match.GetFunctionName());
                }
                if(match.symbol.type == SymbolTypes.Operator) {
                    return compiler.GenerateUniqueKernelName(((OperatorTypes)match.symbol.value).GetDescription());
                }
                return compiler.GenerateUniqueKernelName(null);
            }

            /// <summary>
            /// Widens fully only when the result has size data and no argument has any. Example: a
            /// fixed-size result computed from arguments without size data becomes size-free; if
            /// even one argument has size data, typeInfo is returned unchanged.
            /// </summary>
            protected QTypeInfo AutoMakeReturnTypeSizeFree(QTypeInfo typeInfo) {
                if(typeInfo.HasSizeData) {
                    if(match.variables.Values.All(arg => !(arg.HasSizeData))) {
                        return typeInfo.GetWidenedType(QTypeInfo.WideningModes.Full);
                    }
                }
                return typeInfo;
            }

            /// <summary>
            /// Input arguments follow the key order of match.variables. The single output argument
            /// keeps match.TypeInfo exactly for a fixed-size array slicer or when there are no
            /// inputs; otherwise it may be widened by AutoMakeReturnTypeSizeFree. Device
            /// descriptors get the KernelWrapper flag.
            /// </summary>
            protected FunctionDescriptor GenerateHostFunctionDescriptor() {
                var variableNamesCache = match.variables.Keys.ToArray();
                var descriptor = new FunctionDescriptor
                {
                    name = kernel_name,
                    declaring_module = compiler.Program.module_name,
                    contextName = contextName,
                    functionType = isHostFunction ? FunctionTypes.HostFunction : FunctionTypes.DeviceFunction,
                    flags = (isHostFunction ? FunctionFlags.None : FunctionFlags.KernelWrapper) | FunctionFlags.None,

                    inArgs = variableNamesCache.Map(argName => CreateArgumentDecl(argName, match.variables[argName])),
                    outArgs = has_output || has_kernel_retval ? new[] { CreateArgumentDecl(OUTPUT_ARG_NAME, (IsFixedSizedArraySlicer(match) || variableNamesCache.Length==0) ? match.TypeInfo : AutoMakeReturnTypeSizeFree(match.TypeInfo)) } : new ArgumentDecl[0],

                    typeArgs = new TypeParameter[]{}, // generic host functions are not supported (yet)

                    closureVars = compiler.GenerateClosureVarDescriptor()
                };
                // Computed last because the function type is derived from the filled-in
                // descriptor.
                descriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(descriptor, true);
                return descriptor;
            }

            protected static ArgumentDecl CreateArgumentDecl(string argName, QTypeInfo typeInfo) {
                return new ArgumentDecl(argName, typeInfo.RemoveAccessModifier(RemovedArgumentModifiers));
            }

            /// <summary>
            /// Reads hostFuncDef's context name and name to build the kernel's context name, so
            /// BeginHostFunction must run first; the kernel name itself is always "_autokernel".
            /// </summary>
            protected FunctionDescriptor GenerateKernelFunctionDescriptor() {
                FunctionDescriptor kfd = new FunctionDescriptor
                {
                    name = "_autokernel",
                    functionType = FunctionTypes.KernelFunction,
                    declaring_module = compiler.Program.module_name,
                    flags = FunctionFlags.None | FunctionFlags.None,
                    typeArgs = new TypeParameter[] { },
                    contextName = Compiler.BuildContextName(hostFuncDef.descriptor.contextName, hostFuncDef.Name),
                    closureVars = compiler.GenerateClosureVarDescriptor()
                };

                List<ArgumentDecl> inArgs = new List<ArgumentDecl>(), outArgs = new List<ArgumentDecl>();
                // Subclass arguments are added first, so they precede the match variables.
                AppendCustomKernelFunctionArgs(kfd, inArgs, outArgs);

                var variableNamesCache = match.variables.Keys.ToArray();
                // Each match variable becomes an input; matrix-typed ones also get the default
                // unchecked modifier.
                for(int i=0; i<variableNamesCache.Length; ++i) {
                    String argName = variableNamesCache[i];
                    var argDecl = CreateArgumentDecl(argName, match.variables[argName].Copy());
                    if(IsMatrixType(argDecl.type)) {
                        SetDefaultUncheckedModifier(ref argDecl.type.access_modifier);
                    }
                    inArgs.Add(argDecl);
                }

                // Runs after the match variables are added, so every matrix argument, whether
                // custom, match variable or output, gains the safe modifier.
                foreach (var args in inArgs.Concat(outArgs)) {
                    if (IsMatrixType(args.type))
                        args.type.access_modifier |= AccessModifiers.safe;
                }

                // pos is appended last, a vector type built from dimensionality; the element reads
                // created by ExpandExpression index with it.
                inArgs.Add(new ArgumentDecl("pos", TypeUtils.VectorType(dimensionality, true)));

                kfd.inArgs = inArgs.ToArray();
                kfd.outArgs = outArgs.ToArray();

                kfd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(kfd, true);
                return kfd;
            }

            public virtual void GenerateSkeleton(out CodeBlock snippet) {
                snippet = new CodeBlock(true);

                ExpressionTreeNode root = GetRootExpression();
                var assertExpr = new PostFixExpressionBuilder();

                int assertOffset = 0;
                // The for-loop path builds only the host function; no kernel function or parallel
                // launch is created.
                if(generatorType == GeneratorTypes.GenerateForLoop) {
                    BeginHostFunction(snippet, out hostFuncDef);
                    ExpandExpression(snippet, root, dimensionality, out dimensions);
                    GenerateOutputMatrix(snippet);

                    GenerateSizeAssertions(assertExpr, ref assertOffset);
                    PlaceSizeAssertion(snippet, assertExpr, assertOffset);

                    GenerateForLoop(snippet, root);
                    EndHostFunction(snippet, hostFuncDef);

                    // Generate reduction code here, because the backends don't have to do anything specifically.
                    // For those backends where the reduction can't be generated by this function are handled in their specific GenerateReportCode() functions.
                    GenerateReduction(snippet, hostFuncDef);
                } else {
					// Host function
					BeginHostFunction(snippet, out hostFuncDef);

					// Kernel function
					BeginKernelFunction(snippet, out kernelFuncDef);				// Creates the kernel function

                    // Must come after BeginKernelFunction and before PlaceExpression: it rewrites
                    // root in place into per-element reads and sets dimExpr, so PlaceExpression
                    // emits the rewritten expression.
                    ExpandExpression(snippet, root, dimensionality, out dimensions);// Small helper to read dimensions of the calculation

                    GenerateSIMDProcessingAttribute(snippet);
                    PlaceExpression(snippet, root);									// Writes expression with target out array

                    EndKernelFunction(snippet, kernelFuncDef);

					// Host function (body)
					GenerateOutputMatrix(snippet);

                    // Size assertions follow the output matrix allocation; an assertOffset above
                    // zero later signals that assertions were produced.
                    GenerateSizeAssertions(assertExpr, ref assertOffset);
                    PlaceSizeAssertion(snippet, assertExpr, assertOffset);

                    // The launch comes after the assertions and before the host function's return.
                    PlaceParallelDo(snippet, kernelFuncDef);

					EndHostFunction(snippet, hostFuncDef);

                    // Generate reduction code here, because the backends don't have to do anything specifically.
                    // For those backends where the reduction can't be generated by this function are handled in their specific GenerateReportCode() functions.
                    GenerateReduction(snippet, hostFuncDef);
                }

                snippet.EliminateNops(true);
                snippet.SetAutoGenerated();
                // Basic blocks are reassigned before the assertions below, because AssertTrue
                // works on each instruction's BasicBlock.
                snippet.ReassignBasicBlocks(compiler, false);

                // When assertions exist, the same size condition is recorded as true at the
                // kernel's first body instruction, at its exit jump and at the host function's
                // first body instruction.
                if(assertOffset > 0) {
                    // kernelFuncDef is null on the for-loop path, where only the host function
                    // receives the assertion.
                    if(kernelFuncDef != null) {
                        AssertTrue(kernelFuncDef.Body.First, assertExpr);
                        AssertTrue(kernelFuncDef.ExitJump, assertExpr);
                    }
                    AssertTrue(hostFuncDef.Body.First, assertExpr);
                }
            }

            /// <summary>
            /// Only the 1-D case is reshaped into a scalar count. Example: size(A) becomes
            /// numel(A); any other non-constant expression e becomes prod(e) with constant vector
            /// indices folded; a constant scalar, or any expression with dimensionality above 1, is
            /// returned as is.
            /// </summary>
            public virtual ExpressionTreeNode GetParallelDoDimExpr() {
                var expr = dimExpr;
                if(dimensionality==1) {
                    if(expr.IsFunction("size", 1))
                        return ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, expr.children[0]);

                    if(!expr.IsConstantScalar()) {
                        expr = ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, expr);

                        // Optimize constant size elements in dimension expression
                        expr = OptimizeConstantVectorIndices(expr, null);
                    }
                }

                return expr;
            }

            static void AssertTrue(InstructionNode ins, ExpressionTreeNode assertion) {
                // Converts the expression to a proposition set and asserts it true in the
                // instruction's basic block; messages go to a StringBuilder that is discarded.
                Proposition props = ins.TVS.ExpressionToPropositionSet(assertion, true);
                ins.TVS.AssertTrue(ins.BasicBlock, props, new StringBuilder(), true, true);
            }

            public virtual void BeginHostFunction(CodeBlock snippet, out InstructionNodes.Function hostFuncDef) {
                FunctionDescriptor hostFunc = GenerateHostFunctionDescriptor();
                // The descriptor is linked back to the instruction that defines it.
                hostFuncDef = snippet.AppendInstruction(new InstructionNodes.Function(autoKernelLineNumber, hostFunc));
                hostFunc.SetDefiningInstruction(hostFuncDef);

                // The desc metadata names the matched expression and its line_number.
                snippet.AppendCodeAttribute(line_number, new CodeAttribute("meta", new CodeAttributeParameters()
                    { { "desc", String.Format("Automatically generated kernel function for `{0}` on line {1}.", match,
                        line_number) } }));
            }

            public virtual void EndHostFunction(CodeBlock snippet, InstructionNodes.Function hostFuncDef) {
                // A return followed by a nop, which serves as the function's exit jump target.
                snippet.AppendInstruction(new InstructionNodes.Keyword(autoKernelLineNumber, KeywordTypes.KW_RETURN));
                hostFuncDef.ExitJump = snippet.AppendInstruction(InstructionNodes.CreateNop(autoKernelLineNumber));

                // Finished with the host function. Connects all instructions that are yet unattached.
                snippet.PushRange(hostFuncDef.Body);
                // The two passes are limited to the host body between PushRange and PopRange;
                // UnpackIndices resolves names against the host function.
                snippet.OptimizeConstantVectorIndices(null);
                snippet.UnpackIndices(new DefaultContextProvider(hostFuncDef));
                snippet.PopRange();
            }

            public virtual void BeginKernelFunction(CodeBlock snippet, out InstructionNodes.Function kernelFuncDef) {
                FunctionDescriptor kfd = GenerateKernelFunctionDescriptor();
                kernelFuncDef = snippet.AppendInstruction(new InstructionNodes.Function(autoKernelLineNumber, kfd));
                kfd.SetDefiningInstruction(kernelFuncDef);

                // Keeps the user's line range, since the kernel's instructions carry
                // autoKernelLineNumber.
                kfd.SetMetaData<LineNumberRange>("src-linenumber", line_number);

                // Register out arg as a variable.
                if(kfd.outArgs.Length > 0) {
                    // Output arguments become local variables of the kernel, so assignments in its
                    // body resolve to them.
                    foreach(var outArg in kfd.outArgs) {
                        kernelFuncDef.localVariables[outArg.name] = new Compiler.VariableInfo(outArg.name, outArg.type, kernelFuncDef, null);
                    }
                }
            }

            public virtual void EndKernelFunction(CodeBlock snippet, InstructionNodes.Function kernelFuncDef) {
                snippet.AppendInstruction(new InstructionNodes.Keyword(autoKernelLineNumber, KeywordTypes.KW_RETURN));
                // Same return-and-nop ending as the host function, without the range passes.
                kernelFuncDef.ExitJump = snippet.AppendInstruction(InstructionNodes.CreateNop(autoKernelLineNumber));
            }

            /// <summary>
            /// The dimensionality parameter shadows the field of the same name.
            /// </summary>
            public virtual void ExpandExpression(CodeBlock snippet, ExpressionTreeNode root, int dimensionality, out ExpressionTreeNode[] _dimensions) {

                # region State

                PostFixExpressionBuilder indexExpr;

                var mapping = new Dictionary<String, ExpressionTreeNode>();
                foreach(String varName in match.variables.Keys) {
                    var argType = match.variables[varName];
                    // Only matrix-typed variables get an element read such as A[pos]; scalar
                    // variables stay as they are.
                    if(argType.IsMatrixType()) {
                        indexExpr = new PostFixExpressionBuilder();
                        indexExpr.variableRef("pos");
                        indexExpr.arrayIndexer(varName, 1, argType.GetElementType());
                        mapping[varName] = indexExpr;
                    }
                }

                List<ExpressionTreeNode> dimensions = new List<ExpressionTreeNode>();

                // Replaces root in place by OUTPUT[pos] = root. The output name is not in mapping,
                // so the loop below leaves it unchanged.
                if(this.has_kernel_retval && this is DefaultGenerator) {
                    indexExpr = new PostFixExpressionBuilder();
                    indexExpr.variableRef("pos");
                    indexExpr.arrayIndexer(OUTPUT_ARG_NAME, 1, match.TypeInfo.GetElementType());
                    indexExpr.val(root);
                    indexExpr.assign(match.TypeInfo.Copy());
                    root.CopyFrom(indexExpr);
                }
                #endregion

                // Every matrix variable is read at the current position; its extent (numel in 1-D,
                // size otherwise) is one dimension of the calculation, checked later for equality.
                var sizedVariables = new HashSet<String>();
                // Works on a ToArray snapshot because CopyFrom changes the tree during the loop.
                foreach (ExpressionTreeNode expr in root.Where(n => n.IsVariableRef()).ToArray()) {
                    ExpressionTreeNode elementAccess;
                    String varName = expr.GetVariableName();
                    if (!mapping.TryGetValue(varName, out elementAccess))
                        continue;
                    // Only the first occurrence of a variable adds an extent. Example: A + A*B in
                    // 1-D gives [numel(A), numel(B)].
                    if (sizedVariables.Add(varName))
                        dimensions.Add(dimensionality == 1
                            ? ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, expr.DeepCopy())
                            : ExpressionTreeNodeUtils.MakeFunctionExpr("size", TypeUtils.VectorType(dimensionality), expr.DeepCopy()));
                    // Each occurrence gets its own deep copy, so no two occurrences share nodes.
                    expr.CopyFrom(elementAccess.DeepCopy());
                }
                // Parent links are refreshed after the in-place replacements.
                ExpressionTree.SetParent(root);
                _dimensions = dimensions.Map(SimplifyDimensions);
                // The largest constant extent is the reference; extents that are not constant count as 1.
                dimExpr = _dimensions.OrderByDescending(c => c.IsConstantInt(out int extent) ? extent : 1).FirstOrDefault();
            }
        }
        #endregion
    }
}
