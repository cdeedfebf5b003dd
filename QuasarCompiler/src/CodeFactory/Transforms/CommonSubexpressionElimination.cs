/*
 * Finds repeated subexpressions in a code block that have no side effects, stores each one once in
 * a new local variable, and replaces the later occurrences with that variable.
 * FindCommonSubexpressions groups matching occurrences by registering each candidate in an
 * ExpressionOptimizer and looking up exact matches. TransformHelper walks each group, inserts the
 * assignment, and rewrites the instructions in the group's range through a second optimizer that
 * holds a single replacement rule. CanBeApplied and Transform both use TransformHelper;
 * CanBeApplied sets testOnly so the block is not modified. Basic-block and data-flow information
 * must be computed beforehand, as Flags reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Utils;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Common subexpression elimination", "CSE")]
    public class CommonSubexpressionElimination : ICodeBlockTransform
    {
		/// <summary>
		/// One occurrence of a candidate subexpression: the instruction holding it and whether it
		/// sits on the left side of an assignment. FindCommonSubexpressions discards any group with
		/// a left-side occurrence.
		/// </summary>
		public class Entry
		{
			public InstructionNode node;
			public bool isInLHS;
			
			public Entry(InstructionNode node, bool isInLHS)
			{
				this.node = node;
				this.isInLHS = isInLHS;
			}
		}
		
        public CommonSubexpressionElimination(int threshold) 
        {
            this.threshold = threshold;
        }

        /// <summary>
        /// TransformHelper reads the BasicBlock and DataFlow of instructions, so both analyses are
        /// requested.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresBasicBlocks; }
        }

        /// <summary>
        /// Runs the whole rewrite in test mode without touching cb. It reports Satisfiable once
        /// some group has an instruction with an expression inside its scanned range.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
         	return TransformHelper (cb, contextProvider, true) ? Validity.Satisfiable : Validity.Unsatisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            foreach(var node in cb.Range.Where(node => node.BasicBlock != null))
            {
             
            }
            foreach(var b in cb.Range.Select(b => b.BasicBlock).Distinct())
            {
            
            }
            
            // Performs the real rewrite and returns true if the replacement optimizer changed any
            // instruction.
            return TransformHelper(cb, contextProvider, false);
        }
        
        /// <summary>
        /// Minimum NumDescendantLeafs a subexpression must reach to be collected; smaller
        /// subexpressions are never replaced.
        /// </summary>
        protected int threshold;
        
        private bool TransformHelper(CodeBlock cb, IContextProvider contextProvider, bool testOnly)
        {
            // Groups arrive deepest first, so larger shared expressions are replaced before the
            // smaller ones they contain.
            var results = FindCommonSubexpressions(cb, threshold).ToArray();
            bool changed = false;
            
            foreach(var res in results.ToArray())
            {
                var expr = res.Key;
                var entries = res.Value;
             
                // Initial span of the rewrite, running from the first to the last occurrence in
                // the group's list order.
                var range = new InstructionRange(entries[0].node, entries[entries.Count-1].node);
                
                var builder = new PostFixExpressionBuilder();
                // In test mode no variable is created; this placeholder only feeds the replacement
                // rule, which is never applied in that mode.
                var name = "elephant";
                if (!testOnly)
                {
	                // Creates a fresh local and inserts `ecs = expr` right before the first
	                // occurrence, so later uses in the range can read the stored value.
	                name = contextProvider.AddUniqueLocalVariable("ecs", expr.TypeInfo);
	                builder.variableRef (name, expr.TypeInfo);
                
	                builder.val (expr);
	                builder.assign (expr.TypeInfo);
	                cb.InsertExpressionInstruction (range.First, range.First.LineNumber, builder);
	            }

                var entryBasicBlocks = entries.Select(l => l.node.BasicBlock).Distinct().ToArray();
                
                if (entryBasicBlocks.Length > 1) 
                {
                    // The single assignment inserted above can serve only occurrences in the first
                    // occurrence's block or in blocks that IsSuccessor (with false) reports as
                    // following it.
                    var validBasicBlocks = new HashSet<BasicBlock>(entryBasicBlocks.Where(b => b == entryBasicBlocks[0] || BasicBlock.IsSuccessor(b, entryBasicBlocks[0], false)));
                    
                    /* Replace entries */
                    
                    foreach(var val in entries.ToArray())
                    {
                        var entry = val.node;
                        // An occurrence outside those blocks gets its own copy of the assignment,
                        // inserted before it.
                        if (!validBasicBlocks.Contains(entry.BasicBlock))
                        {
                        	if(!testOnly)
	                        {
		                        var val1 = val;
		                        // The entry is moved to the end of the list, so the range
		                        // recomputed below ends at the last occurrence that was given its
		                        // own assignment.
		                        entries.Remove(val1);
		                        // The node is passed by reference so that the call can update the
		                        // entry's instruction.
		                        cb.PrependExpressionInstruction(ref val1.node, range.First.LineNumber, builder);
		                        entries.Add(val1);
							}
                            // Blocks that IsSuccessor (with true) reports as following this
                            // occurrence's block are dropped from the valid set, so occurrences in
                            // them also take this branch.
                            validBasicBlocks.RemoveWhere(b => BasicBlock.IsSuccessor(b, entry.BasicBlock, true));
                        }
                    }
                    
                    range = new InstructionRange(entries[0].node, entries[entries.Count-1].node);
                }
                
                {
                    var optimizer = new ExpressionOptimizer();
                    
                    // A copy of the group key, given its own empty variable table, serves as the
                    // pattern; the rule replaces each match with a reference to the new variable.
                    var expr1 = expr.DeepCopy();
                    expr1.variables = new OrderedDictionary<string, QTypeInfo>();
                    
                    optimizer.Add(expr1, ExpressionTreeNode.Flags.None, optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeVariableRef(name, expr1.TypeInfo)));

                    foreach(var entry in range)
                    {
                        // Nops and code-attribute instructions are passed over without ending the
                        // scan.
                        if (entry.IsNop() || (entry.Type == InstructionTypes.II_EXPRESSION && entry.Expr.IsCodeAttribute()))
                            continue;
                        
						// Only the group's occurrences, or instructions lacking data-flow info,
						// are rewritten; other instructions in the range are left alone but are
						// still checked by the stopping test below.
						if(entry.DataFlow == null || entries.Any(l => l.node == entry))
						{
	                        if (entry.Expr != null)
	                        {
	                            if (testOnly)
	                            {
	                            	changed = true;
	                            }
	                            else
	                            {
	                                var node = entry.Expr;
	                                // Matching runs in RNF, the form in which the group keys were
	                                // built, and the node is converted back afterwards.
	                                node.ConvertToRNF(null, false);
	                                changed |= optimizer.Process(node);
	                                node.UnconvertToRNF();
	                            }
	                        }
	                    }
	                    
                        // Scanning stops at the first instruction that writes a variable the first
                        // instruction reads, or the first later one that writes a variable it writes,
                        // since the stored value may differ after it.
                        if(entry.DataFlow != null)
                        {
                            if((entry != range.First && entry.DataFlow.outputs.Intersect(range.First.DataFlow.outputs).Any()) || entry.DataFlow.outputs.Intersect(range.First.DataFlow.inputs).Any())
                                break;
                        }
                    }
                }   
            }
            
            return changed;
        }
        
        /// <summary>
        /// Yields groups that have at least two occurrences and none on an assignment's left side,
        /// deepest expression first. Example: an expression above the threshold that appears in two
        /// right-hand sides yields one group of two entries, the first recovered from metadata.
        /// </summary>
        public static IEnumerable<KeyValuePair<ExpressionTreeNode, List<Entry>>>
        	FindCommonSubexpressions(CodeBlock cb, int threshold)
        {
            var expressionOptimizer = new ExpressionOptimizer();
            var entries = new MultiDictionary<ExpressionTreeNode, Entry>();
            // Every search expression below is given this same variable table.
            var variables = new OrderedDictionary<string, QTypeInfo>();
            
            foreach(var node in cb.Range.Expressions)
            {
                if(node.Expr.IsCodeAttribute())
                    continue;

                // Enumerates each subexpression of the instruction, so nested candidates are
                // collected too.
                foreach(var expr in node.Expr)
                {
                    if (expr.NumDescendantLeafs >= threshold)
                    {
                        // Comparison works on a typeless copy converted to RNF.
                        var searchExpr = expr.MakeTypeless ();
                        searchExpr.variables = variables;
                        searchExpr.ConvertToRNF (null, false);

                        // Candidates containing a function or member-function call, or any
                        // assignment operator, are skipped because they cannot be evaluated once
                        // in place of several times.
                        if(PossiblyCausesSideEffects(searchExpr))
                            continue;
                        
                        bool isInLhs = expr.IsInAssignmentLHS();
                        
                        // Search for an existing matching record. If so, store it or update it.
                        ReductionDefinition rd = expressionOptimizer.FindExact(searchExpr);
                        
                        if (rd != null)
                        {
                            // On the first repeat, the earlier occurrence is rebuilt from the
                            // metadata stored when it was registered and added ahead of the
                            // current one.
                            if(!entries.ContainsKey(searchExpr))
                            	entries.Add(searchExpr, new Entry(rd.searchExpression.GetMetaData<InstructionNode>("node"), rd.searchExpression.GetMetaData<bool>("is-in-lhs")));

                            entries.Add(searchExpr, new Entry(node, isInLhs));
                        }
                        else
                        {
                            ReductionDefinition _;
                            // Registers the first occurrence as a pattern whose rule never fires
                            // (m => false). It serves only for lookups, with its instruction and
                            // left-side flag attached as metadata.
                            expressionOptimizer.Add(out _, null, searchExpr, null, null, m => false, null, null, new LineNumberRange(), null);
                            _.searchExpression.SetMetaData<InstructionNode>("node", node);
                            _.searchExpression.SetMetaData<bool>("is-in-lhs", isInLhs);
                        }
                    }
                }
            }

            return entries.Where(res => res.Value.Count > 1 && !res.Value.Any(l => l.isInLHS)).OrderByDescending(res => res.Key.MaxDepth);
        }
        
        private static bool PossiblyCausesSideEffects(ExpressionTreeNode expr)
        {
        	// True if any node is a function or member-function call or an assignment operator.
        	if (expr.Any(n => n.symbol.type == SymbolTypes.MemberFunction || n.symbol.type == SymbolTypes.Function || n.symbol.IsAssignmentOperator()))
        		return true;
        	return false;
        }
    }
}
