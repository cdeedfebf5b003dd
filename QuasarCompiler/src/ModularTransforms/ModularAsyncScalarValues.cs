/*
 * Replaces an element-0 read that feeds a ref kernel input with a length-1 vector passed straight
 * to the kernel. Process scans the schematic for Expression components that index element 0 and
 * whose single output feeds a ref input of a ParallelSerialDo. For each one it retypes the kernel
 * argument as a vector and rewrites the body so uses of the argument read element 0. It then
 * removes the component and wires its source directly to the kernel input.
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
    [ModularTransform("Modular async scalar values")]
    [Description("Transforms scalars to vectors of length 1 to enable kernel fusion and to reduce device to host memory copies")]
    class ModularAsyncScalarValues : ModularTransformBase
    {
        public ModularAsyncScalarValues()
            : base()
        { }

        public override bool Process(ModularTransformData mtd) {
            bool result = false;

            foreach (var node in Utils_II.GetNodeEnumerator(mtd.schematics.components, true)) {
                Components.Expression exprComponent = node.Value as Components.Expression;
                if (exprComponent == null)
                    continue;
                // Accepted shapes are an array indexer whose first child is the constant 0, or a
                // second-level indexer whose first child is a variable reference and whose second
                // child is the constant 0; all others are skipped.
                if (!exprComponent.expr.IsArrayIndexer() || !exprComponent.expr.children[0].IsConstantScalarWithValue(0))
                    if (!exprComponent.expr.IsArray2ndLevelIndexer() || !exprComponent.expr.children[0].IsVariableRef() || !exprComponent.expr.children[1].IsConstantScalarWithValue(0))
                        continue;

                // The component needs exactly one input bus and one output wire, and that wire
                // must end on a ParallelSerialDo input with index above 0 whose type carries the
                // ref modifier.
                if (exprComponent.inputBuses.Count != 1 || exprComponent.outputWires.Count != 1 ||
                    !(exprComponent.outputWires[0].end.component is Components.ParallelSerialDo) || exprComponent.outputWires[0].end.index <= 0 ||
                    !exprComponent.outputWires[0].end.dataType.access_modifier.HasFlag(AccessModifiers.@ref))
                    continue;

                Components.ParallelSerialDo parallelDo = (Components.ParallelSerialDo)exprComponent.outputWires[0].end.component;
                // Both buses are read here, before the component's wires are detached below.
                BusInstance inputScalarBus = exprComponent.inputBuses[0].inputWire.start;
                BusInstance scalarOutBus = exprComponent.outputWires[0].end;
                int argIndex = scalarOutBus.index;

                // Promote the function argument: T name --> T[] name
                PromoteKernelFunctionArgType(parallelDo.GetKernelFunction(), argIndex - 1, VectorTypeFor(exprComponent.outputWires[0].end.dataType, 1));

                mtd.schematics.Unconnect(exprComponent.inputWires);
                mtd.schematics.Unconnect(exprComponent.outputWires);
                mtd.schematics.components.Remove(node);

                mtd.schematics.Connect(inputScalarBus, scalarOutBus);

                // Input wire type is scalar until now, let's make it a vector of length 1
                parallelDo.inputBuses[argIndex].dataType = exprComponent.inputBuses[0].dataType;

                result = true;
            }

            return result;
        }
        
        private void PromoteKernelFunctionArgType(Components.LocalFunction kernelFunction, int argIndex, QTypeInfo dataType) {
            var inArgsWithout19Specials = kernelFunction.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();
            QTypeInfo oldArgType = inArgsWithout19Specials[argIndex].type;
            // The old type is kept for building the element access, while the new vector type gets
            // the ref modifier on a copy.
            inArgsWithout19Specials[argIndex].type = dataType.Copy().AddAccessModifier(AccessModifiers.@ref);
            kernelFunction.function.UpdateExpression();
            kernelFunction.function.UpdateFunctionType();

            // Every use of the argument name in the kernel body becomes name[0], so code written
            // for the scalar now reads the vector's only element.
            CodeBlock codeBlock = new CodeBlock(kernelFunction.function.Body);
            codeBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                {
					inArgsWithout19Specials[argIndex].name,
					// scalar --> inputArg[0]
					ExpressionTreeNodeUtils.MakeArrayIndExpr(inArgsWithout19Specials[argIndex].name,
			                                                 oldArgType,
			                                                 new[] { ExpressionTreeNodeUtils.MakeConstant(0) })
				}
            }, true, true, false, false);
        }

        static QTypeInfo VectorTypeFor(QTypeInfo scalarType, int length) {
            // QVT_SCALAR maps to a QVT_MATRIX vector and any other type spec to QVT_COMPLEXMATRIX;
            // only the Integer flag is carried over, so an integer scalar yields an integer vector
            // of the given length.
            return QTypeInfo.VectorOfLength(scalarType.typeSpec == QValue.Types.QVT_SCALAR ? QValue.Types.QVT_MATRIX : QValue.Types.QVT_COMPLEXMATRIX, length, scalarType.flags & QTypeInfo.Flags.Integer);
        }
    }
}
