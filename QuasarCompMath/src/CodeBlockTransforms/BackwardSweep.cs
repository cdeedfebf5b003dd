/*
 * Builds the backward (adjoint) sweep of algorithmic differentiation for a code block. Transform
 * creates a derivative variable for each dependent and partial variable, seeds output-argument
 * derivatives with 1.0 and all others with 0.0, and installs a callback on the AutoDiffProvider
 * that differentiates variables, indexers, member references and operator expressions. It then
 * builds a control flow tree of the forward code, prunes inactive parts, counts while-loop
 * iterations and runs data flow analysis. BackwardDifferentiation replaces each active assignment
 * with adjoint statements, TapeLoopValues keeps per-iteration values of for loops, and the
 * reversed tree is inserted before the block's end. The callback is cleared and the caller's
 * function-body range popped in a finally block, so that range must be pushed before Transform
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.Compiler.Interactivity;
using Quasar.Computations.Math;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.TypeSystem;

namespace Quasar.CompMath.CodeBlockTransforms
{
    /// <summary>
    /// Holds the inputs of one differentiation (partial variables, optional multipliers, mode and
    /// options). The constructor fixes them, and Transform and its helpers only read them, apart
    /// from seedVariables, which Transform fills.
    /// </summary>
    [CodeBlockTransform("Backward Sweep", "AD_BWSWEEP")]
    public sealed class BackwardSweep : ICodeBlockTransform
    {
        /// <summary>
        /// The provider whose DiffProvider callback is replaced while Transform runs, and whose
        /// RecursiveDiff, RecursiveDiffMul and AdjointExpression build every derivative in this
        /// class.
        /// </summary>
        AutoDiffProvider autoDiffProvider;
        Function function;
        /// <summary>
        /// derivVars are the variables differentiated with respect to; more than one of them makes
        /// Transform assign a cell array of their derivatives to the first output. mulVars, when
        /// non-empty, are walked last to first for each active assignment and take the place of an
        /// output's adjoint.
        /// </summary>
        ExpressionTreeNode[] derivVars, mulVars;
        ReductionInfoCallback infoCallback;
        /// <summary>
        /// The output arguments of this descriptor decide which derivative variables count as
        /// OutputArg and are therefore seeded with 1.0.
        /// </summary>
        FunctionDescriptor fd;
        ITransformLogger transformLogger;
        BackwardSweepModes backwardSweepMode;
        /// <summary>
        /// In this class it only supplies the meta-function name shown in the integer-variable
        /// error.
        /// </summary>
        DiffFunction diffFunction;
        /// <summary>
        /// Owned by the caller: Transform appends each derivative variable it seeds with 1.0, that
        /// is, each derivative of an output argument.
        /// </summary>
        List<ExpressionTreeNode> seedVariables;
        AutoDiffProvider.DiffOptions diffOptions;

        const bool noMotionDeriv = true;

        /// <summary>
        /// Only ScalarDerivMultiplier, VectorDerivSingleMultiplier and
        /// VectorDerivRightSingleMultiplier change what this class emits. In those modes each
        /// output's derivative is first set to a copy of mulVars[0], and that derivative is then
        /// read instead of the multiplier.
        /// </summary>
        public enum BackwardSweepModes
        {
            ScalarDeriv,
            Jacobian,
            ScalarDerivMultiplier,
            VectorDerivSingleMultiplier,
            VectorDerivMultiMultipliers,
            VectorDerivRightSingleMultiplier,
            VectorDerivRightMultiMultipliers,
            JacobianLeftRightProduct,
        }

        /// <summary>
        /// Only stores the arguments; derivVar becomes the derivVars field and nothing is checked
        /// here.
        /// </summary>
        public BackwardSweep(AutoDiffProvider autoDiffProvider, Function function, ExpressionTreeNode[] derivVar, ExpressionTreeNode[] mulVars, ReductionInfoCallback infoCallback, FunctionDescriptor fd, ITransformLogger transformLogger, BackwardSweepModes backwardSweepMode, DiffFunction diffFunction, AutoDiffProvider.DiffOptions diffOptions, List<ExpressionTreeNode> seedVariables)
        {
            this.autoDiffProvider = autoDiffProvider;
            this.function = function;
            this.derivVars = derivVar;
            this.mulVars = mulVars;
            this.backwardSweepMode = backwardSweepMode;
            this.infoCallback = infoCallback;
            this.fd = fd;
            this.transformLogger = transformLogger;
            this.diffFunction = diffFunction;
            this.diffOptions = diffOptions;
            this.seedVariables = seedVariables;
        }

        /// <summary>
        /// Declares that the block needs control and data flow information, which Transform relies
        /// on through the control flow tree and AnalyzeDataFlow.
        /// </summary>
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresControlDataFlow; } }
        /// <summary>
        /// Accepts every block; unsupported constructs are reported as AutoDiffException while
        /// Transform runs.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        /// <summary>
        /// Runs the whole sweep and returns true when it finishes. Any failure is thrown after the
        /// block has been printed to the console.
        /// </summary>
        public bool Transform(CodeBlock codeBlock, IContextProvider contextProvider)
        {
            // Captured by the DiffProvider callback and updated by the enter and exit delegates
            // during the reverse-sweep visit. While it is true, operator expressions always take
            // the per-argument chain rule path.
            bool isInsideForLoop = false;

            // ignore the last instruction, which just marks the end of the block
            codeBlock.PushRange(new InstructionRange(codeBlock.Range.First, codeBlock.Range.Last.Previous));

            // Every variable name already used in the block. Each generated derivative, counter,
            // position or tape name is checked against this set and added to it at once, so two
            // generated names never clash.
            HashSet<String> newProgVariables;
            LegacyControlFlowAnalyzer tree;
            // The narrowed range is popped in finally even if building the tree throws, which
            // leaves the caller's function-body range on top again.
            try
            {
                newProgVariables = new HashSet<String>(codeBlock.EnumVariableAccesses().Select(ExpressionTreeNodeExt.GetVariableName).Distinct());
                // construct the control flow tree, using the current range
                tree = new LegacyControlFlowAnalyzer(codeBlock);
                tree.SplitInstructionBlocks(true);
            } finally {
                codeBlock.PopRange();
            }
            // approximation: A variable that is not an input arg should be derived in the case that:
            // 1) it is assigned to any dependent variable
            // 2) it is used to update a dependent variable
            // -> how to know, whether a var is part of an assignment with a dependent var?
            // so, iterate through code block, and find assignments..
            // another approximation: all variables that appear as input arguments to a dependent variable or are assigned to a dependent variable
            // are also differentiated

            var dependentVariableDerivs = new Dictionary<ExpressionTreeNode, ExpressionTreeNode[]>(new TypelessExpressionTreeNodeEqualityComparer());
            // GetDependentVariables also fills dependentVariableDerivs, mapping each dependent
            // variable to an array of nodes; ContainsActiveVariables later searches those arrays
            // for the variable being differentiated.
            var outputVariables = AutoDiffProvider.GetOutputParameters(fd);
            HashSet<ExpressionTreeNode> dependentVariables = AutoDiffProvider.GetDependentVariables(codeBlock, derivVars, outputVariables, contextProvider, dependentVariableDerivs);

            // Keys are compared without their type, so an untyped reference made by
            // MakeVariableRef matches a typed derivative node of the same name.
            var varClassifiers = new Dictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers>(new TypelessExpressionTreeNodeEqualityComparer());

            // Names of the partial variables. Together with dependentVariables they decide which
            // plain variables the callback maps to derivatives and which instructions stay active.
            var derivVarNames = new HashSet<string>(derivVars.Select(ExpressionTreeNodeExt.GetVariableName));

            // Integer-typed dependent variables stop the transform. The message picks singular or
            // plural from the count: one variable `n` reads "variable `n` is", two read "variables
            // `m`, `n` are".
            var intCount = dependentVariables.Where(var => AutoDiffProvider.IsIntegerType(var.TypeInfo)).Count();
            if (intCount > 0)
                throw new AutoDiffException(function,
                    "{3}: integer-valued dependent variable{1} `{0}` {2} not allowed by the algorithmic differentiation engine.",
                    String.Join("`, `", dependentVariables.Where(var => AutoDiffProvider.IsIntegerType(var.TypeInfo))), (intCount == 1 ? "" : "s"), (intCount == 1 ? "is" : "are"), AutoDiffProvider.GetMetaFunctionName(this.diffFunction));

            // generate derivative variables for each dependent variable and each partial variable
            var derivativeMap = new Dictionary<string, ExpressionTreeNode>();
            // Dependent variables first, then partial variables; entries that are not plain
            // variables are skipped. A name in both sets reserves two unique names and registers
            // two locals, but derivativeMap keeps the one made last.
            foreach (ExpressionTreeNode var in dependentVariables.Concat(derivVars))
            {
                if (var.symbol.type == SymbolTypes.Variable)
                {
                    string varName = var.GetVariableName();
                    // The candidate derivative name is made unique against newProgVariables and
                    // added at once, so the next variable cannot receive the same name.
                    string derivName = AutoDiffProvider.GetUniqueVariableName(autoDiffProvider.GetDerivativeName(varName), newProgVariables);
                    newProgVariables.Add(derivName);

                    // The derivative reference takes the primal's type, so a matrix variable gets
                    // a matrix derivative and a complex scalar a complex one.
                    ExpressionTreeNode deriv = ExpressionTreeNodeUtils.MakeVariableRef(derivName, var.TypeInfo);
                    derivativeMap[varName] = deriv;

                    // additionally, we need to preserve the code attribute for code generation in the middle stage of the pipeline.
                    CodeAttribute codeAttribute = var.GetMetaData<CodeAttribute>("sched");
                    if (codeAttribute != null)
                        deriv.SetMetaData<CodeAttribute>("sched", codeAttribute);

                    // The classifier is keyed on a copy of the derivative node. OutputArg is what
                    // later makes the init block seed it with 1.0 and add it to seedVariables.
                    varClassifiers[deriv.DeepCopy()] = fd.outArgs.Any(arg => arg.name == varName) ? AutoDiffProvider.VariableClassifiers.OutputArg : AutoDiffProvider.VariableClassifiers.IntermediateVar;
                    contextProvider.AddLocalVariable(derivName, var.TypeInfo);
                }
            }

            // Each output argument's own variable, as an untyped reference, is classified
            // IntermediateVar; only its derivative variable carries OutputArg.
            foreach (ArgumentDecl retVar in fd.outArgs)
                varClassifiers[ExpressionTreeNodeUtils.MakeVariableRef(retVar.name)] = AutoDiffProvider.VariableClassifiers.IntermediateVar;

            // Callback installed on the provider for the length of the sweep. It returns the
            // derivative of expr with respect to var as an expression, or null for a case it does
            // not handle. Each branch matches a pair of symbol kinds, and an expression whose base
            // variable has no entry in derivativeMap gives the constant 0.
            autoDiffProvider.DiffProvider = delegate(ExpressionTreeNode expr, ExpressionTreeNode var, TruthValueSystem tvs, AutoDiffProvider.DiffOptions options)
            {
                if (expr.symbol.type == SymbolTypes.Function && var.symbol.type == SymbolTypes.Function)
                {
                    var e = expr.GetVariableName();
                    var v = var.GetVariableName();
                    // Two calls of the same name are compared index by index. For example, a(i, k)
                    // against a(j, l) gives delta(i - j) * delta(k - l), and a single index gives
                    // delta(i - j) alone.
                    if (e == v)
                    {
                        if (expr.children.Length == 1)
                            return ExpressionTreeNodeUtils.MakeFunctionExpr("delta", QTypeInfo.Scalar, expr.children[0].Subtract(var.children[0]));
                        var result = new ExpressionTreeNode[expr.children.Length];
                        for (int i = 0; i < expr.children.Length; i++)
                            result[i] = ExpressionTreeNodeUtils.MakeFunctionExpr("delta", QTypeInfo.Scalar, expr.children[i].Subtract(var.children[i]));
                        return ExpressionTreeNodeUtils.Multiply(result, QTypeInfo.Scalar);
                    }
                    else
                    {
                        // Calls of different names: the result is the derivative variable of expr
                        // indexed with expr's own arguments, e.g. b(i) becomes b's derivative at
                        // i, or 0 when b has no derivative.
                        ExpressionTreeNode deriv;
                        if (derivativeMap.TryGetValue(e, out deriv))
                            return ExpressionTreeNodeUtils.MakeArrayIndExpr(deriv, expr.TypeInfo, expr.children);
                        else
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                        
                }
                else if (expr.IsArrayIndexer() && var.symbol.type == SymbolTypes.Variable)
                {
                    string e = expr.GetVariableName();
                    string v = var.GetVariableName();
                    // If any index expression reads var, or a variable that depends on it
                    // according to dependentVariableDerivs, this case is not handled here and null
                    // is returned. Otherwise the indexer is rebuilt on the derivative variable.
                    if (expr.children.Any(c => ContainsActiveVariables(c, dependentVariableDerivs, var)))
                    {
                        return null;
                    }
                    else
                    {
                        ExpressionTreeNode deriv;
                        if (derivativeMap.TryGetValue(e, out deriv))
                            return ExpressionTreeNodeUtils.MakeArrayIndExpr(deriv, expr.TypeInfo, expr.children);
                        else
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                }
                else if (expr.symbol.type == SymbolTypes.ArrayIndexer && var.symbol.type == SymbolTypes.Variable)
                {
                    // For a nested indexer the innermost node is found. Only children from 1 on
                    // are checked for active variables, because child 0 holds the indexed
                    // expression.
                    ExpressionTreeNode leafNode = AutoDiffProvider.GetArrayIndexerLeafNode(expr);
                    if (leafNode.symbol.type == SymbolTypes.Function || leafNode.symbol.type == SymbolTypes.Variable)
                    {
                        string e = leafNode.GetVariableName();
                        string v = var.GetVariableName();
                        if (expr.children.Skip(1).Any(c => ContainsActiveVariables(c, dependentVariableDerivs, var)))
                        {
                            return null;
                        }
                        else
                        {
                            ExpressionTreeNode deriv;
                            if (derivativeMap.TryGetValue(e, out deriv))
                            {
                                // GetPath on the original and GetNodeByPath on the copy locate the
                                // same leaf inside the copy. Only the copy is changed, and every
                                // outer index stays as it was.
                                ExpressionTreeNode result = expr.DeepCopy();
                                leafNode = result.GetNodeByPath(expr.GetPath(leafNode));
                                if (leafNode.symbol.type == SymbolTypes.Function)
                                {
                                    leafNode.CopyFrom(ExpressionTreeNodeUtils.MakeArrayIndExpr(deriv, leafNode.TypeInfo, leafNode.children));
                                }
                                else
                                {
                                    leafNode.CopyFrom(deriv);
                                }
                                return result;
                            }
                            else
                                return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                        }
                    }
                }
                else if (expr.symbol.type == SymbolTypes.MemberReference && var.symbol.type == SymbolTypes.Variable &&
                    expr.children[0].symbol.type == SymbolTypes.Variable)
                {
                    // A member of a variable, such as s.f, becomes the same member of s's
                    // derivative variable. Any further member arguments (children 1 onwards) are
                    // pushed in order before memberRef consumes them.
                    string e = expr.children[0].GetVariableName();
                    ExpressionTreeNode deriv;
                    if (derivativeMap.TryGetValue(e, out deriv))
                    {
                        PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                        builder.val(deriv);
                        for (int i = 1; i < expr.children.Length; i++)
                            builder.val(expr.children[i]);
                        builder.memberRef(expr.GetVariableName(), expr.TypeInfo, expr.children.Length - 1);
                        return builder;
                    }
                    else
                    {
                        return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                }
                else if (expr.symbol.type == SymbolTypes.ArrayIndexer && var.symbol.type == SymbolTypes.Variable)
                {
                    ExpressionTreeNode leafNode = AutoDiffProvider.GetArrayIndexerLeafNode(expr);
                    if (leafNode.symbol.type == SymbolTypes.MemberReference && leafNode.children[0].symbol.type == SymbolTypes.Variable)
                    {
                        string e = leafNode.children[0].GetVariableName();
                        string v = var.GetVariableName();
                        ExpressionTreeNode deriv;
                        if (derivativeMap.TryGetValue(e, out deriv))
                        {
                            PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                            builder.val(deriv);
                            for (int i = 1; i < leafNode.children.Length; i++)
                                builder.val(leafNode.children[i]);
                            builder.memberRef(leafNode.GetVariableName(), leafNode.TypeInfo, leafNode.children.Length - 1);

                            leafNode = leafNode.parent;
                            while (leafNode != null)
                            {
                                for (int i = 1; i < leafNode.children.Length; i++)
                                    builder.val(leafNode.children[i]);
                                builder.arrayIndexer(leafNode.children.Length - 1, leafNode.TypeInfo);
                                if (object.ReferenceEquals(leafNode, expr))
                                    break;
                                leafNode = leafNode.parent;
                            }
                            return builder;
                        }
                        else
                        {
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                        }
                    }
                }
                else if (expr.symbol.type == SymbolTypes.Operator && var.symbol.type == SymbolTypes.Variable)
                {
                    string name = expr.GetVariableName();
                    // Chain rule over operands: an operand is active when any variable it reads
                    // has a derivative variable or equals var.
                    Func<ExpressionTreeNode, bool> isActive = c => CodeBlock.EnumVariableAccesses(c).Any(u => derivativeMap.ContainsKey(u.GetVariableName()) || var.Equals(u));
                    var activeArgs = expr.children.Where(isActive).ToArray();
                    // For each active operand, the distinct references through which it is active:
                    // the whole operand when it is a member reference or an indexer of either
                    // level, otherwise each active variable it reads. Only the first reference of
                    // each operand is used below.
                    var activeArgRefs = activeArgs.Map(arg => CodeBlock.EnumVariableAccesses(arg).Where(u => derivativeMap.ContainsKey(u.GetVariableName()) || var.Equals(u)).Select(u => (arg.IsMemberReference() || arg.IsArrayIndexer() || arg.IsArray2ndLevelIndexer()) ? arg : u).Distinct().ToArray());
                    int activeArgsCount = activeArgRefs.Sum(u => u.Length);
                    // An expression with no active reference gives 0, and so does one whose first
                    // operand is the constant 0.
                    if (activeArgsCount == 0) return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    if (expr.children[0].IsConstantScalarWithValue(0.0)) return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    ExpressionTreeNode delta = null;
                    // Returns a copy of funcCallExpr in which the operand containing activeArg is
                    // replaced by a copy of activeArgReplacement, with its parent link set; the
                    // input expression is left unchanged.
                    Func<ExpressionTreeNode, ExpressionTreeNode, ExpressionTreeNode, ExpressionTreeNode> applyGradient = delegate(ExpressionTreeNode funcCallExpr, ExpressionTreeNode activeArg, ExpressionTreeNode activeArgReplacement)
                    {
                        int argPosition = funcCallExpr.children.IndexOfFirst(p => p.Contains(activeArg));
                        ExpressionTreeNode gExpr = funcCallExpr.DeepCopy();
                        gExpr.children[argPosition] = activeArgReplacement.DeepCopy();
                        gExpr.children[argPosition].parent = gExpr;
                        return gExpr;
                    };
                    // Per-operand path: for each active operand j, the expression with operand j
                    // replaced by its reference is DiffMul-differentiated against that reference,
                    // times the derivative of operand j itself, and the terms are summed. For
                    // f(g(x), h(x)) that is df/dg·g' + df/dh·h'. One failed term makes the
                    // callback return null.
                    if (!CanCalculateGradient(expr, activeArgs, contextProvider) || isInsideForLoop)
                    {
                        for (int j = 0; j < activeArgs.Length; j++)
                        {
                            ExpressionTreeNode gDerivActiveArg = activeArgs[j];
                            ExpressionTreeNode derivActiveArg = autoDiffProvider.RecursiveDiff(gDerivActiveArg, var, tvs, infoCallback, contextProvider, diffOptions);
                            ExpressionTreeNode gExpr = applyGradient(expr, gDerivActiveArg, activeArgRefs[j][0]);
                            ExpressionTreeNode delta1 = autoDiffProvider.RecursiveDiffMul(DiffFunction.DiffMul, gExpr, activeArgRefs[j][0], derivActiveArg, tvs, infoCallback, contextProvider, diffOptions);
                            if (AutoDiffProvider.IsDerivationSuccessful(delta1))
                            {
                                if (delta == null) delta = delta1;
                                else delta.Add(delta1);
                            }
                            else return null;
                        }
                    }
                    else
                    {
                        // Combined path: all active operands are replaced in a single copy. For
                        // each operand j, the DiffMul of that copy against a cell array of all
                        // references, with operand j's derivative, is indexed at j, and the terms
                        // are added.
                        ExpressionTreeNode fExpr = expr.DeepCopy();

                        ExpressionTreeNode[] gDervAct = new ExpressionTreeNode[activeArgs.Length];
                        for (int j = 0; j < activeArgs.Length; j++)
                        {
                            ExpressionTreeNode gDerivActiveArg = activeArgs[j];
                            gDervAct[j] = autoDiffProvider.RecursiveDiff(gDerivActiveArg, var, tvs, infoCallback, contextProvider, diffOptions);
                            fExpr = applyGradient(fExpr, gDerivActiveArg, activeArgRefs[j][0]);
                        }

                        ExpressionTreeNode delta1 = ExpressionTreeNodeUtils.Add(gDervAct.Map((gDerivVar, index) =>
                            ExpressionTreeNodeUtils.MakeArrayIndExpr(autoDiffProvider.RecursiveDiffMul(DiffFunction.DiffMul, fExpr.DeepCopy(),
                                    ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.Unspecified, activeArgRefs.Map(v => v[0])),
                                gDerivVar, tvs, infoCallback, contextProvider, diffOptions), QTypeInfo.Unspecified, ExpressionTreeNodeUtils.MakeConstant(index)))
                            , QTypeInfo.Unspecified);

                        delta1 = ExpressionTreeNodeUtils.Add(gDervAct.Map((gDerivVar, index) =>
                            ExpressionTreeNodeUtils.MakeArrayIndExpr(autoDiffProvider.RecursiveDiffMul(DiffFunction.DiffMul, fExpr.DeepCopy(),
                                    ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.Unspecified, activeArgRefs.Map(v => v[0])),
                                gDerivVar, tvs, infoCallback, contextProvider, diffOptions), QTypeInfo.Unspecified, ExpressionTreeNodeUtils.MakeConstant(index)))
                            , QTypeInfo.Unspecified);
                        if (AutoDiffProvider.IsDerivationSuccessful(delta1))
                        {
                            delta = delta1;
                        }
                        else return null;
                    }
                    return delta;
                }
                else if (expr.symbol.type == SymbolTypes.Variable && var.symbol.type == SymbolTypes.Function)
                {
                    // A plain variable against an indexed function reference: the whole derivative
                    // variable is returned, or 0 when the variable has none.
                    string ename = expr.GetVariableName();
                    string vname = var.GetVariableName();

                    ExpressionTreeNode deriv;
                    if (derivativeMap.TryGetValue(ename, out deriv))
                        return deriv.DeepCopy();
                    else
                        return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                }
                else if (expr.symbol.type == SymbolTypes.Variable && var.symbol.type == SymbolTypes.Variable)
                {
                    string expName = expr.GetVariableName();
                    string varName = var.GetVariableName();

                    // The variable against itself gives 1. A dependent or partial variable with a
                    // derivative variable gives a copy of it; other variables fall through to the
                    // constant case.
                    if (varName == expName)
                    {
                        return ExpressionTreeNodeUtils.MakeConstant(1.0, false);
                    }
                    else
                    {
                        if (dependentVariables.Contains(expr) || derivVarNames.Contains(expName))
                        {
                            ExpressionTreeNode deriv;
                            if (derivativeMap.TryGetValue(expName, out deriv)) return deriv.DeepCopy();
                        }
                        if (expr.TypeInfo.IsMatrixType())
                        {
                            var builder = new PostFixExpressionBuilder();
                            builder.val(expr);
                            builder.constant(0.0);
                            builder.op(OperatorTypes.OP_SUB, expr.TypeInfo);
                            return builder;
                        }
                        else
                            return ExpressionTreeNodeUtils.MakeConstant(0.0, false);
                    }
                }
                else if(expr.IsVectorExpr() || expr.IsCellVectorExpr())
                {
                    // Vector and cell-vector literals are differentiated element by element on a
                    // copy. Any other kind of var falls through to null.
                    if (var.symbol.type == SymbolTypes.Variable)
                    {
                        var result = expr.DeepCopy();
                        for (int i = 0; i < result.children.Length; i++)
                            result.children[i] = autoDiffProvider.RecursiveDiff(result.children[i], var, tvs, infoCallback, contextProvider, diffOptions);
                        return result;
                    }
                }

                // we can't handle this case
                return null;
            };
            try
            {
                // Each classifier is logged as "name : type = classifier"; note that the format
                // argument order differs from the text order.
                transformLogger.Log("Classifiers: " + String.Join("\n", varClassifiers.Select(t => String.Format("{0} : {2} = {1}", t.Key.ToString(), t.Value.ToString(), t.Key.TypeInfo))));

                // prepend instructions creating deriv variables
                CodeBlock initBlock = new CodeBlock(true);
                CodeAttribute codeAttribute = null;
                foreach (string name in derivativeMap.Keys)
                {
                    ExpressionTreeNode deriv = derivativeMap[name];
                    // initialize output variables to 1.0 everything else to 0.0
                    double fillValue = 0.0;
                    AutoDiffProvider.VariableClassifiers classifier;
                    if (varClassifiers.TryGetValue(deriv, out classifier) && classifier == AutoDiffProvider.VariableClassifiers.OutputArg)
                    {
                        fillValue = 1.0;
                        seedVariables.Add(deriv);
                    }

                    // A sched attribute instruction is emitted only when it differs from the last
                    // one emitted. Consecutive derivatives sharing an attribute get one
                    // instruction, and a derivative without an attribute leaves the last one in
                    // place.
                    CodeAttribute derivCodeAttribute = deriv.GetMetaData<CodeAttribute>("sched");
                    if (derivCodeAttribute != null)
                    {
                        if (codeAttribute == null || !codeAttribute.Equals(derivCodeAttribute))
                        {
                            codeAttribute = derivCodeAttribute;
                            initBlock.AppendExpressionInstruction(0, codeAttribute.ToExpression());
                        }
                    }

                    // A non-scalar derivative is declared and filled by ConstructSeedMatrix, which
                    // receives a reference to the primal variable (the map key) carrying the
                    // derivative's type.
                    if (!deriv.TypeInfo.IsScalar())
                    {
                        var defineDeriv = new PostFixExpressionBuilder();
                        defineDeriv.val(ExpressionTreeNodeUtils.MakeOptVariableDecl(deriv));
                        AutoDiffProvider.ConstructSeedMatrix(defineDeriv, ExpressionTreeNodeUtils.MakeVariableRef(name, deriv.TypeInfo), fillValue);
                        defineDeriv.assign(deriv.TypeInfo);
                        initBlock.AppendExpressionInstruction(0, defineDeriv);
                    } else
                    {
                        // A scalar gets a plain constant, complex when its type is complex; e.g. a
                        // complex output argument starts as Complex(1.0).
                        var defineDeriv = new PostFixExpressionBuilder();
                        defineDeriv.val(deriv);
                        if (deriv.TypeInfo.IsComplexScalar()) defineDeriv.constant(new Complex(fillValue));
                        else defineDeriv.constant(fillValue);
                        defineDeriv.assign(deriv.TypeInfo);
                        initBlock.AppendExpressionInstruction(0, defineDeriv);
                    }
                }

                // enter and exit are handed to the reverse-sweep visit. They keep the stack of
                // control structures around the one being visited, so isInsideForLoop is true
                // whenever any enclosing structure is a ForLoop.
                Stack<ControlStructure> stack = new Stack<ControlStructure>();
                Action<ControlStructure> enter = delegate(ControlStructure cs)
                {
                    stack.Push(cs);
                    isInsideForLoop = stack.Any(s => s is ForLoop);
                };
                Action<ControlStructure> exit = delegate(ControlStructure cs)
                {
                    stack.Pop();
                    isInsideForLoop = stack.Any(s => s is ForLoop);
                };

                // The narrowed range was popped once the tree was built, so the init block is
                // appended to the function body the caller pushed, after the forward code and
                // before its return. The derivative setup therefore runs before the reversed
                // sweep, which is inserted before codeBlock.End further down.
                codeBlock.AppendBlock(initBlock);

                // This sets the seed for the generation series.
                ForLoop.seed = Interface.seed = Interface.seed + 1000;

                // Pass 1: Figure out which code blocks and for loops can be erased or expand other things as appropriate
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst,
                    u => AutoDiffProvider.CheckBranchConditions(u, dependentVariables, derivVarNames));
                // These passes run in order over the whole tree, parents before children: branch
                // conditions first, then erasure of allocations and of inactive instructions, then
                // filtering of code attributes. Each pass reads the sets built above.
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst,
                    u => AutoDiffProvider.EraseMemoryAllocationInstructions(u, varClassifiers));
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst,
                    u => AutoDiffProvider.EraseInactiveInstructions(u, dependentVariables, derivVarNames));
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, AutoDiffProvider.FilterCodeAttributes);

                // A while loop runs backwards as often as it ran forwards: the forward loop counts
                // its iterations, and the reversed loop counts them down (its condition would read
                // the values left by the forward loop).
                var forwardLoops = codeBlock.Range.OfType<JumpIfFalse>().Where(jf => jf.JumpTarget?.Previous is JumpAlways back && back.JumpTarget == jf).ToList();
                // forwardLoops are the loop-head JumpIfFalse instructions whose jump target
                // follows a JumpAlways back to them, in code order. whileBodies maps each counted
                // while loop to its forward body range for the taping pass.
                var whileBodies = new Dictionary<ControlStructure, InstructionRange>();
                // Each non-repeat while loop is matched to the first remaining head with an equal
                // condition, and heads up to and including that one are dropped, so later loops
                // match further on. A loop without a match is left uncounted.
                tree.Visit<WhileLoop>(ControlStructure.VisitingStrategy.ParentFirst, loop =>
                {
                    var forward = loop.isRepeatLoop ? null : forwardLoops.FirstOrDefault(jf => jf.Expr.Equals(loop.condition));
                    if (forward == null)
                        return true;
                    forwardLoops.RemoveRange(0, forwardLoops.IndexOf(forward) + 1);
                    var counter = ExpressionTreeNodeUtils.MakeVariableRef(AutoDiffProvider.GetUniqueVariableName("$iterations", newProgVariables), QTypeInfo.Int);
                    newProgVariables.Add(counter.GetVariableName());
                    contextProvider.AddLocalVariable(counter.GetVariableName(), QTypeInfo.Int);
                    // The counter is zeroed before the loop head and incremented before the back
                    // jump. The reversed loop then runs while counter > 0 and decrements first: a
                    // loop run 3 times leaves 3, so the reverse runs with 2, 1 and 0.
                    codeBlock.InsertExpressionInstruction(forward, forward.LineNumber, new PostFixExpressionBuilder().val(counter).constant(0).assign(QTypeInfo.Int));
                    var count = codeBlock.InsertExpressionInstruction(forward.JumpTarget.Previous, forward.LineNumber, new PostFixExpressionBuilder().val(counter).constant(1).op(OperatorTypes.OP_ADD_ASSIGN, QTypeInfo.Int));
                    // The recorded body runs from just after the head to just before the
                    // increment, so the counter statement itself is never taped.
                    whileBodies[loop] = new InstructionRange(forward.Next, count.Previous);
                    loop.condition = new PostFixExpressionBuilder().val(counter).constant(0).op(OperatorTypes.OP_GREATER, QTypeInfo.Int);
                    var countDown = new InstructionBlock();
                    countDown.AddLast(new Quasar.Compiler.InstructionNodes.Expression(loop.conditionLineNumber, new PostFixExpressionBuilder().val(counter).constant(1).op(OperatorTypes.OP_SUB_ASSIGN, QTypeInfo.Int)));
                    loop.InsertAt(0, countDown);
                    return true;
                });

                // Run data flow analysis
                tree.AnalyzeDataFlow(true);

                // Create the reverse sweep
                tree.Visit(ControlStructure.VisitingStrategy.ParentFirst,
                    u => BackwardDifferentiation(autoDiffProvider, u, function, dependentVariables, outputVariables, derivativeMap, varClassifiers, infoCallback, codeBlock, contextProvider), enter, exit);

                // Remove the branches and for loops that were inactive
                tree.children.RemoveAll(c => c.Type == ControlStructureTypes.InstructionBlock && autoDiffProvider.EraseCodeAttributeDuringBackwardDiff(((InstructionBlock)c).First));

                // Flip operands in binary operator expressions
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, u => AutoDiffProvider.ReverseOrder(u, varClassifiers, contextProvider, false));

                // Values a for loop changes and its derivative reads are kept per iteration
                var tapedLoops = new HashSet<ForLoop>();
                // Only for loops and counted while loops reach TapeLoopValues, with the for loop's
                // body or the recorded while body. A while loop needing a tape throws inside it,
                // so only a for loop that gets a tape reaches the cast and joins tapedLoops.
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, loop => !(loop is ForLoop || whileBodies.ContainsKey(loop)) ||
                    !TapeLoopValues(loop, (loop as ForLoop)?.Body ?? whileBodies[loop], codeBlock, dependentVariables, newProgVariables, contextProvider) || tapedLoops.Add((ForLoop)loop));

                // Generate the loop domain inverses (a loop with a tape runs backwards)
                tree.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, u => autoDiffProvider.ReverseLoopDomains(u, contextProvider, tapedLoops));

                // The reversed tree goes in before the block's end marker, after the init block
                // appended earlier, so every derivative is initialised before the sweep reads it.
                tree.InsertBefore(codeBlock, codeBlock.End);

                // With more than one partial variable, the first output argument is assigned a
                // cell array of the variables named by GetDerivativeName for each partial
                // variable. The assignment is placed before the last instruction of the range.
                if (derivVars.Length > 1)
                {
                    PostFixExpressionBuilder postfix = new PostFixExpressionBuilder();
                    postfix.variableRef(function.descriptor.outArgs[0].name, function.descriptor.outArgs[0].type);
                    foreach (ExpressionTreeNode derivVar in derivVars)
                        postfix.variableRef(autoDiffProvider.GetDerivativeName(derivVar.GetVariableName()), derivVar.TypeInfo);
                    postfix.cellArrayCtor(derivVars.Length, QTypeInfo.Unspecified);
                    postfix.assign();
                    
                    InstructionNode begin = codeBlock.Range.Last;
                    codeBlock.PrependExpressionInstruction(ref begin, codeBlock.Range.Last.LineNumber, postfix);
                }
            } catch (Exception)
            {
                // The outer range is made current only for printing and then pushed back, so the
                // finally block still pops the range it expects.
                InstructionRange fullCodeRange = codeBlock.PopRange();
                Console.WriteLine("====While differentiating the following block:");
                Console.WriteLine(codeBlock);
                codeBlock.PushRange(fullCodeRange);
                throw;
            }
            finally
            {
                // Clearing the callback keeps this call's derivative map from being used by later
                // differentiations on the same provider.
                autoDiffProvider.DiffProvider = null;
                // This pops the function body range that BackwardDiff pushed for the sweep.
                codeBlock.PopRange();
            }
            return true;
        }

        /// <summary>
        /// The reverse of a loop runs after the whole forward loop, so a variable that the loop
        /// changes and the derivative reads is kept per iteration on a tape: the forward loop stores
        /// it when the iteration starts (the derivative's statements read it before it changes) or
        /// ends (they read it after), and the reverse loop, which runs the iterations backwards,
        /// restores it first. A while loop, whose number of iterations is not known before it runs,
        /// is refused. Returns whether the loop got a tape.
        /// </summary>
        private bool TapeLoopValues(ControlStructure cs, InstructionRange forwardBody, CodeBlock codeBlock, ICollection<ExpressionTreeNode> dependentVariables, HashSet<string> newProgVariables, IContextProvider contextProvider)
        {
            // Only statements with an expression count. The list keeps code order, which the index
            // comparisons below rely on.
            var forward = forwardBody.Where(ins => ins.Expr != null).ToList();
            var loop = cs as ForLoop;
            // Every variable name the reverse loop reads: its statements, the bounds and steps of
            // inner for loops, if conditions and inner while conditions. Names can repeat.
            var read = cs.OfType<InstructionBlock>().SelectMany(b => (IEnumerable<InstructionNode>)b).Select(ins => ins.Expr)
                .Concat(cs.OfType<ForLoop>().Where(l => l != cs).SelectMany(l => new[] { l.lowerboundNode, l.upperboundNode, l.stepValue }))
                .Concat(cs.OfType<IfBlock>().SelectMany(b => b.conditions)).Concat(cs.OfType<WhileLoop>().Where(w => w != cs).Select(w => w.condition))
                .Where(e => e != null).SelectMany(e => CodeBlock.EnumVariableAccesses(e)).Select(ExpressionTreeNodeExt.GetVariableName);
            // Names written by an assignment: the target variable, or each variable child of a
            // referencer target. Non-assignments write nothing.
            Func<InstructionNode, IEnumerable<string>> assigned = ins => !ins.Expr.symbol.IsAssignmentOperator() ? Enumerable.Empty<string>() :
                (ins.Expr.children[0].IsReferencer() ? ins.Expr.children[0].children : ins.Expr.children[0].ToEnumerable()).Where(t => t.IsVariableRef()).Select(ExpressionTreeNodeExt.GetVariableName);
            // A name is taped when the forward body writes it and the reverse reads it; for-loop
            // iterators are excluded. An empty result means the loop needs no tape.
            var taped = forward.SelectMany(assigned).Distinct().Intersect(read).Except(cs.OfType<ForLoop>().Select(l => l.iteratorNode.GetVariableName())).ToList();
            if (taped.Count == 0)
                return false;
            if (loop == null)
                throw new AutoDiffException(function, "Line {0}: the while loop changes `{1}`, which its derivative reads; write it as a for loop.", ((WhileLoop)cs).conditionLineNumber, taped[0]);

            var line = loop.start.LineNumber;
            var atStart = new List<string>();
            // A taped for loop must not sit inside any for or while loop, because its tape and
            // position are set up once before the loop starts.
            for (var outer = loop.parent; outer != null; outer = outer.parent)
                if (outer is ForLoop || outer is WhileLoop)
                    throw new AutoDiffException(function, "Line {0}: the for loop changes `{1}`, which its derivative reads, inside another loop.", line, taped[0]);
            // What the reverse reads of each statement: a condition, or the derivative of a statement it replaces
            var tvs = new TruthValueSystem(new DefaultValidityChecker());
            // For each forward statement, what its reverse counterpart reads. A non-assignment is
            // kept as it is, an assignment to no dependent variable gives null, and an active
            // assignment gives the derivative of its right side against its target, as
            // BackwardDifferentiation builds it.
            var needs = forward.Select(ins => !ins.Expr.symbol.IsAssignmentOperator() ? ins.Expr : !DataFlowAnalysisNode.ForExpression(ins.Expr).outputs.Any(dependentVariables.Contains) ? null :
                autoDiffProvider.RecursiveDiff(ins.Expr.children[1].DeepCopy(), AutoDiffProvider.GetVariableName(ins.Expr.children[0], contextProvider), tvs, infoCallback, contextProvider, diffOptions)).ToList();
            foreach (var name in taped)
            {
                // Indices into forward of the statements that write the name and of the statements
                // whose reverse counterpart reads it.
                var changes = forward.Select((ins, i) => assigned(ins).Contains(name) ? i : -1).Where(i => i >= 0).ToList();
                var reads = needs.Select((e, i) => e != null && CodeBlock.EnumVariableAccesses(e, name).Any() ? i : -1).Where(i => i >= 0).ToList();
                // A name is refused unless it is a real scalar and all its reads lie on one side
                // of its writes. For example, writes at 2 and 4 with a read at 3 are refused,
                // while reads at 0 and 2 with a write at 2 are accepted.
                if (!contextProvider.GetLocalVariableType(name).IsRealScalar() || reads.Any(i => i > changes.First() && i <= changes.Last()) ||
                    reads.Any(i => i <= changes.First()) && reads.Any(i => i > changes.Last()))
                    throw new AutoDiffException(function, "Line {0}: the for loop changes `{1}` between reads that its derivative needs; keep each value in a variable of its own.", line, name);
                // Reads at or before the first write need the value from the start of the
                // iteration; reads after the last write need the value at its end.
                if (reads.Any(i => i <= changes.First()))
                    atStart.Add(name);
            }

            // $pos = 0 and name$tape = zeros(number of iterations) before the loop; name$tape[$pos] = name
            // in each iteration, $pos += 1 at its end; $pos -= 1, name = name$tape[$pos] in the reverse
            var pos = ExpressionTreeNodeUtils.MakeVariableRef(AutoDiffProvider.GetUniqueVariableName("$pos", newProgVariables), QTypeInfo.Int);
            // One position variable serves all tapes of this loop, so every tape advances and
            // rewinds together.
            newProgVariables.Add(pos.GetVariableName());
            contextProvider.AddLocalVariable(pos.GetVariableName(), QTypeInfo.Int);
            // $pos is reset before the loop. The restore block decrements it before reading, so
            // each reverse iteration reads the entry its forward iteration wrote.
            codeBlock.InsertExpressionInstruction(loop.start, line, new PostFixExpressionBuilder().val(pos).constant(0).assign(QTypeInfo.Int));
            var restore = new InstructionBlock();
            restore.AddLast(new Quasar.Compiler.InstructionNodes.Expression(line, new PostFixExpressionBuilder().val(pos).constant(1).op(OperatorTypes.OP_SUB_ASSIGN, QTypeInfo.Int)));
            foreach (var name in taped)
            {
                var type = contextProvider.GetLocalVariableType(name);
                var tape = AutoDiffProvider.GetUniqueVariableName(name + "$tape", newProgVariables);
                newProgVariables.Add(tape);
                contextProvider.AddLocalVariable(tape, QTypeInfo.Vec);
                // Tape length is max(floor((upper - lower) / step) + 1, 0), or max(upper - lower +
                // 1, 0) without a step. Lower 1, upper 10 and step 3 give floor(9 / 3) + 1 = 4
                // entries, for 1, 4, 7 and 10.
                var count = new PostFixExpressionBuilder().val(loop.upperboundNode.DeepCopy()).val(loop.lowerboundNode.DeepCopy()).op(OperatorTypes.OP_SUB, QTypeInfo.Scalar);
                if (loop.stepValue != null)
                    count.val(loop.stepValue.DeepCopy()).op(OperatorTypes.OP_DIVIDE, QTypeInfo.Scalar).function("floor", 1, QTypeInfo.Scalar);
                count.constant(1).op(OperatorTypes.OP_ADD, QTypeInfo.Scalar).constant(0).function("max", 2, QTypeInfo.Scalar);
                codeBlock.InsertExpressionInstruction(loop.start, line, new PostFixExpressionBuilder().variableRef(tape, QTypeInfo.Vec).val(count).function("zeros", 1, QTypeInfo.Vec).assign(QTypeInfo.Vec));
                var store = new PostFixExpressionBuilder().val(ExpressionTreeNodeUtils.MakeArrayIndExpr(tape, QTypeInfo.Scalar, pos.DeepCopy())).variableRef(name, type).assign(type);
                // tape[$pos] = name goes at the start of the body for names read at the start,
                // otherwise before the body's last instruction.
                codeBlock.InsertExpressionInstruction(atStart.Contains(name) ? loop.body : loop.end.Previous, line, store);
                var value = new PostFixExpressionBuilder().val(ExpressionTreeNodeUtils.MakeArrayIndExpr(tape, QTypeInfo.Scalar, pos.DeepCopy()));
                if (AutoDiffProvider.IsIntegerType(type))
                    value.function("int", 1, QTypeInfo.Int);
                // Each restore assigns the stored entry back to the name, after the decrement
                // added at the top of the restore block.
                restore.AddLast(new Quasar.Compiler.InstructionNodes.Expression(line, new PostFixExpressionBuilder().variableRef(name, type).val(value).assign(type)));
            }
            // Inserted before the same node as the end-of-iteration stores but after them, so
            // those stores still use the old position.
            codeBlock.InsertExpressionInstruction(loop.end.Previous, line, new PostFixExpressionBuilder().val(pos).constant(1).op(OperatorTypes.OP_ADD_ASSIGN, QTypeInfo.Int));
            // The restore block becomes the first child of the reverse loop, so it runs before
            // that iteration's derivative statements.
            loop.InsertAt(0, restore);
            return true;
        }

        /// <summary>
        /// Helper for the reverse sweep.
        /// </summary>
        private bool BackwardDifferentiation(
            AutoDiffProvider autoDiffProvider,
            ControlStructure cs,
            Function function,
            ICollection<ExpressionTreeNode> dependentVariables,
            ICollection<ExpressionTreeNode> outputVariables,
            Dictionary<string, ExpressionTreeNode> derivativeMap,
            IDictionary<ExpressionTreeNode, AutoDiffProvider.VariableClassifiers> varClassifiers,
            ReductionInfoCallback infoCallback,
            CodeBlock codeBlock,
            IContextProvider contextProvider)
        {
            // Called once for each control structure, parents first; each call gets its own truth
            // value system.
            TruthValueSystem tvs = new TruthValueSystem(new DefaultValidityChecker());

            bool isMulRightMultiMode = backwardSweepMode == BackwardSweepModes.ScalarDerivMultiplier ||
                backwardSweepMode == BackwardSweepModes.VectorDerivSingleMultiplier || backwardSweepMode == BackwardSweepModes.VectorDerivRightSingleMultiplier;
            // At the root structure in the multiplier modes, each output variable's derivative is
            // set to a copy of mulVars[0] at the end of the block, so mulVars needs at least one
            // entry in these modes.
            if (isMulRightMultiMode && cs.parent == null)
            {
                // innermost control structure
                foreach (ExpressionTreeNode var in outputVariables)
                {
                    ExpressionTreeNode deriv;
                    if (derivativeMap.TryGetValue(var.GetVariableName(), out deriv))
                    {
                        PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                        builder.val(deriv);
                        builder.val(mulVars[0]);
                        builder.function("copy", 1, mulVars[0].TypeInfo);
                        builder.assign(deriv.TypeInfo);
                        codeBlock.AppendExpressionInstruction(this.function.LineNumber, builder);
                    }
                }
            }

            // Blocks are copied to an array and next is read before any change, because adjoint
            // statements are inserted before instr and instr is then removed.
            foreach (InstructionBlock block in cs.children.OfType<InstructionBlock>().ToArray())
            {
                InstructionNode next;
                for (InstructionNode instr = block.First; instr != block.End; instr = next)
                {
                    next = instr.Next;
                    var dataFlow = DataFlowAnalysisNode.ForExpression(instr.Expr);
                    // Only assignments that write a dependent variable are replaced; every other
                    // statement stays where it is.
                    if (dataFlow != null && instr.Expr.symbol.IsAssignmentOperator() &&
                        dataFlow.outputs.Any(dependentVariables.Contains))
                    {
                        OperatorTypes @operator = (OperatorTypes)instr.Expr.symbol.value;
                        ExpressionTreeNode refersTo = instr.Expr.children[0].DeepCopy();
                        ExpressionTreeNode expr = instr.Expr.children[1].DeepCopy();
                        // The next statement of the forward code (the next block's first at the end of a block)
                        var following = next != block.End ? next : (cs.children.SkipWhile(c => c != block).Skip(1).FirstOrDefault() as InstructionBlock)?.First;

                        // Without multipliers the body runs once with mulVar null. With
                        // multipliers it runs once for each, last one first, and each pass inserts
                        // its statements before instr.
                        foreach (ExpressionTreeNode mulVar in mulVars.Length == 0 ? ((ExpressionTreeNode)null).ToEnumerable() : mulVars.Reverse())
                        {
                            switch (@operator)
                            {
                                case OperatorTypes.OP_ADD_ASSIGN: case OperatorTypes.OP_SUB_ASSIGN: case OperatorTypes.OP_ASSIGN:
                                    PostFixExpressionBuilder postfix = new PostFixExpressionBuilder();
                                    ExpressionTreeNode destVar = AutoDiffProvider.GetVariableName(refersTo, contextProvider);
                                    // The adjoint target depends on the case. An output variable
                                    // or second-level indexer takes the multiplier, or the
                                    // output's derivative in the multiplier modes. An indexed
                                    // output reference keeps its indices with the name swapped.
                                    // Any other target has each name replaced by its derivative
                                    // variable.
                                    if (mulVars.Length > 0 && (refersTo.symbol.type == SymbolTypes.Variable || refersTo.symbol.type == SymbolTypes.Array2ndLevelIndexer) && outputVariables.Contains(AutoDiffProvider.GetVariableName(refersTo)))
                                    {
                                        postfix.val(isMulRightMultiMode ? derivativeMap[refersTo.GetVariableName()] : mulVar);
                                    } else if (mulVars.Length > 0 && refersTo.symbol.type == SymbolTypes.Function && outputVariables.Contains(destVar))
                                    {
                                        var varMap = new Dictionary<string, ExpressionTreeNode> { { refersTo.GetVariableName(), isMulRightMultiMode ? derivativeMap[destVar.GetVariableName()] : mulVar } };
                                        postfix.val(AutoDiffProvider.Substitute(refersTo, varMap));
                                    }
                                    else
                                    {
                                        postfix.val(AutoDiffProvider.Substitute(refersTo, derivativeMap));
                                    }
                                    // The right side is differentiated against the target through
                                    // the callback installed in Transform; AdjointExpression then
                                    // turns the resulting statement into adjoint statements.
                                    ExpressionTreeNode tempDerivTest = autoDiffProvider.RecursiveDiff(expr, destVar, tvs, infoCallback, contextProvider, diffOptions);

                                    postfix.val(tempDerivTest);
                                    // -= keeps its sign. A plain copy from a variable, y = x,
                                    // stays an assignment when the next statement overwrites x
                                    // (x's adjoint was passed on; a later read of x adds to it).
                                    // Everything else adds the target's adjoint times the local
                                    // derivative (+=).
                                    postfix.op(@operator == OperatorTypes.OP_SUB_ASSIGN ? OperatorTypes.OP_SUB_ASSIGN : (@operator == OperatorTypes.OP_ASSIGN && expr.IsVariableRef() && following?.Expr != null &&
                                        following.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && following.Expr.children[0].IsVariableRef() && following.Expr.children[0].GetVariableName() == expr.GetVariableName()) ? OperatorTypes.OP_ASSIGN : OperatorTypes.OP_ADD_ASSIGN, refersTo.TypeInfo);

                                    // A failed derivative stops the transform; the message shows
                                    // the expression, the target and the partial result.
                                    if (!AutoDiffProvider.IsDerivationSuccessful(tempDerivTest))
                                        throw new AutoDiffException(function, "Could not determine the derivative of `{0}` with respect to `{1}`. The result I get is `{2}`.",
                                            expr.ToString(false, false, true), destVar.ToString(false, false, true), tempDerivTest.ToString(false, false, true));
                                    ExpressionTreeNode result = postfix;
                                    try
                                    {
                                        // AdjointExpression may split the statement into several,
                                        // inserted in order before instr. When it returns none,
                                        // the statement built here is inserted as it is.
                                        List<ExpressionTreeNode> adjointExprs = autoDiffProvider.AdjointExpression(result, varClassifiers, infoCallback, tvs, contextProvider, false);
                                        if (adjointExprs.Count > 0)
                                        {
                                            foreach (ExpressionTreeNode adjointExpr in adjointExprs)
                                                block.InsertExpressionInstruction(instr, instr.LineNumber, adjointExpr);
                                            // insert barriers
                                            if (adjointExprs.Count > 1)
                                            {
                                                // In a kernel function, several adjoint statements
                                                // of which at least one writes an indexer are
                                                // followed by a single grid barrier, inserted after
                                                // them and before instr.
                                                if (adjointExprs.Count(adjoint => adjoint.children[0].IsArrayIndexer()) > 0 && function.descriptor.functionType == FunctionTypes.KernelFunction)
                                                    block.InsertInstruction(instr, InstructionNodes.CreateGridBarrier());
                                            }
                                        } else
                                            block.InsertExpressionInstruction(instr, instr.LineNumber, postfix);
                                    } catch (AutoDiffException e)
                                    {
                                        // The message is extended with a hint about the code
                                        // attribute that converts matrix operations to loops.
                                        throw new AutoDiffException(e.Message + "\nThis is usually the result of some operations that cannot be expanded by the adjoint calculation routine. \n To fix this issue, the code attribute `{!ad_support convert_matrix_ops_to_loops=true}` may need to be added.");
                                    }
                                    break;

                                default:
                                    // Any assignment operator other than =, += and -= stops the
                                    // transform.
                                    throw new AutoDiffException(function, "Unsupported assignment operator on line {0}", instr.LineNumber);
                            }
                        }
                        // In a loop, a variable that is overwritten (and not read by its new value)
                        // passes its adjoint on and starts again from zero, as the next iteration adds
                        // to it again.
                        ExpressionTreeNode overwritten;
                        string target;
                        bool inLoop = false;
                        // Every enclosing structure is checked, not only the nearest one.
                        for (var outer = cs; outer != null; outer = outer.parent)
                            inLoop |= outer is ForLoop || outer is WhileLoop;
                        // Only a plain assignment inside a loop whose right side does not read its
                        // own target, and whose target has a derivative variable, gets a reset.
                        // The reset goes before instr, which places it after the adjoint
                        // statements inserted above.
                        if (inLoop && @operator == OperatorTypes.OP_ASSIGN && instr.Expr.children[0].IsVariableRef(out target) &&
                            !CodeBlock.EnumVariableAccesses(instr.Expr.children[1], target).Any() && derivativeMap.TryGetValue(target, out overwritten))
                        {
                            var zero = new PostFixExpressionBuilder();
                            zero.val(overwritten.DeepCopy());
                            // The zero matches the derivative's type: a complex zero, a real zero,
                            // or a seed matrix built with 0.0 from the primal variable.
                            if (overwritten.TypeInfo.IsComplexScalar())
                                zero.constant(new Complex());
                            else if (overwritten.TypeInfo.IsScalar())
                                zero.constant(0.0);
                            else
                                AutoDiffProvider.ConstructSeedMatrix(zero, ExpressionTreeNodeUtils.MakeVariableRef(target, overwritten.TypeInfo), 0.0);
                            zero.assign(overwritten.TypeInfo);
                            block.InsertExpressionInstruction(instr, instr.LineNumber, zero);
                        }
                        // The forward statement is removed; only its adjoint statements remain in
                        // the reverse block.
                        block.Remove(instr);
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Chooses between the two chain rule paths of the operator branch. One active operand
        /// returns false. Otherwise each $diff and $diffmul pattern of the function is matched
        /// against the optimizer's reductions, and a match whose search expression starts with this
        /// function at the same arity returns false; no such match returns true.
        /// </summary>
        private bool CanCalculateGradient(ExpressionTreeNode expr, ExpressionTreeNode[] activeArgs, IContextProvider contextProvider)
        {
            if (activeArgs.Length == 1)
                return false;
            var funcName = expr.GetFunctionName();
            var numArgs = expr.children.Length;

            List<MatchResult> validMatches = new List<MatchResult>(), previousMatches = new List<MatchResult>();
            foreach (var searchExpr in EnumerateDiffSearchExpr(funcName, numArgs)) {
                contextProvider.Compiler.ExpressionOptimizer.FindMatches(searchExpr, validMatches, previousMatches, true, false, 
                    ExpressionOptimizer.ComparisonFlags.None, contextProvider);
                if (validMatches.Any(match => match.reduction.searchExpression.children[0].IsFunction(funcName, numArgs)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when any variable or indexer access in expr that is not an argument of a dimensions
        /// function is var itself, is mapped to an array containing var, or appears in var's own
        /// array. All comparisons use the dictionary's typeless comparer.
        /// </summary>
        private bool ContainsActiveVariables(ExpressionTreeNode expr, Dictionary<ExpressionTreeNode, ExpressionTreeNode[]> dependentVarDerivs, ExpressionTreeNode derivVarName)
        {
            ExpressionTreeNode[] depDeriv;
            ExpressionTreeNode[] alternateDeriv;
            dependentVarDerivs.TryGetValue(AutoDiffProvider.GetVariableName(derivVarName), out alternateDeriv);
            var comparer = dependentVarDerivs.Comparer;
            return CodeBlock.EnumVariableAccesses(expr).Any(access => (access.IsVariableRef() || access.IsArrayIndexer()) && ((dependentVarDerivs.TryGetValue(AutoDiffProvider.GetVariableName(access), out depDeriv) && depDeriv.Contains(derivVarName, comparer)) || comparer.Equals(AutoDiffProvider.GetVariableName(access), derivVarName) || (alternateDeriv != null && alternateDeriv.Contains(AutoDiffProvider.GetVariableName(access), comparer))) && !ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(access));
        }

        /// <summary>
        /// Yields 2 × numArgs patterns over placeholders a0 to a(n-1): first $diff(f(a0, …), ai)
        /// for each i, then $diffmul(f(a0, …), ai, $dx). For example, f with two arguments gives
        /// $diff(f(a0, a1), a0), $diff(f(a0, a1), a1), then the two $diffmul forms. Generation is
        /// lazy, so it stops once the caller returns on a match.
        /// </summary>
        private IEnumerable<ExpressionTreeNode> EnumerateDiffSearchExpr(string funcName, int numArgs)
        {
            var argNames = Enumerable.Range(0, numArgs).ToArray().Map(index => "a" + index);
            for (int i = 0; i < numArgs; i++)
            {
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                for (int j = 0; j < numArgs; j++)
                    builder.variableRef(argNames[j]);
                builder.function(funcName, numArgs);
                builder.variableRef(argNames[i]);
                builder.function("$diff", 2);
                yield return builder;
            }
            for (int i = 0; i < numArgs; i++)
            {
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                for (int j = 0; j < numArgs; j++)
                    builder.variableRef(argNames[j]);
                builder.function(funcName, numArgs);
                builder.variableRef(argNames[i]);
                builder.variableRef("$dx");
                builder.function("$diffmul", 3);
                yield return builder;
            }
        }
    }
}
