/*
 * Rewrites a kernel so that global input matrices whose every dimension after the first has a size
 * known from the type are passed and indexed as flat vectors. Transform reads the enabling code
 * attribute. IsEligable then collects candidate arguments and drops any that are closure variables
 * or are used in a way a flat layout cannot serve. PerformMatrixFlattening changes the argument
 * declarations and rebuilds every parallel_do call to pass any extra dimension arguments. It then
 * retypes the kernel variables and replaces each multi-index access with a single computed linear
 * index. Both methods bracket their walk over the kernel body with PushRange and PopRange on the
 * shared code block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;


namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Flattens all matrix varialbes with partially specified sizes (like mat(:,4)). This may speed up the calculation of the indices.
    /// NOTE: Only flattenable kernel functions are considered as candidates for this transform.
    /// NOTE: Closures are excluded from flattening.
    /// </summary>
    [KernelTransform("Partially sized matrix flattening transform")]
    [Description("Flattens matrices with partially specified sizes to vectors (e.g. mat(:,4)), to speed up the index calculation.")]
    [Requires(typeof(KernelFlatteningTransform))]
    [DependsOn(typeof(BoundaryHandlingTransform))]
    public class PartialSizedMatrixFlatteningTransform : KernelTransformBase
    {
        /// <summary>
        /// Returns true only when at least one candidate survives, with the set in _matrixVars; on
        /// any early rejection _matrixVars stays null.
        /// </summary>
        private bool IsEligable(KernelTransformData ktd, out HashSet<ExpressionTreeNode> _matrixVars)
        {
            _matrixVars = null;

            // PerformMatrixFlattening rewrites each parallel_do call, so at least one must have
            // been found.
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("`parallel_do` statement could not be identified.");
                return false;
            }
            if (ktd.outerFunctionType != FunctionTypes.HostFunction)
            {
                ktd.log.Log("This optimization cannot be applied within device functions!");
                return false;
            }

            // Every parallel_do call must be available as an expression because each one is
            // rebuilt later; a single missing expression rejects the whole kernel.
            for (int i = 0; i < ktd.NumParallelDoExpr; i++)
            {
                ExpressionTreeNode parallelDoExpr = ktd.GetParallelDoExpr(i);
                if (parallelDoExpr == null)
                    return false;
            }
            
            try
            {
                // The range limits the enumeration below to the kernel body, and the finally block
                // pops it even when a query throws.
                ktd.codeBlock.PushRange(ktd.kernelBody);

                // find matrix variables (input kernel args)
                var comparer = new TypelessExpressionTreeNodeEqualityComparer();
                // Candidates are kernel inputs that are non-cell matrices with more than one
                // dimension, marked global, and with sizes inferable along every dimension after
                // the first. They are stored as variable references under
                // TypelessExpressionTreeNodeEqualityComparer, which is the comparer the later
                // lookups by a name-only reference go through.
                var matrixVars = new HashSet<ExpressionTreeNode>(
                    ktd.function.descriptor.inArgs.Where(arg => arg.type.IsMatrixTypeButNoCell() &&
                        arg.type.max_dims > 1 &&
                        arg.type.access_modifier.HasFlag(AccessModifiers.global) &&
                        HasAllDimensionsExceptFirstSet(arg.type))
                        .Select(arg => ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)),
                        comparer);

                // A name found among the descriptor's closure fields is removed even though it
                // passed the type filter.
                matrixVars.RemoveWhere(varName => IsClosureVariable(ktd, varName.GetVariableName()));

                // find out which variabels are assigned/accessed as a matrix

                foreach (var result in ktd.codeBlock.EnumVariableAccessesByInstruction(null, false))
                {
                    var expr = result.Expr;
                    // Uses inside code attribute instructions are not counted against a candidate.
                    if (result.Ins.Expr.IsCodeAttribute())
                        continue;

                    // A candidate is dropped unless every use is either a bare reference passed to
                    // numel or an indexer whose indices are comma-separated with more than one
                    // child. Any other use (whole-matrix use, single linear index, size or ndims,
                    // which would read the shape of the flat vector) would break under a flat
                    // layout.
                    if (matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(expr.GetVariableName())) &&
                        !((!expr.IsVariableRef() || (ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(expr) && expr.parent.IsFunction("numel"))) &&
                            (!expr.IsArrayIndexer() || expr.children.Length != 1) &&
                            (!expr.IsArrayIndexer() || !expr.Any(a => a.symbol.IsOperator(OperatorTypes.OP_COMMA))) &&
                            (expr.IsVariableRef() || expr.IsArrayIndexer())))
                    {
                        // Removal is by name, so one disallowed use anywhere in the body removes
                        // that matrix for the whole kernel.
                        matrixVars.Remove(ExpressionTreeNodeUtils.MakeVariableRef(expr.GetVariableName()));
                    }
                }
                _matrixVars = matrixVars;

                // An empty set means there is nothing to flatten, so Transform reports no change.
                return matrixVars.Count > 0;
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }

        /// <summary>
        /// Dimension 0 is never checked. For mat(:,4), max_dims is 2 and only dimension 1 (size 4)
        /// is tried, so it passes, while mat(:,:) fails.
        /// </summary>
        private bool HasAllDimensionsExceptFirstSet(QTypeInfo type)
        {
            int size;
            for (int i = 1; i < type.max_dims; ++i)
            {
                if (!type.TryInferMatrixSizeAlongDim(i, out size))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works in four passes over shared state: the argument list, every parallel_do call, the
        /// descriptor's input types together with ktd.variables, and every indexer in the kernel
        /// body. The $rdim declarations and the size(...) values appended at each call are both
        /// produced by iterating the same unmodified matrixVars, so the Nth declaration lines up
        /// with the Nth size value.
        /// </summary>
        private void PerformMatrixFlattening(KernelTransformData ktd, HashSet<ExpressionTreeNode> matrixVars)
        {
            // create new args (all possible dimension args)
            List<ArgumentDecl> dimensionRange = new List<ArgumentDecl>();
            // For each dimension after the first whose size is not inferable, an Int argument
            // named <var>$rdim<k> is declared, k being the dimension number passed to
            // TryInferMatrixSizeAlongDim.
            foreach (var v in matrixVars)
            {
                for (int i = 0; i < v.TypeInfo.max_dims - 1; ++i)
                {
                    int unused;
                    if (!v.TypeInfo.TryInferMatrixSizeAlongDim(i + 1, out unused))
                    {
                        dimensionRange.Add(new ArgumentDecl(v.GetVariableName() + "$rdim" + (i + 1), QTypeInfo.Int));
                    }
                }
            }
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            // modify argument types in function descriptor
            ktd.ModifyKernelFunctionArgs(
                null,
                arg => matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name), comparer) ?
                    new ArgumentDecl(arg.name, KernelFlatteningTransform.GetFlattenedType(arg.type)) : (ArgumentDecl)arg.Clone(),
                    dimensionRange);


            // modify parallel do statement
            // change instructions to access row-column notation directly
            for (int s = 0; s < ktd.NumParallelDoExpr; s++)
            {
                var parallelDoExpr = ktd.GetParallelDoExpr(s);
                var builder = new PostFixExpressionBuilder();
                // Child 0 and the middle children are copied unchanged; the last child is held
                // back so the size arguments land before it.
                builder.val(parallelDoExpr.children[0]);

                for (int i = 1; i < parallelDoExpr.children.Length - 1; i++)
                {
                    builder.val(parallelDoExpr.children[i]);
                }

                // Append flattened matrix args 
                foreach (var v in matrixVars)
                {
                    for (int i = 0; i < v.TypeInfo.max_dims - 1; ++i)
                    {
                        int unused;
                        if (!v.TypeInfo.TryInferMatrixSizeAlongDim(i + 1, out unused))
                        {
                            builder.val(v);
                            builder.constant(i + 1);
                            // size(v, k) gives the run-time extent that the matching $rdim
                            // argument receives.
                            builder.function("size", 2, QTypeInfo.Int);
                        }
                    }
                }


                builder.val(parallelDoExpr.children.Last());
                // The arity grows by dimensionRange.Count, which equals the number of size calls
                // pushed above.
                builder.function(parallelDoExpr.GetVariableName(), parallelDoExpr.children.Length + dimensionRange.Count, parallelDoExpr.TypeInfo);

                // Optimized for redundant constant expressions
                parallelDoExpr = builder;
                // Constant subexpressions in the rebuilt call are folded before it replaces the
                // original expression.
                CodeBlock.PrecalculateConstants(parallelDoExpr);

                ktd.SetParallelDoExpr(s, parallelDoExpr);
            }

            // change types of kernel arguments
            foreach (var arg in ktd.function.descriptor.inArgs)
            {
                // The descriptor's argument is retyped in place, and the entry of the same name in
                // ktd.variables gets the same type so both agree.
                if (matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name), comparer))
                {
                    arg.type = KernelFlatteningTransform.GetFlattenedType(arg.type);
                    LoopVariable argVar;
                    if (ktd.variables.TryGetValue(arg.name, out argVar))
                    {
                        argVar.typeInfo = arg.type;
                    }
                }
            }

            // generate row-column form at the point of access
            ktd.codeBlock.PushRange(ktd.kernelBody);
            
            // Function nodes in the body are passed through UnconvertToRNF; indexers of candidate
            // matrices are rewritten below.
            foreach (var access in ktd.codeBlock.EnumExpressions().
                Where(node => node.symbol.type == SymbolTypes.ArrayIndexer || node.symbol.type == SymbolTypes.Function))
            {
                if (access.symbol.type == SymbolTypes.Function)
                {
                    access.UnconvertToRNF();
                }

                if (access.symbol.type == SymbolTypes.ArrayIndexer && matrixVars.Contains(ExpressionTreeNodeUtils.MakeVariableRef(access.GetVariableName())))
                {
                    // This reference was built from the argument's type before retyping, so it
                    // still supplies the original max_dims and per-dimension sizes.
                    var origVarRef = matrixVars.First(v => v.IsVariableRefWithName(access.GetVariableName()));

                    var builder = new PostFixExpressionBuilder();

                    // Indices are folded in Horner form: each index after the first is added to
                    // the running value, which is then multiplied by the size of the next
                    // dimension. For sizes (_,3,5) and A[i,j,k] this gives ((i*3)+j)*5+k; for
                    // mat(:,4) and A[r,c] it gives r*4+c.
                    for (int i = 0; i < access.children.Length; i++)
                    {
                        int size;
                        builder.val(access.children[i]);
                        if (i > 0)
                        {
                            builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                        }
                        if (i < origVarRef.TypeInfo.max_dims - 1)
                        {
                            if (origVarRef.TypeInfo.TryInferMatrixSizeAlongDim(i + 1, out size))
                            {
                                builder.constant(size);
                            }
                            else
                            {
                                // When a size is not inferable, the matching $rdim argument
                                // supplies it at run time.
                                builder.variableRef(access.GetVariableName() + "$rdim" + (i + 1), QTypeInfo.Int);
                            }
                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        }
                    }
                    // The result is a one-index indexer with the same name and type, copied over
                    // the original node in place so its parent keeps the same reference.
                    builder.arrayIndexer(access.GetVariableName(), 1, access.TypeInfo);

                    // Optimized for redundant constant expressions
                    var newAccess = (ExpressionTreeNode)builder;
                    CodeBlock.PrecalculateConstants(newAccess);

                    access.CopyFrom(newAccess);
                }
            }

            ktd.codeBlock.PopRange();
        }

        private static bool IsClosureVariable(KernelTransformData ktd, string varName)
        {
            return ktd.function.descriptor.closureVars.fields.ContainsKey(varName);
        }
        /// <summary>
        /// The code attribute parameter kernel_matrixarg_flattening defaults to enabled; true is
        /// returned only when flattening was carried out.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            int oldDimensionality = ktd.dims;

            bool transformEnabled;
            CodeAttributeParameters parameters;
            ReadTransformParameters(ktd, "kernel_matrixarg_flattening", true, out transformEnabled, out parameters);
            if (!transformEnabled)
            {
                ktd.log.Log("Kernel flattening transform disabled using code attribute.");
                return false;
            }
            HashSet<ExpressionTreeNode> matrixVars;
            if (IsEligable(ktd, out matrixVars)) // parallel_do is required for this transform!
            {
                PerformMatrixFlattening(ktd, matrixVars);
                return true;
            }
            return false;
        }
    }
}
