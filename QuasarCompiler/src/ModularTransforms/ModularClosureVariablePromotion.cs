/*
 * Moves closure variables of kernel functions into explicit kernel arguments. Process first
 * collects, for each ParallelSerialDo, the closure fields that have a matching input bus on its
 * kernel function or a non-scalar output bus on the parallel do. It then rewires each one: inputs
 * become parallel do input buses fed by the original source, and output-only fields get an
 * uninitialized allocation as input. Outputs are re-created tied to the new input bus, and the
 * last input bus stays last. Each function descriptor has its closure fields turned into trailing
 * in-arguments once.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.Computations;
using Quasar.TypeSystem;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.ModularTransforms
{
	[ModularTransform("Closure variable promotion")]
	[Description("Promotes closure variables of kernel functions to function parameters")]
    sealed class ModularClosureVariablePromotion : ModularTransformBase
    {
        public ModularClosureVariablePromotion()
            : base()
        { }
        
        public override bool Process(ModularTransformData mtd) {
            bool result = false;

            HashSet<FunctionDescriptor> visitedDescriptors = new HashSet<FunctionDescriptor>();
            Dictionary<Components.ParallelSerialDo, List<TypedFieldInfo>> parallelDosWithClosureVars = new Dictionary<Components.ParallelSerialDo, List<TypedFieldInfo>>();

            // 1. Find parallel dos with promotable closure vars
            foreach (var parallelDo in mtd.schematics.components.OfType<Components.ParallelSerialDo>()) {
                List<TypedFieldInfo> closureVarFields;
                if (HasPromotableClosureVars(parallelDo, out closureVarFields))
                    parallelDosWithClosureVars[parallelDo] = closureVarFields;
            }

            // Nodes are needed here so allocation components can be inserted before the current
            // parallel do with AddBefore.
            foreach (var node in mtd.schematics.components.GetNodeEnumerator(false)) {
                // 2. For parallel dos with promotable closure vars:
                // ... replace their CreateKernelExpr with a function arg
                // ... remove them from parallel do's closure vars
                // ... connect invars and outvars to parallel dos input and output buses, respectively
                List<TypedFieldInfo> fields;
                Components.ParallelSerialDo parallelDo = node.Value as Components.ParallelSerialDo;
                if (parallelDo == null)
                    continue;

                Components.LocalFunction localFunc = parallelDo.GetKernelFunction();

                if (parallelDosWithClosureVars.TryGetValue(parallelDo, out fields)) {

                    // The last input bus is detached and re-appended after the new buses, so it
                    // stays last in the list.
                    BusInstance parallelDoRuntimeBus = parallelDo.inputBuses.Last();
                    parallelDo.inputBuses.RemoveAt(parallelDo.inputBuses.Count - 1);

                    foreach (var varInfo in fields) {
                        // Lookups try the prefixed name first, then the plain field name. Each
                        // selected field has an input bus or a non-scalar output bus, so one
                        // branch below sets kernelBus.
                        BusInstance invarArg = localFunc.GetInputBusByName(ModifyName(parallelDo, varInfo.name)) ?? localFunc.GetInputBusByName(varInfo.name); // ... function arg
                        BusInstance outvarArg = parallelDo.GetOutputBusByName(ModifyName(parallelDo, varInfo.name)) ?? parallelDo.GetOutputBusByName(varInfo.name);

                        BusInstance kernelBus = null;
                        if (invarArg != null) {
                            // For an input, the source wire moves from the kernel function's input
                            // bus to a new parallel do input bus with the same name and type, and
                            // the function bus is removed.
                            kernelBus = parallelDo.CreateInputBus(ArgDeclForInputBus(invarArg));
                            Wire invarWire = invarArg.inputWire;
                            mtd.schematics.Unconnect(invarWire);
                            mtd.schematics.Connect(invarWire.start, kernelBus);

                            localFunc.RemoveInputBus(invarArg);
                        } else if (outvarArg != null) {
                            // An output-only field has no source for its new input, so a freshly
                            // allocated value of the output's type is built and fed to it.
                            kernelBus = parallelDo.CreateInputBus(ArgDeclForInputBus(outvarArg));
                            // a) Add Expression component
                            PostFixExpressionBuilder allocExprBuilder = new PostFixExpressionBuilder();
                            GenerateAllocationExprForType(allocExprBuilder, outvarArg.dataType);
                            Components.Expression allocExpr = new Components.Expression(parallelDo.lineNumber, allocExprBuilder);
                            allocExpr.flags |= ComponentFlags.PreventDeletion | ComponentFlags.GenerateAssignment | ComponentFlags.NoSubstitution;
                            BusInstance allocSignalBus = allocExpr.CreateOutputBus(outvarArg.name, outvarArg.dataType, null, BusInstance.Flags.IsExprReturnValue);
                            mtd.schematics.components.AddBefore(node, allocExpr);
                            ExpressionTreeNode allocExprType = allocExpr.GenerateExpression();

                            // b) Connect it
                            mtd.schematics.Connect(allocSignalBus, kernelBus);
                        }

                        if (outvarArg != null) {
                            parallelDo.RemoveOutputBus(outvarArg);
                            // The replacement output takes the input's name when one exists and is
                            // created with kernelBus; all existing consumers are moved onto it.
                            BusInstance newOutputBus = parallelDo.CreateOutputBus(invarArg?.name ?? outvarArg.name, outvarArg.dataType, kernelBus);
                            // ToArray snapshots the wires before they are unconnected and
                            // reconnected.
                            foreach (var outputWire in outvarArg.outputWires.ToArray()) {
                                mtd.schematics.Unconnect(outputWire);
                                mtd.schematics.Connect(newOutputBus, outputWire.end);
                            }
                        }
                    }

                    // Example: with 3 input buses the last one is removed, leaving 2; two promoted
                    // fields raise this to 4, so the re-added bus gets index 4 and sits at
                    // position 4.
                    parallelDoRuntimeBus.index = parallelDo.inputBuses.Count;
                    parallelDo.inputBuses.Add(parallelDoRuntimeBus);

                    // 3. ... add the closure var to its function descriptor's argument list
                    FunctionDescriptor descriptor = localFunc.function.descriptor;

                    // A descriptor is rewritten only once even if several parallel dos reach it,
                    // using the field list of the first one.
                    if (!visitedDescriptors.Contains(descriptor)) {

                        // Existing arguments keep their order minus any named like a field, and
                        // each field is appended in order after removal from the closure; output
                        // arguments with those names are dropped.
                        List<ArgumentDecl> inArgsWithoutClosureVars = new List<ArgumentDecl>(descriptor.inArgs.Where(arg => !fields.Any(f => f.name == arg.name)));
                        foreach (var varInfo in fields) {
                            descriptor.closureVars.fields.Remove(varInfo.name);
                            inArgsWithoutClosureVars.Add(new ArgumentDecl(varInfo.name, varInfo.type));
                        }

                        descriptor.inArgs = inArgsWithoutClosureVars.ToArray();
                        descriptor.outArgs = descriptor.outArgs.Where(arg => !fields.Any(f => f.name == arg.name)).ToArray();

                        localFunc.function.UpdateExpression();

                        visitedDescriptors.Add(descriptor);
                    }
					
                    result = true;
                }
            }

            return result;
        }

        private static void GenerateAllocationExprForType(PostFixExpressionBuilder builder, QTypeInfo typeInfo) {
            // Each size is pushed as a constant before the function because the builder is
            // postfix; for example, a real matrix with sizes {4, 8} emits 4, 8, then uninit with 2
            // arguments.
            int[] sizes = typeInfo.InferMatrixSize();
            QTypeInfo elemType = typeInfo.GetElementType();

            // An integer element type skips this branch even when it is real.
            if (Utils_II.IsRealScalar(elemType) && (elemType.flags & QTypeInfo.Flags.Integer) == 0) {
                foreach (int s in sizes)
                    builder.constant(s);

                builder.function("uninit", sizes.Length, typeInfo);
            } else if (Utils_II.IsComplexScalar(elemType)) {
                foreach (int s in sizes)
                    builder.constant(s);

                builder.function("cuninit", sizes.Length, typeInfo);
            } else {
                // Other element types push their type name first, which is why uninit_T takes one
                // more argument than there are sizes.
                builder.typeName(elemType.ToString());
                foreach (int s in sizes)
                    builder.constant(s);

                builder.function("uninit_T", sizes.Length + 1, typeInfo);
            }
        }

        static IEnumerable<ArgumentDecl> FilterSpecialArgs(ArgumentDecl[] inArgs) {
            return inArgs.Where(KernelFunctionDefs.IsNotSpecialArg);
        }

        static ArgumentDecl ArgDeclForInputBus(BusInstance inputBus) {
            return new ArgumentDecl(inputBus.name, inputBus.dataType);
        }

        bool HasPromotableClosureVars(Components.ParallelSerialDo parallelDo, out List<TypedFieldInfo> fields) {
            Components.LocalFunction localFunc = parallelDo.GetKernelFunction();
            
            // && binds tighter than ||, so the non-scalar test applies only to the output-bus
            // condition; an input match is accepted for any type.
            fields = new List<TypedFieldInfo>(
                localFunc.function.descriptor.closureVars.fields.Values.Where(
                    field => localFunc.GetInputBusByName(field.name) != null ||                             // Invariant closure vars
                             localFunc.GetInputBusByName(ModifyName(parallelDo, field.name)) != null ||    // Variant closure vars
                             parallelDo.GetOutputBusByName(ModifyName(parallelDo, field.name)) != null &&
                             !Utils_II.IsScalar(field.type)));

            return fields.Count > 0;
        }

        string ModifyName(Components.ParallelSerialDo parallelDo, string name) {
            // Keeps all but the last 11 characters of the parallel do's name and prefixes them to
            // name, so a 15-character name contributes its first 4; shorter than 11 makes
            // Substring throw.
            return parallelDo.name.Substring(0, parallelDo.name.Length - 11) + name;
        }
    }
}
