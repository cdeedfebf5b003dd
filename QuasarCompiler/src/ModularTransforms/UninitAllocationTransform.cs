/*
 * Rewrites "zeros" memory-allocation expressions into "uninit" allocations when every wire leaving
 * the allocation's first output bus feeds a ParallelSerialDo input whose argument type has the
 * nocopy modifier. Process edits each qualifying expression in place and reports whether any
 * changed.
 */
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using System.ComponentModel;
using System.Linq;

namespace Quasar.Compiler.ModularTransforms
{
    [ModularTransform("Uninitialized memory allocation")]
    [Description("Converts initialized to non-initialized memory allocation, wherever it is safe.")]
    public class UninitAllocationTransform : ModularTransformBase
    {
        public UninitAllocationTransform()
        {
        }

        /// <summary>
        /// Returns true only for a ParallelSerialDo end whose argument for that input bus has the
        /// nocopy bit set; any other component gives false.
        /// </summary>
        static bool IsNoCopyParallelDoEndPoint(BusInstance end)
        {
            var component = end.component as Components.ParallelSerialDo;
            if (component != null)
            {
                var arg = component.GetArgDeclForInputBus(end);
                if ((arg.type.access_modifier & TypeSystem.AccessModifiers.nocopy) == TypeSystem.AccessModifiers.nocopy)
                    return true;
            }
            return false;
        }

        public override bool Process(ModularTransformData mtd)
        {
            bool transformApplied = false;

            foreach (var exprComp in mtd.schematics.components.OfType<Components.Expression>().Where(ModularOptimizationFw.IsMemAllocation))
            {
                if(exprComp.expr.IsFunction("zeros"))
                {
                    var wires = exprComp.GetOutputBusWires(exprComp.outputBuses[0]);
                    // All is true for an empty wire list, so an allocation with no consumers is
                    // also converted.
                    if(wires.All(wire => IsNoCopyParallelDoEndPoint(wire.end)))
                    {
                        PostFixExpressionBuilder replacementExpr = new PostFixExpressionBuilder();
                        // Pushing the original arguments in order keeps the uninit call's operands
                        // and result type unchanged.
                        foreach (var child in exprComp.expr.children)
                            replacementExpr.val(child);
                        replacementExpr.function("uninit", exprComp.expr.children.Length, exprComp.expr.TypeInfo);
                        exprComp.expr.CopyFrom(replacementExpr);
                        transformApplied = true;
                    }
                }
            }
            return transformApplied;
        }
    }
}
