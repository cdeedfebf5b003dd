/*
 * Moves loop-invariant expression instructions out of for-loop bodies into the main predecessor
 * block. It reruns data-flow analysis and repeats the scan until a pass moves nothing.
 */
using System;
using System.Collections.Generic;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.TypeSystem;
using System.Linq;
namespace Quasar.Compiler.CodeFactory.Transforms {
	[CodeBlockTransform("Simple loop invariant code motion", "SLICM")]
	public class SimpleLoopInvariantCodeMotion : ICodeBlockTransform {

		public CodeBlockTransformFlags Flags {
			get {
				return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresControlFlow | CodeBlockTransformFlags.RequiresBasicBlocks;
			}
		}

		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Valid;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			bool doneAnything = false;
			bool itStepDone;
			// Targets of atomic assignments are matched while ignoring types and are never treated
			// as invariant, so those writes stay inside the loop.
			var ignoreOutputsSet = new HashSet<ExpressionTreeNode>(cb.EnumAssignments().Where(expr => expr.symbol.IsAtomicAssignmentOperator()).Select(expr => expr.children[0]), default(TypelessExpressionTreeNodeEqualityComparer));

			do {
				itStepDone = false;
				// Analysis is redone on each pass because moving instructions changes the
				// data-flow nodes that the next pass reads.
				DataFlowAnalyzer.Analyze(cb, contextProvider);

				foreach (var loop in cb.EnumForLoops()) {
					BasicBlock bb = loop.Body.first.BasicBlock;
					DataFlowAnalysisNode dfaNode = bb.DataFlowNode;
					// Invariant values are those the body's first block writes but does not read.
					// For example, outputs {a, b} with inputs {b} leave {a}.
					var loopInvariantInputs = dfaNode.outputs.Except(dfaNode.inputs).Except(ignoreOutputsSet).ToArray();
					if (loopInvariantInputs.Length == 0 || bb.GetMainPredecessor() == null)
						continue;

					InstructionRange range = bb.Range;
					InstructionNode next;
					// The scan starts after the block's first instruction. next is saved first
					// because instr may be removed and reinserted elsewhere.
					for (InstructionNode instr = range.First.Next; instr != range.End; instr = next) {
						DataFlowAnalysisNode instrDfaNode = instr.DataFlow;
						next = instr.Next;
						// An instruction moves only when every output it writes is invariant and
						// none of its inputs is written in the block. So an instruction writing a
						// from b stays when b is written there.
						if (instr.Type == InstructionTypes.II_EXPRESSION && instrDfaNode != null && instrDfaNode.outputs.Intersect(loopInvariantInputs).Count() == instrDfaNode.outputs.Length
							&& !instrDfaNode.inputs.Intersect(dfaNode.outputs).Any()) {
							BasicBlock mp = bb.GetMainPredecessor();
							// An instruction already just before the predecessor's last
							// instruction is skipped, as is a block that is its own predecessor,
							// so the do-while can end.
							if (mp.Range.Last.Previous != instr && mp != bb) {
								cb.RemoveRange(InstructionRange.Single(instr));
								InstructionNode newInstr = cb.InsertInstruction(mp.Range.Last, instr);
								newInstr.BasicBlock = mp;
								itStepDone = true;
								doneAnything = true;
							}
						}
					}
				}
			} while (itStepDone);
			return doneAnything;
		}
	}
}
