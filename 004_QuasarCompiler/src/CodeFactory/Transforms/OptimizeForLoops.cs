using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("For-loop optimizer", "FOROPT")]
    public class OptimizeForLoops : ICodeBlockTransform
    {
        protected bool aggressive;
        protected bool eliminate_nops;
        protected bool preserve_iterator = true;

        public OptimizeForLoops(bool aggressive = false, bool preserve_iterator = true, bool eliminate_nops = false)
        {
            this.aggressive = aggressive;
            this.preserve_iterator = preserve_iterator;
            this.eliminate_nops = eliminate_nops;
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresControlFlow | CodeBlockTransformFlags.RequiresBasicBlocks; }
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;

            // Copied to an array because loops are removed from the code block while iterating.
            foreach (ForLoop fl in cb.EnumForLoops().ToArray())
            {
                if (fl.isEliminated) continue;
                    
                int lb, ub, step;
                List<ForLoop> innerLoops = new List<ForLoop>();
                bool emptyForLoop = IsEmptyForLoop(fl, innerLoops);
                if (emptyForLoop) // eliminate whole expression
                {
                    var bb = fl.first.BasicBlock;

                    // Removing the loop changes the iterator's exit value, so unless aggressive
                    // each nested iterator gets its exit value assigned first.
                    if (!aggressive) // exit value of loop iterator will be different
                    {
                        InstructionNode nextInstruction = fl.first;
                        foreach (var il in innerLoops)
                        {
                            if (preserve_iterator)
                            {
                                ExpressionTreeNode exitValue = GetForLoopExitValue(il);
                                        
                                // generate iterator assignment, preserve iterator
                                var newIns = cb.PrependExpressionInstruction(ref nextInstruction, il.first.LineNumber,
                                    il.iteratorNode.DeepCopy().Assign(exitValue, il.iteratorNode.TypeInfo));
                                newIns.BasicBlock = bb;
                                newIns.Flags |= DebuggingFlags.ProhibitStop; // prevent debugger from stopping at such generated assignments
                            }
                            // Keeps the loop's range starting at the generated assignments so
                            // RemoveRange below does not delete them.
                            fl.first = nextInstruction; // set new first instruction of the loop
                        }
                    }

                    // remove all instructions in for loop
                    cb.RemoveRange(fl.Range);
                    // Marks nested loops so later iterations of the outer foreach skip them, since
                    // they were removed with the outer loop.
                    innerLoops.ForEach(loop => loop.isEliminated = true);
                    changed = true;
                }
                else
                {
                    // only one iteration, so bringing the body of for loop one level up
                    var oneIter = fl.lowerboundNode.Equals(fl.upperboundNode);
                    bool zeroIter = false;
                    // Constant bounds with a positive step (default 1) where lb + step > ub run at
                    // most once, e.g. lb 3, ub 4, step 2.
                    if (fl.lowerboundNode.IsConstantInt(out lb) && fl.upperboundNode.IsConstantInt(out ub) && fl.stepValue.IsConstantInt(out step, 1) && step > 0 && lb + step > ub)
                    {
                        oneIter = true;

                        // Only the step > 0 branch can hold here, so zero iterations means lb >
                        // ub; such a loop is removed outright below.
                        if (step > 0 && lb > ub || step < 0 && lb < ub)
                            zeroIter = true;
                    }
                    // A continue in the body relies on the loop structure, so such a loop is never
                    // flattened.
                    if (fl.flags.HasFlag(ForLoopFlags.HasContinue)) oneIter = false;
                    if (oneIter)
                    {
                        InstructionRange whileDefinition = fl.Range;
                        cb.PushRange(whileDefinition);

                        // Without an assignment to the iterator inside the range the loop shape is
                        // not the expected one, so it is left untouched.
                        if (!cb.EnumAssignmentsTo(fl.iteratorNode).Any())
                        {
                            cb.PopRange();
                            continue;
                        }
                        if (fl.Body.IsEmpty || zeroIter)
                        {
                            cb.RemoveRange(whileDefinition);
                            cb.PopRange();
                            changed = true;
                            continue;
                        }

                        // remove only the single code attribute directly preceding the for-loop declaration
                        if (fl.first.Previous != null && fl.first.Previous.Type == InstructionTypes.Expression && fl.first.Previous.Expr.IsCodeAttribute())
                            cb.FastRemoveRange(InstructionRange.Single(fl.first.Previous));

                        string iterName;
                        if (fl.iteratorNode.IsVariableRef(out iterName))
                        {
                            // now iterator will be substituted with its initial value to improve performance of loop body
                            cb.PushRange(fl.Body.Range);
                            // Inside the body the iterator can only hold its initial value, so
                            // every use is replaced by the lower bound.
                            cb.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() { { iterName, fl.lowerboundNode }});
                            cb.PopRange();
                        }

                        // removing for-loop declaration
                        cb.RemoveRange(new InstructionRange(fl.first, fl.Body.first.Previous));

                        // removing loop iterator assignment at the end of the body
                        cb.RemoveRange(new InstructionRange(fl.last.Previous, fl.last));

                        // replacing with a single assignment "iterName = lb;" if iterator itself is not eliminated (e.g. 'preserve_iterator' is enabled)
                        if (preserve_iterator)
                        {
                            // be careful, while also checked for emmittance of single instruction of type ControlStructureBegin which should not be removed.
                            var firstBodyInstruction = fl.Body.first;
                            var firstInsControlStructure = firstBodyInstruction.ControlStructure;
                            // True when the body begins with a nested control structure whose
                            // first instruction is the body's first instruction.
                            var singleBodyIns = object.ReferenceEquals(firstBodyInstruction, firstInsControlStructure.first);

                            var assignBuilder = new PostFixExpressionBuilder();
                            assignBuilder.val(fl.iteratorNode);
                            assignBuilder.val(fl.lowerboundNode);
                            assignBuilder.assign(fl.iteratorNode.TypeInfo);

                            // prepend instruction instead of inserting, to maintain correct order
                            var assignIns = cb.PrependExpressionInstruction(ref firstBodyInstruction, fl.Body.first.LineNumber,
                                (ExpressionTreeNode)assignBuilder);
                            assignIns.Flags |= DebuggingFlags.ProhibitStop;

                            if (firstInsControlStructure.Type == ControlStructureTypes.ForLoop)
                            {
                                // if first body instruction emmitted exactly one instruction, hence equal to the and type being ControlStructureBegin, skip it.
                                if (singleBodyIns)
                                    firstBodyInstruction.ControlStructure.first = firstBodyInstruction.Skip(2);
                                // else no action is needed
                            }
                            //else each ControlStructureBegin should emmit at least one instruction. thus no action and no error occurs
                        }
                        cb.PopRange();

                        fl.isEliminated = true;
                        changed = true;
                    }
                    else if (aggressive)
                    {
                        // remove the loop control when the body does not depend on the iterator
                        var eqComparer = new TypelessExpressionTreeNodeEqualityComparer();
                        var bodyRange = fl.Body.Range;
                        // Collects every expression the body reads; a missing data flow entry
                        // counts as no inputs.
                        var inputs = bodyRange.SelectMany(ins => (ins.DataFlow != null) ? ins.DataFlow.inputs : new ExpressionTreeNode[] { }).Distinct().ToArray();
                        var outputs = bodyRange.SelectMany(ins => (ins.DataFlow != null) ? ins.DataFlow.outputs : new ExpressionTreeNode[] { }).Distinct().ToArray();
                        // The iterator is neither read nor written in the body, so only the loop
                        // control is dropped and the body runs once.
                        if (!inputs.Contains(fl.iteratorNode, eqComparer) && !outputs.Contains(fl.iteratorNode, eqComparer))
                        {
                            foreach (var i in fl.Range)
                            {
                                // Header and footer instructions are removed one at a time; body
                                // instructions are kept.
                                if (!bodyRange.Contains(i))
                                    cb.FastRemoveRange(InstructionRange.Single(i));
                            }
                            changed = true;
                        }
                    }
                }
            }

            // Removals may leave no-op instructions behind, cleaned up only when requested.
            if (changed && eliminate_nops)
                cb.EliminateNops(false);

            return changed;
        }

        // produce expression that computes the value of the loop iterator after the loop has completed
        static ExpressionTreeNode GetForLoopExitValue(ForLoop fl)
        {
            int step;
            // A null step means a step of 1; for a unit step the exit value is ub + step, e.g. ub
            // 9, step 1 gives 10.
            if (fl.stepValue == null || (fl.stepValue.IsConstantInt(out step) && (step == 1 || step == -1)))
                return fl.upperboundNode.DeepCopy().Add((fl.stepValue ?? ExpressionTreeNodeUtils.MakeConstant(1)));
            // General step: lb + int((ub - lb + step - 1) / step) * step, e.g. lb 0, ub 9, step 4
            // gives 0 + int(12 / 4) * 4 = 12.
            var builder = new PostFixExpressionBuilder();
            builder.val(fl.lowerboundNode);
            builder.val(fl.stepValue);
            builder.val(fl.upperboundNode);
            builder.val(fl.lowerboundNode);
            builder.subtract();
            builder.val(fl.stepValue);
            builder.add();
            builder.constant(1);
            builder.subtract();
            builder.val(fl.stepValue);
            // Division is done as a scalar and truncated by int(), so a non-exact quotient rounds
            // toward the next whole step count.
            builder.op(OperatorTypes.Divide, TypeSystem.QTypeInfo.Scalar);
            builder.function("int", 1, TypeSystem.QTypeInfo.Int);
            builder.op(OperatorTypes.Multiply, TypeSystem.QTypeInfo.Int);
            builder.op(OperatorTypes.Add, TypeSystem.QTypeInfo.Int);
            ExpressionTreeNode exitValue = (ExpressionTreeNode)builder;
            // Folds the expression when bounds and step are constants, so the generated assignment
            // is a single literal.
            CodeBlock.PrecalculateConstants(exitValue);
            return exitValue;
        }

        // determine if for-loop contains no instructions (empty body, e.g. no unsafe calls, no stores, etc..)
        // handles multi-dimensional loops
        // adds the visited nested for-loops to innerLoops; returns true if they are identified as empty
        static bool IsEmptyForLoop(ForLoop outerLoop, List<ForLoop> innerLoops)
        {
            while (true)
            {
                innerLoops.Add(outerLoop);

                var body = outerLoop.Body;

                // body is empty
                if (body.IsEmpty)
                    return true;

                // body contains kernel code attributes (hints for compiler)
                if (body.Range.All(r => r.IsCodeAttribute() && IsKernelCodeAttribute(new CodeAttribute(r.Expr).name)))
                    return true;

                // body contains another nested for-loop => one for-loop may have >1 iterator variables
                // this optimization applies also for loops with multiple iterators as long as they are nested and ONLY body outer for-loop command is a single for-loop command
                if (body.first.ControlStructure == body.last.ControlStructure && body.first.ControlStructure.Type == ControlStructureTypes.ForLoop)
                {
                    outerLoop = (ForLoop)body.first.ControlStructure;
                    continue;
                }
                break;
            }
            return false;
        }

        /// <summary>
        /// Attribute names treated as hints rather than executable code.
        /// </summary>
        static bool IsKernelCodeAttribute(string name)
        {
            return name == "kernel"
                   || name == "kernel_transform"
                   || name == "kernel_accumulator"
                   || name == "function_transform"
                   || name == "kernel_arg";
        }
    }
}
