/*
 * Symbolic algebra over ExpressionTreeNode trees: sums are flattened into signed terms, products
 * into factors, and Expand rewrites a tree in place, distributing binary products over sums and
 * pushing transpose into products. GetPolynomialCoefficients chains these steps to split an
 * expression that is linear in chosen variables into one coefficient per variable plus an offset,
 * which the Polynomial class holds and can turn back into a tree. Each coefficient is accumulated
 * as a running sum in a PostFixExpressionBuilder. AddCoefficient emits the joining negate, add or
 * sub after each term's value is pushed, and BuildExpr finally turns the builder into a tree with
 * constants folded. SymMatrix is an abstract matrix whose cells are expression trees, and
 * GenericSymMatrix stores them in a dense two-dimensional array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Tools
{
    public static class SymMath
    {
        /// <summary>
        /// A single summand: the node plus a sign, where only a negative sign counts as minus;
        /// ExtractTerms stores +1 or -1, and the debugger shows a leading minus for negative terms.
        /// </summary>
        [DebuggerDisplay("{DebugString,nq}")]
        public struct Term
        {
            public int sign;
            public ExpressionTreeNode node;

            public Term(ExpressionTreeNode node, int sign)
            {
                this.sign = sign;
                this.node = node;
            }

            string DebugString
            {
                get { return (sign >= 0 ? string.Empty : "-") + node.ToString(); }
            }
        }

        /// <summary>
        /// Replaces a node that IsConstantInt recognizes with a fresh integer constant of the same
        /// value; any other node is returned as is, not copied. The Polynomial conversion uses it
        /// so constant parts enter the built tree as integer constants.
        /// </summary>
        public static ExpressionTreeNode TryConvertToInt(this ExpressionTreeNode node)
        {
            int val;
            if (node.IsConstantInt(out val))
                return ExpressionTreeNodeUtils.MakeConstant(val);
            return node;
        }

        /// <summary>
        /// A term split into its multiplicative factors, with the combined sign of the term and its
        /// factors and the term's type info, used to rebuild coefficients.
        /// </summary>
        [DebuggerDisplay("{DebugString,nq}")]
        public struct FactoredTerm
        {
            public int sign;
            public List<ExpressionTreeNode> factors;
            public QTypeInfo type;

            public FactoredTerm(List<ExpressionTreeNode> factors, int sign, QTypeInfo type)
            {
                this.sign = sign;
                this.factors = factors;
                this.type = type;
            }

            string DebugString
            {
                get { return (sign >= 0 ? string.Empty : "-") + string.Join("*", factors); }
            }
        }

        /// <summary>
        /// Flattens nested add, subtract and negate nodes into signed leaves, multiplying signs
        /// down the recursion: a - (b - c) gives a(+1), b(-1), c(+1). Add visits every child,
        /// subtract only children 0 and 1. Leaves are deep-copied unless deepCopyExpressions is
        /// false, in which case the terms share nodes with expr.
        /// </summary>
        public static List<Term> ExtractTerms(ExpressionTreeNode expr, bool deepCopyExpressions = true)
        {
            var terms = new List<Term>();

            // Declared as null first so the lambda can refer to itself recursively.
            Action<ExpressionTreeNode, int> impl = null;
            impl = (n, sign) =>
            {
                if (n.symbol.IsOperator(OperatorTypes.OP_ADD))
                {
                    foreach (var child in n.children)
                        impl(child, sign);
                }
                else if (n.symbol.IsOperator(OperatorTypes.OP_SUB))
                {
                    impl(n.children[0], sign);
                    impl(n.children[1], -sign);
                }
                else if (n.symbol.IsOperator(OperatorTypes.OP_NEGATE))
                {
                    impl(n.children[0], -sign);
                }
                else
                {
                    terms.Add(new Term(!deepCopyExpressions ? n : n.DeepCopy(), sign));
                }
            };
            impl(expr, 1);
            return terms;
        }

        /// <summary>
        /// Flattens ordinary and pointwise multiplication alike into a left-to-right list of
        /// deep-copied factors, and each negate flips the sign: -(a*-b) gives factors a, b with
        /// sign +1. The result does not record which kind of multiplication joined the factors.
        /// </summary>
        public static List<ExpressionTreeNode> ExtractFactors(ExpressionTreeNode expr, out int sign)
        {
            var factors = new List<ExpressionTreeNode>();
            Action<ExpressionTreeNode> impl = null;

            // The lambda accumulates into this local because an out parameter cannot be captured
            // by a lambda; it is copied to sign after the walk.
            var m_sign = 1;
            impl = (n) =>
            {
                if (n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || n.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY))
                {
                    foreach (var child in n.children)
                        impl(child);
                }
                else if (n.symbol.IsOperator(OperatorTypes.OP_NEGATE))
                {
                    m_sign = -m_sign;
                    impl(n.children[0]);
                }
                else
                {
                    factors.Add(n.DeepCopy());
                }
            };
            impl(expr);
            sign = m_sign;
            return factors;
        }

        /// <summary>
        /// Returns the signed summands of parent as standalone nodes, wrapping negative ones in
        /// Minus, so a factor a-b becomes [a, -b]; a plain leaf gives a one-element array.
        /// </summary>
        static ExpressionTreeNode[] ListOperands(ExpressionTreeNode parent)
        {
            var terms = ExtractTerms(parent);
            var operands = terms.Select(t => (t.sign >= 0) ? t.node.DeepCopy() : ExpressionTreeNodeUtils.Minus(t.node.DeepCopy(), t.node.TypeInfo)).ToArray();
            return operands;
        }

        /// <summary>
        /// Rewrites node in place, children first, so inner products are already expanded when an
        /// outer one is visited. A two-child product of sums becomes the sum of every pairwise
        /// product, keeping ordinary or pointwise multiplication: (a+b)*(c-d) gives a*c + a*(-d) +
        /// b*c + b*(-d). Products with other than two children are left as they are.
        /// </summary>
        public static void Expand(ExpressionTreeNode node)
        {
            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (n) =>
            {
                if (n.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) || n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
                {
                    if (n.children.Length == 2)
                    {

                        var p0 = ListOperands(n.children[0]);
                        var p1 = ListOperands(n.children[1]);
                        // A 1 by 1 case would only rebuild the same product, so rewriting happens
                        // only when at least one side has more than one summand.
                        if (p0.Length * p1.Length > 1)
                        {
                            //expand
                            var newops = new List<ExpressionTreeNode>();
                            for (var i = 0; i < p0.Length; i++)
                            {
                                for (var j = 0; j < p1.Length; j++)
                                {
                                    if (n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
                                        newops.Add(p0[i].DeepCopy().Multiply(p1[j].DeepCopy(), n.TypeInfo));
                                    else
                                        newops.Add(p0[i].DeepCopy().PointwiseMultiply(p1[j].DeepCopy(), n.TypeInfo));
                                }
                            }
                            // The visited node itself takes on the content of the new sum, built
                            // with n's type info.
                            n.CopyFrom(ExpressionTreeNodeUtils.Add(newops.ToArray(), n.TypeInfo));
                        }
                    }
                }
                // Pushes transpose into a product, turning transpose(a*b) into
                // transpose(b)*transpose(a) in reversed factor order, and moves a leading minus
                // outside.
                if (n.symbol.type == SymbolTypes.Function && (string)n.symbol.value == "transpose" && n.children.Length == 1)
                {
                    // Fires only when the argument is a product or a negated product;
                    // ExtractFactors supplies both the factors and the sign, so transpose(-(a*b))
                    // becomes -(transpose(b)*transpose(a)).
                    if (n.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY)
                        || (n.children[0].symbol.IsOperator(OperatorTypes.OP_NEGATE)
                            && n.children[0].children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY)))
                    {
                        int sign;
                        var factors = ExtractFactors(n.children[0], out sign);
                        var product = ExpressionTreeNodeUtils.Multiply(factors.Select(f => ExpressionTreeNodeUtils.MakeFunctionExpr("transpose", f.TypeInfo, f)).Reverse(), n.TypeInfo);
                        if (sign < 0)
                            product = ExpressionTreeNodeUtils.Minus(product, product.TypeInfo);
                        n.CopyFrom(product);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Runs ExtractFactors on each signed term and multiplies the two signs, so the term
        /// -(a*-b) yields factors a, b with sign +1. The Select is lazy, so the factoring happens
        /// only as the caller enumerates.
        /// </summary>
        public static IEnumerable<FactoredTerm> ExtractTermsAndFactors(ExpressionTreeNode expr)
        {
            return ExtractTerms(expr).Select(t =>
            {
                int sign;
                var factors = ExtractFactors(t.node, out sign);
                return new FactoredTerm(factors, t.sign * sign, t.node.TypeInfo);
            });
        }

        /// <summary>
        /// Tries to write expr as offset + coeffs[k]*vars[k] summed over k, working on an expanded
        /// deep copy so expr is left untouched. Variables are matched with the typeless comparer.
        /// It returns false, with both outputs null, as soon as a term holds two or more variable
        /// factors, such as x*y or x*x. A variable that appears in no term gets the double constant
        /// 0 from BuildExpr.
        /// </summary>
        public static bool GetPolynomialCoefficients(this ExpressionTreeNode expr, ExpressionTreeNode[] vars, out ExpressionTreeNode offset, out ExpressionTreeNode[] coeffs)
        {
            var expr2 = expr.DeepCopy();
            Expand(expr2);

            offset = null;
            coeffs = null;

            // One builder for the offset and one per variable, each collecting its terms as a
            // running postfix sum.
            var cRHS = new PostFixExpressionBuilder();
            var cLHS = vars.Select(i => new PostFixExpressionBuilder()).ToArray();

            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            var varSet = new HashSet<ExpressionTreeNode>(vars, comparer);

            foreach (var term in ExtractTermsAndFactors(expr2))
            {
                //count if number of factor occurances of vars
                //hashtable is probaly not that performant here, but it makes the code easier
                var varCount = (term.factors.Count(varSet.Contains));
                // Repeated factors are counted each time, so x*x counts as 2 and makes the whole
                // call fail.
                switch (varCount)
                {
                    // A term with no variable goes into the offset. The first flag must be read
                    // before val pushes anything, because AddCoefficient uses it to choose between
                    // a leading negate and a binary add or sub.
                    case 0:
                        bool first = cRHS.Length == 0;
                        cRHS.val(ExpressionTreeNodeUtils.Multiply(term.factors, term.type));
                        AddCoefficient(first, term, cRHS);
                        break;
                    case 1:
                        // i is the position of the variable among the term's factors, and j is
                        // that variable's position in vars, which selects the builder.
                        var i = term.factors.FindIndex(varSet.Contains);
                        var j = vars.IndexOf(term.factors[i], comparer);
                        //copy factors, expect that at i
                        var first1 = cLHS[j].Length == 0;
                        // Every factor equal to vars[j] is dropped, which with a count of 1 is
                        // exactly the one variable factor; the rest form the coefficient.
                        cLHS[j].val(ExpressionTreeNodeUtils.Multiply(term.factors.Where(f => !comparer.Equals(f, vars[j])), term.type));
                        AddCoefficient(first1, term, cLHS[j]);
                        break;
                    default:
                        return false;
                }
            }

            // Reached only after every term passed the check, so a false return never leaves
            // partly built outputs.
            offset = BuildExpr(cRHS);
            coeffs = cLHS.Map(BuildExpr);

            return true;
        }

        /// <summary>
        /// Result of GetPolynomialCoefficients: coeff and factors are parallel arrays, with
        /// coeff[k] multiplying the variable factors[k], and offset is added to their sum.
        /// </summary>
        [DebuggerDisplay("{DebugString,nq}")]
        public class Polynomial
        {
            public ExpressionTreeNode[] coeff;
            public ExpressionTreeNode[] factors;
            public ExpressionTreeNode offset;

            public Polynomial(ExpressionTreeNode[] coeff, ExpressionTreeNode[] factors, ExpressionTreeNode offset)
            {
                this.coeff = coeff;
                this.factors = factors;
                this.offset = offset;
            }

            string DebugString
            {
                get
                {
                    return string.Join("+", coeff.Zip(factors, (first, second) => first + "*" + second)) + "+" + offset;
                }
            }

            /// <summary>
            /// Type-insensitive structural equality of offset, coefficients and variables, compared
            /// in order; the same polynomial with its variables listed in another order compares
            /// unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                var _other = obj as Polynomial;
                if (_other == null)
                    return false;

                var comparer = new TypelessExpressionTreeNodeEqualityComparer();
                return comparer.Equals(offset, _other.offset) && coeff.SequenceEqual(_other.coeff, comparer) && factors.SequenceEqual(_other.factors, comparer);
            }

            /// <summary>
            /// Folds hashes in order as hash*397 ^ next, starting from the offset, then each
            /// coefficient, then each variable.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = offset.GetHashCode();
                hash = coeff.Aggregate(hash, (a, b) => a * 397 ^ b.GetHashCode());
                hash = factors.Aggregate(hash, (a, b) => a * 397 ^ b.GetHashCode());
                return hash;
            }

            /// <summary>
            /// Builds the postfix sum c0*x0 + c1*x1 + ... + offset, skipping pairs in which the
            /// coefficient or the variable is the constant 0, and dropping a zero offset unless
            /// nothing else was emitted. Coeff [2, 0], factors [x, y] and offset 0 give 2*x; an
            /// all-zero polynomial gives just the offset. The builder is returned as the node
            /// through its own conversion.
            /// </summary>
            public static explicit operator ExpressionTreeNode(Polynomial poly)
            {
                var builder = new PostFixExpressionBuilder();
                bool first;
                for (int i = 0; i < poly.coeff.Length; i++)
                {
                    // Read before each pair is pushed, so add is emitted only once there is an
                    // earlier sum on the stack to combine with.
                    first = builder.Length == 0;
                    if (poly.coeff[i].IsConstantScalarWithValue(0) || poly.factors[i].IsConstantScalarWithValue(0))
                        continue;
                    builder.val(TryConvertToInt(poly.coeff[i]));
                    builder.val(TryConvertToInt(poly.factors[i]));
                    builder.mul();
                    if (!first)
                        builder.add();
                }
                first = builder.Length == 0;
                if (first || !poly.offset.IsConstantScalarWithValue(0))
                {
                    builder.val(TryConvertToInt(poly.offset));
                    if (!first)
                        builder.add();
                }
                return builder;
            }

            /// <summary>
            /// Delegates to Polynomial's Equals and GetHashCode for use in hashed collections;
            /// Equals calls x.Equals, so x must not be null.
            /// </summary>
            public struct Comparer : IEqualityComparer<Polynomial>
            {
                public bool Equals(Polynomial x, Polynomial y)
                {
                    return x.Equals(y);
                }

                public int GetHashCode(Polynomial obj)
                {
                    return obj.GetHashCode();
                }
            }

            /// <summary>
            /// Renames variables by the mapping inside deep copies, so the old nodes, which may be
            /// shared with other objects, are not changed. The array slots are replaced in place,
            /// and factors is the vars array given to GetPolynomialCoefficients, so that caller's
            /// array sees the new nodes.
            /// </summary>
            public void SubstituteVariables(Dictionary<string, string> mapping)
            {
                offset = offset.DeepCopy();
                CodeBlock.SubstituteVariables(mapping, offset);

                for (int i = 0; i < coeff.Length; i++)
                {
                    coeff[i] = coeff[i].DeepCopy();
                    CodeBlock.SubstituteVariables(mapping, coeff[i]);
                }

                // Bounded by coeff.Length, which relies on factors being exactly as long as coeff.
                for (int i = 0; i < coeff.Length; i++)
                {
                    factors[i] = factors[i].DeepCopy();
                    CodeBlock.SubstituteVariables(mapping, factors[i]);
                }
            }
        }

        /// <summary>
        /// Wraps the out-parameter overload and returns null when any term has more than one
        /// variable factor. The vars array becomes factors without being copied.
        /// </summary>
        public static Polynomial GetPolynomialCoefficients(this ExpressionTreeNode expr, ExpressionTreeNode[] vars)
        {
            ExpressionTreeNode offset;
            ExpressionTreeNode[] coeff;
            if (GetPolynomialCoefficients(expr, vars, out offset, out coeff))
                return new Polynomial(coeff, vars, offset);
            else
                return null;
        }

        /// <summary>
        /// Turns a filled builder into a tree and folds its constants; an empty builder, meaning no
        /// term was added to it, yields the double constant 0.
        /// </summary>
        static ExpressionTreeNode BuildExpr(PostFixExpressionBuilder c)
        {
            if (c.Length > 0)
            {
                ExpressionTreeNode txpr = c;
                CodeBlock.PrecalculateConstants(txpr);
                return txpr;
            }
            else
                return ExpressionTreeNodeUtils.MakeConstant(0d, false);
        }

        /// <summary>
        /// Called after the term's value is pushed. The first term needs only a negate when it is
        /// negative, and later terms join the running sum by add or sub. Terms +a, -b, -c give the
        /// postfix a b - c -, which is a - b - c.
        /// </summary>
        static void AddCoefficient(bool first, FactoredTerm t, PostFixExpressionBuilder builder)
        {
            if (first)
            {
                if (t.sign < 0)
                    builder.op(OperatorTypes.OP_NEGATE, t.type);
            }
            else
            {
                builder.op(t.sign >= 0 ? OperatorTypes.OP_ADD : OperatorTypes.OP_SUB, t.type);
            }
        }
    }

    /// <summary>
    /// Abstract matrix of expression cells whose size is fixed at construction; the + and -
    /// operators dispatch to Add and Subtract on the left operand.
    /// </summary>
    public abstract class SymMatrix : IEquatable<SymMatrix>
    {
        public readonly int rows;
        public readonly int cols;

        protected SymMatrix(int rows, int cols)
        {
            this.rows = rows;
            this.cols = cols;
        }

        /// <summary>
        /// Writes nested brackets with a line break after each row's comma, for example [[a, b],
        /// then a new line, then [c, d]].
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("[");
            for (var m = 0; m < rows; m++)
            {
                sb.Append("[");
                for (var n = 0; n < cols; n++)
                {
                    if (n > 0)
                        sb.Append(", ");
                    sb.Append(GetCell(m, n).ToString());
                }
                sb.Append("]");
                if (m < rows - 1)
                    sb.AppendLine(", ");
            }
            sb.Append("]");
            return sb.ToString();
        }

        public abstract ExpressionTreeNode GetCell(int m, int n);
        public abstract bool SetCell(int m, int n, ExpressionTreeNode node);
        public abstract RationalNumber GetCellAsRational(int m, int n);
        public abstract bool IsCellRational(int m, int n);

        public abstract SymMatrix GetInverse();
        public abstract SymMatrix GetTranspose();

        public abstract bool IsPermutedIdentity { get; }
        public abstract bool IsIdentity { get; }
        public abstract bool IsDiagonal { get; }

        public abstract bool IsInvertible { get; }

        public abstract SymMatrix GetSubMatrix(int m0, int n0, int rows, int cols);
        public abstract void SetSubMatrix(int m0, int n0, int rows, int cols, SymMatrix value);

        public abstract bool Equals(SymMatrix other);

        public abstract SymMatrix Subtract(SymMatrix B);
        public abstract SymMatrix Add(SymMatrix B);

        public static SymMatrix operator -(SymMatrix A, SymMatrix B)
        {
            return A.Subtract(B);
        }

        public static SymMatrix operator +(SymMatrix A, SymMatrix B)
        {
            return A.Add(B);
        }
    }

    /// <summary>
    /// Dense matrix keeping one node per cell; transpose, sub-matrix and set operations share cell
    /// nodes rather than copying them.
    /// </summary>
    public class GenericSymMatrix : SymMatrix
    {
        /// <summary>
        /// Indexed [row, column]. The array constructor keeps the caller's array by reference, so
        /// later changes to it show through.
        /// </summary>
        public ExpressionTreeNode[,] elems;

        public GenericSymMatrix(int rows, int cols)
            : base(rows, cols)
        {
            // Every cell gets its own integer constant 0, so no cell is left null.
            elems = new ExpressionTreeNode[rows, cols];
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    elems[m, n] = ExpressionTreeNodeUtils.MakeConstant(0);
        }

        public GenericSymMatrix(ExpressionTreeNode[,] elems)
            : base(elems.GetLength(0), elems.GetLength(1))
        {
            this.elems = elems;
        }

        /// <summary>
        /// Each row needs at most one constant 1 and exactly cols-1 constant zeros, and the column
        /// sums then require each column to get exactly one 1 across all rows. [[0,1],[1,0]]
        /// passes, while [[1,0],[1,0]] fails because column 1 sums to 0.
        /// </summary>
        public override bool IsPermutedIdentity
        {
            get
            {
                var colSum = new int[cols];
                var zeroCount = 0;
                var oneCount = 0;
                for (var m = 0; m < rows; m++)
                {
                    zeroCount = 0;
                    oneCount = 0;
                    for (var n = 0; n < cols; n++)
                    {
                        if (elems[m, n].IsConstantScalarWithValue(1))
                        {
                            oneCount++;
                            colSum[n]++;
                        }
                        else if (elems[m, n].IsConstantScalarWithValue(0))
                            zeroCount++;
                    }
                    if (oneCount > 1)
                        return false;
                    if (zeroCount != cols - 1)
                        return false;
                }
                return colSum.All(p => p == 1);
            }
        }

        /// <summary>
        /// Needs constant 1 on the diagonal and constant 0 everywhere else, so any symbolic cell
        /// fails; shape is not checked, so a 2 by 3 matrix with this pattern also passes.
        /// </summary>
        public override bool IsIdentity
        {
            get
            {
                for (var m = 0; m < rows; m++)
                    for (var n = 0; n < cols; n++)
                        if (!elems[m, n].IsConstantScalarWithValue(m != n ? 0 : 1))
                            return false;
                return true;
            }
        }

        /// <summary>
        /// Only off-diagonal cells are checked, and only for being constant 0; diagonal cells may
        /// hold anything.
        /// </summary>
        public override bool IsDiagonal
        {
            get
            {
                for (var m = 0; m < rows; m++)
                    for (var n = 0; n < cols; n++)
                        if (m != n && !elems[m, n].IsConstantScalarWithValue(0))
                            return false;
                return true;
            }
        }

        public override bool IsInvertible
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Adds cell by cell into a new matrix with null type info. _B must be a GenericSymMatrix
        /// at least this large, or the cast or the indexing throws.
        /// </summary>
        public override SymMatrix Add(SymMatrix _B)
        {
            var B = (GenericSymMatrix)_B;
            var C = new GenericSymMatrix(rows, cols);
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    C.elems[m, n] = elems[m, n].Add(B.elems[m, n], null);
            return C;
        }

        public override SymMatrix Subtract(SymMatrix _B)
        {
            var B = (GenericSymMatrix)_B;
            var C = new GenericSymMatrix(rows, cols);
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    C.elems[m, n] = elems[m, n].Subtract(B.elems[m, n], null);
            return C;
        }

        /// <summary>
        /// Equal only to another GenericSymMatrix of the same shape whose cells all match under the
        /// typeless comparer.
        /// </summary>
        public override bool Equals(SymMatrix other)
        {
            var _A = other as GenericSymMatrix;
            if (_A == null)
                return false;

            if (_A.rows != rows || _A.cols != cols)
                return false;

            var comperer = new TypelessExpressionTreeNodeEqualityComparer();
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    if (!comperer.Equals(elems[m, n], _A.elems[m, n]))
                        return false;
            return true;
        }

        public override ExpressionTreeNode GetCell(int m, int n)
        {
            return elems[m, n];
        }

        public override RationalNumber GetCellAsRational(int m, int n)
        {
            throw new NotImplementedException();
        }

        public override SymMatrix GetInverse()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The rows and cols parameters hide the fields, so the loops cover the requested block
        /// starting at (m0, n0). Its cells are shared references, not copies.
        /// </summary>
        public override SymMatrix GetSubMatrix(int m0, int n0, int rows, int cols)
        {
            var result = new GenericSymMatrix(rows, cols);
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    result.elems[m, n] = elems[m0 + m, n0 + n];
            return result;
        }

        /// <summary>
        /// Builds a new matrix with the dimensions swapped; the cell nodes are shared with this
        /// matrix.
        /// </summary>
        public override SymMatrix GetTranspose()
        {
            var result = new GenericSymMatrix(cols, rows);
            for (var m = 0; m < result.rows; m++)
                for (var n = 0; n < result.cols; n++)
                    result.elems[m, n] = elems[n, m];
            return result;
        }

        public override bool IsCellRational(int m, int n)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Always succeeds here, storing the node without copying it.
        /// </summary>
        public override bool SetCell(int m, int n, ExpressionTreeNode node)
        {
            elems[m, n] = node;
            return true;
        }

        /// <summary>
        /// Writes the top-left block of _A, rows by cols in size, into this matrix at (m0, n0),
        /// sharing its nodes; _A must be a GenericSymMatrix.
        /// </summary>
        public override void SetSubMatrix(int m0, int n0, int rows, int cols, SymMatrix _A)
        {
            var A = (GenericSymMatrix)_A;
            for (var m = 0; m < rows; m++)
                for (var n = 0; n < cols; n++)
                    elems[m0 + m, n0 + n] = A.elems[m, n];
        }
    }
}
