/*
 * Moves top-level assert calls that check kernel arguments or their dimensions out of the kernel
 * body into the host code just before each parallel_do call. Transform collects qualifying asserts
 * with IsSizeAssertionOnKernelArg. For each parallel_do it then rewrites a deep copy of every such
 * assert, replacing kernel argument names with the call-site argument variables. A copy is
 * inserted only if every variable in it could be replaced, and the kernel's own assert is removed
 * only once it has been promoted for every parallel_do call.
 */
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;
using System;
using System.ComponentModel;
using System.Linq;


namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Promotes top-level assert instructions to the host function.
    /// 
    /// It will only promote assert() instructions contining only kernel
    /// arguments and dimensions, and will do the assertion on the corresponding
    /// function arguments in the host function.
    /// </summary>
    [KernelTransform("Promote assertions")]
    [Description("Promotes top-level assertions inside the kernel function to the calling host function.\n          This method speeds up the kernel by skipping the assertion error checking when the kernel exits")]
    public class PromoteAssertionsTransform : KernelTransformBase
    {
        public override bool Transform(KernelTransformData ktd)
        {
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("The `parallel_do` statement could not be identified.");
                return false;
            }
            CodeBlock.EnumByInstructionResult[] asserts;
            
            try
            {
                // The range limits the search to the kernel body and is popped in finally. Top
                // level means the instruction has no control structure, or one without a parent.
                ktd.codeBlock.PushRange(ktd.kernelBody);

                // Search for top-level assert()
                asserts = ktd.codeBlock.EnumFunctionCallsByInstruction("assert").Where(result =>
                    (result.Ins.ControlStructure == null || result.Ins.ControlStructure.parent == null) &&
                    result.Ins.Expr.children.Length > 0 &&
                    IsSizeAssertionOnKernelArg(result.Expr.children[0], ktd.function.descriptor)).ToArray();
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
            if (asserts.Length == 0)
            {
                return false;
            }

            // it's save to promote these assertions now
            var args = ktd.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

            // args lists the non-special inputs in declaration order; index argIdx in it maps to
            // child 1 + argIdx of each parallel_do expression.
            bool change = false;
            // removeAssert[j] counts how many parallel_do calls received a copy of assertion j.
            int[] removeAssert = new int[asserts.Length];
            for (int i = 0; i < ktd.NumParallelDoExpr; i++)
            {
                var parallelRange = ktd.parallelDos[i];
                var parallelDoExpr = ktd.GetParallelDoExpr(i);
                var block = new CodeBlock(true);
                for (int j = 0; j < asserts.Length; j++)
                {
                    var assertion = asserts[j];
                    var newExpr = assertion.Expr.DeepCopy();
                    string argName = null;
                    // allVarsCopied starts false, so an assertion containing no variable reference
                    // is never promoted.
                    bool allVarsCopied = false;
                    foreach (var v in newExpr.Where(c => c.IsVariableRef(out argName)))
                    {
                        // A variable that is not a non-special kernel input has no call-site
                        // counterpart, so the whole assertion is skipped for this call.
                        var argIdx = Array.FindIndex(args, arg => arg.name == argName);
                        if (argIdx < 0)
                        {
                            allVarsCopied = false;
                            break;
                        }
                        var arg = parallelDoExpr.children[1 + argIdx];

                        // Substitution only happens when the call-site argument is a plain
                        // variable, because copying an arbitrary expression could duplicate side
                        // effects. allVarsCopied is true only if every variable was substituted.
                        if (arg.IsVariableRef())
                        {
                            v.CopyFrom(arg);
                            allVarsCopied = true;
                        }
                        else
                        {
                            allVarsCopied = false;
                            break;
                        }
                    }
                    if (allVarsCopied)
                    {
                        // The copy keeps the line number of the original assert instruction.
                        block.AppendExpressionInstruction(assertion.Ins.LineNumber, newExpr);
                        removeAssert[j]++;
                        change = true;
                    }
                }
                if (!block.Range.IsEmpty)
                {
                    parallelRange.First = ktd.codeBlock.InsertBlock(parallelRange.First, block).First;   // ahead of the parallel_do instruction
                }
            }

            // remove the assertions that were promoted for every parallel_do
            for (int i = 0; i < asserts.Length; i++)
            {
                // With two parallel_do calls, an assertion promoted at only one has a count of 1
                // and stays in the kernel, so no call loses its check.
                if (removeAssert[i] == ktd.NumParallelDoExpr)
                    ktd.codeBlock.RemoveRange(InstructionRange.Single(asserts[i].Ins));
            }
            // change is true if at least one copy was inserted anywhere, even when no kernel
            // assert was removed.
            return change;
        }



        /// <summary>
        /// True for a variable reference naming an input argument that is not a special kernel
        /// argument.
        /// </summary>
        private static bool IsFunctionParameter(ExpressionTreeNode c, FunctionDescriptor descriptor)
        {
            string varName;
            return c.IsVariableRef(out varName) && descriptor.inArgs.Any(arg => arg.name == varName) && !KernelFunctionDefs.IsSpecialArg(varName);
        }

        /// <summary>
        /// Accepts a comparison whose left operand is a kernel parameter, or in which every
        /// dimensions function call has a kernel parameter as its first operand. If the comparison
        /// contains no dimensions function call, All over the empty sequence is true and it passes
        /// as well.
        /// </summary>
        private bool IsSizeAssertionOnKernelArg(ExpressionTreeNode node, FunctionDescriptor descriptor)
        {
            if (node.symbol.IsComparisonOperator())
            {
                if (IsFunctionParameter(node.children[0], descriptor) || node.Where(c => c.IsDimensionsFunction()).
                    Select(c => c.children[0]).All(c =>
                        IsFunctionParameter(c, descriptor)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
