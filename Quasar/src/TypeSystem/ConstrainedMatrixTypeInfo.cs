/*
 * Describes a matrix type whose dimension count and per-dimension sizes are written as expression
 * trees instead of numbers, and turns those expressions into concrete sizes once type parameters
 * are known. GatherTypeParams walks the expressions, replaces resolved constants in place and
 * records local type parameters in a binding table, which IsDynamic and HasTypeParameterBindings
 * read. SpecializeType builds a resolver over the parametric resolver and calls the three
 * TrySpecialize overloads, which share the postfix evaluator EvaluateExpression. Fully evaluated
 * sizes yield a plain QTypeInfo, partly evaluated ones yield a new constrained type, and anything
 * else is left to the base class. Size queries, widening, equality and formatting all read the
 * same two expression fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;

namespace Quasar.TypeSystem
{
    [Serializable]
    public class ConstrainedMatrixTypeInfo : QTypeInfo
    {
        /// <summary>
        /// the expression used to determine the max_dim parameter
        /// </summary>
        public ExpressionTreeNode maxDimsExpr;
        /// <summary>
        /// list of expression codes that are used for size inference
        /// </summary>
        public ExpressionTreeNode[] dimsExpr;

        /// <summary>
        /// Maps each variable name found in the size expressions to the local type parameter it
        /// resolved to. Only GatherTypeParams fills it, Copy gives each copy its own table, and a
        /// non-empty table makes IsDynamic true.
        /// </summary>
        Dictionary<string, TypeParameter> typeParameterBinding;

        /// <summary>
        /// Variable name that marks a size left open. The evaluator and GatherTypeParams treat it
        /// as unknown instead of resolving it, and PartiallyConstantMatrix prints it for unset
        /// entries.
        /// </summary>
        public const string UNDET_SIZE = ":";

        ConstrainedMatrixTypeInfo() { }

        static readonly TypelessETNComparer comparer = new TypelessETNComparer();
        /// <summary>
        /// Compares expression trees by structure: the symbols must match under
        /// SymbolEqualityComparer and the children must match pairwise, and null matches only null.
        /// The hash uses only the root symbol, so structurally equal trees hash alike, while
        /// different trees that share a root collide.
        /// </summary>
        class TypelessETNComparer : IEqualityComparer<ExpressionTreeNode>
        {
            SymbolEqualityComparer symbolComparer = new SymbolEqualityComparer();
            public bool Equals(ExpressionTreeNode a, ExpressionTreeNode b)
            {
                if (a == null)
                    return b == null;
                if (b == null)
                    return false;
                if (!this.symbolComparer.Equals(a.symbol, b.symbol))
                     return false;
                // A node with no child array equals only another node with none; a null array
                // against an empty array counts as different.
                if (a.children == null && b.children == null)
                    return true;
                if (a.children == null || b.children == null || a.children.Length != b.children.Length)
                    return false;
                for (int i = 0; i < a.children.Length; ++i)
                    if (!this.Equals(a.children[i], b.children[i]))
                         return false;

                return true;
            }

            public int GetHashCode(ExpressionTreeNode obj)
            {
                return symbolComparer.GetHashCode(obj.symbol);
            }
        }

        /// <summary>
        /// Copies the base type's attributes and attaches the size expressions. When a max-dims
        /// expression is present the dimension count is not yet known, so max_dims is set to 16
        /// instead of being copied. The binding table starts empty and is filled later by
        /// GatherTypeParams.
        /// </summary>
        public ConstrainedMatrixTypeInfo(QTypeInfo a, ExpressionTreeNode maxDimsExpr, ExpressionTreeNode[] dimsExpr)
        {
            this.typeSpec = a.typeSpec;
            this.access_modifier = a.access_modifier;
            this.max_dims = maxDimsExpr != null ? 16 : a.max_dims;
            this.constantValue = a.constantValue;
            this.flags = a.flags;
            this.typeParameters = a.typeParameters;
            this.sizeFlags = a.sizeFlags;
            this.sizeFieldFlags = a.sizeFieldFlags;

            this.maxDimsExpr = maxDimsExpr;
            this.dimsExpr = dimsExpr;
            this.typeParameterBinding = new Dictionary<string, TypeParameter>();
        }

        public bool HasTypeParameterBindings
        {
            get { return typeParameterBinding.Count > 0; }
        }

        /// <summary>
        /// Must run after construction for IsDynamic and HasTypeParameterBindings to reflect the
        /// expressions. It may rewrite nodes of maxDimsExpr and dimsExpr in place.
        /// </summary>
        public void GatherTypeParams(TypeResolverDelegate typeResolver, bool generateExceptionIfNotFound)
        {
            if (this.maxDimsExpr != null)
                GatherTypeParams(this.maxDimsExpr, typeResolver, generateExceptionIfNotFound);
            if (this.dimsExpr != null)
                foreach (ExpressionTreeNode etn in this.dimsExpr)
                    GatherTypeParams(etn, typeResolver, generateExceptionIfNotFound);
        }

        void GatherTypeParams(ExpressionTreeNode expr, TypeResolverDelegate typeResolver, bool generateExceptionIfNotFound)
        {
            expr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, delegate(ExpressionTreeNode node)
            {
                switch (node.symbol.type)
                {
                    case SymbolTypes.Variable:
                        {
                            String name = (String)node.symbol.value;
                            // The open-size marker is left as it is and is never bound.
                            if (name == UNDET_SIZE)
                                break;
                            bool isLocalType = false;
                            QTypeInfo t = typeResolver == null ? null : typeResolver(name, TypeResolverFlags.GenerateErrorIfNotExists | TypeResolverFlags.AllowIntegerTypeParamValues, out isLocalType);
                            // A name that resolves to a scalar constant is replaced in the tree by
                            // that constant. For example, N bound to 4 turns N*2 into 4*2, so
                            // later evaluation needs no resolver for it.
                            if (t.typeSpec == QValue.Types.QVT_SCALAR && t.constantValue != null)
                            {
                                // substitute!
                                node.CopyFrom(new ExpressionTreeNode(t.constantValue.Value));
                                return false;
                            }
                            TypeParameter tp = t as TypeParameter;
                            // Only parameters the resolver reports as local are bound. Any other
                            // name throws when generateExceptionIfNotFound is set and is skipped
                            // otherwise.
                            if (tp == null || !isLocalType)
                            {
                                if (generateExceptionIfNotFound)
                                    throw new ApplicationException(string.Format("Type '{0}': Invalid expression '{1}'!", this.ToString(), node));
                                return false;
                            }
                            // A size parameter with no declared type is given the integer type,
                            // since it appears in a dimension expression.
                            if (tp.paramType.Equals(QTypeInfo.Unspecified))
                                tp.paramType = Int;
                            // Indexer assignment keeps one entry per name, so a name used in
                            // several expressions is recorded once.
                            typeParameterBinding[name] = tp;
                            break;
                        }
                    case SymbolTypes.Scalar:
                    case SymbolTypes.Operator:
                        break;
                    // Only variables, scalars and operators may appear in size expressions; any
                    // other symbol is rejected.
                    default:
                        throw new ApplicationException(string.Format("Type '{0}': Invalid expression '{1}'!", this.ToString(), node));
                }
                return true;
            });
        }

        /// <summary>
        /// Makes a copy of the instance.
        /// </summary>
        /// <returns>The copy.</returns>
        public override QTypeInfo Copy()
        {
            // The copy gets its own binding table, so later bindings on one instance do not show
            // up in the other. The expression arrays and trees themselves are the same objects as
            // in the original.
            return new ConstrainedMatrixTypeInfo(this, maxDimsExpr, dimsExpr) {
                typeParameterBinding = new Dictionary<string,TypeParameter>(typeParameterBinding)
            };
        }

        /// <summary>
        /// Succeeds only when every dimension reports a size; for example, inferred sizes [1,5]
        /// give 5 elements.
        /// </summary>
        public override bool TryInferNumel(out int numel)
        {
            var mSize = this.InferMatrixSize();
            if (mSize != null)
            {
                numel = CoreUtils.Prod(mSize);
                return true;
            }
            else
            {
                numel = 0;
                return false;
            }
        }

        /// <summary>
        /// Asks TryInferMatrixSizeAlongDim for each dimension in turn. The call sits in the loop's
        /// increment step, so iteration stops after the first failure and the base class result is
        /// used instead. For a vector type (max_dims 1) the array has GetMSB(sizeFlags)+1 entries.
        /// For example, if GetMSB returns 1 and dimsExpr is {5}, dimension 0 defaults to 1 and
        /// dimension 1 takes 5, giving [1,5].
        /// </summary>
        public override int[] InferMatrixSize()
        {
            int count = Unsafe.GetMSB((uint)sizeFlags);
            var msize = new int[this.max_dims == 1 ? count + 1 : this.max_dims];
            bool success = true;
            for (int i = 0; i < msize.Length && success; success &= this.TryInferMatrixSizeAlongDim(i, out msize[i]), i++)
                ;
            return success ? msize : base.InferMatrixSize();
        }

        /// <summary>
        /// Reads sizes only from literal scalar expressions. For a vector type, only the dimension
        /// at GetMSB(sizeFlags) maps to dimsExpr[0] and every other dimension becomes -1. Any index
        /// outside dimsExpr then reports size 1. A dimension holding a variable or operator
        /// expression, or a missing dimsExpr, yields false with size 0.
        /// </summary>
        public override bool TryInferMatrixSizeAlongDim(int dim, out int size)
        {
            if (this.dimsExpr != null)
            {
                if (max_dims == 1)
                {
                    if (dim == Unsafe.GetMSB((uint)sizeFlags))
                        dim = 0;
                    else
                        dim = -1;
                }
                if (dim >= 0 && dim < this.dimsExpr.Length)
                {
                    if (this.dimsExpr[dim].symbol.type == SymbolTypes.Scalar)
                    {
                        size = Convert.ToInt32(this.dimsExpr[dim].symbol.value);
                        return true;
                    }
                }
                else // default value
                {
                    size = 1;
                    return true;
                }
            }
            size = 0;
            return false;
        }

        public override QTypeInfo GetWidenedType(QTypeInfo.WideningModes wideningMode)
        {
            QTypeInfo result;
            switch (wideningMode)
            {
                case WideningModes.Full:
                    {
                        // Full widening drops every size that depends on a variable by replacing
                        // that expression with the open-size marker, while constant-only
                        // expressions are kept. A variable max-dims expression also sets the
                        // dimension count to 16.
                        ExpressionTreeNode maxDim = null;
                        ExpressionTreeNode[] dim = null;
                        int? newDims = null;
                        if (maxDimsExpr != null)
                        {
                            maxDim = maxDimsExpr.DeepCopy();
                            if (maxDim.Any(n => n.symbol.type == SymbolTypes.Variable))
                            {
                                maxDim.CopyFrom(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, UNDET_SIZE)));
                                newDims = 16;
                            }
                        }
                        if (dimsExpr != null)
                        {
                            dim = new ExpressionTreeNode[dimsExpr.Length];
                            for (int i = 0; i < dimsExpr.Length; ++i)
                            {
                                dim[i] = dimsExpr[i].DeepCopy();
                                if (dim[i].Any(n => n.symbol.type == SymbolTypes.Variable))
                                    dim[i].CopyFrom(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, UNDET_SIZE)));
                            }
                        }
                        // If the dimension count became open, or every size is open (which is also
                        // true for an empty dims array), no constraint is left. A plain QTypeInfo
                        // is then returned directly, and its type parameters are widened here
                        // because the shared step after the switch is skipped.
                        if (newDims != null || (dim != null && dim.All(IsUnspecified)))
                            return new QTypeInfo(this.typeSpec, newDims != null ? newDims.Value : this.max_dims, this.access_modifier)
                            {
                                sizeFlags = this.sizeFlags,
                                sizeFieldFlags = this.sizeFieldFlags,
                                flags = this.flags,
                                typeParameters = this.typeParameters == null ? null : this.typeParameters.Map(t => t.GetWidenedType(wideningMode)),
                                constantValue = constantValue
                            };
                        else
                            result = new ConstrainedMatrixTypeInfo(this, maxDim, dim);
                        break;
                    }
                // Size-free widening drops both expressions by copying into a plain QTypeInfo.
                case WideningModes.SizeFree:
                    result = new QTypeInfo(this);
                    break;
                default:
                    throw new NotSupportedException();
            }
            // Nested type parameters are widened with the same mode.
            result.typeParameters = result.typeParameters == null ? null : result.typeParameters.Map(t => t.GetWidenedType(wideningMode));
            return result;
        }

        /// <summary>
        /// Appends the size expressions in parentheses after the base text, for example "(N,3)".
        /// SpecializeType passes this method lazily, so the text is built only when an error
        /// message needs it.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(base.ToString());
            if (dimsExpr != null)
            {
                sb.Append('(');
                sb.Append(string.Join(",", dimsExpr.Select(d => d.ToString())));
                sb.Append(')');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A max-dims expression is printed in braces in place of the numeric dimensionality.
        /// </summary>
        protected override void FormatDimensionality(StringBuilder sb)
        {
            if (maxDimsExpr == null)
                base.FormatDimensionality(sb);
            else
            {
                sb.Append('{');
                sb.Append(maxDimsExpr.ToString());
                sb.Append('}');
            }
        }

        /// <summary>
        /// Evaluates each size expression to an integer and stores it in fixedDims, which must be
        /// at least as long as dimExprs. Stops at the first expression that does not yield a scalar
        /// and returns false. Throws when the evaluator cannot process an expression, such as one
        /// with an unsupported operator. For example, N*2 with N bound to 3 stores 6.
        /// </summary>
        public static bool TrySpecialize(Lazy<String> typeString, ExpressionTreeNode[] dimExprs, int[] fixedDims, TypeResolverDelegate typeResolver)
        {
            var result = true;
            for (int i = 0; i < dimExprs.Length && result; ++i)
            {
                bool isEvaluatable;
                var val = EvaluateExpression(dimExprs[i], typeResolver, out isEvaluatable);
                if(!val.HasValue || val.Value.type!=QValue.Types.QVT_SCALAR)
                    result = false;
                else
                    fixedDims[i] = val.Value.ToInt32();
                
                if (!isEvaluatable)
                    throw new TypeParserException("Type '{0}': expression '{1}' cannot be evaluated in the current context!", typeString.Value, dimExprs[i]);
            }
            return result;
        }

        /// <summary>
        /// Partial variant: open markers and literals are copied unchanged, and every other
        /// expression is replaced by its integer value when it evaluates and copied otherwise.
        /// Returns true if at least one expression was replaced, so the caller can tell progress
        /// from no change.
        /// </summary>
        public static bool TrySpecialize(Lazy<String> typeString, ExpressionTreeNode[] dimExprs, out ExpressionTreeNode[] dimExprsOut, TypeResolverDelegate typeResolver)
        {
            var result = false;
            dimExprsOut = new ExpressionTreeNode[dimExprs.Length];
            for (int i = 0; i < dimExprs.Length; ++i)
            {
                if (IsUnspecified(dimExprs[i]) || dimExprs[i].symbol.type == SymbolTypes.Scalar)
                    dimExprsOut[i] = dimExprs[i].DeepCopy();
                else
                {
                    bool isEvaluatable;
                    var val = EvaluateExpression(dimExprs[i], typeResolver, out isEvaluatable);
                    if (val != null && val.Value.type == QValue.Types.QVT_SCALAR)
                    {
                        dimExprsOut[i] = new ExpressionTreeNode(new Symbol(Convert.ToInt32(val.Value.value)));
                        result = true;
                    }
                    else
                        dimExprsOut[i] = dimExprs[i].DeepCopy();
                    if (!isEvaluatable)
                        throw new TypeParserException("Type '{0}': expression '{1}' cannot be evaluated in the current context!", typeString.Value, dimExprs[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Evaluates the dimension-count expression. An expression that cannot be processed throws;
        /// a non-scalar or unresolved result returns false with maxDim 0.
        /// </summary>
        public static bool TrySpecialize(Lazy<String> typeString, ExpressionTreeNode maxDimsExpr, out int maxDim, TypeResolverDelegate typeResolver)
        {
            bool isEvaluatable;
            var maxDimVal = EvaluateExpression(maxDimsExpr, typeResolver, out isEvaluatable);
            if (!isEvaluatable)
                throw new TypeParserException("Type '{0}': expression '{1}' cannot be evaluated in the current context!", typeString.Value, maxDimsExpr);
            if (maxDimVal != null && maxDimVal.Value.type == QValue.Types.QVT_SCALAR)
            {
                maxDim = maxDimVal.Value.ToInt32();
                return true;
            }
            else
            {
                maxDim = 0;
                return false;
            }
        }

        public override QTypeInfo SpecializeType(ParametericTypeResolver parametricTypeResolver, TypeCache typeCache)
        {
            int maxDim = this.max_dims;

            // Adapts the parametric resolver to the evaluator's resolver shape. Each name is
            // looked up as a TypeParameter and reported as local, and the lookup flags are
            // ignored. An unresolved name yields null, which the evaluator treats as unknown.
            TypeResolverDelegate typeResolver = (string typeName, TypeResolverFlags flags, out bool isLocal) =>
            {
                isLocal = true;
                QTypeInfo t;
                return parametricTypeResolver(new TypeParameter(typeName), out t) ? t : null;
            };

            // Without a max-dims expression the existing max_dims is kept. With one, the
            // expression must evaluate, or the method falls through to the base class.
            if (maxDimsExpr == null || 
                TrySpecialize(new Lazy<String>(this.ToString), maxDimsExpr, out maxDim, typeResolver))
            {
                // One slot per dimension from the evaluated count, filled by the int[]
                // TrySpecialize overload.
                var dims = new int[maxDim];
                // With no size expressions only the dimension count was constrained, so a plain
                // type with that count is specialized further.
                if (dimsExpr == null)
                    return new QTypeInfo(this.typeSpec, maxDim, this.access_modifier)
                        {
                            sizeFlags = this.sizeFlags,
                            sizeFieldFlags = this.sizeFieldFlags,
                            flags = this.flags,
                            typeParameters = this.typeParameters,
                            constantValue = constantValue
                        }.SpecializeType(parametricTypeResolver, typeCache);
                else if (TrySpecialize(new Lazy<String>(this.ToString), this.dimsExpr, dims, typeResolver))
                {
                    QTypeInfo spec;
                    // A vector type is rebuilt with its single length dims[0]. If the result has
                    // no typeLength, the length is kept by wrapping the result again as a
                    // constrained type with a literal size expression.
                    if (maxDim == 1)
                    {
                        spec = new QTypeInfo(
                            typeSpec, 
                            maxDim, flags, dims[0]) {
                                sizeFlags = this.sizeFlags,
                                sizeFieldFlags = this.sizeFieldFlags,
                                access_modifier = this.access_modifier,
                                typeParameters = this.typeParameters,
                                constantValue = constantValue
                        }.SpecializeType(parametricTypeResolver, typeCache);
                        if (spec.typeLength == null)
                            spec = new ConstrainedMatrixTypeInfo(spec, null, new ExpressionTreeNode[] { new ExpressionTreeNode(new Symbol(dims[0])) });
                    }
                    else
                    {   
                        // reevaluate flags
                        spec = new QTypeInfo(
                            typeSpec, 
                            flags, dims,
                            this.sizeFlags) { 
                                sizeFieldFlags = this.sizeFieldFlags,
                                access_modifier = this.access_modifier,
                                typeParameters = this.typeParameters,
                                constantValue = constantValue
                        }.SpecializeType(parametricTypeResolver, typeCache);
                        // Same fallback for matrices: if the plain type has no fixed size, the
                        // evaluated sizes are kept as literal expressions.
                        if (spec.fixedMatrixSize == null)
                            spec = new ConstrainedMatrixTypeInfo(spec, null,
                                dims.Map(d=> new ExpressionTreeNode(new Symbol(d)))
                                );
                    }
                    return spec;
                }
                else
                {
                    // Some sizes could not be evaluated. If at least one was, a new constrained
                    // type with those literals is returned, and the max-dims expression is copied
                    // without evaluation.
                    ExpressionTreeNode[] dimsOut;
                    if (TrySpecialize(new Lazy<String>(this.ToString), this.dimsExpr, out dimsOut, typeResolver))
                        return new ConstrainedMatrixTypeInfo(this, maxDimsExpr == null ? null : maxDimsExpr.DeepCopy(),
                            dimsOut
                            );
                }
            }
            // Nothing could be specialized here, so the base class handles the remaining parts.
            return base.SpecializeType(parametricTypeResolver, typeCache);
        }

        public override bool IsDynamic
        {
            // Dynamic while the dimension count is still an expression, or when GatherTypeParams
            // recorded any type parameter in the size expressions.
            get { return this.maxDimsExpr != null || this.typeParameterBinding.Count > 0; }
        }

        public override void Validate()
        {
        }

        /// <summary>
        /// True only for a bare open-size marker, not for a larger expression that contains one.
        /// </summary>
        static bool IsUnspecified(ExpressionTreeNode d)
        {
            return (d.symbol.type == SymbolTypes.Variable && (string)d.symbol.value == UNDET_SIZE);
        }

        /// <summary>
        /// The dimension count is unknown while it is still an expression.
        /// </summary>
        public override bool TryInferMaxDims(out int maxDims)
        {
            if (this.maxDimsExpr == null)
                return base.TryInferMaxDims(out maxDims);
            maxDims = 0;
            return false;
        }

        public override bool HasSizeData
        {
            get
            {
                return this.dimsExpr!=null;
            }
        }

        /// <summary>
        /// Requires the same max-dims presence and structure before the base comparison. When this
        /// instance has size expressions, other must have structurally equal ones.
        /// TypelessETNComparer is used, so only symbols and tree shape matter.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ConstrainedMatrixTypeInfo;
            if (other == null)
                return false;
            if ((other.maxDimsExpr == null) != (this.maxDimsExpr == null))
                return false;
            if (this.maxDimsExpr != null && 
                !comparer.Equals(maxDimsExpr, other.maxDimsExpr)
                )
                return false;
            if (this.dimsExpr != null &&
                (other.dimsExpr == null || !this.dimsExpr.SequenceEqual(other.dimsExpr, comparer))
                )
                return false;
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                (maxDimsExpr == null ? 0 : maxDimsExpr.GetHashCode()) ^
                (dimsExpr == null ? 0 : dimsExpr.Select(d => d.GetHashCode()).Aggregate(0, (a, b) => a ^ b));
        }


        /// <summary>
        /// Each literal, non-negative size in this type must equal the size b reports along the
        /// same dimension, or along b's GetMSB(sizeFlags) dimension when b is a vector. If b cannot
        /// report a size there, that is also a mismatch. Negative literals and non-literal sizes
        /// impose no check. For example, (3,4) against b sized 3x5 fails at dimension 1.
        /// </summary>
        public override TypeComparisonResult SpecificationMatches(QTypeInfo b)
        {
            if (this.dimsExpr != null)
            {
                for (int i = 0; i < this.dimsExpr.Length; ++i)
                    if (this.dimsExpr[i].symbol.type == SymbolTypes.Scalar)
                    {
                        int len;
                        if ((len = Convert.ToInt32(this.dimsExpr[i].symbol.value)) >= 0)
                        {
                            int otherLen;
                            bool hasLen = b.TryInferMatrixSizeAlongDim(b.max_dims == 1 ? Unsafe.GetMSB((uint)b.sizeFlags) : i, out otherLen);
                            if (hasLen && otherLen != len || !hasLen)
                                return TypeComparisonResult.SizeMismatch;
                        }
                    }
            }
            return base.SpecificationMatches(b);
        }

        /// <summary>
        /// Evaluates the expression in postfix form with a value stack, using the four arithmetic
        /// operators over doubles. isEvaluatable tells "unknown for now" from "cannot be handled".
        /// It is true with a null result for an open marker, an unresolved or non-constant
        /// variable, or a fractional result. It is false with a null result for any other binary
        /// operator, or when not exactly one value is left at the end. For example, 6 4 / gives
        /// 1.5, which is not whole, so null is returned with isEvaluatable true.
        /// </summary>
        static QValue? EvaluateExpression(ExpressionTreeNode maxDimsExpr, TypeResolverDelegate typeResolver, out bool isEvaluatable)
        {
            var exp = (PostFixExpression)maxDimsExpr;
            var stack = new Stack<QValue>();
            isEvaluatable = false;
            foreach (var symbol in exp.symbols)
                switch (symbol.type)
                {
                    case SymbolTypes.Variable:
                        {
                            String name = (String)symbol.value;
                            if (name == UNDET_SIZE)
                            {
                                isEvaluatable = true;
                                return null;
                            }
                            bool isLocalType;
                            // Only resolved scalar constants are accepted; anything else ends
                            // evaluation as unknown.
                            QTypeInfo t = typeResolver == null ? null : typeResolver(name, TypeResolverFlags.None, out isLocalType);
                            if (t != null && t.typeSpec == QValue.Types.QVT_SCALAR && t.constantValue != null && t.constantValue.Value.type==QValue.Types.QVT_SCALAR)
                                stack.Push(t.constantValue.Value);
                            else
                            {
                                isEvaluatable = true;
                                return null;
                            }
                        }
                        break;
                    case SymbolTypes.Scalar:
                        stack.Push(new QValue(Convert.ToDouble(symbol.value)));
                        break;
                    case SymbolTypes.Operator:
                        OperatorTypes opType = (OperatorTypes)symbol.value;
                        // Operators that do not take two operands are skipped without touching the
                        // stack.
                        int numOperands = PostFixExpression.GetNumOperands(opType);
                        if (numOperands == 2)
                        { // evaluate
                            // Operands pop in reverse, so for postfix a b - the result is a minus
                            // b.
                            double val2 = stack.Pop().ToDouble();
                            double val1 = stack.Pop().ToDouble();
                            double val0;
                            switch (opType)
                            {
                                case OperatorTypes.OP_ADD:
                                    val0 = val1 + val2;
                                    break;
                                case OperatorTypes.OP_MULTIPLY:
                                    val0 = val1 * val2;
                                    break;
                                case OperatorTypes.OP_DIVIDE:
                                    val0 = val1 / val2;
                                    break;
                                case OperatorTypes.OP_SUB:
                                    val0 = val1 - val2;
                                    break;
                                default:
                                    return null;
                            }
                            stack.Push(new QValue(val0));
                        }
                        break;
                    default:
                        break;
                }

            // A well-formed expression leaves exactly one value.
            if (stack.Count == 1)
            {
                isEvaluatable = true;
                var val = stack.Pop();
                // Sizes must be whole numbers; the modulo test rejects fractions.
                if (val.type == QValue.Types.QVT_SCALAR && val.ToDouble() % 1 != 0.0)
                {
                    isEvaluatable = true;
                    return null;
                }
                return val;
            }
            return null;
        }
    }
}
