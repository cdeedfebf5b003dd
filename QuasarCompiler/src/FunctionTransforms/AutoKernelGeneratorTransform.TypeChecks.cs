using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
#if __MonoCS__
using Mono.Cecil;
#else
using System.Resources;
using System.Reflection.Emit;
#endif
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Function transform engine that attempts to automatically generate kernels
    /// for high-level matrix and vector operations, such as
    /// C[:,2]=B[:,1]*3 ./ A[:,k]
    /// </summary>
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        /// <summary>
        /// This method checks whether the specified typed object can be "expanded",
        /// that is each of its components can be updated independently, which means
        /// that there is no object or array of vectors.
        /// </summary>
        private static bool IsExpandableTypedObject(TypedObjectInfo typedObjectInfo)
        {
            if (typedObjectInfo.flags.HasFlag(TypedObjectInfo.TypedObjectFlags.Dynamic)) {
                return false;
            }

            if (typedObjectInfo.fields.Values.All(field =>
                field.type.typeSpec == QValue.Types.QVT_SCALAR || field.type.typeSpec == QValue.Types.QVT_COMPLEXSCALAR ||
                (field.type.typeSpec == QValue.Types.QVT_MATRIX && Utils_II.IsFixedSizedMatrixType(field.type)) ||
                (field.type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX && Utils_II.IsFixedSizedMatrixType(field.type))
            )) {
                return false;
            }

            if (!typedObjectInfo.fields.Values.All(field =>
                field.type.typeSpec == QValue.Types.QVT_SCALAR || field.type.typeSpec == QValue.Types.QVT_COMPLEXSCALAR ||
                field.type.typeSpec == QValue.Types.QVT_MATRIX || field.type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX
            )) {
                return false;
            }

            return true;
        }

        private static bool GetFilterForNode(AKGContext context, ExpressionTreeNode node, out AKGFilter filter)
        {
            filter = null;
            string fun;
            return
                node != null &&
                node.IsFunction(out fun) &&
                filters.TryGetValue(fun, out filter) &&
                filter.AcceptArguments(node.children.Length) &&
                filter.Accept(context, node);
        }

        /// <summary>
        /// This method visits an expression and determines its "depth", defined as the number of leaf nodes in its expression tree.
        /// </summary>
        private int GetExpressionDepth(AKGContext context, ExpressionTreeNode node)
        {
            int count = 0;
            node.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n => {
                AKGFilter parentFilter;
                if (GetFilterForNode(context, n.parent, out parentFilter)) {
                    int currentIndex = Array.IndexOf(n.parent.children, n);
                    if (parentFilter.GetArgType(currentIndex) != FilterArgTypes.Default) {
                        return false;
                    }
                }
                if (n.IsLeaf) {
                    count++;
                }
                return true;
            });
            return count;
        }

        private static bool CheckTypes(AKGContext context, ExpressionTreeNode match, Compiler compiler, LineNumberRange lineNumber, Algorithms algorithm, bool throwException, bool enableVecXMatching)
        {
            var variables = match.Root.variables;
            var resultType = match.TypeInfo;
            if (algorithm == Algorithms.ParallelReduction) {
                resultType = match.children[0].TypeInfo;
            }

            if (resultType.typeSpec == QValue.Types.QVT_VOID) {
                /* The expression doesn't have a return type */
                if (throwException) {
                    throw new GenericCompilerException("Expression `{0}`: the type of the expression could not be statically determined.", match);
                }
                else {
                    return false;
                }
            }

            /*
            * Don't allow matrix mult where matrices are collapsed into scalars
            */

            if (IsScalar(match.type) || Utils_II.IsFixedSizedMatrixType(match.TypeInfo)) {
                if (variables.Values.All(v => IsScalar(v.typeSpec)) &&
                    !match.Any(m => m.TypeInfo.max_dims > 1) && !enableVecXMatching) {
                    return false;
                }
            }

            if (variables.Values.Any(v => v.typeSpec == QValue.Types.QVT_STRING)) {
                return false;
            }

            if (algorithm == Algorithms.MatrixMultiplication) {
                resultType = Utils_II.IsComplexScalarMatrix(resultType) ? QTypeInfo.Cmat : QTypeInfo.Mat;
            }

            var typeIssues = new List<ExpressionTreeNode>();
            match.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node => {
                switch (node.symbol.type) {
                    case SymbolTypes.Variable:
                    case SymbolTypes.MaxIx:
                    case SymbolTypes.MaxIxL:
                        if (IsMatrixType(node.TypeInfo) &&
                            node.TypeInfo.max_dims > resultType.max_dims &&
                            !Utils_II.IsScalar(resultType)) {
                            AKGFilter filter;
                            var sizeOf = GetSizeOfExpr(node);
                            for (var p = node.parent; p != null; p = p.parent) {
                                if (GetFilterForNode(context, p, out filter) && filter.ProcessDims(p, sizeOf))  {
                                }
                            }
                            if (GetVectorLength(sizeOf.TypeInfo) > resultType.max_dims) {
                                typeIssues.Add(node);
                            }
                        }
                        if (node.symbol.type == SymbolTypes.MaxIx || node.symbol.type == SymbolTypes.MaxIxL) {
                            var operands = node.children.Skip(node.symbol.type == SymbolTypes.MaxIx ? 0 : 1);
                            foreach (var child in operands) {
                                if (Utils_II.IsMatrixType(child.TypeInfo)) {
                                    if (child.TypeInfo.typeSpec != QValue.Types.QVT_MATRIX ||
                                        child.TypeInfo.max_dims > 1) {
                                        typeIssues.Add(child);
                                    }
                                }
                                else if (!Utils_II.IsMatrixType(child.TypeInfo) && !Utils_II.IsRealScalar(child.TypeInfo)) {
                                    typeIssues.Add(child);
                                }
                            }
                        }
                        return false;
                }
                return true;
            });

            if (typeIssues.Any()) {
                if (resultType.max_dims > 0) {
                    // Warnings should be generated only for expressions that do not aim to write components
                    // into a matrix, identified by having a result type r_d > 0 (but variables don't have the same dimensionality).
                    if (throwException) {
                        throw new GenericCompilerException(
                            "Expression `{0}`: the dimensionality of variable{3} `{1}` does not match the dimensionality of the result ({2}).",
                            match, string.Join("`, `", typeIssues), resultType.max_dims, typeIssues.Count <= 1 ? string.Empty : "s"
                        );
                    }
                    else {
                        compiler.ShowWarning(
                            lineNumber, throwException, WarningTypes.Generic,
                            "Automatic kernel generator disabled for expression `{0}` due to the dimensionality of variable{3} `{1}` which does not match the dimensionality of the result ({2})",
                            match, string.Join("`, `", typeIssues), resultType.max_dims, typeIssues.Count <= 1 ? string.Empty : "s"
                        );
                    }
                }
                else {
                    // Allow no warnings for single component N-d matrix accesses + operation expressions
                    return true;
                }
                return false;
            }

            return true;
        }

        private static ExpressionTreeNode GetSizeOfExpr(ExpressionTreeNode node)
        {
            int size;
            var resultType = node.TypeInfo;
            return ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(resultType.max_dims, true),
                Enumerable.Range(0, resultType.max_dims).Select(index => (resultType.TryInferMatrixSizeAlongDim(index, out size))
                ? ExpressionTreeNodeUtils.MakeConstant(size)
                : ExpressionTreeNodeUtils.MakeVariableRef("d" + (index + 1), QTypeInfo.Int)).ToArray()
            );
        }
    }
}
