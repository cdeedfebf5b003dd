/*
 * Adds explicit boundary accessor calls to the expressions of kernel functions; functions of any
 * other type are returned unchanged with false. Each local instruction's optimized expression is
 * handed to KernelTransforms.BoundaryAccessorTransform.AddExplicitBoundaryAccessors for the
 * default platform target, together with the compiler settings and line number.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// The boundary accessor transform replaces vector/matrix accessors by the right functions
    /// (such as <code>$getsafe</code>). This transform is necessary in order to get the correct
    /// boundary handling.
    /// </summary>
    [FunctionTransform("Boundary accessor transform")]
    [System.ComponentModel.Description(@"The boundary accessor transform replaces vector/matrix accessors by the right functions
          (such as $getsafe). This transform is necessary in order to get the correct
          boundary handling.")]
    sealed class BoundaryAccessorTransform : FunctionTransformBase
    {

        /// <summary>
        /// Adds explicit boundary accessor function calls
        /// </summary>
        /// <param name="ftd">The function transform data.</param>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            bool changed = false;
            if (ftd.FunctionDescriptor.functionType == FunctionTypes.KernelFunction)
            {
                var settings = ftd.compiler.Settings;
                foreach (var instruction in InstructionList.LocalWalker(ftd.Body))
                {
                    if (
                        (instruction.Type == InstructionTypes.II_EXPRESSION && !instruction.IsCodeAttribute())
                        ||
                        (instruction.Type == InstructionTypes.II_EXPRESSION && !instruction.IsReduction()
                            && !instruction.IsOperator()
                            )
                        )
                    {
                        var ast = instruction.OptimizedExpr;
                        // Instructions without an optimized expression are skipped.
                        if (ast != null)
                            if (KernelTransforms.BoundaryAccessorTransform.AddExplicitBoundaryAccessors(
                                ast, ftd, ftd.FunctionDescriptor.functionType, settings, instruction.LineNumber, PlatformTargets.Default))
                            {
                                // The tree is assigned back through OptimizedExpr only when the
                                // helper reports a change, and any single change makes the method
                                // return true.
                                instruction.OptimizedExpr = ast;
                                changed = true;
                            }
                    }
                }
            }
            return changed;
        }
    }
}
