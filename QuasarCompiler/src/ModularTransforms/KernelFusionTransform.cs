/*
 * Fuses pairs of neighbouring parallel_do components in the schematics graph into one kernel
 * function and one parallel_do. Process walks the component linked list and pairs each
 * ParallelSerialDo with the next one that comes before any fusion barrier. It rejects the pair
 * when an intermediate statement depends on either kernel, asks IsFusionEligable for a flag set,
 * and for an allowed pair calls FuseKernels, which builds the fused function, rewires the graph
 * and removes the originals. The walk then resumes at the new kernel, so a fused kernel can absorb
 * further kernels. GetVariableMapping is shared by the eligibility check and the fusion, so both
 * see the same names for arguments in the fused kernel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.FunctionTransforms;

using Stopwatch = System.Diagnostics.Stopwatch;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory.Tools;
using Component = Quasar.Compiler.ModularTransforms.Component;
using Components = Quasar.Compiler.ModularTransforms.Components;

namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// Registered as a modular transform. Process returns true only when at least one pair was
    /// fused, so the caller can tell whether the schematics changed.
    /// </summary>
    [ModularTransformAttribute("Kernel fusion"), 
    System.ComponentModel.Description(
        "Fuses all suitable kernels into one big megakernel, resulting in less runtime overhead and potentially better " + 
        "performance characteristics (caching, increased instruction level parallelism...)")]
    public class KernelFusionTransform : ModularTransformBase
    {
#pragma warning disable 0162, 0219
        public KernelFusionTransform() : base()
        {
        }

        /// <summary>
        /// Runs one fusion sweep over the schematics. It clears requireFusion before returning, so
        /// the sweep does not run again until something sets the flag.
        /// </summary>
        public override bool Process(ModularTransformData mtd)
        {
            if (!mtd.requireFusion)
                return false;

            var schematics = mtd.schematics;
            
            // Analyze and UpdateSequenceIndex run before the walk because IsFusionEligable
            // compares sequenceIndex values to find expressions that are evaluated between the two
            // kernels.
            schematics.Analyze();
            schematics.UpdateSequenceIndex();

            // Diagnostics go to the transform log through this delegate, which is passed to the
            // eligibility and fusion helpers.
            var writer = new ReportWriterDelegate(mtd.log.Log) ?? new ReportWriterDelegate((format, args) => { });

            // Set once any pair is fused. It selects the summary output and is the return value.
            var repeat = false;

            // Fusion budget. Each fusion uses one unit, and once it reaches zero, eligible pairs
            // are still checked and logged but left unfused.
            var maxFusions = mtd.maxFusions;
            // Counts how many kernels have been chained into the current fused kernel. It labels
            // the log lines and the section comment that FuseKernels inserts.
            var sectionIndex = 1;

            // Holds the node just before the latest fused parallel_do, which is the fused kernel
            // function itself. The next iteration compares it with the next pair's kernel function
            // to detect chaining.
            LinkedListNode<Component> prevFusedNode = null;

            mtd.log.Log("Initial kernel functions:");
            // The count of kernel-launching components before fusion, used in the final summary
            // message.
            var initialCount = LogKernelFunctions(mtd.log, schematics);

            // Iterate over parallel_do components
            mtd.log.Log("\nStarting kernel fusion:");
            // The loop variable is reassigned inside the body after a fusion, so the walk
            // continues from the newly inserted nodes and not from removed ones.
            for (var node = schematics.components.First; node != null; node = node.Next)
            {
                
                // Only ParallelSerialDo components can open a candidate pair. Every other
                // component is passed over.
                var compA = node.Value as Components.ParallelSerialDo;
                if (compA != null)
                {
                    // Scans forward until a KernelFusionBarrier, the next ParallelSerialDo or the
                    // end of the list. For A, expr, barrier, B the scan stops at the barrier,
                    // compB becomes null and A is not fused.
                    var n1 = node.Next;
                    for (; n1 != null && !IsKernelFusionBarrier(n1.Value) && !(n1.Value is Components.ParallelSerialDo); n1 = n1.Next)
                    {
                        
                    }

                    // compB is null when the scan stopped at a barrier or ran off the end. In that
                    // case the outer loop simply moves on.
                    var compB = n1 != null ? n1.Value as Components.ParallelSerialDo : null;
                    if (compB != null)
                    {
                        // Look for intermediate dependencies between compA and compB
                        List<string> dependencies = null;
                        // Walks only the statements strictly between compA and compB. The
                        // dependencies == null test ends the walk once one blocking statement has
                        // been recorded, and the continue below still advances n2.
                        for (var n2 = node.Next; n2 != n1 && dependencies == null; n2 = n2.Next)
                        {
                            // A statement blocks fusion if compB reads its output directly or it
                            // reads compA's output directly. The fused kernel replaces both
                            // launches, so such a statement would need to run in the middle of it.
                            if (HasDependencies(n1.Value, n2.Value) || HasDependencies(n2.Value, node.Value))
                            {
                                // Ignore memory allocations and other special statements
                                if (Quasar.Compiler.FunctionTransforms.ModularOptimizationFw.IsMemAllocation(n2.Value) ||
                                    Quasar.Compiler.FunctionTransforms.ModularOptimizationFw.IsConstantVectorConstruction(n2.Value) ||
                                    Quasar.Compiler.FunctionTransforms.ModularOptimizationFw.IsConstantScalarExpression(n2.Value) ||
                                    Quasar.Compiler.FunctionTransforms.ModularOptimizationFw.IsDimFunctionAssignment(n2.Value) ||
                                    IsCodeAttribute(n2.Value) || n2.Value is Components.InputArgument || n2.Value is Components.OutputArgument ||
                                    n2.Value is Components.LocalFunction)
                                {
                                    // Memory allocations, constant expressions, dimension
                                    // assignments, code attributes, arguments and local functions
                                    // are tolerated even when they are wired to either kernel.
                                    continue;
                                }
                                dependencies = dependencies ?? new List<string>();
                                // Records readable text for the blocking statement: the expression
                                // tree for Expression components, otherwise the generated
                                // expression.
                                dependencies.Add(n2.Value is Components.Expression ? ((Components.Expression) n2.Value).expr.Root.ToString() : n2.Value.GenerateExpression().ToString());
                            }
                        }
                        if (dependencies != null)
                        {
                            writer("Cannot fuse '{0}' and '{1}' due to dependencies with intermediate statements:", GetComponentFriendlyName(compA), GetComponentFriendlyName(compB));
                            foreach (var d in dependencies)
                                writer("\tIntermediate statement: {0}", d);
                            // Skips this pair only. The walk continues, so compB can later be
                            // paired with its own successor.
                            continue;
                        }
                        
                        // If both parallel_do components are feasible for fusion, fuse respective kernels
                        Components.LocalFunction localFuncA, localFuncB;
                        FusionEligableResult eligibility = IsFusionEligable(mtd.schematics, compA, compB, out localFuncA, out localFuncB, writer, mtd.contextProvider, sectionIndex + 1);
                        // flags may be downgraded by the strategy check below, while eligibility
                        // keeps the raw result for the log line.
                        FusionEligableResult flags = eligibility;
                        // Chaining is detected when compA's kernel function is the one produced by
                        // the previous fusion. sectionIndex then counts up; otherwise it starts
                        // again at 1.
                        if (prevFusedNode != null && prevFusedNode.Value == localFuncA && flags != FusionEligableResult.False)
                            ++sectionIndex;
                        else
                            sectionIndex = 1;
                                
                        // Check compatibility with current settings
                        if (mtd.fusionStrategy != KernelFusionStrategy.Manual)
                        {
                            // Outside Manual strategy, any dimension mismatch cancels fusion.
                            // DimensionalityMismatch (28) contains every bit of DimensionsMismatch
                            // (12), so testing DimensionsMismatch alone already catches both.
                            // Under Manual, such pairs are fused with flattening.
                            if (flags.HasFlag(FusionEligableResult.DimensionalityMismatch) || flags.HasFlag(FusionEligableResult.DimensionsMismatch))
                            {
                                if (flags.HasFlag(FusionEligableResult.DimensionalityMismatch))
                                    flags = FusionEligableResult.False;
                                if (flags.HasFlag(FusionEligableResult.DimensionsMismatch))
                                    flags = FusionEligableResult.False;
                            }
                        }
                       

                        writer("Section {3}: Check fusion conditions for '{0}' and '{1}': result={2}",
                               GetComponentFriendlyName(compA), GetComponentFriendlyName(compB), eligibility, sectionIndex);

                        if (flags != FusionEligableResult.False)
                        {
                            // Post-decrement: with maxFusions = 2, the first two eligible pairs
                            // are fused and every later one is only logged.
                            if (maxFusions-- > 0)
                            {
                                // FuseKernels inserts the fused kernel function and then the fused
                                // parallel_do before compB, and returns the parallel_do's node.
                                // Its Previous is therefore the fused kernel function. Setting
                                // node to it makes the loop's node.Next land on the fused
                                // parallel_do, which becomes the next compA.
                                prevFusedNode = FuseKernels(mtd.schematics, compA, compB, localFuncA, localFuncB, writer, mtd.contextProvider, flags, sectionIndex, mtd.log).Previous;
                                node = prevFusedNode;
                                repeat = true;
                            }
                        }
                    }
                }
            }

            // The summary is printed only when something was fused. It lists the remaining kernels
            // and reports the before and after counts.
            if (repeat)
            {
                mtd.log.Log("\nFused kernel functions:");
                var count = LogKernelFunctions(mtd.log, schematics);
                
                mtd.log.Log("\nSuccess, fused {0} kernels into {1} kernel{2}!", initialCount, count, count != 1 ? "s" : string.Empty);
            }
            mtd.requireFusion = false;

            return repeat;
        }

        /// <summary>
        /// Logs a numbered list of the kernel functions launched by ParallelSerialDo components, in
        /// list order, and returns how many were listed.
        /// </summary>
        private static int LogKernelFunctions(ITransformLogger log, Schematics schematics)
        {
            int count = 0;
            for (var n = schematics.components.First; n != null; n = n.Next)
            {
                var compA = n.Value as Components.ParallelSerialDo;
                if (compA != null)
                {
                    log.Log("{0}. {1}", ++count, compA.GetKernelFunction().name);
                }
            }
            return count;
        }

        /// <summary>
        /// True when any input wire of `second` starts at a bus of `node`, so `second` consumes an
        /// output of `node` directly. Matching is by object identity, and indirect dependencies
        /// through other components are not followed.
        /// </summary>
        private static bool HasDependencies(Component second, Component node)
        {
            return second.inputWires.Any(wire => ReferenceEquals(wire.start.component, node));
        }

        /// <summary>
        /// Only Expression components can be code attributes. Every other component kind yields
        /// false.
        /// </summary>
        private bool IsCodeAttribute(Component component)
        {
            Components.Expression expr = component as Components.Expression;
            return expr != null ? expr.expr.IsCodeAttribute() : false;
        }

        private static bool IsKernelFusionBarrier(Component component)
        {
            return component is Components.KernelFusionBarrier;
        }

        /// <summary>
        /// The flag values are composed so that implied conditions travel together.
        /// RequiresGridBarrier = 3 keeps the True bit, so a result that needs a barrier still
        /// counts as fusable. DimensionsMismatch = 12 carries SoftBarrier = 4, so FuseKernels at
        /// least inserts a grid_barrier attribute. DimensionalityMismatch = 28 implies
        /// DimensionsMismatch.
        /// </summary>
        [Flags]
        private enum FusionEligableResult
        {
            False = 0,
            True = 1,
            RequiresGridBarrier = 2 | True,

            SoftBarrier = 4,
            
            DimensionsMismatch = 8 | SoftBarrier,
            DimensionalityMismatch = 16 | DimensionsMismatch,

            RequiresFlattening = 32
        }

        /// <summary> Determines whether the two kernel functions can be fused </summary>
        private FusionEligableResult IsFusionEligable(
            Schematics schematics, Components.ParallelSerialDo compA, Components.ParallelSerialDo compB, out Components.LocalFunction localFuncA,
            out Components.LocalFunction localFuncB, ReportWriterDelegate writer, IContextProvider contextProvider, int sectionIndex)
        {
            // Any pair that involves a serial_do is rejected. The first test covers two serial_do
            // components and the second covers exactly one. Both out parameters are set to null
            // before returning.
            if (compA.type == Components.ParallelSerialDo.Types.SerialDo && compB.type == Components.ParallelSerialDo.Types.SerialDo)
                return (localFuncB = localFuncA = null) != null ? FusionEligableResult.False : FusionEligableResult.False;
            if (((compA.type == Components.ParallelSerialDo.Types.SerialDo) != (compB.type == Components.ParallelSerialDo.Types.SerialDo)))
                return (localFuncB = localFuncA = null) != null ? FusionEligableResult.False : FusionEligableResult.False;

            // The kernel function is resolved from the parallel_do. When it is missing, the
            // message uses the name of the last input bus, which is the kernel bus in the
            // parallel_do bus layout (datadims first, arguments, kernel last).
            localFuncA = compA.GetKernelFunction();
            localFuncB = compB.GetKernelFunction();

            if (localFuncA == null)
            {
                writer("Kernel fusion: could not locate kernel function '{0}'", compA.inputBuses.Last().name);
                return FusionEligableResult.False;
            }
            if (localFuncB == null)
            {
                writer("Kernel fusion: could not locate kernel function '{0}'", compB.inputBuses.Last().name);
                return FusionEligableResult.False;
            }

            // Check shared memory usage
            if (localFuncA.function.descriptor.flags.HasFlag(FunctionFlags.UseSharedMemory) || localFuncB.function.descriptor.flags.HasFlag(FunctionFlags.UseSharedMemory))
            {
                // Both kernels' shared memory must fit in one block together. The test rejects
                // when total >= max, so 24576 + 24576 = 49152 against a maximum of 49152 is
                // rejected, while 24000 + 24576 = 48576 is allowed.
                int total = localFuncA.function.descriptor.sharedMemSize + localFuncB.function.descriptor.sharedMemSize;
                int max = contextProvider.Compiler.Settings.GetCUDATargetGPUMaxSharedMemoryPerBlock();
                if (total >= max)
                {
                    writer("Kernel fusion: kernel function '{0}' and '{1}' use shared memory and the total amount ({2} bytes) exceeds the maximum amount ({3} bytes).", 
                        compA.inputBuses.Last().name, compB.inputBuses.Last().name, total, max);
                    return FusionEligableResult.False;
                }
            }

            // Make sure all arguments are strongly typed
            if (Utils_II.Concat(localFuncA.function.descriptor.inArgs, localFuncA.function.descriptor.outArgs).Any(arg => arg.type.IsDynamic))
            {
                writer("Kernel fusion: kernel function '{0}' is not statically typed and requires specialization.", compA.inputBuses.Last().name);
                return FusionEligableResult.False;
            }
            if (Utils_II.Concat(localFuncB.function.descriptor.inArgs, localFuncB.function.descriptor.outArgs).Any(arg => arg.type.IsDynamic))
            {
                writer("Kernel fusion: kernel function '{0}' is not statically typed and requires specialization.", compB.inputBuses.Last().name);
                return FusionEligableResult.False;                
            }
            // Prefix and reduction accumulators and SIMD processing annotations stop fusion; see
            // HasUnsupportedFusionFeature.
            if (HasUnsupportedFusionFeature(localFuncA.function))
            {
                writer("Kernel fusion: kernel function '{0}' uses a feature that is not supported yet by the fusion (e.g., parallel prefix/dimension reduction).", compA.inputBuses.Last().name);
                return FusionEligableResult.False;                
            }
            if (HasUnsupportedFusionFeature(localFuncB.function))
            {
                writer("Kernel fusion: kernel function '{0}' uses a feature that is not supported yet by the fusion (e.g., parallel prefix/dimension reduction).", compB.inputBuses.Last().name);
                return FusionEligableResult.False;                
            }

            // Check if any "global" input variable is not scalar and not equal to the threading dimensions
            Components.Expression c = null;
            // Looks at B's argument buses, skipping the datadims bus at index 0 and the kernel bus
            // at the end. If a nonscalar argument comes from an Expression evaluated after compA
            // that is not an allocation, a dimensions function or a zero-copy cast, fusion is
            // refused, because the fused launch would replace compA before that value exists. c
            // keeps the offending expression for the message.
            if (compB.inputBuses.Skip(1).Take(compB.inputBuses.Count - 2).Any(arg => !Utils_II.IsScalar(arg.dataType) && 
                ((c = compB.GetInputBusWire(arg).start.component as Components.Expression) != null && c.sequenceIndex > compA.sequenceIndex &&
                    !(ModularOptimizationFw.IsMemAllocation(c) || c.expr.IsDimensionsFunction() || IsZeroCopy(c.expr)))))
            {
                writer("Kernel fusion: parallel_do for '{0}' has at least one nonscalar argument that couldn't be expanded (all nonscalar arguments should be variable references): '{1}'",
                       GetComponentFriendlyName(compB), c.expr.ToString());
                return FusionEligableResult.False;
            }

            // Check block dimensions
            var dataDimsA = compA.GetInputValue(0);
            // Input value 0 of a parallel_do is its data dimensions expression. Both kernels'
            // dimensions are compared below.
            var dataDimsB = compB.GetInputValue(0);
            // Kernels with explicitly given block dimensions are refused outright.
            if (dataDimsA.TypeInfo.sizeFlags.HasFlag(QTypeInfo.SizeFlags.DataDimsExplicitlyGiven))
            {
                writer("Kernel fusion: kernel function '{0}' uses explicit block dimensions, which is currently not yet supported.", compA.inputBuses.Last().name);
                return FusionEligableResult.False;
            }
            if (dataDimsB.TypeInfo.sizeFlags.HasFlag(QTypeInfo.SizeFlags.DataDimsExplicitlyGiven))
            {
                writer("Kernel fusion: kernel function '{0}' uses explicit block dimensions, which is currently not yet supported.", compB.inputBuses.Last().name);
                return FusionEligableResult.False;
            }

            // Check if we can flatten data dims and if we can perform conversion
            bool isFlattenedA = IsFlattenedFusedKernel(localFuncA, ref dataDimsA);
            // IsFlattenedFusedKernel may replace dataDimsA with A's scalar tiling dims. Flattening
            // is needed when A is already flattened and B's dims are a vector longer than 1. For
            // example, scalar A dims and B dims [rows, cols] give RequiresFlattening.
            bool requiresFlatteningA = isFlattenedA && ModularOptimizationFw.GetVectorLength(dataDimsB) > 1;
            
            // Fix for spacial frame shift kernels, can we do better?
            if (isFlattenedA && dataDimsA.IsFunction("prod", 1))
            {
                // When A's flattened dims have the form prod(...), B's dims are brought into the
                // same prod form with constants folded, so the equality test below can match them.
                dataDimsB = GetFlattenedDataDims(dataDimsB.DeepCopy());
                CodeBlock.PrecalculateConstants(dataDimsB);
            }

            // Check if datadims are the same
            bool datadimsSame = new TypelessExpressionTreeNodeEqualityComparer().Equals(dataDimsA, dataDimsB) ||
                                 dataDimsA.IsFunction("size", 1) && dataDimsB.IsFunction("size", 1) &&
                                 dataDimsA.children[0].symbol.type == SymbolTypes.Variable && dataDimsB.children[0].symbol.type == SymbolTypes.Variable &&
                                 schematics.arraySizes.IsSizeEqual(dataDimsA.children[0].GetVariableName(), dataDimsB.children[0].GetVariableName());

            // Check if posA dims are same as posB dims or grid block widths
            bool positionDimsSame = ModularOptimizationFw.GetVectorLength(dataDimsA) == ModularOptimizationFw.GetVectorLength(dataDimsB) && 
                                    (requiresFlatteningA || GetPositionVectorNumel(localFuncA) == GetPositionVectorNumel(localFuncB));

            // A vector length that cannot be determined for either dims expression stops fusion,
            // since both the mismatch tests and the flattening depend on it.
            if (!ModularOptimizationFw.GetVectorLength(dataDimsA).HasValue)
            {
                writer("Kernel fusion: could not determine length of data dimensions '{0}'", dataDimsA.ToString());
                return FusionEligableResult.False;
            }
            if (!ModularOptimizationFw.GetVectorLength(dataDimsB).HasValue)
            {
                writer("Kernel fusion: could not determine length of data dimensions '{0}'", dataDimsB.ToString());
                return FusionEligableResult.False;
            }
            
            // Bits are ORed in as conditions are found. If none are set, the final return turns
            // False into True.
            FusionEligableResult flags = FusionEligableResult.False;

            if (isFlattenedA)
            {
                // RequiresFlattening (32) is set only when A is already flattened and B is
                // multi-dimensional.
                if (requiresFlatteningA)
                {
                    flags |= FusionEligableResult.RequiresFlattening;
                }
            }
            if (!datadimsSame)
            {
                // Unequal data dims add DimensionsMismatch, which also carries the SoftBarrier
                // bit.
                flags |= FusionEligableResult.DimensionsMismatch;
            }
            if (!positionDimsSame)
            {
                // A differing dims vector length or position vector length adds
                // DimensionalityMismatch, a superset of DimensionsMismatch.
                flags |= FusionEligableResult.DimensionalityMismatch;
            }

            {
                Dictionary<string, VarDependencyInfo> depInfoA, depInfoB;
                string posNameA, posNameB;
                
                // Builds, for each kernel, per-variable read and write access matrices from the
                // code after its last grid barrier, plus the name of its position variable.
                if (AnalyzeKernelFunction(localFuncA, compA, writer, out depInfoA, out posNameA, contextProvider) &&
                    AnalyzeKernelFunction(localFuncB, compB, writer, out depInfoB, out posNameB, contextProvider))
                {
                    // The dimensionality of each kernel, used by IsSafeIndexer to decide how many
                    // position axes must be mapped one to one.
                    var dimsA = Compiler.GetKernelFunctionDims(localFuncA.function.descriptor);
                    var dimsB = Compiler.GetKernelFunctionDims(localFuncB.function.descriptor);

                    Dictionary<BusInstance, string> fusedInputBusRenaming;
                    Dictionary<string, string> _variableMappingA;
                    Dictionary<string, string> _variableMappingB;
                    Dictionary<string, string> _argNameLookupA;
                    Dictionary<string, string> _argNameLookupB;
                    IGrouping<BusInstance, Wire>[] fusedInputBuses;
                    IGrouping<BusInstance, Wire>[] fusedOutputBuses;
                    IGrouping<BusInstance, OutputWireInputBus>[] fusedInplaceOutputBuses;

                    // Uses the same mapping that FuseKernels computes, so the names compared here
                    // are the ones the fused kernel will use.
                    GetVariableMapping(compA, compB, localFuncA, localFuncB,
                                        out fusedInputBuses, out fusedOutputBuses, out fusedInplaceOutputBuses, out fusedInputBusRenaming,
                                        out _variableMappingA, out _variableMappingB, out _argNameLookupA, out _argNameLookupB);

                    // Establish variable mappings
                    foreach (var d in depInfoA.Keys.Where(key => _variableMappingA.ContainsKey(key)).
                        Select(key => new { nameInA = key, nameInB = string.Empty, name = _variableMappingA[key] }).
                        Concat(
                        depInfoB.Keys.Where(key => _variableMappingB.ContainsKey(key)).
                        Select(key => new { nameInA = string.Empty, nameInB = key, name = _variableMappingB[key] })).
                        GroupBy(p => p.name).Where(p => p.Any(q => q.nameInA.Length > 0) && p.Any(q => q.nameInB.Length > 0)).
                           Select(p => new { nameInA = p.First(q => q.nameInA.Length > 0).nameInA, nameInB = p.First(q => q.nameInB.Length > 0).nameInB, name = p.Key }))
                    {
                        // d pairs a variable of A with a variable of B that map to the same unique
                        // fused name, that is, the same data seen by both kernels. For example,
                        // A's argument y and B's argument x both mapped to img give nameInA = y,
                        // nameInB = x. Only such shared variables can create ordering hazards.
                        var accessA = depInfoA[d.nameInA];
                        var accessB = depInfoB[d.nameInB];

                        // hasWriteAccesses also counts writes whose index pattern could not be
                        // resolved, so an unknown write still counts as a write.
                        bool hasWriteAccessesA = accessA.hasWriteAccesses;
                        bool hasWriteAccessesB = accessB.hasWriteAccesses;

                        // Check if kernel has unresolved accesses, if not, try to solve dependencies
                        if (accessA.unresolved)
                        {
                            // An unresolved access pattern in A matters only if B writes the same
                            // data. Unresolved reads in both kernels need no barrier.
                            if (hasWriteAccessesB)
                            {
                                writer("Kernel function '{0}': kernel fusion requires grid barrier because access pattern for '{1}' could not be determined",
                                       GetComponentFriendlyName(localFuncA), d.nameInA);
                                flags |= FusionEligableResult.RequiresGridBarrier;
                            }
                            // else, we are safe because no one writes to us
                        }
                        // The same rule in the other direction: B's unresolved pattern forces a
                        // barrier only when A writes.
                        if (accessB.unresolved)
                        {
                            if (hasWriteAccessesA)
                            {
                                writer("Kernel function '{0}': kernel fusion requires grid barrier because access pattern for '{1}' could not be determined",
                                       GetComponentFriendlyName(localFuncB), d.nameInB);
                                flags |= FusionEligableResult.RequiresGridBarrier;
                            }
                            // else, we are safe because no one writes to us
                        }
                       
                        // If no write accesses are found, no dependencies exist.
                        if (!accessA.writeAccesses.Any() && !accessB.writeAccesses.Any())
                            continue;
                        
                        // Determine lattice structure by strides:
                        // while expensive, it's much less conservative and will catch more cases
                        var latticesA = new List<Lattice>();
                        var latticesB = new List<Lattice>();
                        // Every access in both kernels must convert to a lattice, there must be at
                        // least one, and all lattices must share the strides of A's first one.
                        // Only then can the intersection test prove that the kernels touch
                        // disjoint elements.
                        if (accessA.readAccesses.All(m => Lattice.TryCreateLattice(m, latticesA)) && 
                            accessA.writeAccesses.All(m => Lattice.TryCreateLattice(m, latticesA)) &&
                            accessB.readAccesses.All(m => Lattice.TryCreateLattice(m, latticesB)) &&
                            accessB.writeAccesses.All(m => Lattice.TryCreateLattice(m, latticesB)) && 
                            latticesA.Count > 0 &&
                            latticesA.Skip(1).Concat(latticesB).All(lattice => lattice.StridesEqual(latticesA[0]))
                            ) 
                        {
                            // Check if no exclusive writes are performed to both lattices
                            if (latticesA[0].IsValid)
                            {
                                // Disjoint lattices mean no element is shared, so this variable
                                // needs no barrier and the remaining checks are skipped.
                                if (!Lattice.HasIntersection(latticesA, latticesB))
                                    continue;
                            }                            
                        }

                        // Check accesses of "read" variables for current problematic cases
                        if (!accessA.readAccesses.All(m => m.IsDiagonal || IsSafeIndexer(m, dimsA, posNameA)) ||
                            !accessA.writeAccesses.All(m => m.IsDiagonal || IsSafeIndexer(m, dimsA, posNameA)))
                        {
                            // Each access of A must be diagonal or map each position axis to
                            // itself exactly once; anything else forces a grid barrier.
                            writer("Kernel function '{0}': kernel fusion requires grid barrier because of unsupported access for '{1}'",
                                   GetComponentFriendlyName(localFuncA), d.nameInA);   
                            flags |= FusionEligableResult.RequiresGridBarrier;
                        }
                        // The same indexer check for B's accesses, with B's dimensionality and
                        // position variable name.
                        if (!accessB.readAccesses.All(m => m.IsDiagonal || IsSafeIndexer(m, dimsB, posNameB)) ||
                            !accessB.writeAccesses.All(m => m.IsDiagonal || IsSafeIndexer(m, dimsB, posNameB)))
                        {
                            writer("Kernel function '{0}': kernel fusion requires grid barrier because of unsupported access for '{1}'",
                                   GetComponentFriendlyName(localFuncB), d.nameInB);
                            flags |= FusionEligableResult.RequiresGridBarrier;
                        }

                        // Check dimensions: if dimensions differ, assume that aggregate operations happen, because we 
                        // cannot guarantee this otherwise, unfortunatelly
                        if (flags.HasFlag(FusionEligableResult.DimensionsMismatch))
                        {
                            // Aggregations need a barrier between two dimensional lambda functions
                            if (accessA.writeAccesses.Any() || accessB.writeAccesses.Any())
                            {
                                // With mismatched dims, any write to a shared variable forces a
                                // grid barrier, because elements of the two kernels no longer
                                // correspond one to one.
                                writer("Kernel function '{0}': kernel fusion requires grid barrier because variable '{1}' is overwritten in one of the kernel functions and the dimensions of the kernel functions do not match.",
                                    GetComponentFriendlyName(localFuncB), d.nameInB);
                                flags |= FusionEligableResult.RequiresGridBarrier;
                            }
                        }
                    }
                }
                else
                {
                    writer("Kernel function '{0}': grid barrier required because dependencies could not be analyzed (see previous warnings)", 
                           GetComponentFriendlyName(localFuncB));
                    // If either analysis fails, the flags found so far are returned together with
                    // a grid barrier. The barrier keeps the pair fusable, since
                    // RequiresGridBarrier includes the True bit.
                    return flags | FusionEligableResult.RequiresGridBarrier;
                }
            }

            // An empty flag set becomes True (1). Otherwise the flags are returned as they are;
            // for example, a dims mismatch alone returns 12.
            return flags == FusionEligableResult.False ? FusionEligableResult.True : flags;
        }

        /// <summary>
        /// Decides whether an affine access matrix keeps each position axis on its own row. The
        /// first test accepts a 2×2 matrix whose first row is [0, pos].
        /// </summary>
        private static bool IsSafeIndexer(SymMatrix m, int dims, string posName)
        {
            // Check if we have affine indexer of rank 1    
            if (m.rows == 2 && m.cols == 2 && 
                m.GetCell(0, 0).IsConstantScalarWithValue(0) && m.GetCell(0, 1).IsVariableRefWithName(posName))
            {
                return true;
            }

            // General case: count number of unit vector rows, algorithm scales with dimensionality of matrix, 
            // it's not accurate to an amazing degree, though, but is surely simple
            int[] mapped = new int[dims];
            // Counts rows that are unit vectors with the 1 on the diagonal inside the kernel's
            // dims. With dims = 2 and a 3×3 identity, rows 0 and 1 give mapped = [1,1] and the
            // method returns true. Row 2 is ignored because j = 2 is outside the array. Swapping
            // rows 0 and 1 gives j != row, mapped stays [0,0] and the method returns false.
            for (int row = 0; row < m.rows; row++)
            {
                int j;
                if (IsRowUnitVector(m, row, out j) && j == row && j < mapped.Length)
                {
                    ++mapped[j];
                }
            }
            return mapped.All(mr => mr == 1);
        }

        /// <summary>
        /// A row is a unit vector when all cells but one are the constant 0 and a constant 1
        /// appears. index is the column of that 1. For [0,1,0], zeroCnt = 2 = cols − 1 and index =
        /// 1, so true. [0,2,0] and rows with symbolic cells yield false.
        /// </summary>
        private static bool IsRowUnitVector(SymMatrix m, int row, out int index)
        {
            int zeroCnt = 0;
            index = -1;
            for (int j = 0; j < m.cols; j++)
            {
                var cell = m.GetCell(row, j);
                if (cell.IsConstantScalarWithValue(0))
                    ++zeroCnt;
                else if (cell.IsConstantScalarWithValue(1))
                    index = j;
            }
            return zeroCnt == m.cols - 1 && index >= 0;
        }

        /// <summary>
        /// Reads the kernel_tiling_datadims attribute of the last grid block of the body. When it
        /// exists, it replaces dim through the ref parameter. The kernel counts as flattened only
        /// if those dims are scalar, which is the form FuseKernels writes when it flattens.
        /// </summary>
        private static bool IsFlattenedFusedKernel(Components.LocalFunction localFunc, ref ExpressionTreeNode dim)
        {
            CodeBlock cb = new CodeBlock(localFunc.function.Body);
            // The range push limits the attribute search to the last grid block. The matching pop
            // restores the full body range.
            cb.PushRange(cb.EnumGridBlocks().Last());

            var dataDims = GetKernelTilingDataDims(cb, null);
            dim = dataDims ?? dim;
            
            cb.PopRange();
            return dataDims != null && Utils_II.IsScalar(dataDims.TypeInfo);
        }

        /// <summary>
        /// Compares arguments by name only. The Union below therefore keeps one special argument
        /// per name, taking A's declaration when both kernels declare it.
        /// </summary>
        struct ArgumentDecl_EqualityComparer : IEqualityComparer<ArgumentDecl>
        {
            public bool Equals(ArgumentDecl x, ArgumentDecl y)
            {
                return x.name == y.name;
            }

            public int GetHashCode(ArgumentDecl obj)
            {
                return obj.name.GetHashCode();
            }
        }

        /// <summary>
        /// Builds the fused kernel function: A's body, an optional barrier, then B's body. It
        /// rewires the graph around a new parallel_do and removes both originals. It returns the
        /// linked-list node of the new parallel_do, which comes right after the new kernel
        /// function.
        /// </summary>
        private LinkedListNode<Component> FuseKernels(Schematics schematics, Components.ParallelSerialDo compA,
            Components.ParallelSerialDo compB, Components.LocalFunction localFuncA, Components.LocalFunction localFuncB,
            ReportWriterDelegate write, IContextProvider contextProvider, FusionEligableResult flags, int sectionIndex,
            ITransformLogger log)
        {
            // Calculate variable mapping, i.e., determine input, output and inplace output buses
            IGrouping<BusInstance, Wire>[] fusedInputBuses;
            IGrouping<BusInstance, Wire>[] fusedOutputBuses;
            IGrouping<BusInstance, OutputWireInputBus>[] fusedInplaceOutputBuses; // input dependecies of each output bus, wires that are mapped as inout are not included in this set, as they enter the component as both, input and output
            Dictionary<string, string> variableMappingA;
            Dictionary<string, string> variableMappingB;
            Dictionary<string, string> _argNameLookupA;
            Dictionary<string, string> _argNameLookupB;
            Dictionary<BusInstance, string> fusedInputBusRenaming;

            // Recomputes the same mapping that the eligibility check used, because the schematics
            // are unchanged since then.
            GetVariableMapping(compA, compB, localFuncA, localFuncB,
                                out fusedInputBuses, out fusedOutputBuses, out fusedInplaceOutputBuses, out fusedInputBusRenaming,
                                out variableMappingA, out variableMappingB, out _argNameLookupA, out _argNameLookupB);

            // Create the kernel function declaration
            var inArgs = fusedInputBuses.Where(w => !w.Any(b => (b.end.flags & BusInstance.Flags.IsClosureVar) > 0) && 
                !fusedOutputBuses.Any(b => b.Key.name == w.Key.name && (b.Key.flags & BusInstance.Flags.IsKernelOutputArg) > 0))
                .Select(w => new ArgumentDecl(!fusedInputBusRenaming.TryGetValue(w.Key, out var newName) ? w.Key.name : newName, MergeInputBusDataTypes(w.Key.name, w.Key.dataType, w.Select(x => x.end.dataType)))).ToList();
            
            // Output arguments are the non-in-place output buses plus both kernels' kernel output
            // arguments. Names already present as inputs are dropped, and duplicate names keep the
            // first declaration.
            var outArgs = fusedOutputBuses.Where(w => w.All(wire => wire.start.component != compA && wire.start.component != compB || wire.start.Dependency == null))
                .Select(w => new ArgumentDecl(w.Key.name, w.Key.dataType))
                .Concat(compA.outputBuses.Where(b => (b.flags & BusInstance.Flags.IsKernelOutputArg) > 0)
                    .Select(b => new ArgumentDecl(b.name, b.dataType))
                    .Concat(compB.outputBuses.Where(b => (b.flags & BusInstance.Flags.IsKernelOutputArg) > 0)
                        .Select(b => new ArgumentDecl(b.name, b.dataType)))).Where(arg => !inArgs.Any(a => a.name == arg.name))
                .GroupBy(item => item.name).Select(args => args.FirstOrDefault()).ToList();

            // Declared output names are translated to fused names through the argument lookup and
            // variable mapping. A's mapping is tried before B's, and unmapped names are kept.
            // outArgs keeps the outer names for creating buses later.
            var mappedOutArgs = CoreUtils.Map<ArgumentDecl, ArgumentDecl>(outArgs, arg => new ArgumentDecl(
                variableMappingA.ContainsKey(Lookup(_argNameLookupA, arg.name)) ? variableMappingA[Lookup(_argNameLookupA, arg.name)] :
                variableMappingB.ContainsKey(Lookup(_argNameLookupB, arg.name)) ? variableMappingB[Lookup(_argNameLookupB, arg.name)] : arg.name,
                arg.type));
            
            // Create fused local functions
            var variablesMixed =
                localFuncA.function.localVariables.Select(v =>
                    !variableMappingA.TryGetValue(v.Key, out var newName) ? v.Value : RenameVariable(v, newName))
                .Concat(
                localFuncB.function.localVariables.Select(v =>
                    !variableMappingB.TryGetValue(v.Key, out var newName) ? v.Value : RenameVariable(v, newName)));

            // Merges both kernels' local variables after renaming. When two end up with the same
            // name, A's entry wins because it comes first.
            var variables = variablesMixed
                .GroupBy(x => x.name)
                .ToDictionary(item => item.Key, item => item.First());


            // Prepare function arguments
            // If no dimension mismatch, we could omit posM, but only if the dimensions of posN are the same 
            // (and if posN are strictly scalar) and only if same variable names are used in both dimensions!!
            if (!flags.HasFlag(FusionEligableResult.DimensionsMismatch) && !flags.HasFlag(FusionEligableResult.RequiresFlattening))
            {
                // Add arguments for which this does not hold, by checking the argument lists of the original kernels
                foreach (var arg in localFuncA.function.descriptor.inArgs.Where(KernelFunctionDefs.IsSpecialArg)
                    .Union(localFuncB.function.descriptor.inArgs.Where(KernelFunctionDefs.IsSpecialArg), new ArgumentDecl_EqualityComparer()))
                {
                    // With matching dims and no flattening, the special arguments (such as the
                    // position) keep their original types.
                    inArgs.Add((ArgumentDecl) arg.Clone());
                }
            }
            else
            {
                // Create blockDims when nesting those kernel functions
                foreach (var arg in localFuncA.function.descriptor.inArgs.Where(KernelFunctionDefs.IsSpecialArg)
                    .Union(localFuncB.function.descriptor.inArgs.Where(KernelFunctionDefs.IsSpecialArg), new ArgumentDecl_EqualityComparer()))
                {
                    // When flattening, the special arguments are redeclared as int.
                    // PerformSimpleFlattening then rebuilds each kernel's vector position from
                    // this scalar pos with ind2pos.
                    inArgs.Add(new ArgumentDecl(arg.name, QTypeInfo.Int));
                }
            }

            LineNumberRange lineNumber = localFuncA.lineNumber;
            
            // The fused function name is made unique from A's name with a "$" separator. It
            // inherits A's module, and its closure variable descriptor starts empty and is filled
            // by FuseClosureVariables.
            var funcDescriptor = new FunctionDescriptor
            {
                name = contextProvider.GetUniqueLocalVariableName(localFuncA.name, "$"),
                declaring_module = localFuncA.function.descriptor.declaring_module,
                inArgs = inArgs.ToArray(),
                outArgs = mappedOutArgs,
                functionType = FunctionTypes.KernelFunction,
                metadata = new Dictionary<string, object>(),
                closureVars = contextProvider.Compiler.GenerateClosureVarDescriptor(),
            };

            var function = new InstructionNodes.Function(lineNumber, funcDescriptor);         
            // Fuse closure variables
            FuseClosureVariables(function.descriptor.closureVars, localFuncA.function.descriptor.closureVars, localFuncB.function.descriptor.closureVars, variableMappingA, variableMappingB);

            function.UpdateFunctionType();
            // The variables set here are the merged, renamed locals of both kernels.
            function.localVariables = variables;

            // The new block holds the function header and a return. exit points at that return,
            // and every later insert goes in front of it, which fixes the order: A's dims
            // attribute, A's body, barrier, section comment, B's dims attribute, B's body.
            CodeBlock code = new CodeBlock(true);

            code.AppendInstruction(function);
            InstructionNode exit = code.AppendInstruction(new InstructionNodes.Keyword(function.LineNumber, KeywordTypes.KW_RETURN));
            function.ExitJump = code.End;

            // Each body is copied without its last instruction and then placed before the single
            // shared return.
            CodeBlock cbA = new CodeBlock(localFuncA.function.Body.WithoutLast.Copy(), true, true);
            CodeBlock cbB = new CodeBlock(localFuncB.function.Body.WithoutLast.Copy(), true, true);

            // After substitution, both bodies refer to the fused unique names, so data passed from
            // A to B uses one variable.
            cbA.SubstituteVariables(variableMappingA);
            cbB.SubstituteVariables(variableMappingB);

            // Merged argument types may have a different max_dims than a kernel declared. Indexers
            // in that kernel are padded to the new rank. GroupBy keeps one original type when two
            // arguments map to the same fused name.
            KernelFuncLocalVariableDimensionUpDnconversion(cbA, inArgs, localFuncA.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg)
                    .GroupBy(arg => variableMappingA[arg.name]).ToDictionary(arg => arg.Key, arg => arg.First().type), log);
            KernelFuncLocalVariableDimensionUpDnconversion(cbB, inArgs, localFuncB.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg)
                    .GroupBy(arg => variableMappingB[arg.name]).ToDictionary(arg => arg.Key, arg => arg.First().type), log);

            // When dims differ or flattening is needed, each multi-dimensional kernel's position
            // is rebuilt from a scalar pos. The dims fall back to the data dims vector length, or
            // 1, when there is no pos argument.
            if (flags.HasFlag(FusionEligableResult.DimensionsMismatch) || flags.HasFlag(FusionEligableResult.RequiresFlattening))
            {
                var dimsA = GetPositionVectorNumel(localFuncA, ModularOptimizationFw.GetVectorLength(compA.GetInputValue(0)) ?? 1);
                var dimsB = GetPositionVectorNumel(localFuncB, ModularOptimizationFw.GetVectorLength(compB.GetInputValue(0)) ?? 1);

                // Flatten generated position dimension
                if (dimsA > 1)
                    PerformSimpleFlattening(cbA, compA.GetInputValue(0), new DefaultContextProvider(function), true);
                // B's position assignment is generated only under a dims mismatch or a grid
                // barrier; A's is always generated.
                if (dimsB > 1)
                    PerformSimpleFlattening(cbB, compB.GetInputValue(0), new DefaultContextProvider(function), flags.HasFlag(FusionEligableResult.DimensionsMismatch) ||
                                                        flags.HasFlag(FusionEligableResult.RequiresGridBarrier));
            }
            
            ExpressionTreeNode dataDims = compA.GetInputValue(0);

            // Insert kernel tiling description attribute
            CodeAttributeParameters param;

            // A body that already starts with a tiling attribute, from an earlier fusion, keeps
            // its own dims. Otherwise A's launch dims are flattened to a scalar product when the
            // ranks differ or flattening is needed, or normalised by CorrectDataDims, then
            // inserted as an attribute.
            if (!ReadKernelTilingDataDims(cbA.First, ref dataDims))
            {
                dataDims = flags.HasFlag(FusionEligableResult.DimensionalityMismatch) || flags.HasFlag(FusionEligableResult.RequiresFlattening) ? GetFlattenedDataDims(dataDims) : CorrectDataDims(dataDims);
                
                // Variables in the dims expression are renamed so the attribute refers to names
                // that exist in the fused kernel.
                CodeBlock.SubstituteVariables(variableMappingA, dataDims);
                code.InsertCodeAttribute(exit, function.LineNumber,
                    new CodeAttribute("kernel_tiling_datadims", param = new CodeAttributeParameters { { "dims", dataDims } }));
            }
            code.InsertBlock(exit, cbA);


            // A hard grid barrier instruction separates the sections when RequiresGridBarrier (3)
            // is set. Otherwise the SoftBarrier bit, present in any dims mismatch such as flags
            // 12, adds only a grid_barrier attribute. True alone (1) adds nothing.
            if (flags.HasFlag(FusionEligableResult.RequiresGridBarrier))
                code.PrependInstruction(ref exit, InstructionNodes.CreateGridBarrier());
            else if (flags.HasFlag(FusionEligableResult.SoftBarrier))
                code.PrependCodeAttribute(ref exit, exit.LineNumber, new CodeAttribute("grid_barrier"));

            // B's dims are reshaped only when they differ from A's. Otherwise B keeps its launch
            // dims as they are.
            ExpressionTreeNode dataDimsB = compB.GetInputValue(0);
            if (flags.HasFlag(FusionEligableResult.DimensionsMismatch))
            {
                dataDimsB = flags.HasFlag(FusionEligableResult.DimensionalityMismatch) || flags.HasFlag(FusionEligableResult.RequiresFlattening) ? GetFlattenedDataDims(dataDimsB) : CorrectDataDims(dataDimsB);
            }

            // A comment instruction marks where B's section starts, with the section number,
            // kernel name and dims, for readability of the generated code.
            code.PrependInstruction(ref exit, new InstructionNodes.CommentMetadata((LineNumberRange)0,
                    $"Kernel fusion section {sectionIndex}, kernel {localFuncB.function.descriptor.contextName}_{localFuncB.function.Name}, data dims {dataDimsB}"));
            CodeBlock.SubstituteVariables(variableMappingB, dataDimsB);
            // B's section gets its own tiling attribute, so each section is tiled by its own dims
            // inside the single launch.
            code.InsertCodeAttribute(exit, function.LineNumber,
                    new CodeAttribute("kernel_tiling_datadims", param = new CodeAttributeParameters { { "dims", dataDimsB } }));
            code.InsertBlock(exit, cbB);

            // Create new fused kernel function: first, create accessory components
            var sourceFusedInputBus = compA.GetInputBusWire(compA.inputBuses[0]).start;
            var sourceFusedInputBusB = compB.GetInputBusWire(compB.inputBuses[0]).start;

            // Unconnect
            string nameA = GetComponentFriendlyName(compA);
            string nameB = GetComponentFriendlyName(compB);

            // Every wire of both parallel_do components and the inputs of both kernel functions
            // are detached before the new components are connected.
            schematics.Unconnect(compA.inputWires.Concat(compA.outputWires).ToArray());
            schematics.Unconnect(compB.inputWires.Concat(compB.outputWires).ToArray());
            schematics.Unconnect(localFuncA.inputWires.Concat(localFuncB.inputWires).ToArray());

            // By default the fused launch reuses A's datadims source. With mismatched dims or
            // flattening, it is replaced by a new expression component that assigns a constant to
            // a unique datadims variable, placed just before compA with compA's sequence index.
            var dims = sourceFusedInputBus;
            if (flags.HasFlag(FusionEligableResult.DimensionsMismatch) || flags.HasFlag(FusionEligableResult.RequiresFlattening))
            {
                // Create datadims for harvest loop
                var datadims = new Components.Expression(compB.lineNumber, ExpressionTreeNodeUtils.MakeConstant(65536));
                var dataDims2 = datadims.CreateOutputBus(contextProvider.GetUniqueLocalVariableName("datadims", "$"), QTypeInfo.Int, null, BusInstance.Flags.IsExprReturnValue);
                datadims.sequenceIndex = compA.sequenceIndex;
                datadims.flags |= ComponentFlags.GenerateAssignment;
                schematics.components.AddBefore(schematics.components.Find(compA), datadims);
                dims = dataDims2;
            }

            // Construct fused kernel function
            var fusedKernelFunc = new Components.LocalFunction(function);            
            // The fused parallel_do takes B's sequence index because it is inserted at B's
            // position. The kernel function takes the later of the two functions' indices.
            var fusedParallelDo = new Components.ParallelSerialDo(compA.lineNumber, Components.ParallelSerialDo.Types.ParallelDo, function.descriptor, false);
            fusedParallelDo.name = schematics.GetUniqueComponentName(fusedParallelDo.name);
            fusedParallelDo.sequenceIndex = compB.sequenceIndex;
            fusedKernelFunc.sequenceIndex = Math.Max(localFuncA.sequenceIndex, localFuncB.sequenceIndex);

            // Inserting the kernel function first and then the parallel_do before compB yields the
            // order kernel function, parallel_do, compB. Process relies on this order through
            // result.Previous.
            schematics.components.AddBefore(schematics.components.Find(compB), fusedKernelFunc);
            var result = schematics.components.AddBefore(schematics.components.Find(compB), fusedParallelDo);


            // Connect components
            var busLookup = new Dictionary<BusInstance, BusInstance>();
            
            // The datadims bus is created first, so it sits at input index 0 as the eligibility
            // checks expect.
            var sourceDataDims = fusedParallelDo.CreateInputBus("$datadims", QTypeInfo.Unspecified, BusInstance.Flags.None);
            schematics.Connect(dims, sourceDataDims);

            // Each ordinary input source becomes one argument bus under its renamed argument name.
            // busLookup records, for every old consumer bus, the new bus, so in-place outputs can
            // be re-anchored below.
            foreach (var bus in fusedInputBuses.Where(w => !w.Any(b => (b.end.flags & BusInstance.Flags.IsClosureVar) > 0)))
            {
                var argName = Lookup(fusedInputBusRenaming, bus.Key);
                var arg = function.descriptor.inArgs.First(a => a.name == argName);

                var fusedFunctor = fusedParallelDo.CreateInputBus(arg, BusInstance.Flags.None);
                foreach (var b in bus)
                    busLookup[b.end] = fusedFunctor;
                schematics.Connect(bus.Key, fusedFunctor);
            }
            // Closure variable sources connect to the fused kernel function's input buses by name,
            // falling back to the names after A's and then B's mapping.
            foreach (var bus in fusedInputBuses.Where(w => w.Any(b => (b.end.flags & BusInstance.Flags.IsClosureVar) > 0)))
            {
                var argName = bus.First().end.name;
                var arg = fusedKernelFunc.GetInputBusByName(argName);
                if (arg == null)
                {
                    // Try to map by search
                    string newName;
                    if (variableMappingA.TryGetValue(argName, out newName))
                        arg = fusedKernelFunc.GetInputBusByName(newName);
                    if (arg == null && variableMappingB.TryGetValue(argName, out newName))
                        arg = fusedKernelFunc.GetInputBusByName(newName);
                }
                foreach (var b in bus)
                        busLookup[b.end] = arg;

                schematics.Connect(bus.Key, arg);
            }
            // The kernel bus is created after all argument buses, keeping it last in the input
            // list.
            schematics.Connect(fusedKernelFunc.outputBuses[0], fusedParallelDo.CreateInputBus("$kernel", QTypeInfo.Lambda_expr, BusInstance.Flags.None));

            // Each output argument gets a bus on the fused parallel_do that copies the old bus
            // flags and feeds the old consumers. Consumers inside compB are skipped because compB
            // is removed.
            foreach (var arg in outArgs)
            {
                var bus = fusedParallelDo.CreateOutputBus(arg.name, arg.type, null, BusInstance.Flags.None);
                var wire = fusedOutputBuses.FirstOrDefault(w => w.Key.name == arg.name);
                if (wire != null)
                {
                    bus.flags = wire.Key.flags;
                    foreach (var b in wire.Select(w => w.end).Where(x => x.component != compB))
                    {
                        schematics.Connect(bus, b);
                    }
                }
            }
            // In-place outputs are recreated with their dependency redirected to the new input bus
            // found through busLookup. It stays null when no mapping exists.
            foreach (var inplaceBus in fusedInplaceOutputBuses)
            {
                BusInstance reversedInputBus = null;
                var inputDep = inplaceBus.First().inputBus;
                if (inputDep != null)
                    busLookup.TryGetValue(inputDep, out reversedInputBus);
                var bus = fusedParallelDo.CreateOutputBus(inplaceBus.Key.name, inplaceBus.Key.dataType, reversedInputBus, BusInstance.Flags.None);

                foreach (var wire in inplaceBus)
                    schematics.Connect(bus, wire.wire.end);
            }

            write("Fused kernels: '{0}' and '{1}' into '{2}'", nameA, nameB, function.Name);

            // Both parallel_do components are destroyed and all four old components leave the
            // list. The returned node remains valid because it belongs to the new parallel_do.
            compA.Destroy();
            compB.Destroy();

            // Remove the fused components
            schematics.components.Remove(compA);
            schematics.components.Remove(compB);
            schematics.components.Remove(localFuncA);
            schematics.components.Remove(localFuncB);

            return result;
        }

        /// <summary>
        /// Reads dims from a kernel_tiling_datadims attribute at the given instruction. dataDims is
        /// changed only when the attribute is there, and the return value tells the caller whether
        /// it was.
        /// </summary>
        private static bool ReadKernelTilingDataDims(InstructionNode codeAttrNode, ref ExpressionTreeNode dataDims)
        {
            if (codeAttrNode.IsCodeAttribute("kernel_tiling_datadims"))
            {
                var codeAttr = new CodeAttribute(codeAttrNode.Expr);
                dataDims = (ExpressionTreeNode) codeAttr.@params["dims"];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces the bus groupings and name maps that both the eligibility check and the fusion
        /// use. fusedInputBuses groups every input wire of compA and compB, except B inputs coming
        /// from A and each kernel bus, together with the local functions' input wires, by their
        /// source bus. Several consumers of one source therefore become a single argument.
        /// </summary>
        private void GetVariableMapping(Components.ParallelSerialDo compA,
            Components.ParallelSerialDo compB, Components.LocalFunction localFuncA, Components.LocalFunction localFuncB, 
            out IGrouping<BusInstance, Wire>[] fusedInputBuses, out IGrouping<BusInstance, Wire>[] fusedOutputBuses, 
            out IGrouping<BusInstance, OutputWireInputBus>[] fusedInplaceOutputBuses, out Dictionary<BusInstance, string> _fusedInputBusRenaming,
            out Dictionary<string, string> variableMappingA, out Dictionary<string, string> variableMappingB,
            out Dictionary<string, string> _argNameLookupA, out Dictionary<string, string> _argNameLookupB)
        {
            // Calculate variable mapping, i.e., determine input, output and inplace output buses
            fusedInputBuses = compA.inputWires.Concat(compB.inputWires.Where(w => w.start.component != compA)).Where(w => w.end.index != w.end.component.inputBuses.Count - 1)
                .Concat(localFuncA.inputWires).Concat(localFuncB.inputWires).GroupBy(g => g.start).ToArray();
            // Keeps A's output wires except in-place wires into B, and B's non-in-place output
            // wires, grouped by the output bus that drives them.
            fusedOutputBuses = compA.outputWires.Where(w => w.end.component != compB || w.start.Dependency == null).Concat(compB.outputWires.Where(w => w.start.Dependency == null)).GroupBy(g => g.start).ToArray();
            // In-place outputs are grouped by the outer source of the input they overwrite. When
            // B's in-place input comes from A, the dependency is followed back to A's input, so
            // the chain resolves to the original buffer.
            fusedInplaceOutputBuses = compA.outputWires.Where(w => w.end.component != compB && w.start.Dependency != null).Select(w => new OutputWireInputBus(w, w.start.Dependency)).
                    Concat(compB.outputWires.Where(w => w.start.Dependency != null).Select(w => new OutputWireInputBus(w, (w.start.Dependency.inputWire.start.component != compA ? w.start.Dependency : w.start.Dependency.inputWire.start.Dependency)))).
                        GroupBy(g => g.wire.start.component.GetInputBusWire(g.wire.start.Dependency).start).ToArray();
            // Wires from A straight into B. They carry data between the sections and are mapped to
            // a shared name in B.
            var sharedWires = compA.outputWires.Where(w => w.end.component == compB).GroupBy(g => g.start).ToArray();

            // Pairs of (outer bus, kernel-side bus): for inputs (source, consumer), for outputs
            // (consumer, output bus). The mappings use them to tie kernel argument names to outer
            // names.
            var assignments = fusedInputBuses.SelectMany(w => w.Select(x => new System.Tuple<BusInstance, BusInstance>(w.Key, x.end))).
                Concat(fusedOutputBuses.SelectMany(w => w.Select(x => new System.Tuple<BusInstance, BusInstance>(x.end, w.Key))));


            // Kernel A to BusInstance component bindings (these two variables need hashcode support)
            var fusedInputBusRenaming = fusedInputBuses.Select(b => b.Key).GroupBy(b => b.name).SelectMany(g => Utils_II.Select(g, (index, v) => new { newName = g.Count() != 1 ? g.Key + '$' + index : g.Key, v })).ToDictionary(v => v.v, v => v.newName);
            // Distinct sources that share a name get '$' plus an index appended, so each stays a
            // separate argument. A name held by one source is kept as it is.
            _fusedInputBusRenaming = fusedInputBusRenaming;
            // Maps each of compA's argument buses to its declared name, zipping argument
            // declarations in order against the middle input buses and then the output buses.
            // Closure fields are zipped against the kernel function's input buses, leaving out
            // kernel output arguments and grid block index fields.
            var argNameLookupA = FilterSpecialArgs(localFuncA.function.descriptor.inArgs).Concat(localFuncA.function.descriptor.outArgs).
                ZipCheckLength(compA.inputBuses.Skip(1).Take(compA.inputBuses.Count - 2).Concat(compA.outputBuses.Take(localFuncA.function.descriptor.outArgs.Length)),
                (argName, bus) => new { name = argName.name, bus = bus }).
                    Concat(localFuncA.inputBuses.ZipCheckLength(localFuncA.function.descriptor.closureVars.fields.Values.Where(field => !ModularOptimizationFw.IsKernelOutputArgument(field)),
                    (bus, field) => new { field = field, bus = bus }).Where(pair => (pair.field.flags & TypedFieldFlags.GridBlockIndex) == 0).Select(pair => new { name = pair.field.name, bus = pair.bus })).
                ToDictionary(item => item.bus, item => item.name);
            var argNameLookupB = FilterSpecialArgs(localFuncB.function.descriptor.inArgs).Concat(localFuncB.function.descriptor.outArgs).
                ZipCheckLength(compB.inputBuses.Skip(1).Take(compB.inputBuses.Count - 2).Concat(compB.outputBuses.Take(localFuncB.function.descriptor.outArgs.Length)),
                (argName, bus) => new { name = argName.name, bus = bus }).
                    Concat(localFuncB.inputBuses.ZipCheckLength(localFuncB.function.descriptor.closureVars.fields.Values.Where(field => !ModularOptimizationFw.IsKernelOutputArgument(field)),
                    (bus, field) => new { field = field, bus = bus }).Where(pair => (pair.field.flags & TypedFieldFlags.GridBlockIndex) == 0).Select(pair => new { name = pair.field.name, bus = pair.bus })).
                ToDictionary(item => item.bus, item => item.name);

            // The same lookups keyed by bus name, for translating output argument names in
            // FuseKernels.
            _argNameLookupA = argNameLookupA.ToDictionary(item => item.Key.name, item => item.Value);
            _argNameLookupB = argNameLookupB.ToDictionary(item => item.Key.name, item => item.Value);

            // Variable mapping:    <FUNCTION DESCRIPTOR VARIABLE ARGUMENT NAME> ->      <UNIQUE VARIABLE NAME>
            var mappingA = assignments.Where(x => (x.Item2.component == compA || x.Item2.component == localFuncA) && argNameLookupA.ContainsKey(x.Item2)).
                    GroupBy(x => argNameLookupA[x.Item2]).
                                            ToDictionary(x => x.Key, x => Lookup(fusedInputBusRenaming, x.First().Item1));
            // A's mapping sends each kernel argument name to the (renamed) name of the first outer
            // bus bound to it.
            variableMappingA = mappingA;
            // B's mapping is built the same way, then extended by the A→B wires. B's argument
            // takes the name that A's corresponding variable received, following an in-place
            // output to its input dependency, so both sections read and write one variable.
            variableMappingB = assignments.Where(x => (x.Item2.component == compB || x.Item2.component == localFuncB) && argNameLookupB.ContainsKey(x.Item2)).
                    GroupBy(x => argNameLookupB[x.Item2]).
                        ToDictionary(x => x.Key, x => Lookup(fusedInputBusRenaming, x.First().Item1)).
                        Concat(sharedWires.SelectMany(w => w.Select(x => new System.Tuple<BusInstance, BusInstance>(w.Key, x.end))).
                        GroupBy(x => argNameLookupB[x.Item2]).ToDictionary(x => x.Key, x => x.First().Item1.Dependency == null ? Lookup(mappingA, Lookup(argNameLookupA, x.First().Item1)) : Lookup(mappingA, Lookup(argNameLookupA, x.First().Item1.Dependency)))).
                        ToDictionary(v => v.Key, v => v.Value);
        }

        /// <summary>
        /// Returns the mapped name, or the bus's own name when it is absent from the dictionary.
        /// </summary>
        private static string Lookup(Dictionary<BusInstance, string> dict, BusInstance bus)
        {
            if (dict.TryGetValue(bus, out var newName))
                return newName;
            return bus.name;
        }
        /// <summary>
        /// Returns the mapped name, or the given name unchanged when no mapping exists.
        /// </summary>
        private static string Lookup(Dictionary<string, string> dict, string busName)
        {
            if (dict.TryGetValue(busName, out var newName))
                return newName;
            return busName;
        }

        private static IEnumerable<ArgumentDecl> FilterSpecialArgs(ArgumentDecl[] inArgs)
        {
            return inArgs.Where(KernelFunctionDefs.IsNotSpecialArg);
        }

        /// <summary>
        /// Copies the variable's type, defining instruction, context and flags under the new name.
        /// </summary>
        private static Compiler.VariableInfo RenameVariable(KeyValuePair<string, Compiler.VariableInfo> v, string newName)
        {
            return new Compiler.VariableInfo(newName, v.Value.TypeInfo, v.Value.definingInstruction, v.Value.definingContext, v.Value.flags);
        }

        /// <summary>
        /// Pairs an in-place output wire with the input bus whose storage it reuses.
        /// </summary>
        class OutputWireInputBus
        {
            public readonly Wire wire;
            public readonly BusInstance inputBus;

            public OutputWireInputBus(Wire wire, BusInstance inputBus)
            {
                this.wire = wire;
                this.inputBus = inputBus;
            }
        }

        /// <summary> Merge input bus data types into strongest common data type </summary>
        private QTypeInfo MergeInputBusDataTypes(string argName, QTypeInfo dataType, IEnumerable<QTypeInfo> inputBusDataTypes)
        {
            const AccessModifiers typeModifierMask = (AccessModifiers)263231;

            // If any consumer has a void type, the declared bus type is used unchanged.
            if (inputBusDataTypes.Any(d => d.typeSpec == QValue.Types.QVT_VOID))
                return dataType;

            var isConst = inputBusDataTypes.All(t => t.IsConst);
            // For matrix types, the dimension bound is lowered to the largest one any consumer
            // expects, and the type is copied before the change.
            var maxDims = inputBusDataTypes.Max(d => d.max_dims);

            if (dataType.IsMatrixType() && maxDims < dataType.max_dims)
            {
                dataType = dataType.Copy();
                dataType.max_dims = maxDims;
            }
            var testedModifiers = inputBusDataTypes.Select(t => t.access_modifier).ToArray();
            
            if (testedModifiers.Length == 0)
                return dataType;

            // Locate first non-empty value
            int first = 0;
            // Takes the access modifiers of the first consumer that has any masked modifier bit,
            // defaulting to the first consumer.
            for (int i = 0; i < testedModifiers.Length; i++)
                if ((testedModifiers[i] & typeModifierMask) != 0)
                {
                    first = i;
                    break;
                }

            // Resolve data types
            var resultingAccessModifier = testedModifiers[first] & ~AccessModifiers.@const | (isConst ? AccessModifiers.@const : 0);
            resultingAccessModifier &= ~AccessModifiers.global;

            // Masked modifiers are stripped from the declared type before the resolved ones are
            // added.
            var type = dataType.RemoveAccessModifier(dataType.access_modifier & typeModifierMask);
            return type.AddAccessModifier(resultingAccessModifier);
        }

        /// <summary>
        /// Rewrites size(x) in place. For a one-dimensional x it becomes numel(x); otherwise it
        /// becomes size with a slice from 0 to maxDims − 1 typed as a vector of maxDims. Other
        /// expressions are returned unchanged.
        /// </summary>
        private ExpressionTreeNode CorrectDataDims(ExpressionTreeNode node)
        {
            if (node.IsFunction("size", 1))
            {
                int maxDims = node.children[0].TypeInfo.max_dims;
                if (maxDims == 1)
                {
                    node.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, node.children[0]));
                }
                else
                {
                    node.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("size", TypeUtils.VectorType(maxDims, true), node.children[0],
                        ExpressionTreeNodeUtils.MakeSlice(0, maxDims - 1, null, TypeUtils.VectorType(maxDims, true))));
                }
            }
            return node;
        }

        private void FuseClosureVariables(TypedObjectInfo fusedVars, TypedObjectInfo varsA, TypedObjectInfo varsB,
            Dictionary<string, string> variableMappingA, Dictionary<string, string> variableMappingB)
        {
            string newName;
            // Adds A's closure fields and then B's, renamed through each kernel's mapping. The
            // presence test uses the field's own name, and a field already present is not added
            // again.
            foreach (var field in varsA.fields)
            {
                if (!fusedVars.fields.ContainsKey(field.Key))
                {
                    if (variableMappingA.TryGetValue(field.Key, out newName))
                        fusedVars.AddField(new TypedFieldInfo(newName, field.Value.type, field.Value.flags));
                    else
                        fusedVars.fields.Add(field.Key, field.Value);
                }
            }
            foreach (var field in varsB.fields)
            {
                if (!fusedVars.fields.ContainsKey(field.Key))
                {
                    if (variableMappingB.TryGetValue(field.Key, out newName))
                        fusedVars.AddField(new TypedFieldInfo(newName, field.Value.type, field.Value.flags));
                    else
                        fusedVars.fields.Add(field.Key, field.Value);
                }
            }
        }

        /// <summary>
        /// For each fused input argument whose matrix rank differs from the rank the kernel
        /// declared, the indexers in the kernel body are rewritten to the fused rank.
        /// </summary>
        private void KernelFuncLocalVariableDimensionUpDnconversion(CodeBlock cb, IEnumerable<ArgumentDecl> fusedInputArgs, IDictionary<string, QTypeInfo> kernelInputArgs, ITransformLogger log)
        {
            // If variable type of input argument (type propagated) is changed in the CodeBlock,
            // it must be converted back to its original dimension
            {
                // Declared type propagations force typechange iff the types are different
                var typeChangedInputArgs = fusedInputArgs.Where(arg => arg.type.IsMatrixType() && kernelInputArgs.TryGetValue(arg.name, out var origType) && origType.max_dims != arg.type.max_dims).ToArray();
                var typeChangedNodes = typeChangedInputArgs.Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)).ToArray();
                {
                    int count = typeChangedInputArgs.Length;
                    // Nothing to convert means an early return. One or more converted variables
                    // produce a warning in the log.
                    switch (count)
                    {
                        case 0:
                            return;

                        case 1:
                            log.Log("Warning: variable `{0}` is converted to the type `{1}`. ", typeChangedNodes[0], typeChangedNodes[0].TypeInfo);
                            break;

                        default:
                            log.Log("Warning: the variables `{0}` are converted to the respective types `{1}`.",
                                    new object[] { string.Join(",", typeChangedNodes.Select(c => c.ToString())), string.Join(",", typeChangedNodes.Select(c => c.TypeInfo.ToString())) });
                            break;
                    }


                    // Iterate over all accesses in the kernel function, where the declared types are different than those before type propagation
                    foreach (var children in typeChangedNodes.SelectMany(variable => cb.EnumVariableAccesses(variable.GetVariableName(), false).Select(expr => new { node = variable, expr = expr, dim = variable.TypeInfo.max_dims })))
                    {
                        int vectorLength;

                        switch (children.expr.symbol.type)
                        {
                            case SymbolTypes.MatrixTransformAccess:
                                {
                                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                                    // A single vector index of length L shorter than the rank is
                                    // expanded into its components and padded with zeros. With
                                    // rank 3, x[p] where p has length 2 becomes x[p[0], p[1], 0],
                                    // and the result is then simplified algebraically.
                                    if (children.expr.children.Length == 1 && children.expr.children[0].TypeInfo.typeLength.HasValue)
                                    {
                                        // The index is a vector: expand its components and pad with zeros
                                        vectorLength = children.expr.children[0].TypeInfo.typeLength.Value;
                                        if (vectorLength < children.dim)
                                        {
                                            for (int i = 0; i < vectorLength && i < children.dim; ++i)
                                            {
                                                builder.val(children.expr.children[0]);
                                                builder.constant(i);
                                                builder.arrayIndexer(1, QTypeInfo.Int);
                                            }
                                            for (int i = vectorLength; i < children.dim; ++i)
                                            {
                                                builder.constant(0);
                                            }
                                            builder.arrayIndexer(children.expr.GetVariableName(), children.dim, children.expr.TypeInfo);

                                            children.expr.CopyFrom(builder);

                                            Quasar.Compiler.CodeFactory.Transforms.SimpleAlgebraicSimplification.Process(children.expr, true);
                                            break;
                                        }
                                    }

                                    // Otherwise the scalar indices are kept up to the rank and
                                    // padded with zeros, so x[i, j] at rank 3 becomes x[i, j, 0].
                                    for (int i = 0; i < children.expr.children.Length && i < children.dim; ++i)
                                    {
                                        builder.val(children.expr.children[i]);
                                    }
                                    for (int i = children.expr.children.Length; i < children.dim; ++i)
                                    {
                                        builder.constant(0);
                                    }
                                    builder.arrayIndexer(children.expr.GetVariableName(), children.dim, children.expr.TypeInfo);

                                    children.expr.CopyFrom(builder);
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A cast expression with a constant 0 operand counts as a zero-filled copy. Its value does
        /// not block fusion when fed to B.
        /// </summary>
        private static bool IsZeroCopy(ExpressionTreeNode node)
        {
            return (node.symbol.IsOperator(OperatorTypes.OP_CAST) || node.symbol.IsOperator(OperatorTypes.OP_CAST)) &&
                   node.children.Any(c => c.IsConstantScalarWithValue(0));
        }

        /// <summary>
        /// Prefers the kernel function's declared name, for a local function or a parallel_do.
        /// Otherwise the component name is used.
        /// </summary>
        private static string GetComponentFriendlyName(Component comp)
        {
            Components.LocalFunction localFunc;
            if ((localFunc = comp as Components.LocalFunction) != null)
                return localFunc.function.descriptor.name;
            if (comp is Components.ParallelSerialDo parallelDo)
            {
                if ((localFunc = parallelDo.GetKernelFunction()) != null)
                    return localFunc.function.descriptor.name;
            }
            return comp.name;
        }

        /// <summary>
        /// Scans all code attributes in the body. kernel_accumulator with a prefixdim or
        /// reductiondim parameter, or a kernel_transform enabling simdprocessing, marks the kernel
        /// as unfusable. The attributes are left in place.
        /// </summary>
        private bool HasUnsupportedFusionFeature(InstructionNodes.Function function)
        {
            bool result = false;
            CodeBlock cb = new CodeBlock(function.Body);
            cb.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_accumulator")
                {
                    // Vertical/parallel prefixing
                    ExpressionTreeNode prefix = (ExpressionTreeNode) attr.@params["prefixdim"];
                    ExpressionTreeNode reductionDim = (ExpressionTreeNode) attr.@params["reductiondim"];
                    if (prefix != null || reductionDim != null)
                    {
                        result = true;
                    }
                }
                // SIMD annotation not supported by flattening
                if (attr.name == "kernel_transform" && attr.@params["enable"] == "simdprocessing")
                {
                    result = true;
                }
                return CodeAttributeAction.None;
            }, false);
            return result;
        }

        /// <summary>
        /// Returns the vector length of the "pos" argument, or 1 when its type has no length.
        /// Without a pos argument it returns defaultVal. A vec3 pos gives 3, and a kernel with no
        /// pos gives 3 with the default.
        /// </summary>
        private int GetPositionVectorNumel(Components.LocalFunction func, int defaultVal = 3)
        {
            var val = func.function.descriptor.inArgs.Where(arg => arg.name == "pos").Select(arg => arg.type.typeLength ?? 1).FirstOrDefault();
            return val != 0 ? val : defaultVal;
        }

        /// <summary>
        /// Scalar dims and max(...) expressions are returned unchanged. Any other dims are wrapped
        /// in prod(...) so the launch covers the product of the extents, then constant parts are
        /// folded.
        /// </summary>
        private static ExpressionTreeNode GetFlattenedDataDims(ExpressionTreeNode node)
        {
            if (Utils_II.IsScalar(node.TypeInfo))
                return node;
            if (!node.IsFunction("max"))
                node = ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, node);
            CodeBlock.PrecalculateConstants(node);
            return node;
        }

        /// <summary>
        /// For each grid block, replaces the vector position with a variable named after the block
        /// width, such as $posfuse2. It records that variable in a kfusion_pos attribute, which the
        /// later dependency analysis reads, and can insert its assignment from the scalar pos.
        /// </summary>
        private static void PerformSimpleFlattening(CodeBlock cb, ExpressionTreeNode dataDims, IContextProvider contextProvider, bool generatePosAssignment)
        {
            foreach (var block in cb.EnumGridBlocks())
            {
                cb.PushRange(block);

                ExpressionTreeNode blockDims = GetKernelTilingDataDims(cb, dataDims);
                int blockWidth = blockDims.TypeInfo.typeLength ?? 1;
                var posName = "$posfuse" + blockWidth;
                // A block that already assigns the position variable was flattened by an earlier
                // fusion and is skipped.
                if (cb.EnumAssignmentsTo(ExpressionTreeNodeUtils.MakeVariableRef(posName)).Any())
                {
                    cb.PopRange();
                    continue;
                }
                if (!contextProvider.LocalVariableExists(posName))
                    contextProvider.AddLocalVariable(posName, dataDims.TypeInfo);

                // Substitution happens before the assignment is built. The assignment's own
                // reference to pos therefore stays the incoming scalar pos.
                cb.SubstituteVariables(new Dictionary<string, string>{{"pos", posName}});

                cb.InsertCodeAttribute(block.First, block.First.LineNumber, 
                    new CodeAttribute("kfusion_pos", new CodeAttributeParameters { { "pos", ExpressionTreeNodeUtils.MakeVariableRef(posName, blockDims.TypeInfo) } }));

                var expr = new PostFixExpressionBuilder();
                var vectorType = TypeUtils.VectorType(blockWidth, true);

                expr.variableRef(posName, blockDims.TypeInfo);
                
                // For width 2 this builds $posfuse2 = ind2pos(int(blockDims), pos). For width 1 it
                // builds $posfuse1 = [pos].
                if (blockWidth > 1)
                {
                    expr.val(blockDims);
                    expr.function("int", 1, vectorType);
                    expr.variableRef("pos", QTypeInfo.Int);
                    expr.function("ind2pos", 2, vectorType);
                }
                else
                {
                    expr.variableRef("pos", QTypeInfo.Int);
                    expr.vectorCtor(1, vectorType);
                }

                expr.op(OperatorTypes.OP_ASSIGN, vectorType);
                if (generatePosAssignment)
                    cb.InsertExpressionInstruction(block.First, block.First.LineNumber, expr);

                cb.PopRange();
            }
        }

        /// <summary>
        /// Returns dims from the first kernel_tiling_datadims attribute in the current range, or
        /// the given fallback when there is none.
        /// </summary>
        private static ExpressionTreeNode GetKernelTilingDataDims(CodeBlock cb, ExpressionTreeNode gridBlockDataDims)
        {
            // Return data dims for grid block
            var codeAttr = cb.EnumCodeAttributes().FirstOrDefault(attr => attr.name == "kernel_tiling_datadims");
            if (codeAttr != null)
                gridBlockDataDims = (ExpressionTreeNode)codeAttr.@params["dims"];
            return gridBlockDataDims;
        }

        /// <summary>
        /// Follows input buses back through their wires until an output bus is reached, and returns
        /// that bus's variable reference as text.
        /// </summary>
        private string GetReference(BusInstance b)
        {
            if (b.IsOutputBus)
                return b.GetVariableReference().ToString();
            return this.GetReference(b.component.GetInputBusWire(b).start);
        }

        /// <summary>
        /// Access summary for one kernel variable. It holds affine matrices for reads and writes,
        /// whether any access was unresolvable, whether any write exists, and the parallel_do buses
        /// bound to the variable.
        /// </summary>
        class VarDependencyInfo
        {
            public string name;

            public List<SymMatrix> readAccesses = new List<SymMatrix>();
            public List<SymMatrix> writeAccesses = new List<SymMatrix>();
            
            public bool unresolved;
            public bool hasWriteAccesses;

            public BusInstance inputBus, outputBus;
            public VarDependencyInfo(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Because of the Conditional attribute, calls to Print are removed from builds without
            /// DEBUG defined.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG")]
            public void Print(Component c)
            {
                if (inputBus == null && outputBus == null)
                    return;
                foreach (var m in readAccesses)
                {
                }
                foreach (var m in writeAccesses)
                {
                }
            }
        }

        /// <summary>
        /// Both a grid barrier keyword and a grid_barrier code attribute count as barriers.
        /// </summary>
        private static bool IsGridBarrier(InstructionNode ins)
        {
            return InstructionNodes.Keyword.IsGridBarrier(ins) || ins.IsCodeAttribute("grid_barrier");
        }

        /// <summary>
        /// Collects matrix accesses of the kernel body into per-variable dependency info. Only
        /// instructions after the last grid barrier are analysed, because earlier code is separated
        /// from the other kernel by that barrier.
        /// </summary>
        private bool AnalyzeKernelFunction(Components.LocalFunction kernelFunc, Components.ParallelSerialDo parallelDo, ReportWriterDelegate writer,
                                            out Dictionary<string, VarDependencyInfo> dependencyInfo, out string posName, IContextProvider contextProvider)
        {
            CodeBlock cb = new CodeBlock(kernelFunc.function.Body);
            InstructionRange cbRange = cb.Range;
            var lastBarrier = cbRange.LastOrDefault(IsGridBarrier);
            if (lastBarrier != null)
                cb.PushRange(new InstructionRange(lastBarrier.Next, cb.Last));

            int dims = 0;
            // The position variable is pos, unless flattening recorded another name in a
            // kfusion_pos attribute.
            posName = GetPositionVariableNameForGridBlock(cb, ref dims);

            var variableAccesses = cb.EnumVariableAccesses((string) null, false);
            var matrixReads = variableAccesses.Where(IsMatrixRead).ToArray();
            var matrixWrites = variableAccesses.Where(IsMatrixWrite).ToArray();

            var kernelContextProvider = new DefaultContextProvider(kernelFunc.function);
            
            dependencyInfo = new Dictionary<string, VarDependencyInfo>();

            Dictionary<string, BusInstance> inputBuses = new Dictionary<string, BusInstance>();
            Dictionary<string, BusInstance> outputBuses = new Dictionary<string, BusInstance>();

            // Maps declared argument names to the parallel_do's input and output buses. Variables
            // without a bus are kernel-local and cannot conflict with the other kernel.
            foreach (var b in parallelDo.inputBuses.Where(b => parallelDo.GetArgDeclForInputBus(b) != null))
            {
                inputBuses[parallelDo.GetArgDeclForInputBus(b).name] = b;
            }
            foreach (var b in parallelDo.outputBuses.Where(b => parallelDo.GetArgDeclForOutputBus(b) != null))
            {
                outputBuses[parallelDo.GetArgDeclForOutputBus(b).name] = b;
            }
            
            // Construct accesses from writes and reads
            {
                int kernelDims = Compiler.GetKernelFunctionDims(kernelFunc.function.descriptor);
                foreach (var variable in matrixWrites.Concat(matrixReads))
                {
                    var variableName = variable.GetVariableName();
                    var isAccessRead = IsMatrixRead(variable);

                    VarDependencyInfo matrixDepInfo;
                    if (!dependencyInfo.TryGetValue(variableName, out matrixDepInfo))
                    {
                        matrixDepInfo = new VarDependencyInfo(variableName);
                        inputBuses.TryGetValue(variableName, out matrixDepInfo.inputBus);
                        outputBuses.TryGetValue(variableName, out matrixDepInfo.outputBus);
                        dependencyInfo[variableName] = matrixDepInfo;
                    }
                    // Local variables are skipped. For arguments, the index expression is
                    // normalised next; because of the ||, a later normaliser runs only when the
                    // earlier ones report no change.
                    if (matrixDepInfo.inputBus == null && matrixDepInfo.outputBus == null)
                        continue;
                              
                    // Convert expression to RNF and unpack operators
                    if (ExpandFixedLengthVectorArithmetic.ProcessExpression(variable, kernelContextProvider) || UnpackIndices.Apply(variable, kernelContextProvider) ||
                        SimpleAlgebraicSimplification.Process(variable, true))
                        variable.UnconvertToRNF();

                    // Get affine transform
                    SymMatrix access = GetAffineTransform(variable.children, kernelDims, posName);
                    
                    // Writes and reads go to separate lists. A non-affine access marks the
                    // variable unresolved, and an unresolved write also sets hasWriteAccesses.
                    if (access != null)
                    {
                        (!isAccessRead ? matrixDepInfo.writeAccesses : matrixDepInfo.readAccesses).Add(access);
                        matrixDepInfo.hasWriteAccesses |= !isAccessRead;
                    }
                    else
                    {
                        // If we are unable to determine access model, draw conservative seal that we are unable to give a satisfactory answer
                        // and we must assume that we generally write anything anywhere
                        matrixDepInfo.unresolved = true;
                        matrixDepInfo.hasWriteAccesses |= !isAccessRead; // There are both, write accesses and unresolvable access modifiers
                    }
                }
                
                // Restore the kernel function scope
                if (lastBarrier != null)
                    cb.PopRange();
                return true;
            }
        }

        /// <summary>
        /// Returns "pos" and leaves dims unchanged unless a kfusion_pos attribute names a variable.
        /// In that case its name is returned and dims takes the variable's vector length when that
        /// length is known.
        /// </summary>
        internal static string GetPositionVariableNameForGridBlock(CodeBlock cb, ref int dims)
        {
            var posName = "pos";
            
            var kfPos = cb.EnumCodeAttributes().Where(c => c.name == "kfusion_pos").FirstOrDefault();
            if (kfPos != null)
            {
                var var = (ExpressionTreeNode) kfPos.@params["pos"];
                if (var != null && var.IsVariableRef())
                {
                    posName = var.GetVariableName();
                    dims = ModularOptimizationFw.GetVectorLength(var) ?? dims;
                }
            }
            return posName;
        }

        /// <summary>
        /// Builds an (N+1)×(N+1) affine matrix for an index list, with N at least the number of
        /// indices. Row i holds the coefficients of index i against each position component, with
        /// the constant term in column N; the last row is homogeneous. It returns null when an
        /// index is not representable.
        /// </summary>
        private SymMatrix GetAffineTransform(ExpressionTreeNode[] indices, int N, string posName)
        {
            // Special case for slice indexer of the form [A,n,n+1]
            if (indices.Length == 1 && indices[0].TypeInfo.typeLength != null)
            {
                // Indexing by the whole position vector is the identity access, for example a 3×3
                // identity when N = 2. Any other single vector index cannot be analysed.
                if (indices[0].symbol.type == SymbolTypes.Variable && indices[0].GetVariableName() == posName)
                {
                    return RationalMatrix.IdentityMatrix(N + 1);
                }
                // Unsupported case
                return null;
            }

            N = Math.Max(N, indices.Length);

            // Affine transform matrix of size (N+1)x(N+1)
            var linearMatrix = new GenericSymMatrix(N + 1, N + 1);
            
            // Set position indices
            var posIndices = new ExpressionTreeNode[N];
            // With one dimension the position is the scalar pos; otherwise component i is pos[i].
            if (N == 1)
            {
                posIndices[0] = ExpressionTreeNodeUtils.MakeVariableRef(posName, QTypeInfo.Int);
            }
            else
            {
                for (int i = 0; i < posIndices.Length; i++)
                {
                    posIndices[i] = ExpressionTreeNodeUtils.MakeArrayIndExpr(posName, QTypeInfo.Int,
                        new[] {ExpressionTreeNodeUtils.MakeConstant(i)});
                }
            }

            for (int i = 0; i < indices.Length; i++)
            {
                // Do transform of the form A*x + b
                ExpressionTreeNode coefficient;
                ExpressionTreeNode[] presumedZero;
                if (!SymMath.GetPolynomialCoefficients(indices[i], posIndices, out coefficient, out presumedZero))
                    return null;
                if (!coefficient.IsConstantScalar())
                    linearMatrix.SetCell(i, N, ExpressionTreeNodeUtils.MakeConstant(0));
                    
                // A coefficient that SetCell rejects makes the whole access unresolvable, and the
                // caller then treats the variable conservatively.
                if (!linearMatrix.SetCell(i, N, coefficient))
                    return null;
                    
                for (int j = 0; j < N; j++)
                {    
                    if (!linearMatrix.SetCell(i, j, presumedZero[j]))
                        return null;
                }
            }
            linearMatrix.SetCell(N, N, ExpressionTreeNodeUtils.MakeConstant(1));
            return linearMatrix;
        }

        /// <summary>
        /// A matrix access counts as a write when it is the left operand of an assignment operator
        /// or its parent takes a reference to it. In y[i] = x[i], y[i] is a write and x[i] is a
        /// read.
        /// </summary>
        private static bool IsMatrixWrite(ExpressionTreeNode variable)
        {
            return variable.symbol.type == SymbolTypes.MatrixTransformAccess && variable.parent != null && 
                (variable.parent.symbol.IsAssignmentOperator() && ReferenceEquals(variable, variable.parent.children[0]) ||
                    variable.parent.IsReferencer());
        }

        /// <summary>
        /// Every matrix access that is not a write counts as a read.
        /// </summary>
        private static bool IsMatrixRead(ExpressionTreeNode variable)
        {
            return variable.symbol.type == SymbolTypes.MatrixTransformAccess && !IsMatrixWrite(variable);
        }
    }
}
