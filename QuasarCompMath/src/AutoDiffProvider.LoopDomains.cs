/*
 * Reverses the iteration order of perfectly nested for-loop chains when a loop in the chain is
 * taped, or when an array whose merged read/write domain has one plain index per loop iterator is
 * assigned with a right-hand indexer that lacks that pattern. ReverseLoopDomains drives this: it
 * collects the chain, merges the innermost body's data flow through GetDataFlow, pairs and unions
 * same-named input and output array indexers with CalculateDomainUnion and UnionDomains, and tests
 * them with DependsOnAllIterators. The other members strip or keep code attributes, keep a stack
 * of diff providers, map backward-sweep modes to Jacobian modes, bracket transform logging, and
 * rewrite matched differentiation nodes in place through Yield.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.CompMath.CodeBlockTransforms;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Interactivity;
using ForLoop = Quasar.CompMath.ControlFlow_v1.ForLoop;
using ControlStructure = Quasar.CompMath.ControlFlow_v1.ControlStructure;
using ControlStructureTypes = Quasar.CompMath.ControlFlow_v1.ControlStructureTypes;
using InstructionBlock = Quasar.CompMath.ControlFlow_v1.InstructionBlock;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        /// <summary>
        /// Rewrites the bounds and steps of each qualifying loop chain under cs in place; the
        /// result is always true.
        /// </summary>
        internal bool ReverseLoopDomains(ControlStructure cs, IContextProvider contextProvider, ICollection<ForLoop> tapedLoops)
        {
            foreach (var loop in cs.children.OfType<ForLoop>().ToArray())
            {
                // An only child of a for-loop is handled as part of its outermost loop's chain, so
                // it is not processed again here.
                if (loop.parent is ForLoop && loop.parent.children.Count == 1)
                    continue; //we'll encounter it when we hit the outermost loop

                var forLoops = new List<ForLoop> { loop };

                // Follows single-child for-loop nesting downward: for i { for j { body } } gives
                // the list [i-loop, j-loop]; a loop with two children ends the chain.
                for (ForLoop l = loop; l != null && l.children.Count == 1 && l.children[0].Type == ControlStructureTypes.ForLoop; l = (ForLoop)l.children[0])
                    forLoops.Add((ForLoop)l.children[0]);

                var body = forLoops.Last().Body;
                var outerIterators = forLoops.Select(p => p.iteratorNode);

                DataFlowAnalysisNode df = GetDataFlow(body);
                // No enclosing loops are passed, so the domains come back in terms of the body's
                // own index expressions, which still contain the chain's iterators.
                var inputDomains = df.GetInputDomains(System.Linq.Enumerable.Empty<Quasar.Compiler.CodeFactory.ControlFlow.ForLoop>(), contextProvider);
                var outputDomains = df.GetOutputDomains(System.Linq.Enumerable.Empty<Quasar.Compiler.CodeFactory.ControlFlow.ForLoop>(), contextProvider);

                var domainUnion = CalculateDomainUnion(inputDomains, outputDomains).ToArray();

                bool reversableDomains = true;

                var problematicDomains = domainUnion.Where(d => DependsOnAllIterators(d, outerIterators)).ToArray();
                if (problematicDomains.Length > 0)
                {
                    CodeBlock cb = new CodeBlock(body);
                    // For each problematic array, every assignment to it must have, at the child
                    // just after its index children (position equal to the domain's dimension
                    // count), an indexer that again uses one plain index per iterator; `&`
                    // evaluates all arrays, and an array with no assignments passes.
                    reversableDomains = problematicDomains.Aggregate(true, (p, n) =>
                        p & cb.EnumAssignments().Where(m => m.GetVariableName() == n.GetVariableName()).All(x => DependsOnAllIterators(x.children[n.children.Length], outerIterators)));
                }

                // A taped loop in the chain forces reversal even when the domains would pass.
                if (!reversableDomains || forLoops.Any(tapedLoops.Contains))
                {
                    foreach (var l in forLoops)
                    {
                        var temp = l.upperboundNode;
                        // The iterator is rebuilt as a plain int variable ref carrying the same
                        // name before the bounds are swapped.
                        l.iteratorNode = ExpressionTreeNodeUtils.MakeVariableRef(l.iteratorNode.GetVariableName(), QTypeInfo.Int);

                        // With no step (ascending by one) the bounds swap and the step becomes -1;
                        // an existing step of -1 swaps back with step 1.
                        if (l.stepValue == null)
                        {
                            l.upperboundNode = l.lowerboundNode;
                            l.lowerboundNode = temp;
                            l.stepValue = ExpressionTreeNodeUtils.MakeConstant(-1);
                        }
                        else if(l.stepValue.IsConstantScalarWithValue(-1))
                        {
                            l.upperboundNode = l.lowerboundNode;
                            l.lowerboundNode = temp;
                            l.stepValue = ExpressionTreeNodeUtils.MakeConstant(1);
                        }
                        else
                        {
                            // For another step the new start is upper - mod(upper - lower, step):
                            // lower 0, upper 10, step 3 visits 0,3,6,9, and reversal gives start
                            // 10 - 1 = 9, end 0, step -3, so 9,6,3,0. The expression is built
                            // before upperboundNode is overwritten.
                            var pfe = new PostFixExpressionBuilder();
                            pfe.val(l.upperboundNode);
                            pfe.val(l.upperboundNode);
                            pfe.val(l.lowerboundNode);
                            pfe.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                            pfe.val(l.stepValue);
                            pfe.function("mod", 2, QTypeInfo.Int);
                            pfe.op(OperatorTypes.OP_SUB, QTypeInfo.Int);

                            l.upperboundNode = l.lowerboundNode;
                            l.lowerboundNode = pfe;
                            l.stepValue = ExpressionTreeNodeUtils.Minus(l.stepValue, l.stepValue.TypeInfo);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Merges the data-flow nodes of every instruction in the range into one node.
        /// </summary>
        private DataFlowAnalysisNode GetDataFlow(InstructionRange body)
        {
            return DataFlowAnalyzer.Merge(body.Select(ins => ins.DataFlow));
        }

        /// <summary>
        /// Pairs every input and output entry, keeps pairs where both are indexers of the same
        /// array, and unions only the first pair found for each array name; pairs whose dimension
        /// counts differ give null and are dropped.
        /// </summary>
        private IEnumerable<ExpressionTreeNode> CalculateDomainUnion(HashSet<ExpressionTreeNode> setA, HashSet<ExpressionTreeNode> setB)
        {
            return from m in setA
                   from n in setB
                   select new { m, n } into a
                   where a.n.IsArrayIndexer() && a.m.IsArrayIndexer() && a.m.GetVariableName() == a.n.GetVariableName()
                   group a by a.n.GetVariableName() into g
                   select new { g, union = UnionDomains(g.First().m, g.First().n) } into a
                   where a.union != null
                   select a.union;
        }

        /// <summary>
        /// Unions two indexers dimension by dimension, turning each index expression into a
        /// symbolic sequence, then rebuilds an indexer of m's array with the same dimension count.
        /// </summary>
        private static ExpressionTreeNode UnionDomains(ExpressionTreeNode m, ExpressionTreeNode n)
        {
            var pfe = new PostFixExpressionBuilder();

            if (m.children.Length != n.children.Length)
                return null;

            for (int i = 0; i < m.children.Length; i++)
            {
                var A = SymSequence.FromExpr(m.children[i]);
                var B = SymSequence.FromExpr(n.children[i]);
                pfe.val(SymSequence.Union(A, B));
            }

            pfe.arrayIndexer(m.GetVariableName(), m.children.Length);
            return pfe;
        }

        /// <summary>
        /// True only when each iterator appears in exactly one index dimension and no dimension
        /// holding an iterator contains an add or subtract operator, so a[i][j] passes while
        /// a[i+1][j], a[i][i] or a[i] under two loops fail.
        /// </summary>
        private bool DependsOnAllIterators(ExpressionTreeNode node, IEnumerable<ExpressionTreeNode> outerIterators)
        {
            if (!node.IsArrayIndexer())
                return false;

            var indexerChildren = node.children;
            var iters = outerIterators.ToArray();
            int[] cycles = new int[iters.Length];
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            
            // cycles[i] records the one-based dimension where iterator i was seen; a second
            // sighting in a later dimension rejects the node at once, while one dimension may hold
            // several iterators.
            for(int k = 0; k < indexerChildren.Length; k++)
            {
                for(int i =0; i < iters.Length; i++)
                {
                    if(indexerChildren[k].Contains(iters[i], comparer))
                    {
                        if (cycles[i] > 0)
                            return false;
                        else
                            cycles[i] = k + 1;
                    }
                }
            }

            // An iterator that never appears in any dimension leaves a zero in cycles and fails
            // this check.
            if (cycles.Count(p => p > 0) != iters.Length)
                return false;

            // The nodes enumerated from each iterator-bearing dimension are scanned for an add or
            // subtract operator; a dimension shared by two iterators is scanned twice, which does
            // not change the result.
            if (
                cycles.Select(index => indexerChildren[index - 1])
                      .SelectMany(p => p)
                      .Any(p => p.symbol.IsOperator(OperatorTypes.OP_ADD) || p.symbol.IsOperator(OperatorTypes.OP_SUB)))
                return false;

            return true;
        }

        /// <summary>
        /// An expression with no variable accesses is inactive; otherwise every accessed variable
        /// must be neither a variable ref named in derivVarNames nor a member of
        /// dependentVariables.
        /// </summary>
        internal static bool IsInactiveExpression(ExpressionTreeNode expr,
            HashSet<ExpressionTreeNode> dependentVariables,
                HashSet<string> derivVarNames)
        {
            string name;
            return CodeBlock.EnumVariableAccesses(expr)
                .All(e => (!GetVariableName(e).IsVariableRef(out name) || !derivVarNames.Contains(name)) && !dependentVariables.Contains(GetVariableName(e)));
        }

        internal static bool FilterCodeAttributes(ControlStructure cs)
        {
            foreach (var block in cs.OfType<InstructionBlock>())
            {
                // Next is read before a removal so the walk carries on past a removed instruction
                // up to the block's End.
                for (var ins = block.First; ins != block.End;)
                {
                    var next = ins.Next;
                    if (ins.IsCodeAttribute("kernel_accumulator") 
                     || ins.IsCodeAttribute("kernel_arg") )
                        block.Remove(ins);

                    ins = next;
                }
            }

            // Always reports false after stripping kernel_accumulator and kernel_arg attributes
            // from every instruction block.
            return false;
        }

        /// <summary>
        /// A matrix counts as integer when its element type carries the integer flag.
        /// </summary>
        public static bool IsIntegerType(QTypeInfo typeInfo)
        {
            return (typeInfo.flags & QTypeInfo.Flags.Integer) > 0
                || typeInfo.typeSpec == QValue.Types.QVT_MATRIX && (typeInfo.GetElementType().flags & QTypeInfo.Flags.Integer) > 0;
        }
        
        /// <summary>
        /// Non-expressions and expressions that are not code attributes are kept (false); a sched
        /// attribute is kept, and every other attribute is erased.
        /// </summary>
        internal bool EraseCodeAttributeDuringBackwardDiff(InstructionNode ins)
        {
            string attrName;
            if (!ins.IsExpression() || !ins.Expr.IsCodeAttribute(out attrName))
                return false;

            bool result = true;

            switch (attrName)
            {
                case "sched":
                    result = false;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Setting a non-null value pushes a provider and setting null pops one, so each set must
        /// be paired with a later null set. With an empty stack the getter gives null and a null
        /// set does nothing (the backward sweep clears the provider on every exit path).
        /// </summary>
        internal DiffProviderDelegate DiffProvider
        {
            get
            {
                return diffProviderStack.Count == 0 ? null : diffProviderStack.Peek();
            }
            set
            {
                if (value != null)
                    diffProviderStack.Push(value);
                else if (diffProviderStack.Count > 0)
                    diffProviderStack.Pop();
            }
        }

        /// <summary>
        /// Only the Jacobian and left-right product sweep modes need a transform; other modes
        /// return false with the out value set to jacobian, which callers should ignore.
        /// </summary>
        bool NeedsJacobianTransform(BackwardSweep.BackwardSweepModes bsMode, out JacobianTransform.Modes jacobianTransformMode)
        {
            switch (bsMode)
            {
                case BackwardSweep.BackwardSweepModes.Jacobian:
                    jacobianTransformMode = JacobianTransform.Modes.jacobian;
                    return true;
                case BackwardSweep.BackwardSweepModes.JacobianLeftRightProduct:
                    jacobianTransformMode = JacobianTransform.Modes.diff_lr_mul;
                    return true;
            }

            jacobianTransformMode = JacobianTransform.Modes.jacobian;
            return false;
        }


        /// <summary>
        /// Opens a log pass with an empty description for the default platform target.
        /// </summary>
        static void BeginLog(ITransformLogger logger, string transformName)
        {
            logger.BeginPass(transformName, string.Empty, PlatformTargets.Default);
        }

        /// <summary>
        /// The function's content range is pushed so the logger records the function body, then
        /// popped so the code block's range is left as before.
        /// </summary>
        private static void EndLog(ITransformLogger logger, CodeBlock codeBlock, Function func, bool result)
        {
            codeBlock.PushRange(func.Content);
            logger.EndPass(result, codeBlock);
            codeBlock.PopRange();
        }

        /// <summary>
        /// Copies a non-null result that differs, ignoring types, from the matched node into that
        /// node and returns true; a null or unchanged result only sets the Flagged flag and returns
        /// false.
        /// </summary>
        static bool Yield(MatchResult matchResult, ExpressionTreeNode newValue)
        {
            if (newValue != null)
            {
                var comparer = new TypelessExpressionTreeNodeEqualityComparer();
                if (!comparer.Equals(matchResult.node, newValue))
                {
                    matchResult.node.CopyFrom(newValue);
                    return true;
                }
            }

            matchResult.node.flags |= ExpressionTreeNode.Flags.Flagged;
            return false;
        }

        #region Automatic Differentiation
        bool Diff(MatchResult matchResult)
        {
            // The pattern binds a and x; opt is optional, and its absence passes null to
            // DiffOptions.Parse.
            Quasar.Compiler.Expressions.ExpressionTreeNode result = Diff(DiffFunction.Diff,
                                                     matchResult.assignments["a"],
                                                     matchResult.assignments["x"],
                                                     matchResult.TVS,
                                                     matchResult.infoCallback,
                                                     matchResult.contextProvider,
                                                     DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null)));

            if (result != null)
            {
                Quasar.Compiler.CodeFactory.CodeBlock.PrecalculateConstants(result);
            }

            return Yield(matchResult, result);
        }

        bool DiffEval(MatchResult matchResult)
        {
            // Only a user function gets an _eval form, which returns the value and the derivative;
            // of an expression a, the pair {a, da} is returned.
            var a = matchResult.assignments["a"];
            string funcName;
            // LocateFunction must find the named function, so a call to an unknown name takes the
            // plain Diff path.
            bool userFunction = a.IsFunction(out funcName) && LocateFunction(funcName, matchResult.contextProvider, out _, out _);
            Quasar.Compiler.Expressions.ExpressionTreeNode result = Diff(userFunction ? DiffFunction.DiffEval : DiffFunction.Diff,
                                                     matchResult.assignments["a"],
                                                     matchResult.assignments["x"],
                                                     matchResult.TVS,
                                                     matchResult.infoCallback,
                                                     matchResult.contextProvider,
                                                     DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null)));

            if (result != null)
            {
                Quasar.Compiler.CodeFactory.CodeBlock.PrecalculateConstants(result);
                // a.DeepCopy() gives the cell its own copy of a instead of the matched node
                // itself, which Yield may overwrite.
                if (!userFunction)
                    result = ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.CellVec, a.DeepCopy(), result);
            }

            return Yield(matchResult, result);
        }

        #endregion
    }
}
