/*
 * Unrolls one ForLoop by a factor n inside a CodeBlock. Transform multiplies the step by n and
 * builds an unrolled body in one of two ways: by chaining n copies of the body with the iterator
 * offset by 0..n-1 (or replaced by constants when n equals the trip count), or, when interleaving,
 * by repeating each statement n times in place, with scalar variables moved into per-lane vector
 * elements. It then wraps that body in a new loop, adds a remainder loop for leftover iterations
 * and removes the original. In the interleaving path CheckInterleavingConditions must run first,
 * because it fills the nested-loop lookups that the statement filter reads. Afterwards forLoop is
 * re-pointed at a loop found in the rewritten range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.CodeFactory.Transforms
{
	[CodeBlockTransformAttribute("Loop unrolling","UNROLL")]
	public class LoopUnrolling: ICodeBlockTransform
	{
		/// <summary>
		/// Loop to unroll; Transform replaces it with the first ForLoop found in the rewritten
		/// range.
		/// </summary>
		public ForLoop forLoop;
		/// <summary>
		/// Unroll factor: the number of lanes per pass, and also the multiplier applied to the
		/// step.
		/// </summary>
		public int n;
		/// <summary>
		/// Chooses interleaved unrolling; CheckInterleavingConditions sets it to false when a loop
		/// bound or step is not locally constant or a body statement is a jump or switch, and that
		/// change stays in the field.
		/// </summary>
		public bool interleave;
		/// <summary>
		/// Reporting delegate
		/// </summary>
		public ReportingDelegate report;

		public LoopUnrolling(ForLoop forLoop, int n, bool interleave, ReportingDelegate report)
		{
			this.forLoop=forLoop;
			this.n=n;
			this.interleave=interleave;
			this.report=report;
		}

		/// <summary>
		/// Accepts every code block; the checks that can reject a loop run inside Transform, which
		/// then returns false.
		/// </summary>
		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
		{
			return Validity.Valid;
		}

		public CodeBlockTransformFlags Flags
		{
			get { return CodeBlockTransformFlags.None; }
		}

		/// <summary>
		/// Names of code attributes whose instructions the interleaving filter drops instead of
		/// replicating per lane.
		/// </summary>
		private static bool FilterCodeAttribute(string codeAttributeName)
		{
			return codeAttributeName=="tuning_param" || codeAttributeName=="kernel" || codeAttributeName == "kernel_transform" || codeAttributeName == "kernel_tiling" || codeAttributeName == "kernel_arg";
		}


		public bool Transform(CodeBlock cb, IContextProvider contextProvider)
		{
			// Copies are taken because lowerbound and upperbound are rebuilt below, while
			// forLoop's own bound nodes are still read for the full-unroll check and the remainder
			// loop.
			var lowerbound=forLoop.lowerboundNode.DeepCopy();
			var upperbound=forLoop.upperboundNode.DeepCopy();
			var stepValue=forLoop.stepValue;

			ExpressionTreeNode newStep;

			// The new step is step*n, folded where constant: no step gives n, and step 2 with n 4
			// gives 8.
			if (stepValue==null)
			{
				newStep=ExpressionTreeNodeUtils.MakeConstant(n);
			}
			else
			{
				var builder=new PostFixExpressionBuilder();
				builder.val(stepValue);
				builder.constant(n);
				builder.op(OperatorTypes.OP_MULTIPLY,stepValue.TypeInfo);

				newStep=builder;
				CodeBlock.PrecalculateConstants(newStep);
			}

			var newStepValue=newStep.GetConstantIntValue();
			// A negative step moves the start of the unrolled loop to lower+newStep+1, so each
			// pass covers lanes i..i+n-1. Example: lower 9, step -1, n 4 gives 6, and the first
			// pass covers 6 to 9.
			if (newStepValue<0)
			{
				var builder=new PostFixExpressionBuilder();
				builder.val(lowerbound);
				builder.val(newStep);
				builder.op(OperatorTypes.OP_ADD,lowerbound.TypeInfo);
				builder.constant(1);
				builder.op(OperatorTypes.OP_ADD,lowerbound.TypeInfo);
				lowerbound=builder;
				CodeBlock.PrecalculateConstants(lowerbound);
			}

			// Works on a copy of the body instructions; the original loop stays in cb until its
			// range is removed at the end.
			var forBody=new CodeBlock((InstructionList)cb.CopyRange(forLoop.Body.Range),true,true);


			//1. Vectorizacija
			#region Auto-vectorizacija
			var vectMap = new Dictionary<ExpressionTreeNode, string>(default(TypelessExpressionTreeNodeEqualityComparer));
			// vectMap gives each scalar variable found as the first operand of an OP_DOTDOT node
			// its own vector local; sharedSet collects non-scalar ones, which get per-lane renamed
			// copies; the two lookups map nested loop headers and last instructions to their loop.
			var sharedSet = new HashSet<ExpressionTreeNode>(default(TypelessExpressionTreeNodeEqualityComparer));
			var loopLookup = new Dictionary<InstructionNode, ForLoop>();
			var loopEndLookup = new Dictionary<InstructionNode, ForLoop>();

			// Skips nops, syncthreads keywords, the header and closing instructions of nested loops, and
			// kernel-related code attributes, so only real body statements are replicated per
			// lane.
			Func<InstructionNode, bool> filter = (InstructionNode node) => !node.IsNop() && !node.IsKeyword(KeywordTypes.KW_SYNCTHREADS) && !loopLookup.Values.Any((loop) => loop.last == node || loop.last.Previous == node || InstructionList.Distance(loop.first, node)>=0 && InstructionList.Distance(loop.Body.first, node)<0) && !(node.Expr.IsCodeAttribute(out var codeAttributeName) && FilterCodeAttribute(codeAttributeName));

			string sharedVarName;
			if (interleave) {
				// Must run before filter is used, because the filter recognises nested loops only
				// through loopLookup, which this call fills. Returning false here leaves cb
				// unchanged.
				if (!CheckInterleavingConditions(cb, forBody, loopLookup, loopEndLookup))
					return false;

				// Scans every subexpression of the kept statements for an OP_DOTDOT node whose
				// first operand is a variable reference; repeated variables are entered once.
				foreach (var childExpr in forBody.EnumInstructions().Where((node) => filter(node) && node.Expr!=null).SelectMany((node) => node.Expr, (node, child) => new { node, child }).Where((a) => a.child.symbol.IsOperator(OperatorTypes.OP_DOTDOT) && a.child.children[0].IsVariableRef()).Select((a) => a.child))
				{					
					if (!childExpr.children[0].TypeInfo.IsScalar())
					{
						sharedSet.Add(childExpr.children[0]);
					}
					else if (childExpr.children[0].IsVariableRef(out sharedVarName))
					{
						// A scalar that is an Out function parameter makes the whole transform
						// return false before cb is changed.
						if (contextProvider.IsFunctionParameter(sharedVarName, FunctionParameterTypes.Out))
							return false;

						if (!vectMap.ContainsKey(childExpr.children[0]))
						{
							// The new local is a vector of n elements of the variable's type, with
							// a unique name derived from the variable's.
							var uniqueVarName = contextProvider.AddUniqueLocalVariable(sharedVarName, childExpr.children[0].TypeInfo.VectorTypeFor(n, true),string.Empty);
							vectMap.Add(childExpr.children[0], uniqueVarName);
						}
					}
				}
			}
			#endregion
			#region Iterators
			var iteratorVariableName=forLoop.iteratorNode.GetVariableName();
			var iteratorNode=forLoop.iteratorNode;
			// Trip count as a folded expression, constant when bounds and step are; see
			// CalculateNumIterations.
			var numIterationsNode=CalculateNumIterations(forLoop);

			// For an ascending loop whose count is unknown or not a multiple of the step, the upper
			// bound is pulled in by newStep-1 so the last unrolled pass never overruns. Example:
			// upper 10, newStep 4 gives upper 7, so passes start at 0 and 4 and iteration 8 onward
			// is left to the remainder loop. A descending pass covers i..i+n-1 above its start i,
			// so its bound stays.
			if ((!numIterationsNode.IsConstantInt(out var constNumIterations) || constNumIterations % newStepValue != 0) && newStepValue > 0)
			{
				var builder=new PostFixExpressionBuilder();
				builder.val(upperbound);
				builder.constant(newStepValue - 1);
				builder.op(OperatorTypes.OP_SUB,upperbound.TypeInfo);
				upperbound=builder;
				CodeBlock.PrecalculateConstants(upperbound);
			}
			
			#endregion

			CodeBlock unrolledBody;
			int index;

			if (interleave) {
				unrolledBody=new CodeBlock(true);

				// $u is declared as an int with constant value 0 and set to 0 before the loop;
				// lane k of a vectorized scalar is element $u+k of its vector.
				var counterType=QTypeInfo.Int;
				counterType.constantValue=new QValue(0.0);
				var varUName=contextProvider.AddUniqueLocalVariable("$u",counterType,string.Empty);

				var builder=new PostFixExpressionBuilder();
				builder.variableRef(varUName,QTypeInfo.Int);
				builder.constant(0);
				builder.assign(QTypeInfo.Int);

				var vcb = new CodeBlock(true);
				vcb.AppendExpressionInstruction(forLoop.first.LineNumber, builder).Flags|=DebuggingFlags.AutoGenerated;

				cb.InsertBlock(forLoop.first, vcb);

				// Each vectorized scalar's vector is created with n elements before the loop:
				// czeros for matrix vector types, zeros for plain scalars, otherwise the
				// vector-of-type constructor.
				foreach(var kv in vectMap)
				{
					var expr = kv.Key;
					var uniqueVarName = kv.Value;
					var vType = expr.TypeInfo.VectorTypeFor(n, true);

					builder=new PostFixExpressionBuilder();
					builder.variableRef(uniqueVarName,vType);

					if (vType.typeSpec==QValue.Types.QVT_MATRIX)
					{
						builder.constant(n);
						builder.function("czeros", 1,vType);
					}
					else if (expr.TypeInfo.Equals(QTypeInfo.Scalar))
					{
						builder.constant(n);
						builder.function("zeros", 1,vType);
					}
					else
					{
						builder.typeName(QTypeInfo.VectorOf(expr.TypeInfo).ToString());
						builder.constant(n);
						builder.function(1,vType);
					}

					builder.assign(vType);

					cb.InsertExpressionInstruction(forLoop.first, forLoop.first.LineNumber, builder);
				}


				// The top of the stack is the block receiving replicated statements. A nested loop
				// header pushes a fresh block; the loop's last instruction pops it, rebuilds the
				// loop around it with the original bounds and step, and appends the result to the
				// enclosing block.
				var cbStack=new Stack<CodeBlock>();
				cbStack.Push(unrolledBody);

				var loopCounter = 0;

				foreach(var insnode in forBody.EnumInstructions())
				{
					if (filter(insnode))
					{
						// Lane fbind gets its own copy of the statement, so with n 3 a statement S
						// becomes S0, S1, S2 in a row, interleaving lanes statement by statement
						// rather than body by body.
						for (var fbind=0;fbind<n;++fbind) {
							var block=new CodeBlock(true);

							block.AppendInstruction(insnode.Clone());
							if (forLoop.attributes.generateMultiDeviceAttribute)
							{
								block.InsertCodeAttribute(block.First, block.First.LineNumber, "sched", new CodeAttributeParameters {
									{ "gpu_index",fbind }
								});
							}

							// The iterator is first renamed to a fresh unroll local, and that name
							// is mapped to iterator+fbind, so the replacement key differs from the
							// iterator name inside the inserted expression.
							var newIterator=contextProvider.AddUniqueLocalVariable("unroll",QTypeInfo.Int,iteratorVariableName);
							block.SubstituteVariables(new Dictionary<string, string>
							{
								{ iteratorVariableName,newIterator }
							});

							var replacements=new Dictionary<string, ExpressionTreeNode>();
							replacements.Add(newIterator,AddConstantToIterator(iteratorVariableName,fbind));

							foreach (var mapping in vectMap) {
								replacements[mapping.Key.GetVariableName()]=ExpressionTreeNodeUtils.MakeArrayIndExpr(mapping.Value, mapping.Key.TypeInfo, AddConstantToIterator(varUName, fbind));
							}

							// Every lane but the last uses a renamed copy name$lane of each shared
							// non-scalar variable, and the last keeps the original: with n 4, x
							// becomes x$0, x$1, x$2 and x.
							if (fbind < n-1) {
								foreach (var sharedNode in sharedSet) {
									replacements[sharedNode.GetVariableName()]=ExpressionTreeNodeUtils.MakeVariableRef(sharedNode.GetVariableName()+"$"+fbind, sharedNode.TypeInfo);
								}
							}

							block.SubstituteExpressions(replacements,true,true,false,false);

							cbStack.Peek().AppendBlock(block);
						}
					}
					else
					{
						// Statements the filter drops are not copied; only nested loop headers and
						// ends act here, and other skipped instructions are left out of the
						// unrolled body.
						if (loopLookup.TryGetValue(insnode, out var v))
						{
							cbStack.Push(new CodeBlock(true));
						}
						else if (loopEndLookup.TryGetValue(insnode, out v))
						{
							var forBlock=cbStack.Pop();

							// loopCounter gives each rebuilt nested loop a distinct number: 100,
							// 101 and so on.
							var loopBlock=CodeBlock.MakeFor(forBlock, v.iteratorNode, v.lowerboundNode, v.stepValue, v.upperboundNode, 100+(loopCounter++), false);

							cbStack.Peek().AppendBlock(loopBlock);
						}
					}
				}
			}
			else
			{
				// Lane 0 is the body unchanged; the remaining copies are appended after it.
				unrolledBody=(CodeBlock)forBody.Clone();

				int start,end;
				int forStep=1;
				// Full unroll: when bounds and step are constant (no step counts as 1) and n
				// equals (end-start)/step+1, each copy has the iterator replaced by its constant
				// value. Example: 0 to 3 with n 4 gives copies using 0, 1, 2 and 3.
				if (forLoop.upperboundNode.IsConstantInt(out end) && forLoop.lowerboundNode.IsConstantInt(out start) && (forLoop.stepValue?.IsConstantInt(out forStep)??true) && (n==((end-start)/forStep)+1)) {
					unrolledBody.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { iteratorVariableName, ExpressionTreeNodeUtils.MakeConstant(start) } },false,true,true,false);
					for (var j=1;j<n;++j) {
						var bodyCopy=(CodeBlock)forBody.Clone();
						bodyCopy.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { iteratorVariableName, ExpressionTreeNodeUtils.MakeConstant(start+j*forStep) } },false,true,true,false);

						unrolledBody.AppendBlock(bodyCopy);
					}
				}
				else
				{
					// General case: copy k uses iterator+k. The iterator is renamed to $Z first; a
					// copy containing a function instruction gets a const int $Z declaration set
					// to iterator+k at its start, while any other copy has $Z replaced inline.
					for (index = 1;index<n;++index)
					{
						var bodyCopy=(CodeBlock)forBody.Clone();
						var add=AddConstantToIterator(iteratorVariableName, index);



						bodyCopy.SubstituteVariables(new Dictionary<string, string> { { iteratorVariableName, "$Z"+iteratorVariableName } });

						if (bodyCopy.Range.Any((ins) => ins.IsFunction()))
						{
							var builder=new PostFixExpressionBuilder();
							builder.variableDecl("$Z"+iteratorVariableName,QTypeInfo.ConstInt);
							builder.val(add);
							builder.assign(QTypeInfo.Int);
							var first=bodyCopy.First;
							bodyCopy.PrependExpressionInstruction(ref first,first.LineNumber, builder);
						}
						else
							bodyCopy.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { "$Z"+iteratorVariableName, add } },true,true,false,false);

						unrolledBody.AppendBlock(bodyCopy);
					}
				}


			}

			unrolledBody.ApplyTransform(new SimpleAlgebraicSimplification(true) { flattenExpr=false}, contextProvider);

			// Each local function in the copies gets a unique local name. An assignment of the new
			// name to the old one is placed before its exit jump, and then its body is recompiled
			// in a compiler context of its own.
			foreach(var func in unrolledBody.EnumLocalFunctions())
			{
				var name=contextProvider.AddUniqueLocalVariable(func.Name,func.descriptor.typeInfo,string.Empty);

				var builder=new PostFixExpressionBuilder();
				builder.variableRef(func.Name,func.descriptor.typeInfo);
				builder.variableRef(name,func.descriptor.typeInfo);
				builder.assign(func.descriptor.typeInfo);

				var exitJump=func.ExitJump;

				unrolledBody.PrependExpressionInstruction(ref exitJump,func.LineNumber,builder);

				func.Name=name;

				unrolledBody.PushRange(func.Body);
				// Constant vector indices are optimized only inside the function body, bracketed
				// by PushRange and PopRange.
				unrolledBody.OptimizeConstantVectorIndices(contextProvider);
				unrolledBody.PopRange();

				var compiler=contextProvider.Compiler;
				// SaveState together with the RestoreState in the finally drops the pushed
				// function context whether or not compilation succeeds.
				compiler.Contexts.SaveState();
				compiler.Contexts.Push(new Compiler.Context(compiler, func));
				try {
					compiler.PhaseII_CompileRange(func.Content, true);
				}
				catch (Exception e)
				{
					var messageBuilder=new StringBuilder();
					messageBuilder.AppendFormat("--- Error loop unrolling of the loop on line {0}",forLoop.first.LineNumber);
					messageBuilder.AppendLine();
					// If the content itself cannot be printed, the message keeps the header and
					// the original error without it.
					try {
						messageBuilder.Append("[`");
						messageBuilder.AppendLine(new CodeBlock(func.Content).ToString());
						messageBuilder.AppendLine("']");
					}
					catch (Exception)
					{
					}
					messageBuilder.AppendLine();
					messageBuilder.AppendLine(e.Message);

					var ce = e as CompilerException;

					// Rethrows at the loop's line, keeping the source text only when the original
					// error was a CompilerException.
					throw new CompilerException(compiler.Program.module_name, forLoop.first.LineNumber, messageBuilder.ToString(),ce?.line_text,null);
				}
				finally {
					compiler.Contexts.RestoreState(false);
				}
			}

			unrolledBody.AppendInstruction(InstructionNodes.CreateNop(0), true);


			// The unrolled loop reuses the original iterator, with the shifted lower bound, the
			// new step and the reduced upper bound.
			var exBlock=CodeBlock.MakeFor(unrolledBody, iteratorNode, lowerbound, newStep, upperbound, 10000,false);

			// The remainder loop below is also inserted before forLoop.first, so it follows the
			// unrolled loop and both precede the original until that is removed.
			var range=cb.InsertBlock(forLoop.first,exBlock);

			cb.PushRange(range);

			// A remainder loop is needed unless the trip count is a constant multiple of n.
			// Example: 10 iterations with n 4 give an IEEERemainder of 2, so a remainder loop is
			// added.
			if (!numIterationsNode.IsConstantScalar() || Math.IEEERemainder(numIterationsNode.GetConstantValue(),n)!=0) {
				ExpressionTreeNode rest;
				// For steps above one the remainder starts at (upper+1) - max(upper+1-lower, 0) mod n.
				// Example: lower 0, upper 9, n 4 gives 10-2 = 8; lower 1 gives 10-1 = 9; an empty
				// range (lower 5, upper 1) gives 2, so the remainder is empty too.
				if (newStepValue>1) {
					var builder = new PostFixExpressionBuilder();
					builder.val(forLoop.upperboundNode);
					builder.constant(1);
					builder.op(OperatorTypes.OP_ADD,QTypeInfo.Int);
					builder.val(forLoop.upperboundNode);
					builder.constant(1);
					builder.op(OperatorTypes.OP_ADD,QTypeInfo.Int);
					builder.val(forLoop.lowerboundNode);
					builder.op(OperatorTypes.OP_SUB,QTypeInfo.Int);
					builder.constant(0);
					builder.function("max", 2,QTypeInfo.Int);
					builder.constant(n);
					builder.function("mod", 2,QTypeInfo.Int);
					builder.op(OperatorTypes.OP_SUB,QTypeInfo.Int);

					rest=builder;
				}
				else
				{
					// With a step of at most one, the remainder starts at lower + (count - count
					// mod n) * (newStep/n). Example: lower 0, count 10, n 4, no step gives 0 + 8*1
					// = 8.
					var builder = new PostFixExpressionBuilder();
					builder.val(forLoop.lowerboundNode);
					builder.val(numIterationsNode);
					builder.val(numIterationsNode);
					builder.constant(n);
					builder.function("mod", 2,QTypeInfo.Int);
					builder.op(OperatorTypes.OP_SUB,QTypeInfo.Int);
					builder.constant(newStepValue / n);
					builder.op(OperatorTypes.OP_MULTIPLY,QTypeInfo.Int);
					builder.op(OperatorTypes.OP_ADD,QTypeInfo.Int);

					rest=builder;
				}

				CodeBlock.PrecalculateConstants(rest);

				// Without a step the remainder's bound variable holds only the upper bound (an int), so
				// it gets a name of its own instead of the unrolled loop's [lower, step, upper] vector.
				var block=CodeBlock.MakeFor((CodeBlock)forBody.Clone(), iteratorNode, rest, forLoop.stepValue, forLoop.upperboundNode, forLoop.stepValue==null ? 10001 : 10000,false);

				cb.InsertBlock(forLoop.first, block);
			}

			cb.PopRange();

			// The original loop is removed only after both new loops are in place.
			cb.RemoveRange(forLoop.Range);
			cb.OptimizeForLoops(contextProvider,false,true);
			cb.EliminateNops();

			// Loop cleanup and nop removal change the instructions, so control flow is analyzed
			// again before forLoop is looked up.
			ControlFlowAnalyzer.Analyze(cb.Range);

			forLoop=cb.Range.Select((c) => c.ControlStructure).OfType<ForLoop>().FirstOrDefault();

			return true;
		}

		/// <summary>
		/// Decides whether interleaving is possible and fills loopLookup and loopEndLookup. It
		/// first visits forLoop and every nested loop parent-first, requiring bounds and step to be
		/// locally constant given the iterators of the loops around each one. It then walks the
		/// body up to a terminator, passing over jump-false instructions owned by a nested loop but
		/// outside its body, and rejecting other jump-false, local jump and switch instructions.
		/// </summary>
		private bool CheckInterleavingConditions(CodeBlock cb, CodeBlock body, Dictionary<InstructionNode, ForLoop> loopLookup, Dictionary<InstructionNode,ForLoop> loopEndLookup)
		{
			try {
				// The visit runs with cb's range narrowed to forLoop; the finally restores the
				// range even if the visitor throws.
				cb.PushRange(forLoop.Range);
				forLoop.Visit<ForLoop>(ControlStructure.VisitingStrategy.ParentFirst, (subLoop)=> {
					var lineno=subLoop.first.LineNumber;

					// Iterators of the loops enclosing subLoop count as constants when its bounds
					// are checked.
					var parentLoops=new HashSet<string>(this.EnumParentIterators(subLoop));

					
					if (!cb.IsExpressionLocallyConstant(subLoop.lowerboundNode, parentLoops)) {
						report?.Invoke(lineno, "Automatic vectorizer - loop lower bound `{0}` is non-constant!", subLoop.lowerboundNode.ToString());
						interleave=false;
					}

					if (!cb.IsExpressionLocallyConstant(subLoop.upperboundNode, parentLoops)) {
						report?.Invoke(lineno, "Automatic vectorizer - loop upper bound `{0}` is non-constant!", subLoop.upperboundNode.ToString());
						interleave=false;
					}

					if (subLoop.stepValue!=null && !cb.IsExpressionLocallyConstant(subLoop.stepValue, parentLoops)) {
						report?.Invoke(lineno, "Automatic vectorizer - step value `{0}` is non-constant!",subLoop.stepValue.ToString());
						interleave=false;
					}

					// The visitor always returns true; failure is signalled only by clearing
					// interleave and reporting.
					return true;
				},null,null, false);
			}
			finally
			{
				cb.PopRange();
			}

			if (interleave) {
				ForLoop lastLoop=null;


				foreach (var insnode in body.EnumInstructions()) {
					if (insnode.IsTerminator())
						break;
					if (insnode.IsNop())
						continue;

					var loop=insnode.ControlStructure as ForLoop;

					if (loop!=null && loop.first==insnode) {
						// Both the header and the last instruction are keys, so Transform can open
						// and close each rebuilt nested loop as it meets them.
						loopLookup[insnode]=loop;
						loopEndLookup[loop.last]=loop;

						lastLoop=loop;
					}

					if (loop!=null && (insnode.Type==InstructionTypes.II_JUMP_FALSE || insnode.Type==InstructionTypes.II_JUMP_FALSE)) {
						if (!loop.Body.Range.Contains(insnode)) {
							continue;
						}
					}

					if ((insnode.Type==InstructionTypes.II_JUMP_FALSE || insnode.Type==InstructionTypes.II_JUMP_FALSE || insnode.Type==InstructionTypes.II_JUMP_LOCAL || insnode.Type==InstructionTypes.II_SWITCH)) {
						interleave=false;
						if (report!=null)
							report(insnode.LineNumber, "Automatic vectorizer - statement cannot be vectorized!");
					}

					if (insnode.Type!=InstructionTypes.II_JUMP_FALSE) {
						if (lastLoop!=null && (InstructionList.Distance(lastLoop.first, insnode)>=0 && InstructionList.Distance(lastLoop.Body.first, insnode)<0)) {
							continue;
						}

						if (loopLookup.Values.Any((v) => v.last == insnode)) {
							continue;
						}
					}
				}
			}

			return interleave;
		}

		

		/// <summary>
		/// Builds name+constant; for 0 or less it returns the plain reference, so lane 0 uses the
		/// iterator as is.
		/// </summary>
		static private ExpressionTreeNode AddConstantToIterator(string iteratorName, int constant)
		{
			var builder=new PostFixExpressionBuilder();
			builder.variableRef(iteratorName,QTypeInfo.Int);

			if (constant > 0)
			{
				builder.constant(constant);
				builder.op(OperatorTypes.OP_ADD,QTypeInfo.Int);
			}

			return builder;
		}


		/// <summary>
		/// Yields the iterator names of all enclosing for loops, nearest first, skipping other
		/// control structures.
		/// </summary>
		private IEnumerable<string> EnumParentIterators(ForLoop loop)
		{
			for (ControlStructure s=loop.parent;s!=null;s=s.parent)
			{
				if (s is ForLoop)
				{
					yield return ((ForLoop)s).iteratorNode.GetVariableName();
				}
			}
		}

		/// <summary>
		/// Appends the trip-count expression to builder; a constant negative step subtracts 1
		/// instead of adding it, and the result is truncated with int() when a step exists or a
		/// bound is not integer. Example: 0 to 9 step 2 gives int(10/2) = 5, and 9 down to 0 step
		/// -1 gives int(-10/-1) = 10.
		/// </summary>
		internal static void CalculateNumLoopIterations(PostFixExpressionBuilder builder, ForLoop forLoop)
		{
			// Integer arithmetic is used only when both bound types carry the Integer flag.
			var isInt=(forLoop.upperboundNode.TypeInfo.flags & forLoop.lowerboundNode.TypeInfo.flags & QTypeInfo.Flags.Integer)>0;

			// Reverse applies only to a step known to be a negative constant; a non-constant step
			// is counted as ascending.
			bool reverse=forLoop.stepValue!=null && forLoop.stepValue.IsConstantInt(out var stepVal) && stepVal<0;

			//<count>=(<upper>-<lower>+1)/<step>
			builder.val(forLoop.upperboundNode);
			builder.val(forLoop.lowerboundNode);
			builder.op(OperatorTypes.OP_SUB, isInt ? QTypeInfo.Int : QTypeInfo.Scalar);
			builder.constant(!reverse ? 1 : -1);
			builder.op(OperatorTypes.OP_ADD, isInt ? QTypeInfo.Int : QTypeInfo.Scalar);
			if (forLoop.stepValue!=null) {
				builder.val(forLoop.stepValue);
				builder.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Scalar);
			}

			if (!isInt || forLoop.stepValue!=null)
			{
				builder.function("int", 1,QTypeInfo.Int);
			}
		}

		static ExpressionTreeNode CalculateNumIterations(ForLoop forLoop)
		{
			var builder=new PostFixExpressionBuilder();
			CalculateNumLoopIterations(builder,forLoop);
			// An empty range counts 0 iterations, not a negative number.
			builder.constant(0);
			builder.function("max", 2,QTypeInfo.Int);

			ExpressionTreeNode numIterationsNode=builder;
			// Folding makes the result a constant node when bounds and step are constant.
			CodeBlock.PrecalculateConstants(numIterationsNode);

			return numIterationsNode;
		}
	}
}
