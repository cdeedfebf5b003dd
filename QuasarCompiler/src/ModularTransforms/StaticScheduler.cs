/*
 * Reorders the components of a schematic and of its nested subschematics to lower a cost that the
 * kernel fusion strategy selects. Process picks one cost criterion or a weighted
 * FusedCostCriterion. MinimizeCriterion then handles subschematics first, applies the rule-based
 * moves of PerformSmartPreordering, and runs a bounded best-first search that repeatedly chooses
 * which later component fills the next slot. Criteria score either a whole order or the change
 * caused by rotating one component forward into an earlier slot. All of these steps read and
 * update each component's sequenceIndex, which has to match the component's position in the
 * working list, because dependency checks and cost deltas rely on it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// Scheduler transform. Its only public behaviour is Process, which either declines
    /// (NoReordering) or reorders the schematic in place and reports whether anything moved.
    /// </summary>
    [ModularTransform("Static scheduler")]
    [Description("Static scheduling of operations, according to the dependency graph, in order to yield better memory characteristics.")]
    public class StaticScheduler : ModularTransformBase
    {
        /// <summary>
        /// Cost that grows with the distance, in slots, between each matrix-typed value and the
        /// component that consumes it. Scalar and vector expressions also pay a position-dependent
        /// term, so lower costs favour orders that keep matrix producers close to their consumers.
        /// </summary>
        class MaximizeResourceReuse : ICostCriterion
        {
            /// <summary>
            /// Multiplier for the position term. An all-scalar or all-vector expression at sequence
            /// index 4 adds 40 to the cost.
            /// </summary>
            private const int ORDER_WEIGHT = 10;

            /// <summary>
            /// Reads sequenceIndex rather than list positions, so the indices must already be in
            /// step with the order being scored.
            /// </summary>
            public double CalculateCost(List<LinkedListNode<Component>> components)
            {
                //
                // Calculate the total wire length.
                //

                double cost = 0;
                foreach (var component in components)
                {
                    // Only buses that pass Filter (matrix types) count. A consumer at index 7 that
                    // reads a matrix produced at index 3 adds 4.
                    cost += component.Value.inputBuses
                        .Where(bus => Filter(bus))
                        .Sum(bus => component.Value.sequenceIndex - 
                            component.Value.GetInputBusWire(bus).start.component.sequenceIndex);

                    var expr = component.Value as Components.Expression;
                    if (expr != null)
                    {
                        // This applies only when every input and output bus is scalar or vector.
                        // One matrix bus on the expression removes the position term for it.
                        if (expr.inputBuses.Concat(expr.outputBuses).All(arg => arg.dataType.IsScalar() || arg.dataType.IsVecXType()))
                        {
                            cost += ORDER_WEIGHT * component.Value.sequenceIndex;
                        }
                    }
                }

                return cost;
            }

            /// <summary>
            /// Records the unweighted cost under "Resource usage". When this criterion sits inside
            /// FusedCostCriterion, the recorded value is the raw cost and not the weighted one.
            /// </summary>
            public double CalculateCostDetail(List<LinkedListNode<Component>> components, Dictionary<string, double> details)
            {
                var cost = CalculateCost(components);
                details["Resource usage"] = cost;

                return cost;
            }

            /// <summary>
            /// Estimates the cost change from moving the component at insertIndex up to pivotIndex,
            /// as Permute does. Components in between shift down by one. The existing sequence
            /// indices are read as the old order, and Swizzle maps them to the new one, so the list
            /// is not modified here.
            /// </summary>
            public double CalculateCostDelta(List<LinkedListNode<Component>> components, int pivotIndex, int insertIndex)
            {
                double cost = 0;
                var referenceComparer = new ReferenceComparer<BusInstance>();
                // Only components inside the rotated window change position, so only their wires
                // are subtracted at the old positions and added back at the new ones. Output wires
                // count only when they end after insertIndex, because wires inside the window are
                // already covered through the consumers' input side.
                for (int i = pivotIndex; i <= insertIndex; i++)
                {
                    var component = components[i];
                    // newIndex is the slot this window member takes after the rotation. With pivot
                    // 2 and insert 5, the member at 5 gets 2 and the member at 3 gets 4.
                    int newIndex = Swizzle(component.Value.sequenceIndex, pivotIndex, insertIndex);

                    //
                    // The cost of not fusing.
                    // 

                    // (source) => (this)
                    cost = cost - component.Value.inputBuses
                        .Where(bus => Filter(bus))
                        .Sum(bus => component.Value.sequenceIndex - component.Value.GetInputBusWire(bus).start.component.sequenceIndex);
                    // (this) => (other)
                    cost = cost - component.Value.outputBuses.Distinct(referenceComparer)
                        .SelectMany(bus => component.Value.GetOutputBusWires(bus))
                        .Where(wire => wire.end.component.sequenceIndex > insertIndex && Filter(wire.end))
                        .Sum(wire => wire.end.component.sequenceIndex - component.Value.sequenceIndex);

                    //
                    // The cost of having it fused in a new place.
                    //

                    // (source) => (this)
                    cost = cost + component.Value.inputBuses
                        .Where(bus => Filter(bus))
                        .Sum(bus => newIndex - Swizzle(component.Value.GetInputBusWire(bus).start.component.sequenceIndex, pivotIndex, insertIndex));
                    // (this) => (other)
                    cost = cost + component.Value.outputBuses.Distinct(referenceComparer)
                        .SelectMany(bus => component.Value.GetOutputBusWires(bus))
                        .Where(wire => wire.end.component.sequenceIndex > insertIndex && Filter(wire.end))
                        .Sum(wire => wire.end.component.sequenceIndex - newIndex);

                    //
                    // Another heuristic to order the output matrices as far down as 
                    // possible in a multiple kernel fusion scenario.
                    //
                    var expr = component.Value as Components.Expression;
                    // The cast fails for any component that is not an Expression, and those add no
                    // position term.
                    if (expr != null)
                    {
                        if (expr.inputBuses.Concat(expr.outputBuses).All(arg => arg.dataType.IsScalar() || arg.dataType.IsVecXType()))
                        {
                            // The position term changes by ORDER_WEIGHT times the shift. A shift
                            // of +1 adds 10, and the moved component shifting from 5 to 2
                            // subtracts 30.
                            cost += ORDER_WEIGHT * (newIndex - component.Value.sequenceIndex);
                        }
                    }
                }
                // A negative result means the move lowers this criterion's cost.
                return cost;
            }

            /// <summary>
            /// Limits the wire-length terms to matrix-typed buses. The same test is applied to
            /// consumer buses at wire ends.
            /// </summary>
            private static bool Filter(BusInstance busInstance)
            {
                return busInstance.dataType.IsMatrixType();
            }

            /// <summary>
            /// Maps an old sequence index to its index after the component at insertIndex is
            /// rotated into pivotIndex. With pivot 2 and insert 5, indices 2 to 4 become 3 to 5,
            /// index 5 becomes 2, and any other index (for example 6) is unchanged.
            /// </summary>
            private static int Swizzle(int index, int pivotIndex, int insertIndex)
            {
                if (index >= pivotIndex && index < insertIndex)
                {
                    return index + 1;
                } 
                else if(index == insertIndex)
                {
                    return pivotIndex;
                }
                return index;
            }
        }

        /// <summary>
        /// A cost funciton which examines the dependencies between the following (different) components in the sequence.
        /// </summary>
        abstract class SequenceDependentCostCriterion : ICostCriterion
        {
            /// <summary>
            /// Weight for compA being scheduled directly before compB. Subclasses return small
            /// non-negative penalties, with 0 meaning no penalty.
            /// </summary>
            protected abstract double CalculateWeightForSequence(Component compA, Component compB);
            /// <summary>
            /// Key under which CalculateCostDetail stores this criterion's unweighted total.
            /// </summary>
            protected abstract string Name { get; }

            /// <summary>
            /// The cost is the sum of the weights of all adjacent pairs in list order. A list of n
            /// components has n - 1 pairs, and fewer than two components cost 0.
            /// </summary>
            public double CalculateCost(List<LinkedListNode<Component>> components)
            {
                //
                // Calculate the total cost for all sychronization barriers which are about to be issued.
                //
                double cost = 0;
                for(int i = 1; i < components.Count; i++)
                {
                    var compA = components[i - 1].Value;
                    var compB = components[i].Value;

                    cost += CalculateWeightForSequence(compA, compB);
                }
                return cost;
            }

            public double CalculateCostDetail(List<LinkedListNode<Component>> components, Dictionary<string, double> details)
            {
                double cost = CalculateCost(components);
                details[Name] = cost;

                return cost;
            }


            /// <summary>
            /// Computes only the change in adjacent-pair weights caused by moving the component at
            /// insertIndex to pivotIndex. It removes the pairs the move breaks and adds the pairs
            /// it creates, instead of rescoring the whole list.
            /// </summary>
            public double CalculateCostDelta(List<LinkedListNode<Component>> components, int pivotIndex, int insertIndex)
            {
                double cost = 0;

                // When the indices are equal the component stays in place, so no pair changes.
                if (insertIndex == pivotIndex)
                {
                    cost = 0;
                }
                else if (insertIndex == pivotIndex + 1)
                {
                    // Adjacent case: with p = pivotIndex, the order p-1, p, p+1, p+2 becomes p-1,
                    // p+1, p, p+2. This guard skips the leading pair when p is the first slot.
                    if (pivotIndex > 0)
                    {
                        cost = cost - CalculateWeightForSequence(components[pivotIndex - 1].Value, components[pivotIndex].Value);
                        cost = cost + CalculateWeightForSequence(components[pivotIndex - 1].Value, components[insertIndex].Value);
                    }
                    // The pair between the two swapped components reverses direction, and the
                    // weight does not have to be symmetric.
                    cost = cost - CalculateWeightForSequence(components[pivotIndex].Value, components[insertIndex].Value);
                    cost = cost + CalculateWeightForSequence(components[insertIndex].Value, components[pivotIndex].Value);

                    // The trailing pair exists only if something follows insertIndex.
                    if (insertIndex < components.Count - 1)
                    {
                        cost = cost - CalculateWeightForSequence(components[insertIndex].Value, components[insertIndex + 1].Value);
                        cost = cost + CalculateWeightForSequence(components[pivotIndex].Value, components[insertIndex + 1].Value);
                    }
                }
                else // Insert before.
                {
                    // General case: the component leaves the slot between insertIndex-1 and
                    // insertIndex+1, and it enters between pivotIndex-1 and pivotIndex. The three
                    // lost pairs are subtracted first.
                    if (pivotIndex > 0)
                    {
                        cost = cost - CalculateWeightForSequence(components[pivotIndex - 1].Value, components[pivotIndex].Value);
                    }
                    if (insertIndex > 0)
                    {
                        cost = cost - CalculateWeightForSequence(components[insertIndex - 1].Value, components[insertIndex].Value);
                    }
                    if (insertIndex < components.Count - 1)
                    {
                        cost = cost - CalculateWeightForSequence(components[insertIndex].Value, components[insertIndex + 1].Value);
                    }
                    // Closing the gap left at insertIndex joins its two former neighbours, when
                    // both exist.
                    if (insertIndex > 0 && insertIndex < components.Count - 1)
                    {
                        cost = cost + CalculateWeightForSequence(components[insertIndex - 1].Value, components[insertIndex + 1].Value);
                    }

                    // Adds the two pairs formed around the moved component at its new place,
                    // before the old pivot component.
                    if (pivotIndex > 0)
                    {
                        cost = cost + CalculateWeightForSequence(components[pivotIndex - 1].Value, components[insertIndex].Value);
                    }
                    if (pivotIndex < components.Count - 1)
                    {
                        cost = cost + CalculateWeightForSequence(components[insertIndex].Value, components[pivotIndex].Value);
                    }
                }
                return cost;
            }
        }

        /// <summary>
        /// A cost function which tries to make components with mutually dependent dimensionalities sequence together.
        /// </summary>
        class ReduceDimensionalityTransitions : SequenceDependentCostCriterion
        {
            /// <summary>
            /// Source of the array-size information that decides whether two differently written
            /// dimension expressions describe the same extent.
            /// </summary>
            protected Schematics schematics;

            public ReduceDimensionalityTransitions(Schematics schematics)
            {
                this.schematics = schematics;
            }

            protected override string Name
            {
                get
                {
                    return "Dimensionality changes";
                }
            }

            /// <summary>
            /// Penalties by pair: 0 if neither component is a ParallelSerialDo; 10 if exactly one
            /// is; the same 0 or 10 split on whether each last input comes from a LocalFunction; 6
            /// for different vector lengths of the dimension input; 1 for unequal sizes; otherwise
            /// 0.
            /// </summary>
            protected override double CalculateWeightForSequence(Component compA, Component compB)
            {
                var parallelSerialDoA = compA as Components.ParallelSerialDo;
                var parallelSerialDoB = compB as Components.ParallelSerialDo;
                if (parallelSerialDoA == null && parallelSerialDoB == null)
                {
                    return 0;
                }
                else if (parallelSerialDoA == null || parallelSerialDoB == null)
                {
                    return 10;
                }

                // The last input bus of a ParallelSerialDo is read as the function it runs. Which
                // source component feeds it decides whether the pair is compared further.
                var compALocalFunction = compA.GetInputBusWire(compA.inputBuses.Last()).start.component as Components.LocalFunction;
                var compBLocalFunction = compB.GetInputBusWire(compB.inputBuses.Last()).start.component as Components.LocalFunction;
                if (compALocalFunction == null && compBLocalFunction == null)
                {
                    return 0;
                }
                else if (compALocalFunction == null || compBLocalFunction == null)
                {
                    return 10;
                }

                // Input 0 of a ParallelSerialDo holds its dimensionality expression.
                var dimensionalityExprA = parallelSerialDoA.GetInputValue(0);
                var dimensionalityExprB = parallelSerialDoB.GetInputValue(0);
                if(ModularOptimizationFw.GetVectorLength(dimensionalityExprA) != ModularOptimizationFw.GetVectorLength(dimensionalityExprB))
                {
                    return 6;
                }

                // Two sizes count as equal if the expressions are equal, or if both are
                // one-argument size(...) calls on variables that schematics.arraySizes reports as
                // equal in size.
                bool equalSize = dimensionalityExprA.Equals(dimensionalityExprB) ||
                  (dimensionalityExprA.IsFunction("size", 1) &&
                  dimensionalityExprB.IsFunction("size", 1) &&
                  dimensionalityExprA.children[0].symbol.type == SymbolTypes.Variable &&
                  dimensionalityExprB.children[0].symbol.type == SymbolTypes.Variable &&
                  schematics.arraySizes.IsSizeEqual(dimensionalityExprA.children[0].GetVariableName(), dimensionalityExprB.children[0].GetVariableName()));

                if(!equalSize)
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// A cost function which tries to make parallel-do components with fuseable dependent arguments to sequence together.
        /// </summary>
        class MaximizeKernelFusions : SequenceDependentCostCriterion
        {
            protected Schematics schematics;

            public MaximizeKernelFusions(Schematics schematics)
            {
                this.schematics = schematics;
            }

            protected override string Name
            {
                get
                {
                    return "Kernel fusions";
                }
            }

            /// <summary>
            /// Penalties by pair: 2 if neither is a ParallelSerialDo, 10 if exactly one is, and 0
            /// if both are. Lower costs therefore group ParallelSerialDo components into
            /// consecutive runs.
            /// </summary>
            protected override double CalculateWeightForSequence(Component compA, Component compB)
            {
                var compAParallelSerialDo = compA as Components.ParallelSerialDo;
                var compBParallelSerialDo = compB as Components.ParallelSerialDo;
                if(compAParallelSerialDo == null && compBParallelSerialDo == null)
                {
                    return 2;
                }
                else if(compAParallelSerialDo == null || compBParallelSerialDo == null)
                {
                    return 10;
                }

                return 0;
            }
        }

        /// <summary>
        /// A cost function which tries to avoid synchronization barriers between parallel-do components.
        /// </summary>
        class MinimizeSyncGridBarriers : ReduceDimensionalityTransitions
        {
            public MinimizeSyncGridBarriers(Schematics schematics)
                : base(schematics)
            {
            }

            protected override string Name
            {
                get
                {
                    return "Synchronization barriers";
                }
            }

            /// <summary>
            /// This follows the same gate order as the base weighting but with a penalty of 3 for
            /// unequal sizes. For pairs of equal size it also compares the matrix arguments the two
            /// functions share.
            /// </summary>
            protected override double CalculateWeightForSequence(Component compA, Component compB)
            {
                var parallelSerialDoA = compA as Components.ParallelSerialDo;
                var parallelSerialDoB = compB as Components.ParallelSerialDo;
                if (parallelSerialDoA == null && parallelSerialDoB == null)
                {
                    return 0;
                }
                else if (parallelSerialDoA == null || parallelSerialDoB == null)
                {
                    return 10;
                }

                // Reaching this point requires both components to be ParallelSerialDo, so each
                // last input bus is expected to have a wire.
                var compALocalFunction = compA.GetInputBusWire(compA.inputBuses.Last()).start.component as Components.LocalFunction;
                var compBLocalFunction = compB.GetInputBusWire(compB.inputBuses.Last()).start.component as Components.LocalFunction;
                if (compALocalFunction == null && compBLocalFunction == null)
                {
                    return 0;
                }
                else if (compALocalFunction == null || compBLocalFunction == null)
                {
                    return 10;
                }

                var dimensionalityExprA = parallelSerialDoA.GetInputValue(0);
                var dimensionalityExprB = parallelSerialDoB.GetInputValue(0);
                //
                // We don't need to add a bias if the dimensionality isn't constant.
                //
                if (ModularOptimizationFw.GetVectorLength(dimensionalityExprA) != ModularOptimizationFw.GetVectorLength(dimensionalityExprB))
                {
                    return 6;
                }

                bool equalSize = dimensionalityExprA.Equals(dimensionalityExprB) ||
                  (dimensionalityExprA.IsFunction("size", 1) &&
                  dimensionalityExprB.IsFunction("size", 1) &&
                  dimensionalityExprA.children[0].symbol.type == SymbolTypes.Variable &&
                  dimensionalityExprB.children[0].symbol.type == SymbolTypes.Variable &&
                  schematics.arraySizes.IsSizeEqual(dimensionalityExprA.children[0].GetVariableName(), dimensionalityExprB.children[0].GetVariableName()));
                //
                // We don't need to add a bias if the dimensionality isn't equal.
                //
                if (!equalSize)
                {
                    return 3;
                }

                // Arguments are keyed by the variable they read, so two functions that use the
                // same variable meet under one key.
                var argsA = GetArguments(compALocalFunction, parallelSerialDoA);
                var argsB = GetArguments(compBLocalFunction, parallelSerialDoB);
                foreach(var argA in argsA)
                {
                    QTypeInfo type1 = argA.Value;
                    QTypeInfo type2;
                    // Only matrix arguments present in both functions are examined. Non-matrix
                    // arguments and arguments used by only one side never add the penalty of 2.
                    if(type1.IsMatrixType() && argsB.TryGetValue(argA.Key, out type2))
                    {
                        //
                        // The sizes aren't known in advance,
                        // we can't discover data dependencies.
                        //
                        if (!type1.IsConst || !type2.IsConst)
                        {
                            // One shared matrix argument whose type is non-constant on either side
                            // is enough to return 2, and the remaining arguments are not checked.
                            return 2;
                        }
                    }
                }
                return 0;
            }

            /// <summary>
            /// Gets all input (and output) buses connected to the given function.
            /// </summary>
            private Dictionary<ExpressionTreeNode, QTypeInfo> GetArguments(Components.LocalFunction localFunc, Components.ParallelSerialDo parallelDo)
            {
                // Pairs each non-special declared argument with the parallel-do input buses after
                // the first (the size input), in order. Each pair becomes the variable reference
                // on the wire's source and the declared type. Pairs that reference the same
                // variable, compared with types ignored, are grouped, and their types are merged
                // with TypeClass.Merge.
                var comparer = new TypelessExpressionTreeNodeEqualityComparer();
                // Here we skip the special args and the first (size/length) arg.
                return localFunc.function.descriptor.inArgs
                    .Where(KernelFunctionDefs.IsNotSpecialArg)
                    .Zip(parallelDo.inputBuses.Skip(1).Take(parallelDo.inputBuses.Count - 1),
                    (argDecl, bus) => new { @ref = parallelDo.GetInputBusWire(bus).start.GetVariableReference(), type = argDecl.type })
                    .GroupBy(x => x.@ref, comparer)
                    .ToDictionary(g => g.Key, g => TypeClass.Merge(g.Select(z => z.type)), comparer);
            }
        }

        /// <summary>
        /// Fuses two or more cost criteria together and order the components 
        /// accordingly to minimize the weighed cost defined for each separate criterion.
        /// </summary>
        class FusedCostCriterion : ICostCriterion
        {
            /// <summary>
            /// Criteria and weights are parallel arrays: weights[i] scales costCriteria[i]. Every
            /// weights entry needs a matching criterion and the reverse, or indexing fails.
            /// </summary>
            private ICostCriterion[] costCriteria;
            private double[] weights;

            public FusedCostCriterion(ICostCriterion[] costCriteria, double[] weights)
            {
                this.costCriteria = costCriteria;
                this.weights = weights;
            }

            /// <summary>
            /// Weighted sum. With weights 0.000001 and 1, a wire-length sum of 1000 contributes
            /// only 0.001 next to the other criterion's raw value.
            /// </summary>
            public double CalculateCost(List<LinkedListNode<Component>> components)
            {
                double cost = 0;
                for(int i = 0; i < costCriteria.Length; i++)
                {
                    cost += weights[i] * costCriteria[i].CalculateCost(components); 
                }
                return cost;
            }

            /// <summary>
            /// Each inner criterion writes its own unweighted value into details, while the total
            /// returned here is weighted. The logged breakdown therefore does not add up to the
            /// logged total.
            /// </summary>
            public double CalculateCostDetail(List<LinkedListNode<Component>> components, Dictionary<string, double> details)
            {
                double cost = 0;
                for (int i = 0; i < costCriteria.Length; i++)
                {
                    cost += weights[i] * costCriteria[i].CalculateCostDetail(components, details);
                }
                return cost;
            }

            /// <summary>
            /// The delta of a weighted sum is the weighted sum of the deltas, so the search can
            /// rank moves without rescoring whole orders.
            /// </summary>
            public double CalculateCostDelta(List<LinkedListNode<Component>> components, int pivotIndex, int insertIndex)
            {
                double cost = 0;
                for (int i = 0; i < costCriteria.Length; i++)
                {
                    cost += weights[i] * costCriteria[i].CalculateCostDelta(components, pivotIndex, insertIndex);
                }
                return cost;
            }
        }

        public StaticScheduler()
        {
        }

        /// <summary>
        /// Chooses the cost criterion from the fusion strategy, then reorders. It returns whether
        /// any component moved, or false when reordering is disabled.
        /// </summary>
        public override bool Process(ModularTransformData mtd)
        {
            ICostCriterion costCriterion;
            // Any strategy not listed falls back to minimizing synchronization barriers, which is
            // the same as MinSyncGrid.
            switch (mtd.fusionStrategy)
            {
                case KernelFusionStrategy.NoReordering:
                    mtd.log.Log("Optimize component order is disabled in the current kernel fusion strategy.");
                    return false;

                case KernelFusionStrategy.MinSyncGrid:
                    costCriterion = new MinimizeSyncGridBarriers(mtd.schematics);
                    break;

                case KernelFusionStrategy.Smart:
                    // Barrier cost dominates here. The resource-reuse weight of 0.000001 makes
                    // wire length matter only where the barrier costs are nearly equal.
                    costCriterion = new FusedCostCriterion(
                        new ICostCriterion[]
                        {
                            new MaximizeResourceReuse(),
                            new MinimizeSyncGridBarriers(mtd.schematics)
                        },
                        new double[]
                        {
                            0.000001,
                            1
                        });
                    break;

                case KernelFusionStrategy.Manual:
                    // Adds the kernel-fusion grouping at weight 10, so keeping ParallelSerialDo
                    // components adjacent outweighs the barrier penalties it is combined with.
                    costCriterion = new FusedCostCriterion(
                        new ICostCriterion[]
                        {
                            new MaximizeResourceReuse(),
                            new MaximizeKernelFusions(mtd.schematics),
                            new MinimizeSyncGridBarriers(mtd.schematics)
                        },
                        new double[]
                        {
                            0.000001,
                            10,
                            1
                        });
                    break;

                // Uses wire length and the scalar position term only, with no barrier or grouping
                // penalties.
                case KernelFusionStrategy.MinWorkingMemory:
                    costCriterion = new MaximizeResourceReuse();
                    break;

                default:
                    costCriterion = new MinimizeSyncGridBarriers(mtd.schematics);
                    break;
            }

            return MinimizeCriterion(mtd.schematics, costCriterion, mtd.log);
        }

        /// <summary>
        /// Runs rule-based moves over one schematic until a full pass changes nothing or the step
        /// budget runs out. It returns whether any component moved. With recursively set, it first
        /// renumbers the components and preorders each nested subschematic.
        /// </summary>
        private bool PerformSmartPreordering(Schematics schematics, bool recursively = true) 
        {
            bool anyChanges = false;
            // This is a snapshot of the node handles in their starting order. Moves reorder the
            // linked list but not this list, so every pass visits the nodes in the order they had
            // on entry.
            var components = new List<LinkedListNode<Component>>(schematics.components.GetNodeEnumerator());
            //
            // We need be extra careful when reordering components, as we might easily form a loop.
            // We're guarding against this by not allowing too many transformations of any component.
            // Depending on the structure of the graph, in a worse case, we'll form an n(n^2) loop, 
            // where n is the component count.
            //
            int iterationRuns = (components.Count - 1) * (components.Count - 1);

            //
            // Reorder the components for subschematics first and update the indices.
            //
            if (recursively)
            {
                // Sets sequenceIndex to the list position before any move, because the rules below
                // compare and adjust these indices.
                components.ForEach((n, index) => 
                {
                    n.Value.sequenceIndex = index;
                    if ((n.Value.flags & ComponentFlags.HasSubschematics) > 0)
                    {
                        // Subschematics are reordered completely before their owner, and their
                        // changes do not affect this call's return value.
                        PerformSmartPreordering(n.Value.GetSubschematics(), recursively: true);
                    }
                });
            }

            //
            // Now do the local ordering.
            //
            int i = 0;
            // update is the visit cursor over the snapshot, starting one before slot 0. A pass
            // covers slots 0 to Count-2. The last snapshot entry is never visited as a mover,
            // although it can still be displaced by others. With 5 components the step budget is
            // 16.
            int update = -1;
            for (; i < iterationRuns; i++)
            {
                //
                // We need to iterate over components sequentially (except for the last one),
                // until we've done no transformations, or for all elements.
                //
                if ((++update) >= (components.Count - 1))
                {
                    // A pass has finished. The rules stop if nothing changed during it; otherwise
                    // the change flag resets for the next pass.
                    update = 0;
                    if (!anyChanges)
                    {
                        break;
                    }
                    anyChanges = false;
                }

                var node = components[update];
                // Components with side effects keep their position and are never moved by these
                // rules.
                if ((node.Value.flags & ComponentFlags.HasSideEffects) > 0)
                {
                    continue;
                }

                //
                // Ensure an absolute priority order:
                // args, size/length, in-mem/out-mem/working (for the DSL);
                // in/out (for the DML).
                //
                //
                // 1.1. Args components move to the beginning of the list.
                //
                if (CanMoveToBeginning(node.Value))
                {
                    // An argument bubbles up past each earlier component that is neither an
                    // argument nor a consumer of its output. Because it stops at another argument,
                    // arguments keep their relative order.
                    while(node.Previous != null && !CanMoveToBeginning(node.Previous.Value) && 
                        !HasDependencies(node.Previous.Value, node.Value))
                    {
                        var beginning = node.Previous;
                        // A linked-list move changes only list order. The two sequence indices are
                        // adjusted by hand to keep them equal to positions.
                        schematics.components.Remove(node);
                        schematics.components.AddBefore(beginning, node);
                        node.Value.sequenceIndex--;
                        beginning.Value.sequenceIndex++;
                        anyChanges = true;
                    }
                    
                }
                //
                // 1.2. Size/length components inside the first loop move just after 
                // the args, as long as the dependencies allow it.
                else if (node.Value is Components.Expression && ((Components.Expression)node.Value).expr.IsDimensionsFunction() && 
                        ((Components.Expression)node.Value).expr.children[0].IsVariableRef(out var argName))
                {
                    var expr = (Components.Expression)node.Value;
                    // The size expression climbs past an earlier non-argument component when every
                    // wire it takes from that component carries a Dependency, or when that
                    // component is a ParallelSerialDo. Such wires can be rerouted, which the loop
                    // body does after each step.
                    while(node.Previous != null && !CanMoveToBeginning(node.Previous.Value) && 
                        (!expr.inputWires.Where(w => w.start.component == node.Previous.Value).Any(w => w.start.Dependency == null) ||
                        node.Previous.Value is Components.ParallelSerialDo))
                    {
                        var beginning = node.Previous;
                        schematics.components.Remove(node);
                        schematics.components.AddBefore(beginning, node);
                        node.Value.sequenceIndex--;
                        beginning.Value.sequenceIndex++;
                        anyChanges = true;

                        // After the swap, the expression sits before components it used to read
                        // from. Each such wire with a Dependency is reconnected to whatever feeds
                        // that component's input bus named by the Dependency, and the old wire is
                        // removed.
                        var dependentWires = expr.inputWires.Where(w => w.start.component == beginning.Value).ToArray();
                        foreach(var w in dependentWires)
                        {
                            if(w.start.Dependency != null)
                            {
                                schematics.Connect(beginning.Value.GetInputBusWire(w.start.Dependency).start, w.end);
                                schematics.Unconnect(w);
                            }
                        }
                    }
                }
                //
                // 1.3.1. Components which refer to a global variable (at the Quasar lang level)
                // can be safely moved to the bottom, since they introduce side effects (= they must be executed).
                // The only dependency they have is the data element.
                // 
                // Non-strict order components cease to exist, but those with side effects
                // are promoted to strict order.
                //
                else if (node.Value.inputBuses.Count == 0 && (node.Value.flags & ComponentFlags.ConstantExpression) == 0)
                {
                    // Components with no inputs that are not constant expressions sink toward the
                    // end, one slot per loop turn.
                    bool goOn;
                    do
                    {
                        var next = node.Next;
                        if (next == null)
                        {
                            break;
                        }
                        // Sinking halts before the final slot, and also before any component with
                        // side effects.
                        goOn = next.Next == null ||
                            ((next.Value.flags & ComponentFlags.HasSideEffects) > 0);
                        // Sinking also halts when the next component consumes this one's output.
                        for(int j = 0; j < next.Value.inputWires.Count && !goOn; j++)
                        {
                            if(ReferenceEquals(next.Value.inputWires[j].start.component, node.Value))
                            {
                                goOn = true;
                            }
                        }
                        for(int j = 0; j < node.Value.outputWires.Count && !goOn; j++)
                        {
                            if(ReferenceEquals(node.Value.outputWires[j].end.component, next))
                            {
                                goOn = true;
                            }
                        }

                       
                        // goOn is still false here, so the two neighbours are swapped and their
                        // indices are exchanged.
                        if (!goOn)
                        {
                            anyChanges = true;
                            schematics.components.Remove(node);
                            schematics.components.AddAfter(next, node);
                            node.Value.sequenceIndex++;
                            next.Value.sequenceIndex--;
                        }
                    } while(!goOn);
                }
                //
                // 1.3.2. Components are pushed towards the list beginning, except if they have a higher
                // index than necessary (aren't closer to the root) and if there is no strict ordering 
                // somewhere in between.
                //
                else
                {
                    //
                    // A component's sequence index is smaller or equal than the sequence index
                    // of the previous component which it depends upon. Since the graph is acyclic,
                    // the minimum size (distance from root node, or, maximum independence in sequence)
                    // is the highest sequence index among the dependent nodes + 1.
                    //
                    int minSequenceIndex = 0;
                    // Finds the earliest slot allowed by the inputs, which is one past the latest
                    // producer. Inputs from indices 2 and 5 give a minimum of 6, so a component at
                    // 9 could rise 3 slots.
                    for(int k = 0; k < node.Value.inputWires.Count; k++)
                    {
                        if(minSequenceIndex <= node.Value.inputWires[k].start.component.sequenceIndex)
                        {
                            minSequenceIndex = node.Value.inputWires[k].start.component.sequenceIndex + 1;
                        }
                    }

                    // Rising also stops under a NonMoveable component, which keeps that component
                    // as a barrier even when the inputs would allow an earlier slot.
                    while ((node.Value.sequenceIndex > minSequenceIndex) && 
                           ((node.Previous.Value.flags & ComponentFlags.NonMoveable) == 0))
                    {
                        var prev = node.Previous;
                        schematics.components.Remove(node);
                        schematics.components.AddBefore(prev, node);
                        node.Value.sequenceIndex--;
                        prev.Value.sequenceIndex++;
                        anyChanges = true;
                    }
                }
            }

            return anyChanges;
        }
        
        /// <summary>
        /// Arguments, and local functions without input buses, belong to the leading block that
        /// precedes all other components.
        /// </summary>
        private bool CanMoveToBeginning(Component component) 
        {
            return component is Quasar.Compiler.ModularTransforms.Components.InputArgument || 
                (component is Quasar.Compiler.ModularTransforms.Components.LocalFunction && component.inputBuses.Count == 0);
        }

        /// <summary>
        /// True when second consumes an output of node, in which case second has to stay after
        /// node.
        /// </summary>
        private static bool HasDependencies(Component second, Component node)
        {
            return second.inputWires.Any(wire => wire.start.component == node);
        }
        
        /// <summary>
        /// Reorders one schematic. When recursively is set, it first updates indices and handles
        /// every subschematic with the same criterion. It then preorders this level and runs the
        /// bounded search. It returns whether this level changed; changes inside subschematics are
        /// not reported.
        /// </summary>
        private bool MinimizeCriterion(Schematics schematics, ICostCriterion costCriterion, 
            Interactivity.ITransformLogger logger, bool recursively = true)
        {
            bool anyChanges = false;

            if (recursively)
            {
                // The indices have to match positions before the subschematic recursion and the
                // preordering below, because both read them.
                schematics.UpdateSequenceIndex();
                schematics.components.ForEach((n, _index) =>
                {
                    if ((n.flags & ComponentFlags.HasSubschematics) > 0)
                    {
                        MinimizeCriterion(n.GetSubschematics(), costCriterion, logger, recursively);
                    }
                });
            }
            // The recursive preordering is turned off here, since the subschematics were already
            // handled above with the full minimization.
            anyChanges |= PerformSmartPreordering(schematics, recursively: false);

            const int MAX_DOWNWARDS = 4;
            const int MAX_ITERATIONS = 5000;

            // This is a snapshot taken after preordering. The search works on copies of it, and it
            // is refreshed after each outer round.
            var components = new List<LinkedListNode<Component>>(schematics.components.GetNodeEnumerator());

            //
            // Find args lower boundary.
            //
            int index = 0;
            // highestArgsLength becomes the last slot the search may fill. The loop below moves it
            // back past the trailing input-less, non-constant components that preordering sank to
            // the end.
            int highestArgsLength = components.Count - 1;
            // Skips the leading block of arguments and size/length expressions. The search starts
            // at that block's last slot, and the search itself moves only later components. If no
            // other component exists, there is nothing to search.
            while(index < components.Count && (CanMoveToBeginning(components[index].Value) || IsDimensionsFunctionExprComponent(components[index].Value)))
            {
                index++;
            }
            // A schematic made only of arguments and size expressions offers nothing to reorder.
            if (index >= components.Count)
            {
                return anyChanges;
            }
            while(components[highestArgsLength].Value.inputBuses.Count == 0 && 
                (components[highestArgsLength].Value.flags & ComponentFlags.ConstantExpression) == 0)
            {
                highestArgsLength--;
            }

            //
            // Iteratively improve order, using the A* algorithm.
            //
            logger.Log("Running iterative optimization algorithm:");
            int iter;
            // Up to MAX_DOWNWARDS full rounds run, and each one restarts from the order the
            // previous round produced.
            for (iter = 0; iter < MAX_DOWNWARDS; iter++)
            {
                //
                // Setup A* search.
                //
                var solution = new LinkedList<CostNode>();
                // currentOrder is the working order, and it always reflects the permutations along
                // the chain of the most recently applied CostNode.
                var currentOrder = new List<LinkedListNode<Component>>(components);
                // The cost of the best order so far if slot k is filled from slot j, indexed by j.
                // Only slots k and above are written in a step.
                var currentOrderCosts = new double[currentOrder.Count];

                //
                // Push the initial node.
                //
                var details = new Dictionary<string, double>();
                double cost = costCriterion.CalculateCostDetail(currentOrder, details);
                // The root node stands for the unchanged order with slot index as already fixed.
                // Its choice index of -1 marks it as having no move of its own.
                var initialNode = new CostNode(null, null, cost, index, -1);
                solution.AddLast(initialNode);

                logger.Log("Iteration {0} cost {1} ({2})", iter + 1, cost, String.Join(", ", details.Select(d => d.Key + "=" + d.Value)));

                // The frontier keeps at most 4 candidate nodes, the best by OrderCorrectedCost, so
                // the search is a narrow beam and not a complete A* search.
                int heapLength = MAX_DOWNWARDS;
                // Each step expands the best frontier node by one slot. At most 5000 expansions
                // run per round.
                for (int backtrack = 0; backtrack < MAX_ITERATIONS; backtrack++)
                {
                    //
                    // Check the head of the solutions: 
                    // the `index' component has taken the optimal slot in the node sequence.
                    //
                    var head = solution.First.Value;
                    solution.RemoveFirst();

                    //
                    // Update the order.
                    //
                    if(head != initialNode)
                    {
                        // initialNode now means the node last applied to currentOrder. When the
                        // frontier's best node lies on another branch, the order is moved to that
                        // node's chain first.
                        BacktrackingRestoreOrder(currentOrder, components, initialNode, head);
                    }

                    // Every slot up to the last movable one has been decided, and this order is
                    // the round's result.
                    if(head.index == highestArgsLength)
                    {
                        //
                        // No more downwards iterations possible.
                        //
                        break;
                    }

                    //
                    // For each subsequent component, 
                    //
                    int k = head.index + 1;

                    // Slot k keeps its current component at the parent's cost, which makes "no
                    // move" the baseline that candidates must beat.
                    currentOrderCosts[k] = head.cost;
                    // secondMinimal takes the previous best only when a new best appears. With
                    // costs at k, k+1, k+2 of 5, 3, 1, the best is k+2 and the runner-up k+1; with
                    // 5, 1, 3 the runner-up stays k.
                    int firstMinimal = k;
                    int secondMinimal = k;
                    for(int j = k + 1; j <= highestArgsLength; j++)
                    {
                        //
                        // We need to stop at any strict order component (such as WriteOutput).
                        //
                        if ((currentOrder[j].Value.flags & ComponentFlags.HasSideEffects) > 0)
                        {
                            break;
                        }

                        // A candidate that needs an input produced at or after slot k cannot move
                        // there, and its maximum cost keeps it from being chosen.
                        if(IsMovePossible(currentOrder, k, j))
                        {
                            // The candidate's cost is the parent cost plus the criterion's delta
                            // for rotating slot j into slot k.
                            currentOrderCosts[j] = head.cost + costCriterion.CalculateCostDelta(currentOrder, k, j);
                        } 
                        else
                        {
                            currentOrderCosts[j] = Double.MaxValue;
                        }

                        if(currentOrderCosts[j] < currentOrderCosts[firstMinimal])
                        {
                            secondMinimal = firstMinimal;
                            firstMinimal = j;
                        }
                    }

                    // 1. Save a backtracking node only if it's different than firstMinimal.
                    // 2. Always save the backtracking node for firstMinimal.
                    //
                    // If backtrackk >= j, we have a loop.

                    if (secondMinimal != firstMinimal && secondMinimal != k)
                    {
                        // The runner-up is saved as an alternative branch, but not when it is the
                        // no-move baseline.
                        SaveCostNode(solution, new CostNode(head, currentOrder[secondMinimal], currentOrderCosts[secondMinimal], 
                            k, secondMinimal), capacity: heapLength);
                    }
                    // The best choice is always offered to the frontier and becomes the
                    // last-applied node, because currentOrder is advanced to it right below. A
                    // full frontier can still reject it.
                    SaveCostNode(solution, initialNode = new CostNode(head, currentOrder[firstMinimal], currentOrderCosts[firstMinimal], 
                        k, firstMinimal), capacity: heapLength);

                    //
                    // Approximate bubble sort: permute the two as if in a bubblesort,the images in the [from,to].
                    //
                    if (firstMinimal != k)
                    {
                        // This rotation matches what the cost delta assumed. A firstMinimal equal
                        // to k leaves the order unchanged.
                        Permute(currentOrder, k, firstMinimal);
                        anyChanges = true;
                    }
                }

                //
                // Update the components ordering.
                //
                schematics.components = new LinkedList<Component>(from c in currentOrder select c.Value);
                // The new linked list has new node handles, so the snapshot is taken again for the
                // next round.
                components = new List<LinkedListNode<Component>>(schematics.components.GetNodeEnumerator());
            }
            return anyChanges;
        }

        /// <summary>
        /// True for Expression components whose expression is a dimensions function, which belong
        /// to the leading block together with the arguments.
        /// </summary>
        private static bool IsDimensionsFunctionExprComponent(Component value)
        {
            var compExpr = value as Quasar.Compiler.ModularTransforms.Components.Expression;
            return compExpr != null && compExpr.expr.IsDimensionsFunction();
        }

        private static bool IsApproximEqual(double v1, double v2)
        {
            return Math.Abs(v1 - v2) < 1;
        }

        /// <summary>
        /// Checks whether the component at slot index can move up to slot before. Every producer it
        /// reads from has to sit before the current occupant of that slot. If the occupant has
        /// sequence index 7 and producers sit at 3 and 7, the move is refused.
        /// </summary>
        private static bool IsMovePossible(List<LinkedListNode<Component>> currentOrder, int before, int index)
        {
            var component = currentOrder[index].Value;
            if(component.inputBuses.Count > 0)
            {
                int maxIndex = component.inputBuses.Max(bus =>
                {
                    return component.GetInputBusWire(bus).start.component.sequenceIndex;
                });
                if(maxIndex >= currentOrder[before].Value.sequenceIndex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rotates the slice from index to choice one step right, so the element at choice lands at
        /// index and the others shift down one. Their indices are rewritten. [A,B,C,D] with (1,3)
        /// becomes [A,D,B,C].
        /// </summary>
        private static void Permute(List<LinkedListNode<Component>> currentOrder, int index, int choice)
        {
            var value = currentOrder[choice];
            for (int i = choice; i > index; i--)
            {
                currentOrder[i] = currentOrder[i - 1];
                currentOrder[i].Value.sequenceIndex = i;
            }
            currentOrder[index] = value;
            currentOrder[index].Value.sequenceIndex = index;
        }

        /// <summary>
        /// Inverse of Permute on the same arguments, moving the element at index back to choice.
        /// [A,D,B,C] with (1,3) returns to [A,B,C,D].
        /// </summary>
        private static void ReversePermute(List<LinkedListNode<Component>> currentOrder, int index, int choice)
        {
            var value = currentOrder[index];
            for (int i = index; i < choice; i++)
            {
                currentOrder[i] = currentOrder[i + 1];
                currentOrder[i].Value.sequenceIndex = i;
            }
            currentOrder[choice] = value;
            currentOrder[choice].Value.sequenceIndex = choice;
        }

        /// <summary>
        /// Switches currentOrder from the chain ending at lastNode to the chain ending at curNode.
        /// It undoes lastNode's moves back to their common ancestor, then replays curNode's moves
        /// from the ancestor downward.
        /// </summary>
        private static void BacktrackingRestoreOrder(List<LinkedListNode<Component>> currentOrder,
            List<LinkedListNode<Component>> nodes, CostNode lastNode, CostNode curNode)
        {
            var vn = lastNode;
            var cn = curNode;

            var permuation = new Stack<CostNode>();
            // The applied chain is deeper than the target, so its extra moves are undone from the
            // deepest one first.
            while(vn.index > cn.index)
            {
                ReversePermute(currentOrder, vn.index, vn.choiceIndex);
                vn = vn.previous;
            }
            // The target is deeper, so its extra nodes are stacked so they can be replayed later
            // in root-to-leaf order.
            while(vn.index < cn.index)
            {
                permuation.Push(cn);
                cn = cn.previous;
            }
            // Both sides are now at the same depth. They step back together, undoing on one side
            // and stacking on the other, until they reach the shared ancestor.
            while(vn.index >= 0 && !ReferenceEquals(vn, cn))
            {
                ReversePermute(currentOrder, vn.index, vn.choiceIndex);
                permuation.Push(cn);
                vn = vn.previous;
                cn = cn.previous;
            }

            // Replays the target's moves from the ancestor downward, the reverse of the order they
            // were stacked in.
            while(permuation.Count > 0)
            {
                var c = permuation.Pop();
                Permute(currentOrder, c.index, c.choiceIndex);
            }
        }

        /// <summary>
        /// One search decision: slot index was filled from slot choiceIndex, with the component
        /// choice, at accumulated cost cost. previous links to the decision for the slot before, so
        /// a node's chain describes a complete order.
        /// </summary>
        class CostNode
        {
            public LinkedListNode<Component> choice;
            public int choiceIndex;
            public int index;
            public double cost;
            public CostNode previous;

            public CostNode(CostNode previous, LinkedListNode<Component> choice, double cost, int index, int choiceIndex)
            {
                this.previous = previous;
                this.choice = choice;
                this.choiceIndex = choiceIndex;
                this.cost = cost;
                this.index = index;
            }

            public double OrderCorrectedCost
            {
                // Subtracts the slot index from the cost, so at equal cost the deeper node ranks ahead.
                // With costs 10 at index 3 and 10 at index 5, the first ranks 7 and the second
                // 5, so deeper here means a smaller value and sorts first in ascending order.
                get { return cost - this.index; }
            }
        }
        /// <summary>
        /// Inserts the node into the frontier, which is sorted ascending by OrderCorrectedCost,
        /// ahead of the first entry that is no better. Ties therefore go in front of existing
        /// entries. When the list grows past capacity, the worst entry is dropped.
        /// </summary>
        private void SaveCostNode(LinkedList<CostNode> list, CostNode node, int capacity)
        {
            double currentCost = node.OrderCorrectedCost;
            for (var it = list.First; it != null; it = it.Next)
            {
                if (currentCost <= it.Value.OrderCorrectedCost)
                {
                    list.AddBefore(it, node);
                    // The entry dropped can be the node just inserted, but only if it was placed
                    // last.
                    if (list.Count > capacity)
                    {
                        list.RemoveLast();
                    }
                    return;
                }
            }

            //
            // Check other nodes.
            //
            if (list.Count < capacity)
            {
                // A node worse than every entry joins only when there is room. If the frontier is
                // full, it is discarded.
                list.AddLast(node);
            }
        }

        /// <summary>
        /// Contract shared by all criteria: the full cost of an order, the same cost with named
        /// entries added to details, and the change from moving the component at insertIndex to
        /// pivotIndex as Permute does. The search adds deltas to parent costs, so each delta has to
        /// agree with the full cost.
        /// </summary>
        interface ICostCriterion
        {
            double CalculateCost(List<LinkedListNode<Component>> components);
            double CalculateCostDetail(List<LinkedListNode<Component>> components, Dictionary<string, double> details);
            double CalculateCostDelta(List<LinkedListNode<Component>> components, int pivotIndex, int insertIndex);
        }
    }
}
