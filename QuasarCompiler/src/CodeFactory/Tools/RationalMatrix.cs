/*
 * Stores an exact matrix of rational numbers behind the SymMatrix interface, so symbolic code can
 * read cells as expression constants or as RationalNumber values, and can write back only integer
 * constants. The structural tests, transpose, sub-matrix copy and element-wise add and subtract
 * all work directly on the elems arrays of this and other RationalMatrix instances. Inversion
 * builds an augmented [A | I] copy, reduces it in place with GaussianElimination and reads the
 * right half back, so the receiver is left unchanged.
 */
using System;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.Tools
{
    public class RationalMatrix : SymMatrix
    {
        /// <summary>
        /// Every method indexes this array directly, including on other instances passed in, and
        /// GetCellAsRational returns entries as they are.
        /// </summary>
        public RationalNumber[,] elems; // Important: (m,n)-indexed with the inner dimension n contiguous

        public RationalMatrix(int rows, int cols)
            : base(rows, cols)
        {
            elems = new RationalNumber[rows, cols];
        }

        /// <summary>
        /// The parameter hides the field, hence this.elems; rows and cols are the base fields set
        /// from the parameter's dimensions, and each int is converted to a RationalNumber on
        /// assignment.
        /// </summary>
        public RationalMatrix(int[,] elems)
            : base(elems.GetLength(0), elems.GetLength(1))
        {
            this.elems = new RationalNumber[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    this.elems[i,j] = elems[i,j];
        }

        /// <summary>
        /// Picks the smallest expression for the value: 0 gives constant 0, 5/1 gives constant 5,
        /// and 3/4 gives a division node of constant 3 by constant 4, so callers get an exact
        /// fraction rather than a rounded double.
        /// </summary>
        public override ExpressionTreeNode GetCell(int m, int n)
        {
            RationalNumber r = elems[m, n];
            if (r.numer == 0)
                return ExpressionTreeNodeUtils.MakeConstant(0);
            else if (r.denom == 1)
                return ExpressionTreeNodeUtils.MakeConstant((double)r.numer, false);
            else
                return ExpressionTreeNodeUtils.MakeConstant((double)r.numer, false).Divide(ExpressionTreeNodeUtils.MakeConstant((double)r.denom, false), null);
        }

        /// <summary>
        /// Only integer-constant nodes are stored; for anything else the cell is left unchanged and
        /// false tells the caller this matrix cannot hold the value.
        /// </summary>
        public override bool SetCell(int m, int n, ExpressionTreeNode node)
        {
            int c;
            if (node.IsConstantInt(out c))
            {
                elems[m, n] = new RationalNumber(c);
                return true;
            }
            else
                return false;
        }

        public override RationalNumber GetCellAsRational(int m, int n)
        {
            return elems[m, n];
        }

        public override bool IsCellRational(int m, int n)
        {
            return true;
        }

        public override SymMatrix GetTranspose()
        {
            RationalMatrix T = new RationalMatrix(cols, rows);
            for (int m = 0; m < T.rows; m++)
                for (int n = 0; n < T.cols; n++)
                    T.elems[m, n] = elems[n, m];
            return T;
        }

        /// <summary>
        /// A row passes only with exactly cols-1 zeros and at most one 1, and colsum counts the 1s
        /// per column, each of which must end at exactly one. For [[0,1],[1,0]] colsum is [1,1], so
        /// the result is true; [[2,0],[0,1]] passes both row checks but colsum is [0,1], so it is
        /// false.
        /// </summary>
        public override bool IsPermutedIdentity
        {
            get
            {
                int[] colsum = new int[cols];
                for (int m = 0; m < rows; m++)
                {
                    int row0, row1;
                    row0 = row1 = 0;
                    for (int n = 0; n < cols; n++)
                        if (elems[m, n] == 1)
                        {
                            row1++;
                            colsum[n]++;
                        }
                        else if (elems[m, n] == 0)
                            row0++;
                    if (row1 > 1 || row0 != cols - 1)
                        return false;
                }
                return colsum.All(p => p == 1);
            }
        }

        public override bool IsIdentity
        {
            get
            {
                for (int m = 0; m < rows; m++)
                    for (int n = 0; n < cols; n++)
                        if (elems[m, n] != (m == n ? 1 : 0))
                            return false;
                return true;
            }
        }

        public override bool IsDiagonal
        {
            get
            {
                for (int m = 0; m < rows; m++)
                    for (int n = 0; n < cols; n++)
                        if (m != n && elems[m, n] != 0)
                            return false;
                return true;
            }
        }

        /// <summary>
        /// Runs the same reduction as GetInverse on a fresh augmented copy, so the check costs a
        /// full inversion but never changes elems; non-square matrices are rejected first.
        /// </summary>
        public override bool IsInvertible
        {
            get
            {
                if (rows != cols)
                    return false;
                RationalMatrix A = new RationalMatrix(rows, 2 * cols);
                for (int m = 0; m < rows; m++)
                    for (int n = 0; n < cols; n++)
                    {
                        A.elems[m, n] = elems[m, n];
                        A.elems[m, n + cols] = (m == n ? 1 : 0);
                    }
                return GaussianElimination(A, rows, cols);
            }
        }

        /// <summary>
        /// The identity goes in columns cols..2*cols-1. Once GaussianElimination turns the left
        /// half into I, the right half holds the inverse, which is copied into B. When no pivot can
        /// be found, an InvalidOperationException is thrown instead of returning a partial result.
        /// </summary>
        public override SymMatrix GetInverse()
        {
            RationalMatrix A = new RationalMatrix(rows, 2 * cols);
            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                {
                    A.elems[m, n] = elems[m, n];
                    A.elems[m, n + cols] = (m == n ? 1 : 0);
                }
            if (!GaussianElimination(A, rows, cols))
                throw new InvalidOperationException("inv: There is no existing inverse matrix !");

            RationalMatrix B = new RationalMatrix(rows, cols);
            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                    B.elems[m, n] = A.elems[m, cols + n];
            return B;
        }

        /// <summary>
        /// Works column by column on A, changing it in place; rows and cols describe the left
        /// block, while A.cols spans the full width. Each step clears column k in every other row
        /// by cross-multiplication, then divides rows by their leftmost non-zero entry. For
        /// [[2,1],[1,1]], k=0 gives rows [1,1/2,1/2,0] and [0,1,-1,2], and k=1 turns row 0 into
        /// [1,0,1,-1], yielding the inverse [[1,-1],[-1,2]]. Returns false when a column has no
        /// pivot.
        /// </summary>
        public static bool GaussianElimination(RationalMatrix A, int rows, int cols)
        {
            for (int k = 0; k < cols; k++)
            {
                // Switch rows, if diagonal element is zero (target row with non-zero element)
                RationalNumber Aij;
                if (A.elems[k, k] == 0)
                {
                    // Scans rows k..rows-1 and keeps the last one with a non-zero entry in column
                    // k; if p stays at k, no such row exists.
                    int p = k;
                    for (int i = k; i < rows; i++)
                    {
                        if (RationalNumber.Abs(A.elems[i, k]) > 0)
                            p = i;
                    }
                    if (p == k) // No target rows with non-zero element
                        return false;
                    // Switch row k with row p
                    for (int j = 0; j < A.cols; j++)
                    {
                        Aij = A.elems[p, j];
                        A.elems[p, j] = A.elems[k, j];
                        A.elems[k, j] = Aij;
                    }
                }

                // Rearranging elements for each row
                for (int i = 0; i < rows; i++)
                {
                    // Grouping elements that should be transformed to zero and there aren't zeros themselves
                    Aij = A.elems[i, k];

                    // Row i becomes row_i * A[k,k] - A[i,k] * row_k, which zeroes column k without
                    // dividing by the pivot; with pivot 2, row [1,1,0,1] becomes [0,1,-1,2]. The
                    // pivot row and rows already zero in column k are skipped.
                    if (Aij != 0 && i != k)
                    for (int j = 0; j < A.cols; j++)
                        A.elems[i, j] = A.elems[i, j] * A.elems[k, k] - Aij * A.elems[k, j];
                }

                // Divides each of the first min(rows, cols) rows by its leftmost non-zero entry;
                // for a row already cleared left of the diagonal, this makes the diagonal entry 1.
                for (int i = 0; i < rows && i < cols; i++)
                {
                    // Normalize the rows such that A(i,i) equals one
                    Aij = 0;
                    for (int j = 0; j < A.cols && Aij == 0; j++)
                        Aij = A.elems[i, j];
                    for (int j = 0; j < A.cols; j++)
                        A.elems[i, j] = A.elems[i, j] / Aij;
                }
            }
            return true;
        }


        public override SymMatrix GetSubMatrix(int m0, int n0, int rows, int cols)
        {
            RationalMatrix sub = new RationalMatrix(rows, cols);

            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                    sub.elems[m, n] = this.elems[m0 + m, n0 + n];

            return sub;
        }

        /// <summary>
        /// Copies the top-left rows x cols block of _A into this matrix at (m0, n0), overwriting
        /// cells in place; a non-RationalMatrix argument makes the cast throw.
        /// </summary>
        public override void SetSubMatrix(int m0, int n0, int rows, int cols, SymMatrix _A)
        {
            RationalMatrix A = (RationalMatrix)_A;

            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                    this.elems[m0 + m, n0 + n] = A.elems[m, n];
        }

        public override bool Equals(SymMatrix other)
        {
            RationalMatrix opt = other as RationalMatrix;

            if (opt == null)
                return false;
            if (opt.rows != this.rows || opt.cols != this.cols)
                return false;

            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                    if (this.elems[m, n] != opt.elems[m, n])
                        return false;
            return true;
        }

        public override SymMatrix Subtract(SymMatrix _B)
        {
            RationalMatrix B = (RationalMatrix)_B;
            RationalMatrix AmB = new RationalMatrix(rows, cols);
            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                {
                    AmB.elems[m, n] = elems[m, n] - B.elems[m, n];
                }
            return AmB;
        }

        public override SymMatrix Add(SymMatrix _B)
        {
            RationalMatrix B = (RationalMatrix)_B;
            RationalMatrix AmB = new RationalMatrix(rows, cols);
            for (int m = 0; m < rows; m++)
                for (int n = 0; n < cols; n++)
                {
                    AmB.elems[m, n] = elems[m, n] + B.elems[m, n];
                }
            return AmB;
        }

        public static RationalMatrix IdentityMatrix(int N)
        {
            RationalMatrix I = new RationalMatrix(N, N);

            for (int m = 0; m < N; m++)
                for (int n = 0; n < N; n++)
                    I.elems[m, n] = new RationalNumber(m == n ? 1 : 0);

            return I;
        }
    }
}
