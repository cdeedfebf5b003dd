/*
 * Rewrites nests of counted for loops into perfect, rectangular-domain nests guarded by
 * conditionals. TransformHelper picks the loops that share the first enumerated loop's parent,
 * recognizes each as a multidimensional nest, and passes every eligible one to TransformForLoop,
 * in test-only mode for CanBeApplied and for real in Transform. TransformForLoop first moves
 * instructions around a single constant-bounded inner loop into guarded conditionals inside that
 * loop. Then, when inner bounds depend on outer iterators and all steps are constant, it replaces
 * each dependent bound by its extreme over the outer domain and rebuilds the nest with an If that
 * restores the original domain. Both stages edit the code block in place, and basic blocks are
 * reassigned afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Loop perfection", "LPPERF")]
    public class LoopPerfection : ICodeBlockTransform
    {
        public LoopPerfection()
        {
        }

        #region ICodeBlockTransform Members

        /// <summary>
        /// The returned flag requests control-flow information, which the loop tree walked through
        /// EnumForLoops and ParentLoop relies on.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.RequiresControlFlow;
            }
        }

        /// <summary>
        /// Shared by CanBeApplied and Transform; testOnly makes TransformForLoop report whether it
        /// would change a nest without editing anything. Returns true if at least one nest was, or
        /// could be, changed.
        /// </summary>
        private bool TransformHelper(CodeBlock cb, IContextProvider contextProvider, bool testOnly)
        {
            // The lambda below captures these two locals: the first loop seen fixes containingLoop
            // as its parent, and only loops with that same parent pass. When the first loop is
            // top-level its parent is null, so every other top-level loop matches.
            ForLoop containingLoop = null;
            bool isFirstLoop = true;
            var multiDimForLoopParts = cb.EnumForLoops()
                                         .Where(loop =>
                                         {
                                             if (containingLoop == null && isFirstLoop)
                                             {
                                                 containingLoop = loop.ParentLoop;
                                                 isFirstLoop = false;
                                                 return true;
                                             }
                                             return loop.ParentLoop == containingLoop;
                                         })
                                         .Select(loop => AffineLoopTransformation.RecognizeForMultidimLoop(loop.first));

            // Aggregate uses the non-short-circuiting |, so every eligible nest is handled even
            // after one returns true; the lazy Where above fills its captured state during this
            // single enumeration.
            return multiDimForLoopParts.Where(AffineLoopTransformation.IsLoopEligable)
                                       .Aggregate(false, (current, multiDimForLoop) => current | TransformForLoop(cb, multiDimForLoop, contextProvider, testOnly));
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            // Valid when any sibling nest passes a dry run, Unsatisfiable otherwise.
            return TransformHelper(cb, contextProvider, true) ? Validity.Valid : Validity.Unsatisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            return TransformHelper(cb, contextProvider, false);
        }

        private bool TransformForLoop(CodeBlock cb, AffineLoopTransformation.MultiDimForLoop multiDimForLoop, IContextProvider contextProvider, bool testOnly)
        {
            // The innermost level of the recognized nest; a further nested loop is searched for in
            // its body.
            ForLoop loop = multiDimForLoop.elem.Last();
            
            bool transformationApplied = false;

            #region Handle any non-perfect parts before or after an inner loop

            // An empty body has nothing to perfect, so neither stage runs.
            if (multiDimForLoop.Body.IsEmpty) return false;

            try
            {
                // Restricts the block's working range to the nest body while the inner loop is
                // examined; the finally clause pops it on every exit, including the early
                // test-only return.
                cb.PushRange(multiDimForLoop.Body);

                // The candidate is a for loop directly under the first child of the innermost
                // level; null skips the first stage.
                ForLoop innerMostLoop = loop.Children.First().Children.OfType<ForLoop>().SingleOrDefaultNoException();
                if (innerMostLoop != null && HasConstantLoopBounds(innerMostLoop))
                {
                    // A dry run stops here, since an inner loop with constant bounds is enough to
                    // report that something can be done.
                    if (testOnly) return true;
                    #region Precondition and Postcondition for rectangular domain loops

                    // The loop parts
                    AffineLoopTransformation.MultiDimForLoop thenDimFwdLoop = AffineLoopTransformation.RecognizeForMultidimLoop(innerMostLoop.first);
                    ForLoop thenLoop = thenDimFwdLoop.elem.Last();
                    // Instructions of inner loop subsumed by the conditionals
                    InstructionRange innerLoopInstructionRangePre = new InstructionRange(loop.Body.first, innerMostLoop.first.Previous);                
                    InstructionRange innerLoopInstructionRangePost = new InstructionRange(innerMostLoop.last.Next, loop.Body.last);
                    // Pre spans the innermost level's body from its start to the instruction
                    // before the inner loop, Post from the instruction after it to the body's end;
                    // detaching both leaves the inner loop alone in that body, and they are
                    // re-inserted under the conditionals below.
                    cb.RemoveRange(innerLoopInstructionRangePre);
                    cb.RemoveRange(innerLoopInstructionRangePost);
                    PostFixExpressionBuilder conditionExpr = new PostFixExpressionBuilder();
                    int elemCount = 0;
                    // This builds the condition in postfix. The first level pushes a single
                    // comparison, and each later level adds another comparison and ANDs it with
                    // the one before. For two levels the result is "i lbI == j lbJ == &&", true
                    // only on the first inner iteration.
                    foreach (ForLoop subloop in thenDimFwdLoop.elem)
                    {
                        conditionExpr.val(subloop.iteratorNode);
                        conditionExpr.val(subloop.lowerboundNode);
                        conditionExpr.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                        if (elemCount != 0)
                            conditionExpr.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
                        elemCount++;
                    }
                    // The Pre instructions go to the head of the innermost inner body, so they run
                    // only on the iteration where every inner level is at its lower bound.
                    If ifThen = new If(conditionExpr, innerLoopInstructionRangePre.First.LineNumber);
                    ifThen.Append(innerLoopInstructionRangePre);
                    thenLoop.InsertBefore(thenLoop.Body.first, ifThen);
                    conditionExpr = new PostFixExpressionBuilder();
                    elemCount = 0;
                    foreach (ForLoop subloop in thenDimFwdLoop.elem)
                    {
                        conditionExpr.val(subloop.iteratorNode);
                        conditionExpr.val(subloop.upperboundNode);
                        // Same shape with ">=" against each upper bound, so Post fires on the
                        // iteration where every level has reached its upper bound; for i from 0 to
                        // 9 and j from 0 to 4 that is i=9, j=4.
                        conditionExpr.op(OperatorTypes.OP_GREATEROREQ, QTypeInfo.Int);
                        if (elemCount != 0)
                            conditionExpr.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
                        elemCount++;
                        
                    }
                    If ifElse = new If(conditionExpr, innerLoopInstructionRangePre.First.LineNumber);
                    ifElse.Append(innerLoopInstructionRangePost);
                    // Appended at the end of the innermost inner body, so Post runs after that
                    // iteration's own work.
                    thenLoop.Append(ifElse);

                    #endregion
                    // Recorded now because the nest-level stage below may still return early
                    // without changing anything.
                    transformationApplied = true;
                }
            }
            finally
            {
                cb.PopRange();
            }

            #endregion Handle any non-perfect parts before or after an inner loop

            // Get array of iterators off loop variables
            var outerIterators = Quasar.Computations.CoreUtils.Map(multiDimForLoop.elem, forLoop => forLoop.iteratorNode);

            // Step of each loop (it's a multidimensional loop, so they should be all ConstantIntScalar)
            int?[] steps = Quasar.Computations.CoreUtils.Map(multiDimForLoop.elem, forLoop => forLoop.stepValue == null ? (int?)1 : (forLoop.stepValue.IsConstantInt(out int val) ? val : default(int?)));

            // Some checks to avoid useless computations.
            if (!steps.All(step => step.HasValue))
                return transformationApplied; // if any step is not a constant we cannot do anything.
            // A missing step counts as 1 and a non-constant step is null, which ends the transform
            // above. Without an outer iterator in some inner bound the domain is already
            // rectangular and nothing needs widening.
            if (!HasIteratorDependencies(multiDimForLoop, outerIterators))
                return transformationApplied; // If there is no forward dependencies, we cannot change anything.


            // Get all polynomials of this kernel : upper and lower bounds of each level of the domain.
            var polysUpper = multiDimForLoop.elem.Skip(1).Select(forLoop => SymMath.GetPolynomialCoefficients(forLoop.upperboundNode, outerIterators)).ToArray();
            // polysUpper[k] and polysLower[k] describe level k+1, since level 0 has no outer
            // iterators; each holds one coefficient per outer iterator, matching factors and an
            // offset.
            var polysLower = multiDimForLoop.elem.Skip(1).Select(forLoop => SymMath.GetPolynomialCoefficients(forLoop.lowerboundNode, outerIterators)).ToArray();

            // We tranform to a hash set for performance
            HashSet<ExpressionTreeNode> outerIteratorsHashSet = new HashSet<ExpressionTreeNode>(outerIterators, default(TypelessExpressionTreeNodeEqualityComparer));

            // Here we test if the code properly support a modification.
            // Specifically, the code has to be affine, with constant non-zero coefficient,
            // or at least one outer iterator should appear in an offset of the domain's bounds polynomials.
            bool hasChange = false;
            // Stays null unless the polynomial test passes; a non-null value becomes the guard
            // around the rebuilt body.
            ExpressionTreeNode condPreC = null;

            // A nest qualifies when all coefficients are constant with at least one non-zero, or
            // when some offset mentions an outer iterator; dependencies found only in offsets are
            // handled by the term loop below.
            if ((polysLower.Concat(polysUpper).All(p => p.coeff.All(ExpressionTreeNodeExt.IsConstantScalar))
                && polysLower.Concat(polysUpper).Any(p => p.coeff.Any(c => c.IsConstantScalar(out double val) && val != 0)))
                || polysLower.Concat(polysUpper).Any(p => ContainsIterator(p.offset, outerIteratorsHashSet)))
            {
                PostFixExpressionBuilder condPre = new PostFixExpressionBuilder();
                foreach (var preC in polysUpper.Concat(polysLower))
                {
                    // +1 for an upper bound, -1 for a lower one; levelPre maps the array index
                    // back to the nest level, so polysUpper[0] gives level 1.
                    int isInUpper = polysUpper.Contains(preC) ? 1 : -1;
                    int levelPre = 1 + Array.IndexOf(isInUpper == 1 ? polysUpper : polysLower, preC);
                    bool hasSubChange = false;
                    for (int elem = 0; elem < preC.coeff.Length; elem++)
                    {
                        if (preC.coeff[elem].GetConstantValue() != 0)
                        {
                            int secondLevelSign = preC.coeff[elem].GetConstantValue() > 0 ? 1 : -1;
                            // Combines bound side, coefficient sign and the outer level's step
                            // direction to pick the extreme that widens the domain. For i in 0..N
                            // step 1 and j in 0..i, the upper coefficient of i is +1, so the sign
                            // is +1 and factor i becomes N, giving j in 0..N; a lower bound j >= i
                            // gives -1 and the factor becomes i's lower bound 0.
                            int totalAccSign = isInUpper * secondLevelSign * (steps[elem] > 0 ? 1 : -1);
                            // Writes into the polynomial itself, which later becomes this level's
                            // new bound.
                            preC.factors[elem] = (totalAccSign >= 0 ? multiDimForLoop.elem[elem].upperboundNode : multiDimForLoop.elem[elem].lowerboundNode);
                            hasSubChange = true;
                        }
                    }
                    // While computing the conditional expression we also change the limits to the outer loops if necessary.
                    foreach (SymMath.Term term in SymMath.ExtractTerms(preC.offset, false).Where(v => ContainsIterator(v.node, outerIteratorsHashSet)))
                    {
                        // For offset terms that use an outer iterator, the term's own sign joins
                        // the bound side to choose the direction.
                        int totalAccSign = isInUpper * term.sign;
                        // An indexed array access is replaced in place by max or min over the
                        // whole array variable, removing the iterator while covering any value it
                        // could select; the variable's type comes from the context provider.
                        if (term.node.IsArrayIndexer( out string varName))
                        {                       
                            PostFixExpressionBuilder exprBuilder = new PostFixExpressionBuilder();
                            QTypeInfo varType = contextProvider.GetLocalVariableType(varName);
                            exprBuilder.variableRef(varName, varType);
                            exprBuilder.function(totalAccSign <= 0 ? "min" : "max", 1, term.node.TypeInfo);

                            term.node.CopyFrom(exprBuilder);
                            hasSubChange = true;
                        }
                        else if (term.node.IsMemberReference(out string memberName))
                        {
                            // Member accesses get the same treatment, applying min or max to the
                            // member reference on the same object.
                            PostFixExpressionBuilder exprBuilder = new PostFixExpressionBuilder();
                            exprBuilder.val(term.node.children[0]);
                            exprBuilder.memberRef(memberName);
                            exprBuilder.function(totalAccSign <= 0 ? "min" : "max", 1, term.node.TypeInfo);

                            term.node.CopyFrom(exprBuilder);
                            hasSubChange = true;
                        }
                    }
                    // A bound counts as changed if any factor or offset term was replaced.
                    hasChange |= hasSubChange;

                    if (hasSubChange)
                    {
                        // Guards this level's original domain by comparing its iterator with the
                        // original bound, using the level's own step direction.
                        int totalLevelSign = isInUpper * (steps[levelPre] > 0 ? 1 : -1);
                        // The first comparison starts the expression; each later one is ANDed with
                        // the running result.
                        bool atStart = condPre.Length == 0;
                        condPre.val(multiDimForLoop.elem[levelPre].iteratorNode);
                        condPre.val(isInUpper!=1 ? multiDimForLoop.elem[levelPre].lowerboundNode : multiDimForLoop.elem[levelPre].upperboundNode);
                        // A "<=" test is used for an upper bound with a positive step, and a ">="
                        // test when either sign flips; both bounds are inclusive.
                        condPre.op(totalLevelSign <= 0 ? OperatorTypes.OP_GREATEROREQ : OperatorTypes.OP_LESSOREQ, QTypeInfo.Int);
                        if(!atStart)
                            condPre.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
                    }
                }
                // Stored even when nothing was appended; it is used only when hasChange is true,
                // which means at least one comparison is present.
                condPreC = condPre;
            }

            // A dry run ends here with true; otherwise the nest is rebuilt.
            if (hasChange)
            {
                // If this instance is only to test preconditions of the transformation, do not continue, simply return true
                if (testOnly)
                    return true;

                // Otherwise, reshape the loop according to the new relationship between the levels.

                InstructionNode firstInstruction = multiDimForLoop.elem.First().first;
                // A comment metadata instruction is placed before the nest's first instruction to
                // mark the rewrite.
                cb.PrependInstruction(
                    ref firstInstruction,
                    new InstructionNodes.CommentMetadata(multiDimForLoop.elem[0].first.LineNumber,
                        "Loop perfection transformation: changed loop domain"));

                // Build new dimensions of the loops. It is in inverted order : we start at the innermost level.
                int levelsCount = multiDimForLoop.elem.Length;
                ForLoop[] newForLoops = new ForLoop[levelsCount];

                // Built from the innermost level outwards so each outer loop can wrap the inner
                // one already built; level 0 keeps its original bounds, others take the widened
                // polynomials.
                for (int currentLevelIter = levelsCount - 1; currentLevelIter >= 0; currentLevelIter--)
                {
                    ForLoop newLoopAtLevel = new ForLoop(
                        multiDimForLoop.elem[currentLevelIter].iteratorNode,
                        currentLevelIter != 0 ? (ExpressionTreeNode)polysLower[currentLevelIter - 1] : multiDimForLoop.elem[0].lowerboundNode,
                        currentLevelIter != 0 ? (ExpressionTreeNode)polysUpper[currentLevelIter - 1] : multiDimForLoop.elem[0].upperboundNode,
                        multiDimForLoop.elem[currentLevelIter].stepValue,
                        currentLevelIter,
                        multiDimForLoop.elem[currentLevelIter].first.LineNumber);
                    
                    if (currentLevelIter == levelsCount - 1)
                    {
                        // The innermost level receives a copy of the old body without its last
                        // instruction, wrapped in the guard when one was built, so iterations
                        // outside the original domain do nothing.
                        InstructionRange iRange = multiDimForLoop.Body.List.CopyRange(multiDimForLoop.Body).All.WithoutLast;
                        if (condPreC == null)
                        {
                            newLoopAtLevel.Append(iRange);
                        }
                        else
                        {
                            If ifPerfect = new If(condPreC, newLoopAtLevel.first.LineNumber);
                            ifPerfect.Append(iRange);
                            newLoopAtLevel.Append(ifPerfect);
                        }
                        
                    }
                    else
                        newLoopAtLevel.Append(newForLoops[currentLevelIter+1]);

                    // Each new loop's auxiliary variable is registered as a local in the context
                    // provider with its type.
                    contextProvider.AddLocalVariable(newLoopAtLevel.auxVarName.GetVariableName(), newLoopAtLevel.auxVarName.TypeInfo);
                    newForLoops[currentLevelIter] = newLoopAtLevel;
                }

                // Replace old loops by new tree.
                InstructionNode last = multiDimForLoop.Content.End;

                // last is taken before removal so the new tree is inserted where the old nest
                // stood.
                cb.RemoveRange(multiDimForLoop.Content);
                cb.InsertBefore(last, newForLoops[0].first.List);

                // Also, update potential loop marker on "for".
                Compiler.LoopMarker loopMarker;
                // A loop marker found on the old nest's first instruction is carried to the
                // instruction before the new outer loop, keeping its type and code attribute.
                if (contextProvider.Compiler.GetLoopMarkerForInstruction(multiDimForLoop.Content.First, out loopMarker))
                {
                    contextProvider.Compiler.AnnotateLoopMarker(newForLoops[0].first.Previous, loopMarker.Type, loopMarker.CodeAttribute);
                }

                // The nest descriptor is rebuilt from the new loops because the old Content range
                // is gone; basic blocks are then reassigned over just the new range.
                multiDimForLoop = new AffineLoopTransformation.MultiDimForLoop(newForLoops);

                // Recompute basic blocks.
                cb.PushRange(multiDimForLoop.Content); // Need to push the range that has been reassigned.
                cb.ReassignBasicBlocks(contextProvider.Compiler);
                cb.PopRange();

                transformationApplied = true;
            }
            
            // Return if we applay the transformation or not.
            return transformationApplied;
        }

        /// <summary>
        /// True when some level from 1 upward has a bound using an iterator of an earlier level,
        /// such as j in i..N under i; a one-level nest gives an empty range and so false.
        /// </summary>
        public static bool HasIteratorDependencies(AffineLoopTransformation.MultiDimForLoop multiDimForLoop, ExpressionTreeNode[] outerIterators)
        {
            return Enumerable.Range(1, outerIterators.Length - 1).Any(index => outerIterators.Take(index)
                                            .Any(it => multiDimForLoop.elem[index].lowerboundNode.Contains(it)
                                                    || multiDimForLoop.elem[index].upperboundNode.Contains(it)));
        }

        private static bool ContainsIterator(ExpressionTreeNode offset, HashSet<ExpressionTreeNode> outerIterators)
        {
            // Matches each variable access in the expression against the outer iterators through
            // the set's comparer supplied by the caller.
            return CodeBlock.EnumVariableAccesses(offset).Any(var => outerIterators.Contains(var));
        }

        private static bool HasConstantLoopBounds(ForLoop loop)
        {
            // Both bounds must be constant and the step either absent or constant; this gates the
            // first stage.
            return (loop.lowerboundNode.IsConstantBound() && loop.upperboundNode.IsConstantBound() && (loop.stepValue == null || loop.stepValue.IsConstantBound()));
        }
        #endregion ICodeBlockTransform Members
    }
}
