/*
 * Computes data-flow summaries: the expressions a stretch of code reads before writing them
 * (inputs) and the expressions it writes (outputs). Analyze first gives each instruction its own
 * node. It then refreshes basic block ranges and folds each block's instruction nodes, in order,
 * into one node per block. AddToControlStructures walks the control-structure tree children first,
 * so a child's node exists before its parent folds it in. All folding goes through
 * MergeInputOutputs, whose result depends on the order in which nodes arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;
using System.Diagnostics;

namespace Quasar.Compiler.CodeFactory.DataFlow
{
    public static class DataFlowAnalyzer
    {

        
        public static void Analyze(CodeBlock codeBlock,IContextProvider contextProvider, bool sizeAsConstant = false)
        {


            // The loop stops before Range.End, which gets no node; instructions that are neither
            // functions nor macros and have no Expr keep whatever DataFlow they already had.
            for (var instructionNode = codeBlock.Range.First; instructionNode != codeBlock.Range.End; instructionNode = instructionNode.Next)
            {
                if( instructionNode.IsFunction())
                    instructionNode.DataFlow =  DataFlowAnalysisNode.ForFunction((InstructionNodes.Function)instructionNode);
                else if(instructionNode.IsMacro())
                    instructionNode = ((InstructionNodes.Macro)instructionNode).ExitJump.Previous;
                else if (instructionNode.Expr != null)
                    instructionNode.DataFlow = DataFlowAnalysisNode.ForExpression(instructionNode.Expr, sizeAsConstant,contextProvider);
            }

            // Ranges are refreshed before the blocks are enumerated, because the summaries below
            // are read from each block's Range.
            codeBlock.UpdateBasicBlockRanges();
            var basicBlocks = codeBlock.EnumBasicBlocks().ToList();
            
            foreach (var basicBlock in basicBlocks)
            {
                var inputs = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
                var outputs = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
                foreach (var instr in basicBlock.Range)
                {
                    // Merged in instruction order: for a=b followed by c=a the block gets inputs
                    // {b} and outputs {a, c}, since a is already an output when the second
                    // instruction reads it.
                    MergeInputOutputs(instr.DataFlow, inputs, outputs);
                }
                basicBlock.DataFlowNode= new DataFlowAnalysisNode(inputs.ToArray(), outputs.ToArray());
            }
            
        }


        public static void AddToControlStructures(CodeBlock codeBlock)
        {
            codeBlock.GetControlStructure().Visit(ControlStructure.VisitingStrategy.ChildrenFirst, (ControlStructure cs) =>
            {
                AddToControlStructure(cs);
                return true;
            }, null, null, false);

        }

        public static void AddToControlStructure(ControlStructure cs)
        {
            // Children are merged before the structure's own instructions, whatever their
            // positions in Range, and duplicates are judged by reference rather than by the
            // typeless comparer used for basic blocks.
            var inputs = new HashSet<ExpressionTreeNode>(new ReferenceExpressionTreeNodeEqualityComparer());
            var outputs = new HashSet<ExpressionTreeNode>(new ReferenceExpressionTreeNodeEqualityComparer());
            foreach (var child in cs.Children)
                MergeInputOutputs(child.DataFlow, inputs, outputs);
            foreach (var instr in cs.Range)
            {
                // Instructions owned by another structure are skipped here; an InstructionBlock
                // instead takes every instruction in its range.
                if (instr.ControlStructure == cs || cs.Type == ControlStructureTypes.InstructionBlock)
                {
                    MergeInputOutputs(instr.DataFlow, inputs, outputs);
                }
            }
            cs.DataFlow = new DataFlowAnalysisNode(inputs.ToArray(), outputs.ToArray());
        }

        static private void MergeInputOutputs(DataFlowAnalysisNode node, HashSet<ExpressionTreeNode> inputs, HashSet<ExpressionTreeNode> outputs)
        {
            if (node != null)
            {
                // An input is recorded only if no earlier node already produced it as an output,
                // so the inputs are values read from outside; outputs accumulate without that
                // check.
                foreach (var input in node.inputs)
                {
                    if (!outputs.Contains(input))
                        inputs.Add(input);
                }

                foreach (var output in node.outputs)
                {
                    outputs.Add(output);
                }
            }
        }



        /// <summary>
        /// Null nodes are skipped, and an empty sequence yields a node with empty input and output
        /// arrays.
        /// </summary>
        public static DataFlowAnalysisNode Merge(IEnumerable<DataFlowAnalysisNode> nodes)
        {
            var inputs = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
            var outputs = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
            foreach (var node in nodes)
            {
                if (node != null)
                    MergeInputOutputs(node, inputs, outputs);     
            }
            
            return new DataFlowAnalysisNode(inputs.ToArray(), outputs.ToArray());
        }

        /// <summary>
        /// Calls to Print are compiled away unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Print(CodeBlock codeBlock)
        {
            foreach (var block in codeBlock.EnumBasicBlocks())
            {
                foreach (var instr in block.Range) {
                }
            }
        }

    }
}
