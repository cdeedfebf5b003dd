/*
 * Expands element-wise arithmetic on fixed-length vectors into a vector of per-element scalar
 * operations, so a + [1,2] with a of length 2 becomes a vector of a[0]+1 and a[1]+2.
 * ProcessExpression walks each expression children first, then for every add, subtract, pointwise
 * multiply, divide or power, or negation it checks that the operands share one known length and
 * have a supported form. The per-element operations are written in postfix form, constant-folded,
 * and copied over the operator node, or over an enclosing indexer of a multidimensional variable.
 * Transform applies this to every expression and ORs the results.
 */
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Expand fixed length vector arithmetic", "EFLVA")]
    sealed public class ExpandFixedLengthVectorArithmetic : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.None;
            }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;            
            foreach (var ins in cb.Range.Expressions)
            {
                changed |= ProcessExpression(ins.Expr,contextProvider);
            }
            return changed;
        }

        public static bool ProcessExpression(ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            bool changed = false;

            // Children-first order means operands are visited before the operator that uses them.
            foreach (var atom in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
            {
                if (
                    atom.symbol.IsOperator(OperatorTypes.OP_SUB) || atom.symbol.IsOperator(OperatorTypes.OP_ADD) ||
                    atom.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) || atom.symbol.IsOperator(OperatorTypes.OP_PW_DIVIDE) ||
                    atom.symbol.IsOperator(OperatorTypes.OP_PW_POW) || atom.symbol.IsOperator(OperatorTypes.OP_NEGATE))
                {
                    // At least one operand must count as a fixed-length vector; scalar-only
                    // arithmetic is untouched.
                    if (atom.children.Any(c => IsFixedLengthVector(c, contextProvider)))
                    {
                        //Don't handle complex expressions
                        if (atom.children.Any(c => IsHigherDimMatrix(c) || IsComplexExpression(c)))
                        {
                            // Operators with a multidimensional operand, or with an operand that
                            // is not a function, variable, scalar, complex scalar or vector
                            // literal, are skipped entirely.
                            continue;
                        }

                        // When every operand is a plain variable reference nothing is expanded, so
                        // a + b with two vector variables stays as it is.
                        if (!atom.children.All(c => c.IsVariableRef()))
                        {
                            // Operands with no known vector length, such as scalars, drop out
                            // here, so a + 2 yields only a's length.
                            var lengths = atom.children.Select(c => GetVectorLength(c, contextProvider)).Where(HasValue<int>).Select(GetValue<int>);
                            var distinctLengths = lengths.Distinct();

                            // Exactly one distinct length is required: [1,2] + [3,4,5] gives
                            // lengths {2,3} and is left unexpanded.
                            if (distinctLengths.Count() == 1)
                            {
                                OperatorTypes opSyntax = (OperatorTypes)atom.symbol.value;

                                //Hack: if expanding matrix power, convert it to equivalent scalar operator
                                if (opSyntax == OperatorTypes.OP_PW_POW)
                                {
                                    // The generated operators act on single elements, so each
                                    // pointwise operator is replaced by its scalar counterpart;
                                    // add, subtract and negate are used as they are.
                                    opSyntax = OperatorTypes.OP_POW;
                                }
                                else if (opSyntax == OperatorTypes.OP_PW_DIVIDE)
                                {
                                    opSyntax = OperatorTypes.OP_DIVIDE;
                                }
                                else if (opSyntax == OperatorTypes.OP_PW_MULTIPLY)
                                {
                                    opSyntax = OperatorTypes.OP_MULTIPLY;
                                }
                                
                                // Every operand must be a vector literal, variable reference,
                                // constant scalar or constant sequence, since only these forms are
                                // handled by the element extraction below.
                                if (atom.children.All(c => c.IsVectorExpr() || c.IsVariableRef() || c.IsConstantScalar() || c.IsConstantSequence()))
                                {
                                    var builder = new PostFixExpressionBuilder();

                                    // N is the single shared length; one scalar operation is
                                    // emitted for each of the N elements.
                                    int N = distinctLengths.First();
                                    for (int i = 0; i < N; i++)
                                    {
                                        // Postfix order per element pushes operand 0, then operand
                                        // 1 followed by the operator; for a - [1,2] the sequence
                                        // is a[0], 1, -, a[1], 2, -, then a 2-element vector
                                        // constructor.
                                        for (int j = 0; j < atom.children.Length; j++)
                                        {
                                            QTypeInfo opType;

                                            // Vector operands contribute their i-th element, while
                                            // non-vector operands are pushed unchanged for every
                                            // i, which broadcasts a scalar across all elements.
                                            if (IsVector(atom.children[j], contextProvider))
                                            {
                                                if (atom.children[j].IsVectorExpr())
                                                {
                                                    // A vector literal supplies its i-th child directly.
                                                    builder.val(atom.children[j].children[i]);
                                                    opType = atom.children[j].children[i].TypeInfo;
                                                }
                                                else if (atom.children[j].IsVariableRef(out string variableName))
                                                {
                                                    // A vector variable is indexed by the constant i
                                                    // through a named indexer with one index.
                                                    opType = atom.children[j].TypeInfo.GetElementTypeAtPosition(i);
                                                    builder.constant(i);
                                                    builder.arrayIndexer(variableName, 1, opType);
                                                }
                                                else
                                                {
                                                    // Any other vector operand, such as a constant
                                                    // sequence, is pushed as a value and indexed by i
                                                    // with a one-index indexer.
                                                    opType = atom.children[j].TypeInfo.GetElementTypeAtPosition(i);
                                                    builder.val(atom.children[j]);
                                                    builder.constant(i);
                                                    builder.arrayIndexer(1, opType);
                                                }
                                            }
                                            else
                                            {
                                                opType = atom.children[j].TypeInfo;
                                                builder.val(atom.children[j]);
                                            }

                                            //Binary operators follow their second operand, unary negation follows its only operand
                                            if (j > 0 || opSyntax == OperatorTypes.OP_NEGATE)
                                            {
                                                // The operator is typed with the element type of the
                                                // operand pushed just before it.
                                                builder.op(opSyntax, opType);
                                            }
                                            
                                        }

                                    }
                                    // The constructor gathers the N per-element results into one
                                    // vector carrying the original operator node's type.
                                    builder.vectorCtor(N, atom.TypeInfo);
                                    ExpressionTreeNode simplifiedSubexpression = builder;
                                    //Apply constant folding to result
                                    SimpleAlgebraicSimplification.Process(simplifiedSubexpression, true);                                    
                                    //Hack: If we are indexing into a matrix with a vector expression, we must place this vector expression inside of the array indexer
                                    //So x[0]*matrix will be expanded into [0,0] AND NOT into [0] AND NOT into [0,0,0,0]                                     
                                    if (atom.parent != null && atom.parent.IsArrayIndexer(out var variable) && contextProvider.GetLocalVariableType(variable).max_dims > 1)
                                    {
                                        // When the expanded vector is the index of a variable with
                                        // more than one dimension, its elements become separate
                                        // indices, so m[v] with v expanded to two elements becomes
                                        // m[i, j] rather than an index holding one vector.
                                        builder = new PostFixExpressionBuilder();
                                        simplifiedSubexpression.children.ForEach(c => builder.val(c));
                                        // The number of indices equals the expanded vector's
                                        // element count, and the parent indexer is replaced
                                        // instead of the operator node.
                                        builder.arrayIndexer(variable, simplifiedSubexpression.children.Length, atom.parent.TypeInfo);
                                        atom.parent.CopyFrom(builder);
                                    }
                                    else
                                    {
                                        // In every other case the operator node itself takes the
                                        // folded vector.
                                        atom.CopyFrom(simplifiedSubexpression);
                                    }
                                    changed = true;
                                }
                            }
                        }
                    }
                }
            }
            return changed;
        }

        private static bool IsComplexExpression(ExpressionTreeNode c)
        {         
            // This is true for any node other than a function, variable, scalar, complex scalar or
            // vector literal, for example an operator node that was left unexpanded.
            return (c.symbol.type != SymbolTypes.Function) && (c.symbol.type != SymbolTypes.Variable) && (c.symbol.type != SymbolTypes.Scalar) && (c.symbol.type != SymbolTypes.ComplexScalar) && (!c.IsVectorExpr());
        }

        /// <summary>
        /// This is true when the node's type has more than one dimension.
        /// </summary>
        private static bool IsHigherDimMatrix(ExpressionTreeNode arg)
        {
            if (arg.TypeInfo.max_dims > 1)
            {
                return true;
            }

            return false;            
        }

        /// <summary>
        /// This helper and HasValue are used as method groups in the length pipeline above to keep
        /// only known lengths.
        /// </summary>
        private static T GetValue<T>(T? item) where T :struct
        {
            return item.Value;
        }

        private static bool HasValue<T>(T? item) where T : struct
        {
            return item.HasValue;
        }

        /// <summary>
        /// The length comes from a literal's child count, from a VecX node type, or from a
        /// referenced local's VecX type; any other node yields null and is ignored when lengths are
        /// compared.
        /// </summary>
        private static int? GetVectorLength(ExpressionTreeNode node, IContextProvider contextProvider)
        {
            if (node.IsVectorExpr())
            {
                return node.children.Length;
            }
            else if (node.TypeInfo.IsVecXType())
            {
                return node.TypeInfo.typeLength;
            }
            else if (node.IsVariableRef(out string variableName))
            {
                var localVarType = contextProvider.GetLocalVariableType(variableName);
                if (localVarType.IsVecXType())
                {
                    return contextProvider.GetLocalVariableType(variableName).typeLength;
                }
            }
            return null;
        }

        /// <summary>
        /// A vector literal qualifies at any length, but a VecX-typed node or variable qualifies
        /// only with length above 1, so single-element vector variables do not trigger expansion on
        /// their own.
        /// </summary>
        private static bool IsFixedLengthVector(ExpressionTreeNode node, IContextProvider provider)
        {
            if ((node.IsVectorExpr()) ||
                (node.TypeInfo.IsVecXType() && (node.TypeInfo.typeLength.Value > 1)) ||
                (node.IsVariableRef(out string variableName) && provider.GetLocalVariableType(variableName).IsVecXType() && (provider.GetLocalVariableType(variableName).typeLength.Value > 1))
               )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This check is looser than IsFixedLengthVector because any vector type counts, whatever
        /// its length; it decides per operand between indexing by i and broadcasting.
        /// </summary>
        private static bool IsVector(ExpressionTreeNode node,IContextProvider provider)
        {
            if (node.IsVectorExpr() || node.TypeInfo.IsVector() ||
                (node.IsVariableRef(out string variableName) && provider.GetLocalVariableType(variableName).IsVector())
                )
            {
                return true;
            }
            return false;
        }
    }
}
