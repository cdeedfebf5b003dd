namespace Quasar.Compiler.CodeFactory.Transforms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Quasar.Compiler.CodeFactory.ControlFlow;
    using Quasar.Compiler.CodeFactory.DataFlow;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;
    using static Quasar.Compiler.InstructionNodes;
    using Expression = Quasar.Compiler.InstructionNodes.Expression;
    using Switch = Quasar.Compiler.CodeFactory.ControlFlow.Switch;
    using TypeSystem;

    [CodeBlockTransform("Branch divergence reducer", "BDR")]
    public class BranchDivergenceReducer : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresControlFlow; } }

        /// <summary>
        /// Runs the optimisation in test mode only. With testOnly set, OptimizeIfBlock returns
        /// before PrecalculateCondition or any erase, so the code block is not changed.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            InstructionRange fbRange = cb.Range;
            // The whole function body range is captured before any range is pushed, so the
            // single-assignment checks later look past the if block. The Aggregate stops calling
            // OptimizeIfBlock once one block reports a candidate.
            return cb.EnumIfBlocks().Aggregate(false, (result, @if) => result || OptimizeIfBlock(cb, @if, contextProvider, fbRange, true))
                ? Validity.Valid
                : Validity.Unsatisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool processedAny, processedTotal = false;
            do
            {
                processedAny = false;
                // The if and switch blocks are collected before the visit, because the visit
                // inserts and erases instructions. Only blocks that existed at the start of a pass
                // are optimised.
                HashSet<If> SelectedIfBlocks = new HashSet<If>(cb.EnumIfBlocks());
                HashSet<Switch> SelectedSwitchBlocks = new HashSet<Switch>(cb.EnumSwitchBlocks());
                InstructionRange fbRange = cb.Range;
                // Children are visited first, so nested if blocks are handled before the blocks
                // that enclose them.
                cb.First.ControlStructure.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ChildrenFirst, node =>
                {
                    { // Handle if-constructs
                        If ifBlock = node as If;
                        if (ifBlock != null && SelectedIfBlocks.Contains(ifBlock))
                        {
                            processedAny |= OptimizeIfBlock(cb, ifBlock, contextProvider, fbRange, false);
                        }
                    }
                    return true;
                });
                if (processedAny)
                {
                    processedTotal = true;
                    // Prepended and erased instructions make the control and data flow stale. Both
                    // are rebuilt before the next pass, because CanElevate reads DataFlow and
                    // EnumIfBlocks reads the control structure.
                    ControlFlowAnalyzer.Analyze(cb);
                    DataFlowAnalyzer.Analyze(cb, contextProvider);
                }
            } while (processedAny);
            if (processedTotal)
            {
                // Cleanup runs once at the end, and only if some pass changed the code.
                cb.EliminateNops(false);
            }
            return processedTotal;
        }

        /// <summary>
        /// Pre-calculates the if-predicate
        /// It was found, that moving expressions into a branch causes the code to execute
        /// the then and else branch instead of just either of the both.
        /// With this function we evaluate the predicate expression once with the considered
        /// constants. The then-part can use the variable directly. The else-part should only
        /// work with the negated values
        /// </summary>
        /// <param name="cb">The cb, that contains the if-control-structure</param>
        /// <param name="if">The if construct to evaluate</param>
        /// <param name="contextProvider">The context provider</param>
        /// <param name="conditionName">The name of the variable containing the pre-calculated result of the predicate</param>
        /// <returns>The node, that was inserted into the cb</returns>
        private static InstructionNode PrecalculateCondition(CodeBlock cb, If @if, IContextProvider contextProvider, out string conditionName)
        {
            // insert evaluation of predicate
            ExpressionTreeNode condition = @if.ElementAt(0).Condition;
            // A fresh scalar local holds the predicate. The weighted forms below rely on it being
            // 0 or 1. For example, x += y * cond adds y when cond is 1 and adds 0 when cond is 0.
            conditionName = contextProvider.AddUniqueLocalVariable("$cond", QTypeInfo.Scalar);
            PostFixExpressionBuilder condBuilder = new PostFixExpressionBuilder();
            condBuilder.variableRef(conditionName);
            condBuilder.val(condition);
            condBuilder.op(OperatorTypes.OP_EQUAL, condition.TypeInfo);
            // In postfix order this is $cond, condition, EQ. It is inserted in front of the if, so
            // the predicate is evaluated once per call.
            Expression evaluateCondition = new Expression(@if.first.LineNumber, condBuilder);
            // replace the predicate with a reference to the condition result
            condition.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(conditionName, condition.TypeInfo));
            // The node is returned so callers can use preNode as a flag that the predicate was
            // already computed. Without it, every moved assignment would add another $cond.
            return cb.PrependInstruction(ref @if.first, evaluateCondition);
        }

        /// <summary>
        /// Returns true if anything was moved, or in test mode if anything could be moved.
        /// PushRange and PopRange are balanced by the finally block, even on the early returns.
        /// </summary>
        private bool OptimizeIfBlock(CodeBlock cb, If @if, IContextProvider contextProvider, InstructionRange functionBodyRange, bool testOnly)
        {
            // don't optimize if it has elif-clauses
            if (@if.HasElseIfNodes)
                return false;
            string conditionName = null;
            InstructionNode preNode = null;
            ControlStructureContainer ifBlock = @if.IfBlock.Container;
            bool processed = false;
            try
            {
                // Stay inside the if block
                cb.PushRange(@if.Range);
                // Only expressions whose control structure is the if block itself are taken.
                // Statements inside nested structures stay where they are.
                Func<Expression, bool> cs = node => !node.IsNop() && node.ControlStructure == ifBlock;
                // extract compound assignments
                foreach (Expression expression in ifBlock.Range.OfType<Expression>().Where(cs))
                {
                    ExpressionTreeNode condNode = expression.Expr;
                    // Only += and -= are moved, and only when the right-hand side has no call,
                    // indexing or nested assignment, because the moved form evaluates it even on
                    // the path not taken.
                    if ((condNode.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) || condNode.symbol.IsOperator(OperatorTypes.OP_SUB_ASSIGN)) &&
                        !HasPossibleSideEffects(condNode.children[1]) &&
                        CanElevate(ifBlock.Range, expression)
                    )
                    {
                        if (testOnly)
                            return true;
                        // insert evaluation of predicate (if not done yet)
                        preNode = preNode ?? PrecalculateCondition(cb, @if, contextProvider, out conditionName);
                        // This builds x op= y * cond, placed before the branch and using the
                        // original operator. With cond = 0 the update adds or subtracts 0.
                        PostFixExpressionBuilder constructBuilder = new PostFixExpressionBuilder();
                        constructBuilder.val(condNode.children[0]);
                        constructBuilder.val(condNode.children[1]);
                        constructBuilder.variableRef(conditionName);
                        constructBuilder.mul();
                        constructBuilder.op((OperatorTypes)condNode.symbol.value);
                        cb.PrependExpressionInstruction(ref @if.first, expression.LineNumber, constructBuilder);
                        // The original statement inside the branch is removed so the update is not
                        // applied twice.
                        expression.Erase();
                        processed = true;
                    }
                }
                // only if we have an else block move the expressions in own too
                if (@if.HasElseNode)
                {
                    // extract compound assignments in else
                    ControlStructureContainer elseBlock = @if.ElseBlock.Container;
                    Func<Expression, bool> @do = node => !node.IsNop() && node.ControlStructure == elseBlock;
                    foreach (Expression expression in elseBlock.Range.OfType<Expression>().Where(@do))
                    {
                        ExpressionTreeNode condNode = expression.Expr;
                        if ((condNode.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) || condNode.symbol.IsOperator(OperatorTypes.OP_SUB_ASSIGN)) &&
                            !HasPossibleSideEffects(condNode.children[1]) &&
                            CanElevate(elseBlock.Range, expression)
                        )
                        {
                            if (testOnly)
                                return true;
                            // insert evaluation of predicate (if not done yet)
                            preNode = preNode ?? PrecalculateCondition(cb, @if, contextProvider, out conditionName);

                            // use ((1 - cond) * child1')
                            PostFixExpressionBuilder constructBuilder = new PostFixExpressionBuilder();
                            constructBuilder.val(condNode.children[0]);
                            constructBuilder.val(condNode.children[1]);
                            // ((1 - cond) * child1')
                            constructBuilder.constant(1);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.subtract();
                            constructBuilder.mul();
                            constructBuilder.op((OperatorTypes)condNode.symbol.value);
                            cb.PrependExpressionInstruction(ref @if.first, expression.LineNumber, constructBuilder);
                            expression.Erase();
                            processed = true;
                        }
                    }
                }
                // find matching pairs
                if (@if.HasElseNode)
                {
                    ControlStructureContainer elseBlock = @if.ElseBlock.Container;
                    // Each entry pairs an instruction with the left-hand side of an assignment
                    // inside it. The arrays are built once, before the loops below erase
                    // instructions.
                    Tuple<InstructionNode, ExpressionTreeNode>[] ifCandidates = ifBlock.Range.Expressions
                        .SelectMany(node => node.Expr, (node, child) => new {node, child}) // combine
                        .Where(bb => bb.child.symbol.IsAssignmentOperator()) // select assignments
                        .Select(by => new Tuple<InstructionNode, ExpressionTreeNode>(by.node, by.child.children[0]))
                        .ToArray(); // calculate only once
                    Tuple<InstructionNode, ExpressionTreeNode>[] elseCandidates = elseBlock.Range.Expressions
                        .SelectMany(node => node.Expr, (node, child) => new {node, child}) // combine
                        .Where(ce => ce.child.symbol.IsAssignmentOperator()) // select assignments
                        .Select(ch => new Tuple<InstructionNode, ExpressionTreeNode>(ch.node, ch.child.children[0]))
                        .ToArray(); // calculate only once
                    // search matching pairs
                    Tuple<InstructionNode, ExpressionTreeNode> ifMatch = null, elseMatch = null;
                    // The predicate sets ifMatch and elseMatch as a side effect. The loop body
                    // relies on the values left by the predicate call for the current element, so
                    // the query must stay lazy, with no ToArray or reordering.
                    Func<ExpressionTreeNode, bool> el = c =>
                                                        (ifMatch = ifCandidates.SingleOrDefaultNoException
                                                                       (d => d.Item2.Equals(c) && !d.Item1.IsNop())) !=
                                                            null &&
                                                        (elseMatch = elseCandidates
                                                                         .SingleOrDefaultNoException(
                                                                             d =>
                                                                             d.Item2.Equals(c) && !d.Item1.IsNop())) !=
                                                            null &&
                                                        !HasPossibleSideEffects(ifMatch.Item2) &&
                                                        !HasPossibleSideEffects(ifMatch.Item2.parent.children[1]) &&
                                                        !HasPossibleSideEffects(elseMatch.Item2) &&
                                                        !HasPossibleSideEffects(elseMatch.Item2.parent.children[1]) &&
                                                        CanElevate(ifBlock.Range, (Expression)ifMatch.Item1) &&
                                                        CanElevate(elseBlock.Range, (Expression)elseMatch.Item1);
                    // Targets are intersected through ExpressionTreeNode.Equals. Only targets
                    // assigned in both branches reach here.
                    foreach (var pair in ifCandidates.Select(c => c.Item2)
                                             .Intersect(elseCandidates.Select(c => c.Item2))
                                             .Where(el))
                    {
                        if (testOnly)
                            return true;
                        // insert evaluation of predicate (if not done yet)
                        preNode = preNode ?? PrecalculateCondition(cb, @if, contextProvider, out conditionName);
                        // do the optimization like above
                        PostFixExpressionBuilder constructBuilder = new PostFixExpressionBuilder();
                        // This builds x = a * cond + b * (1 - cond), so cond = 1 gives a and cond
                        // = 0 gives b. A term whose value is the constant 0 is left out.
                        constructBuilder.val(ifMatch.Item2);
                        int inserted = 0; // we need to add both child terms via an additional add
                        // cond * child1 (left out if child1 is the constant 0)
                        if (!ifMatch.Item2.parent.children[1].IsConstantScalarWithValue(0.0))
                        {
                            constructBuilder.val(ifMatch.Item2.parent.children[1]);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.mul();
                            ++inserted;
                        }
                        // (1 - cond) * child1'
                        if (!elseMatch.Item2.parent.children[1].IsConstantScalarWithValue(0.0))
                        {
                            constructBuilder.val(elseMatch.Item2.parent.children[1]);
                            constructBuilder.constant(1);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.subtract();
                            constructBuilder.mul();
                            ++inserted;
                        }
                        // inserted counts the terms pushed. With 0, both sides are 0 and the
                        // constant 0 is assigned. With 1, the single term is the value. With 2,
                        // the terms are joined by one add.
                        switch (inserted)
                        {
                            case 0:
                                constructBuilder.constant(0);
                                break;
                            case 2:
                                constructBuilder.add();
                                break;
                        }
                        constructBuilder.assign();
                        cb.PrependExpressionInstruction(ref @if.first, ifMatch.Item1.LineNumber, constructBuilder);
                        // Both branch assignments are replaced by the single merged one.
                        ifMatch.Item1.Erase();
                        elseMatch.Item1.Erase();
                        processed = true;
                    }
                    Func<ExpressionTreeNode, bool> es = c => (ifMatch = ifCandidates.SingleOrDefaultNoException
                                                                            (d =>
                                                                             d.Item2.Equals(c) && !d.Item1.IsNop())) !=
                                                                 null && !HasPossibleSideEffects(ifMatch.Item2) &&
                                                                 !HasPossibleSideEffects(ifMatch.Item2.parent.children[1]) &&
                                                                 CanElevate(ifBlock.Range, (Expression)ifMatch.Item1);
                    // remaining if nodes, that might have a related expression in else scope
                    foreach (var ifExpr in ifCandidates.Select(c => c.Item2).Where(es))
                    {
                        if (testOnly)
                            return true;
                        // insert evaluation of predicate (if not done yet)
                        preNode = preNode ?? PrecalculateCondition(cb, @if, contextProvider, out conditionName);

                        // transform into expr = (expr * val * cond) + expr * (1 - cond)
                        PostFixExpressionBuilder constructBuilder = new PostFixExpressionBuilder();
                        // Transform into cond * x + cond_neg * y is only valid if x is marked as a reduction value.
                        // Otherwise, execution will take place on all branches independent of the result.
                        if (ifMatch.Item2.IsVariableRef() &&
                            EnumAssignmentsToInRange(cb, ifMatch.Item2, functionBodyRange).Count() == 1)
                        { // x = cond * x + cond_neg * (y * val) is still valid, if: x is not used for y additionally and y is not used afterwards
                            constructBuilder.val(ifMatch.Item2);
                            constructBuilder.val(ifMatch.Item2.parent.children[1]);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.mul();
                            constructBuilder.op(OperatorTypes.OP_EQUAL);
                        }
                        else 
                        { // x stays the same, y becomes x + (cond * (y*val) - x*cond)
                            // This builds x += (y - x) * cond. For example, x = 3, y = 7: cond = 1
                            // gives 7 and cond = 0 keeps 3.
                            constructBuilder.val(ifMatch.Item2);
                            constructBuilder.val(ifMatch.Item2.parent.children[1]);
                            // (y - x) * cond
                            constructBuilder.val(ifMatch.Item2);
                            constructBuilder.subtract();
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.mul();
                            constructBuilder.op(OperatorTypes.OP_ADD_ASSIGN);
                        }
                        cb.PrependExpressionInstruction(ref @if.first, ifMatch.Item1.LineNumber, constructBuilder);
                        ifMatch.Item1.Erase();
                        processed = true;
                    }
                    Func<ExpressionTreeNode, bool> et = c =>
                                                        (elseMatch = elseCandidates.SingleOrDefaultNoException(
                                                                         d =>
                                                                         d.Item2.Equals(c) && !d.Item1.IsNop())) !=
                                                            null && !HasPossibleSideEffects(elseMatch.Item2) &&
                                                            !HasPossibleSideEffects(elseMatch.Item2.parent.children[1]) &&
                                                            CanElevate(ifBlock.Range, (Expression)elseMatch.Item1);
                    // remaining else nodes, that might have a related expression in if scope
                    foreach (var elseExpr in elseCandidates.Select(c => c.Item2).Where(et))
                    {
                        if (testOnly)
                            return true;
                        // insert evaluation of predicate (if not done yet)
                        preNode = preNode ?? PrecalculateCondition(cb, @if, contextProvider, out conditionName);
                        // transform into expr = (expr * val * (1 - cond)) + expr * cond
                        PostFixExpressionBuilder constructBuilder = new PostFixExpressionBuilder();
                        // Transform x = cond * x + cond_neg * (y*val) only allowed, if y is not used additionally for x and y is not used afterwards.
                        // Otherwise, if only y for y or x is unused, this must be written as x' = y + (cond_neg * (y * val) - y * cond_neg).
                        if (elseMatch.Item2.IsVariableRef() &&
                            EnumAssignmentsToInRange(cb, elseMatch.Item2, functionBodyRange).Count() == 1)
                        { // x = cond * x + cond_neg * (y * val)
                            // This mirrors the if-side case, with the weight (1 - cond).
                            constructBuilder.val(elseMatch.Item2);
                            constructBuilder.val(elseMatch.Item2.parent.children[1]);
                            constructBuilder.constant(1);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.subtract();
                            constructBuilder.mul();
                            constructBuilder.op(OperatorTypes.OP_EQUAL);
                        }
                        else
                        { // x stays the same, y becomes x + (cond_neg * (y*val) - x * cond_neg)
                            // This builds x += (y - x) * (1 - cond). For example, x = 3, y = 7:
                            // cond = 0 gives 7 and cond = 1 keeps 3.
                            constructBuilder.val(elseMatch.Item2);
                            constructBuilder.val(elseMatch.Item2.parent.children[1]);
                            // (y - x) * (1 - cond)
                            constructBuilder.val(elseMatch.Item2);
                            constructBuilder.subtract();
                            constructBuilder.constant(1);
                            constructBuilder.variableRef(conditionName);
                            constructBuilder.subtract();
                            constructBuilder.mul();
                            constructBuilder.op(OperatorTypes.OP_ADD_ASSIGN);
                        }
                        cb.PrependExpressionInstruction(ref @if.first, elseMatch.Item1.LineNumber, constructBuilder);
                        elseMatch.Item1.Erase();
                        processed = true;
                    }
                }
                if (processed)
                {
                    // Moved statements leave nops and possibly empty branches behind, so both are
                    // cleaned up while the if range is still pushed.
                    cb.EliminateNops(false);
                    cb.EliminateDeadBranches();
                }
            }
            finally
            {
                cb.PopRange();
            }
            return processed;
        }

        /// <summary>
        /// Limits the assignment search to the given range and restores the previous range
        /// afterwards.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumAssignmentsToInRange(CodeBlock cb, ExpressionTreeNode node, InstructionRange range)
        {
            try
            {
                cb.PushRange(range);
                return cb.EnumAssignmentsTo(node);
            }
            finally
            {
                cb.PopRange();
            }
        }

        /// <summary>
        /// Call, indexing and assignment nodes anywhere in the enumerated nodes count as possible
        /// side effects. Such expressions are never moved out of a branch.
        /// </summary>
        private static bool HasPossibleSideEffects(IEnumerable<ExpressionTreeNode> node)
        {
            return node.Any(n => n.symbol.type.Equals(SymbolTypes.Function) || n.symbol.type.Equals(SymbolTypes.ArrayIndexer) || n.symbol.IsAssignmentOperator());
        }

        /// <summary>
        /// Checks whether an assignment can be moved upwards to a common position.
        /// </summary>
        private static bool CanElevate(InstructionRange range, InstructionNodes.Expression node)
        {
            ExpressionTreeNode[] outputs = node.DataFlow.outputs;
            ExpressionTreeNode[] inputs = node.DataFlow.inputs;
            // The walk goes backwards from the node to the first instruction of the range,
            // inclusive. Instructions without data flow are ignored.
            for (InstructionNode iter = node.Previous; iter != range.First.Previous; iter = iter.Previous)
            {
                if (iter.DataFlow != null)
                {
                    // Moving the node above an earlier instruction is rejected in three cases:
                    // that instruction reads a value the node writes, writes the same value, or
                    // writes a value the node reads. Any of these would change the results.
                    if (outputs.Intersect(iter.DataFlow.inputs).Any() ||
                        outputs.Intersect(iter.DataFlow.outputs).Any() ||
                        inputs.Intersect(iter.DataFlow.outputs).Any())
                        return false;
                }
            }
            return true;
        }
    }
}
