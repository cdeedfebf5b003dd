using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Performs analysis on higher level information and makes the 
    /// corresponding inferences. This transformation must be performed before
    /// most other compiler transformations.
    /// </summary>
    [FunctionTransform("High level inference transform")]
    [Description("Performs analysis of high-level information in Quasar programs,\n" +
                 "           in order to perform inference using the truth-value system.")]
    public class HighLevelInferenceTransform : FunctionTransformBase
    {
        /// <summary>
        /// Rules mapping allocation idioms to size facts, plus any $post_cond reductions added
        /// while streaming; shared across all functions this transform instance processes.
        /// </summary>
        readonly ExpressionOptimizer patternMatcher;
        /// <summary>
        /// Never assigned here, so it stays false and the assert-insertion branch in OnGainInsight
        /// does not run.
        /// </summary>
        readonly bool verifyInferenceRules;
        
        public HighLevelInferenceTransform()
        {
            patternMatcher = new ExpressionOptimizer();
            // Every rule below asserts size(a)==size(b) for an assignment a=<allocator>(size(b));
            // for example after a=zeros(size(b)) the basic block learns the two sizes are equal.
            var sizeMeta = patternMatcher.ReplaceBy("size(a)==size(b)");
            patternMatcher.Add("a=zeros(size(b))", "a,b",  ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching, sizeMeta, false);
            patternMatcher.Add("a=uninit(size(b))", "a,b",  ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching, sizeMeta, false);
            patternMatcher.Add("a=czeros(size(b))", "a,b", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching, sizeMeta, false);
            patternMatcher.Add("a=cuninit(size(b))", "a,b", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching, sizeMeta, false);
            patternMatcher.Add("a=ones(size(b))", "a,b", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching, sizeMeta, false);
        }

        /// <inheritdoc />
        public override bool StreamProcess(FunctionTransformData ftd)
        {
            bool anyOptimizations = false;

            // Instructions are visited in order, so a $post_cond reduction only affects
            // instructions that follow it.
            foreach (var instr in ftd.codeBlock.Range)
            {
                if (instr.IsNop())
                    continue;

                if (instr.Type == InstructionTypes.II_EXPRESSION)
                {
                    var optMatchList = new List<MatchResult>();
                    var auxList = new List<MatchResult>();
                    // Matches found here are only added as facts; the instruction itself is not
                    // rewritten.
                    patternMatcher.FindMatches(instr.Expr, optMatchList, auxList, true, false, ExpressionOptimizer.ComparisonFlags.None, ftd);

                    if(optMatchList.Count > 0)
                    {
                        // we need a deep copy since the optimizers act in place.
                        foreach(var match in optMatchList.Select(m => m.DeepCopy()))
                        {
                            // A null basic block leaves TVS null; OnGainInsight then records
                            // nothing for that block.
                            match.TVS = instr.BasicBlock?.TVS;     
                            // Insight is recorded only when the rule's optimizer accepts the
                            // match.
                            if (match.reduction.optimizer(match))
                            {
                                OnGainInsight(instr, instr.BasicBlock, match.node, match.reduction.GetName());

                                anyOptimizations = true;
                            }
                        }
                    }
                }
                else if (instr.IsReduction() &&
                    ((InstructionNodes.Reduction)instr).SearchExpr.IsFunction("$post_cond", 1))
                {
                    var r = (InstructionNodes.Reduction)instr;
                    // The pattern is a copy so the added rule cannot alter the reduction
                    // instruction it came from.
                    var pattern = r.SearchExpr.children[0].DeepCopy();
                    pattern.variables = r.SearchExpr.variables;
                    if (pattern.symbol.IsAssignmentOperator())
                    {
                        // Marking the pattern as an assignment makes it match assignment nodes the
                        // same way as the built-in allocation rules above.
                        pattern.flags |= ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching;
                    }

                    // add the reduction
                    ReductionDefinition rd;
                    patternMatcher.Add(out rd, r.Parameters, pattern, r.ReplacementExpr,
                        r.WhereClause, ftd.compiler.ReductionApplication(r.ReplacementExpr),
                        ftd.sourceFileName, ftd.moduleName, instr.LineNumber);
                }

                // figure out loop ranges.
                var forLoop = instr.ControlStructure as CodeFactory.ControlFlow.ForLoop;
                // An empty body has no first basic block to attach the range fact to.
                if(forLoop != null && !forLoop.Body.Range.IsEmpty)
                {
                    double stepValue = 1.0;
                    // A missing step counts as 1; a non-constant step fails the test and adds no
                    // fact, and a zero step is rejected because its direction is unknown.
                    if (forLoop.stepValue?.IsConstantScalar(out stepValue) != false && stepValue != 0.0)
                    {
                        var forLoopBody = new CodeBlock(forLoop.Body.Range);
                        if(forLoopBody.EnumAssignmentsTo(forLoop.iteratorNode).Any())
                        {
                            // The loop range assertion cannot be trusted if the
                            // body modifies the loop iterator.
                        }
                        else
                        {
                            // Postfix form of (i >= start && i <= end); with a negative step the
                            // bounds swap, so for i=10..1 step -1 the fact is i>=1 && i<=10.
                            var forLoopInfo = new PostFixExpressionBuilder();
                            forLoopInfo.val(forLoop.iteratorNode);
                            forLoopInfo.val(stepValue > 0 ? forLoop.lowerboundNode : forLoop.upperboundNode);
                            forLoopInfo.op(OperatorTypes.OP_GREATEROREQ);
                            forLoopInfo.val(forLoop.iteratorNode);
                            forLoopInfo.val(stepValue > 0 ? forLoop.upperboundNode : forLoop.lowerboundNode);
                            forLoopInfo.op(OperatorTypes.OP_LESSOREQ);
                            forLoopInfo.and();

                            // The fact holds only inside the body, so it is attached to the body's
                            // first basic block, not to the loop header.
                            OnGainInsight(instr, forLoop.Body.first.BasicBlock, forLoopInfo, "for-loop");

                            // DEBUG
#if DEBUG
                            if (forLoop.Body.first.BasicBlock?.TVS?.Expression?.ToString() == "i>=size(a,1)-1 && !i>0")
                                Debugger.Break();
#endif

                            // Set even when the assertion adds nothing new, so any loop with a
                            // usable range reports a change.
                            anyOptimizations = true;
                        }
                    }
                }
            }

            return anyOptimizations;
        }

        private void OnGainInsight(InstructionNode node, BasicBlock basicBlock, ExpressionTreeNode assertion,
            string referenceText)
        {
            var errors = new StringBuilder();
            if(basicBlock != null)
            {
                // The assertion is merged into the block's truth-value system; failure messages go
                // to errors, which is not read afterwards.
                basicBlock.TVS.AssertTrue(basicBlock, assertion, errors, false, true);
            }

            // assert that the inferred information is truly valid.
            // this has to be done after processing the basic block's truth value system
            // because such assertions will refer to such information.
            if (verifyInferenceRules)
            {
                var pattern = new PostFixExpressionBuilder();
                
                pattern.val(assertion);
                pattern.constant($"High-level inference {referenceText}");
                pattern.function("assert", 2);
                
                // The runtime check goes right after the instruction that produced the insight.
                node.List.InsertBefore(node.Next, 
                    new InstructionNodes.Expression(node.LineNumber,
                        pattern));
            }
        }
    }

}
