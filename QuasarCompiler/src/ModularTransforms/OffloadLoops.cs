/*
 * Turns a host for-loop whose body launches a kernel into a loop inside that kernel. Process walks
 * the schematics for for-loop components, and IsForLoopEligable checks what the loop body contains
 * and how its iterator flows. ModularOptimizationFw.ExpandComponent then expands the loop's
 * subschematics. The kernel body, without its last instruction, is wrapped in a new for-loop that
 * ends each iteration with a grid barrier, and requireFusion is set on the transform data.
 * AnyOutputIsParallelDo is the data-flow search that rejects loops whose iterator reaches a
 * parallel or serial do.
 */
namespace Quasar.Compiler.ModularTransforms
{
    using System.Linq;
    using System.Collections.Generic;
    using System.ComponentModel;

    using static Quasar.Compiler.InstructionNodes;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.FunctionTransforms;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.CodeFactory.ControlFlow;
    using TypeSystem;

    [ModularTransform("Offload loops"), Description(
        @"Moves loops from host functions to kernel functions, constructing a ""mega""-kernel.")]
    class OffloadLoops : ModularTransformBase
    {
        public OffloadLoops()
        {
        }

        /// <summary>
        ///     Checks whether a for-loop is eligable for offloading. 
        /// </summary>
        private bool IsForLoopEligable(Components.ControlStructureComponent controlStructure, Schematics schematics)
        {
            // Process passes only components whose Type is ForLoop.
            var loop = (ForLoop)controlStructure;

            string iteratorName;
            // A loop whose iterator node is not a plain variable reference is rejected.
            if (!loop.iteratorNode.IsVariableRef(out iteratorName))
                return false;

            var iteratorArg = schematics.components.OfType<Components.InputArgument>().FirstOrDefault(
                    arg => arg.argType == ArgumentTypes.LoopIterator && arg.name == iteratorName);

            // If the iterator's value reaches a parallel or serial do through any chain of wires,
            // the loop is rejected.
            if (iteratorArg != null && AnyOutputIsParallelDo(iteratorArg))
                return false;

            Components.LocalFunction kernelFunction = null;
            Components.ParallelSerialDo parallelDo = null;

            // Each component gets a class: 0 for arguments, 1 for kernel local functions, 2 for
            // parallel or serial do, 4 for unused results and size or assert calls, 5 for results
            // used once, and 3 for anything else. The tests run in this order, so a size call used
            // once lands in 5, and a kernel function lands in 1 even if its result is unused.
            return schematics.components
                    .GroupBy(c =>
                    {
                        if (c is Components.InputArgument || c is Components.OutputArgument)
                            return 0;
                        var f = c as Components.LocalFunction;
                        if (f != null && f.function.descriptor.functionType == FunctionTypes.KernelFunction)
                            return 1;
                        if (c is Components.ParallelSerialDo)
                            return 2;
                        if (c.IsResultUnused)
                            return 4;
                        if (c.IsUsedOnce)
                            return 5;
                        var e = c as Components.Expression;
                        if (e != null && (e.expr.IsFunction("size") || e.expr.IsFunction("assert")))
                            return 4;
                        return 3;
                    })
                    .All(group =>
                    {
                        // Any class-3 component makes the loop ineligible. Classes 1 and 2 pass
                        // only when SingleOrDefaultNoException returns a component, which is also
                        // stored in the captured locals.
                        switch (group.Key)
                        {
                            case 0:
                            case 4:
                            case 5:
                                return true;
                            case 1:
                                kernelFunction = (Components.LocalFunction)group.SingleOrDefaultNoException();
                                return kernelFunction != null;
                            case 2:
                                parallelDo = (Components.ParallelSerialDo)group.SingleOrDefaultNoException();
                                return parallelDo != null;
                            default:
                                return false;
                        }
                    });
        }

        /// <summary>
        ///     Iteratively searches a ForLoopComponent in the schematics for the host function below and tries to build a
        ///     "mega-kernel" using the FoldBodyIntoParallelDo modular transform.
        /// </summary>
        /// <returns>true if any for-loop could be offloaded</returns>
        public override bool Process(ModularTransformData mtd)
        {
            bool success = false;

            // Walks every node of the schematics but considers only control structures of type
            // ForLoop.
            foreach (var node in from n in Utils_II.GetNodeEnumerator(mtd.schematics.components, true)
                                 where n.Value is Components.ControlStructureComponent && ((Components.ControlStructureComponent)n.Value).Type == Quasar.Compiler.CodeFactory.ControlFlow.ControlStructureTypes.ForLoop
                                 select n)
            {
                var cs = (Components.ControlStructureComponent)node.Value;
                var schems = cs.GetSubschematics();

                if (IsForLoopEligable(cs, schems))
                {
                    // A null result means nothing was expanded, and the loop is left untouched.
                    var expanded = ModularOptimizationFw.ExpandComponent(node, mtd.schematics, schems, mtd.log);

                    if (expanded != null)
                    {
                        // After expansion, Single expects exactly one kernel function and one
                        // parallel or serial do, and throws otherwise.
                        var kernelFunction = expanded.OfType<Components.LocalFunction>().Single();
                        var parallelDo = expanded.OfType<Components.ParallelSerialDo>().Single();

                        var codeBlock = new CodeBlock(kernelFunction.function.Body);

                        var loop = (ForLoop)cs;

                        // Everything in the kernel body except its last instruction becomes the
                        // new loop body.
                        var schematicRange = kernelFunction.function.Body.WithoutLast;
                        // The new int iterator takes the original iterator's name, altered by
                        // GetUniqueName if the kernel already has a local variable of that name.
                        var item = ExpressionTreeNodeUtils.MakeVariableRef(
                            Utils_II.GetUniqueName(new HashSet<string>(kernelFunction.function.localVariables.Keys), loop.iteratorNode.GetVariableName(), null),
                            QTypeInfo.Int);

                        // A grid barrier is appended to the copied range, so every iteration of
                        // the generated loop ends with it.
                        var schematicsBlock = AppendGridBarrier(new CodeBlock(schematicRange.Copy(), true, true));

                        // The bounds and step are deep copies from the host loop, and a null step
                        // stays null. The new loop carries the line number where the original loop
                        // starts.
                        var forLoopBlock = CodeBlock.MakeFor(
                            schematicsBlock,
                            item,
                            loop.lowerboundNode.DeepCopy(),
                            loop.stepValue?.DeepCopy(),
                            loop.upperboundNode.DeepCopy(),
                            (int)loop.first.LineNumber.start);

                        // The loop is inserted before the original range, and that range is then
                        // removed, which leaves the loop in its place.
                        codeBlock.InsertBlock(schematicRange.First, forLoopBlock);
                        codeBlock.RemoveRange(schematicRange);

                        success = true;
                        // success and requireFusion are set once any loop is offloaded, and the
                        // walk continues to other loops.
                        mtd.requireFusion = true;
                    }
                }
            }

            return success;
        }

        private CodeBlock AppendGridBarrier(CodeBlock cb)
        {
            cb.AppendInstruction(InstructionNodes.CreateGridBarrier(new LineNumberRange()));
            return cb;
        }

        /// <summary>
        /// Searches breadth-first along output wires from startcomponent and returns true at the
        /// first wire that ends at a ParallelSerialDo. Components are marked when dequeued and not
        /// enqueued again once marked, so a cycle of wires still ends the search. false means no
        /// such component is reachable.
        /// </summary>
        private bool AnyOutputIsParallelDo(Component startcomponent)
        {
            Queue<Component> queue = new Queue<Component>();
            HashSet<Component> componentsInQueue = new HashSet<Component>();
            queue.Enqueue(startcomponent);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                componentsInQueue.Add(current);
                foreach (var outWire in current.outputWires)
                {
                    if (outWire.end.component is Components.ParallelSerialDo)
                        return true;
                    if (!componentsInQueue.Contains(outWire.end.component))
                        queue.Enqueue(outWire.end.component);
                }
            }

            return false;
        }
    }
}
