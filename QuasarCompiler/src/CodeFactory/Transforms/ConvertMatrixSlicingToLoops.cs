/*
 * Lowers matrix expressions in a code block into loop kernels and then tidies up after them. Each
 * non-nop expression instruction goes through one shared AutoKernelGeneratorTransform. Where a
 * kernel results, the compiler's reduction-based optimizer rewrites the expression. If any rewrite
 * happened, functions are inlined, metadata, assert calls and self-sized uninit assignments are
 * eliminated, scalar operations are atomized, and basic blocks are reassigned. The reductions of
 * the kernels collected in the call are then taken out of the optimizer, and the kernels
 * themselves can optionally be emptied. The compiler field is set only for the length of one
 * Transform call, and the finally block resets it together with the generator's state.
 */
namespace Quasar.Compiler.CodeFactory.Transforms
{
    using Quasar.Compiler;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.FunctionTransforms;
    using Quasar.Compiler.Logic;
    using Quasar.Computations;
    using Quasar.TypeSystem;
    using static Quasar.Compiler.InstructionNodes;
    using Expression = Quasar.Compiler.InstructionNodes.Expression;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    [CodeBlockTransformAttribute("Convert matrix slicing to loops", "CMSLP")]
    public class ConvertMatrixSlicingToLoops : ICodeBlockTransform
    {
        public const string ID = "CMSLP";

        private Compiler compiler;

        /// <summary>
        /// Kernel generator shared across calls. Its generatedKernels list fills up during
        /// AutoKernelGeneration and is read by the atomizing and reduction-removal steps. The list
        /// is cleared in the finally block so no kernel carries over to the next call.
        /// </summary>
        private AutoKernelGeneratorTransform akg = new AutoKernelGeneratorTransform
        {
            defaultGeneratorType = AutoKernelGeneratorTransform.GeneratorTypes.GenerateForLoop,
            compileGeneratedKernels = false,
            generateReduction = AutoKernelGeneratorTransform.GenerateReductionModes.Global,
            enableVecXMatching = false,
            generatorThreshold = 0,
            generatedKernels = new List<InstructionNode>()
        };

        public bool isHostFunction = true;

        public bool removeReductions = true;

        /// <summary>
        /// Only acts when removeReductions is also true, because its block is nested inside that
        /// one.
        /// </summary>
        public bool removeKernels;

        public bool expandVecXLoops = true;

        public int simdWidth = 1;

        /// <summary>
        /// False limits atomizing to the bodies of generated kernels; true atomizes the whole code
        /// block.
        /// </summary>
        public bool atomizeFullRange;

        /// <summary>
        /// Basic blocks are needed because each expression's BasicBlock supplies the TVS passed to
        /// the reduction-based optimization.
        /// </summary>
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresBasicBlocks; } }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var exceptions = new List<string>();
            bool res = false;

            // A non-null compiler means a Transform call is already running on this instance, so a
            // nested call does nothing and reports no change.
            if (compiler != null)
                return false;

            compiler = contextProvider.Compiler;
            var currentFile = compiler.Program.source_filename;

            try
            {
                akg.contextProvider = contextProvider;
                foreach (var instr in cb.Range.OfType<Expression>().Where(node => !node.IsNop()))
                {
                    if (akg.AutoKernelGeneration(
                        compiler,
                        contextProvider,
                        instr.Expr,
                        currentFile,
                        instr.LineNumber,
                        isHostFunction,
                        0,
                        simdWidth,
                        ShouldGenerateKernel,
                        false,
                        true,
                        AutoKernelGeneratorTransform.GenerateReductionModes.Global,
                        false,
                        expandVecXLoops,
                        false
                        ))
                    {
                        var reds = new List<ExpressionTreeNode>();
                        // The optimization runs only for expressions the generator accepted. Its
                        // result is OR-ed in, so one success anywhere enables the follow-up passes
                        // below.
                        res |= compiler.PerformReductionBasedExprOptimization(
                            instr.Expr,
                            instr.BasicBlock.TVS,
                            AutoKernelGeneratorTransform.ReductionCallback,
                            delegate { },
                            contextProvider);
                    }
                }

                if (res)
                {
                    // FunctionProvider reads the compiler field, so inlining has to happen inside
                    // this call while that field is set.
                    cb.InlineFunctions(FunctionProvider, compiler.TypeResolver, compiler.TypeCache, true, false, contextProvider);

                    // Remove labels, assertions and redundant uninit assignments
                    cb.EliminationPass(ins =>
                    {
                        // The predicate returns true to eliminate an instruction and false to keep
                        // it; nops are always kept.
                        if (ins.IsNop())
                            return false;
                        if (ins.Type == InstructionTypes.II_METADATA)
                            return true;
                        if (ins.Type == InstructionTypes.II_EXPRESSION)
                        {
                            if (ins.Expr.IsFunction("assert")) return true;
                            if (ins.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                            {
                                if (ins.Expr.children[1].IsFunction("uninit", 1))
                                {
                                    var uninitParam = ins.Expr.children[1].children[0];

                                    int val;
                                    int tmp;
                                    int actval;

                                    ExpressionTreeNode n = uninitParam;
                                    // Matches an assignment such as a = uninit(size(a, s)), where
                                    // s is a constant sequence on the same variable. The three
                                    // outputs of IsConstantSequence must be 0, max_dims - 1 and 1
                                    // in that order, so for a variable with max_dims 3 they must
                                    // read 0, 2 and 1.
                                    if (n.IsFunction("size", 2) &&
                                        n.children[0].Equals(ins.Expr.children[0]) &&
                                        n.children[1].IsConstantSequence(out val, out tmp, out actval) && val == 0 && actval == 1 && tmp == ins.Expr.children[0].TypeInfo.max_dims - 1)
                                    {
                                        return true;
                                    };
                                }
                            }
                        }

                        return false;
                    }, CodeBlock.EliminationPassFlags.SkipLocalFunctions);

                    AtomizingScalarOperations aso = new AtomizingScalarOperations()
                    {
                        arrayIndexers = true,
                        variables = true,
                        ignoreType = true
                    };

                    if (!atomizeFullRange)
                    {
                        // PushRange narrows cb to one kernel body so the atomizer sees only that
                        // body; PopRange restores the previous range before the next kernel.
                        foreach (InstructionNodes.Function cn in akg.generatedKernels)
                        {
                            cb.PushRange(cn.Body);
                            cb.ApplyTransform(aso, contextProvider);
                            cb.PopRange();
                        }
                    }
                    else
                    {
                        cb.ApplyTransform(aso, contextProvider);
                    }

                    // Reassign all basic blocks
                    cb.ReassignBasicBlocks(contextProvider.Compiler, false);
                }

                // Runs whether or not res is set, over the kernels collected during this call.
                // Each reduction is taken out of the optimizer so it cannot
                // fire in later passes.
                if (removeReductions)
                {
                    foreach (InstructionNodes.Function ckFunc in akg.generatedKernels)
                    {
                        // Find the ReductionDescriptor and Undefine
                        var reduction = (InstructionNodes.Reduction)ckFunc.Content.Last.Next;
                        reduction.SearchExpr.ConvertToRNF();
                        var redDefinition = new ReductionDefinition
                        {
                            searchExpression = reduction.SearchExpr,
                            parameters = reduction.Parameters,
                            lineNumber = reduction.LineNumber,
                            replacementExpression = reduction.ReplacementExpr,
                            whereClause = reduction.WhereClause
                        };

                        var removed = contextProvider.Compiler.ExpressionOptimizer.Remove(redDefinition);

                        reduction.Erase();
                    }

                    if (removeKernels)
                    {
                        var rangesToAppend = new List<InstructionRange>();

                        // Kernels are visited in reverse order; each one's nodes are erased and
                        // its content range is kept for the nop sweep below.
                        foreach (InstructionNodes.Function cksFunc in akg.generatedKernels.OfType<InstructionNodes.Function>().Reverse())
                        {
                            foreach (var node in cksFunc.Content)
                            {
                                node.Erase();
                            }

                            rangesToAppend.Add(cksFunc.Content);
                        }

                        if (rangesToAppend.Count > 0)
                        {
                            // One CodeBlock over the list holding the first range is reused.
                            // Pushing each range in turn confines EliminateNops to that range's
                            // erased nodes.
                            var newRange = new CodeBlock(rangesToAppend[0].First.List);
                            foreach (var rtp in rangesToAppend)
                            {
                                newRange.PushRange(rtp);
                                newRange.EliminateNops();
                                newRange.PopRange();
                            }
                        }
                    }
                }
            }
            finally
            {
                // Resetting compiler re-arms the guard at the top, and clearing generatedKernels
                // keeps later calls from acting on this call's kernels.
                compiler = null;
                akg.contextProvider = null;
                akg.generatedKernels.Clear();
            }

            return res;
        }

        /// <summary>
        /// Tells the generator to skip calls to zeros, czeros, ones, cones and eye and to accept
        /// every other node, whatever the depth; for example, a node for zeros(4,4) gets no kernel.
        /// </summary>
        private static bool ShouldGenerateKernel(ExpressionTreeNode node, int depth)
        {
            string x;
            if (node.IsFunction(out x))
            {
                if (x == "zeros" || x == "czeros" ||
                    x == "ones" || x == "cones" || x == "eye")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Resolves a name for inlining. A variable whose type value is a FunctionDescriptor
        /// defined by a Function instruction yields a CodeBlock over that function's content;
        /// anything else yields null.
        /// </summary>
        private CodeBlock FunctionProvider(string functionName)
        {
            Compiler.VariableInfo vi;
            if (compiler.LocateVariable(functionName, out vi))
            {
                FunctionDescriptor desc;
                if ((desc = vi.type.value as FunctionDescriptor) != null)
                {
                    InstructionNodes.Function function;
                    if ((function = Utils_II.GetDefiningInstruction(desc) as InstructionNodes.Function) != null)
                    {
                        return new CodeBlock(function.Content);
                    }
                }
            }
            return null;
        }
    }
}
