/*
 * Computes edit distances between two arrays under a caller-supplied comparer and turns the
 * resulting edit scripts into index correspondences. ClassicLevenshtein fills the full
 * dynamic-programming table. WindowedLevenshtein keeps only a band of rows around each column's
 * cheapest cells. Both record which edit produced each cell and backtrack from the ends of both
 * arrays, so the action list runs from the last element backwards. ExtractPairs, GetMappingST and
 * GetMappingTS replay the list in that same order to recover matched index pairs or per-element
 * mappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations.Math;

namespace Quasar.Tools.Algorithms
{
    public static class Levenshtein
    {
        /// <summary>
        /// Action codes stored in the action tables and returned in edit scripts: INSERT consumes
        /// an element of t, DELETE one of s, and MATCH and SUBS one of each.
        /// </summary>
        public const int MATCH = 0;
        public const int INSERT = 1;
        public const int DELETE = 2;
        public const int SUBS = 3;

        /// <summary>
        /// Levenshtein Distance
        /// </summary>
        public static List<int> ClassicLevenshtein<T>(T[] s, T[] t, IComparer<T> comparer, out int distance)
        {
            // Rows index s and columns index t; matrix[i, j] is the distance between the first i
            // elements of s and the first j of t.
            int n = s.Length;
            int m = t.Length;

            if (n == m)
            {
                bool allEqual = true;
                // The comparison runs in the loop's increment, so the scan stops after the first
                // mismatch; two empty arrays count as equal.
                for (int i = 0; i < n && allEqual != false; allEqual &= (comparer.Compare(s[i], t[i]) == 0), i++) ;

                if (allEqual)
                {
                    distance = 0;

                    // Identical input returns null rather than an action list.
                    return null;
                }
            }     
           
            int[,] matrix = new int[n + 1, m + 1];
            int[,] actionMatrix = new int[n + 1, m + 1];
            
            for (int i = 0; i < n + 1; i++)
            {
                matrix[i, 0] = i;
                actionMatrix[i, 0] = DELETE;
            }

            for (int j = 0; j < m + 1; j++)
            {
                matrix[0, j] = j;
                // Row 0 is written after column 0, so cell [0, 0] ends up as INSERT.
                actionMatrix[0, j] = INSERT;
            }

            for (int j = 1; j <= m; j++)
            {
                for (int i = 1; i <= n; i++)
                {
                    // On a match the diagonal cost is taken with no penalty.
                    if (comparer.Compare(s[i - 1], t[j - 1]) == 0)
                    {
                        matrix[i, j] = matrix[i - 1, j - 1];
                        actionMatrix[i, j] = MATCH;
                    }
                    else
                    {
                        matrix[i, j] = Math2.Min(
                            matrix[i - 1, j  ] + 1, 
                            matrix[i  , j - 1] + 1, 
                            matrix[i - 1, j - 1] + 1);

                        // Ties are broken in the order DELETE, INSERT, SUBS. Example: s = {a, b}
                        // and t = {b} give [1, 1] = SUBS with cost 1 and [2, 1] = MATCH with cost
                        // 1, so the distance is 1.
                        if (matrix[i, j] == matrix[i - 1, j] + 1)
                        {
                            actionMatrix[i, j] = DELETE;
                        }
                        else if(matrix[i, j] == matrix[i, j - 1] + 1)
                        {
                            actionMatrix[i, j] = INSERT;
                        }
                        else
                        {
                            actionMatrix[i, j] = SUBS;
                        }
                    }
                }
            }
            
            distance = matrix[n, m];
            List<int> actions = new List<int>();
            int col = m;
            int row = n;

            // Backtracking starts at [n, m]; for the example above it yields MATCH, then DELETE.
            // It stops when row reaches 0, so any elements of t still left at that point produce
            // no INSERT entries.
            while (row >= 1)
            {
                actions.Add(actionMatrix[row, col]);

                switch (actionMatrix[row, col])
                {
                    case INSERT:
                        col--;
                        break;
                    case DELETE:
                        row--;
                        break;
                    default:
                        col--;
                        row--;
                        break;
                }
            }

            return actions;
        }

        /// <summary>
        /// Windowed Levenshtein Distance
        /// </summary>
        public static List<int> WindowedLevenshtein<T>(T[] s, T[] t, int window, IComparer<T> comparer, out int distance)
        {
            int n = s.Length;
            int m = t.Length;
            
            if (n == m)
            {
                bool allEqual = true;
                for (int i = 0; i < n && allEqual != false; allEqual &= (comparer.Compare(s[i], t[i]) == 0), i++) ;

                if (allEqual)
                {
                    distance = 0;
                    // Identical input returns n MATCH codes (value 0) instead of null.
                    return new List<int>(Enumerable.Repeat(0, n).ToArray());
                }
            }

            // Tables are indexed by t position first; each column j keeps only a slice of s rows,
            // beginning at row startIndex[j].
            int[][] matrix = new int[m + 1][];
            int[][] actionMatrix = new int[m + 1][];
            int[] startIndex = new int[m + 1];             
            matrix[0] = new int[n + 1];
            actionMatrix[0] = new int[n + 1];

            // Column 0 holds every row of s, all marked DELETE, and starts at row 0.
            for (int i = 0; i < n + 1; i++)
            {
                matrix[0][i] = i;
                actionMatrix[0][i] = DELETE;
            }

            int minInd, maxInd, _minInd, _maxInd, rowEndInd;
            int[] col, actCol;
            
            for (int j = 1; j <= m; j++)
            {
                // _minInd and _maxInd are the first and last s rows held by the previous column;
                // the new column is computed over the same rows, with col[i] standing for row
                // _minInd + i.
                _minInd = startIndex[j - 1]; 
                _maxInd = startIndex[j - 1] + matrix[j - 1].Length - 1;

                col = new int[matrix[j - 1].Length];
                actCol = new int[matrix[j - 1].Length];                

                // If the previous slice began at row 0, cell 0 gets the true cost j; otherwise it
                // gets n + m, which exceeds any real distance.
                col[0] = (startIndex[j - 1] != 0) ? n + m : j;
                actCol[0] = INSERT;

                int minimum = int.MaxValue;
                int minIndOfMin = -1, maxIndOfMin = -1;

                for (int i = 1; i <= (_maxInd - _minInd); i++)
                {
                    if (comparer.Compare(s[_minInd + i - 1], t[j - 1]) == 0)
                    {
                        col[i] = matrix[j - 1][i - 1];
                        actCol[i] = MATCH;
                    }
                    else
                    {
                                              
                        // col[i - 1] is the row above in this column (DELETE), matrix[j - 1][i] is
                        // the same row in the previous column (INSERT), and matrix[j - 1][i - 1]
                        // is the diagonal (SUBS). Ties break in that order, as in the classic
                        // version.
                        col[i] = Math2.Min(col[i - 1] + 1, matrix[j - 1][i] + 1, matrix[j - 1][i - 1] + 1);

                        if (col[i] == col[i - 1] + 1)
                        {
                            actCol[i] = DELETE;
                        }
                        else if (col[i] == matrix[j - 1][i] + 1)
                        {
                            actCol[i] = INSERT;
                        }
                        else
                        {
                            actCol[i] = SUBS;
                        }
                    }

                    // minIndOfMin ends as the first position, and maxIndOfMin as the last, holding
                    // this column's smallest value, counting from 1.
                    minimum = Math.Min(minimum, col[i]);

                    if (minimum == col[i])
                    {
                        if (minIndOfMin < 0 || minimum < col[minIndOfMin])
                            minIndOfMin = i;
                    }

                    if (minimum == col[i])
                        maxIndOfMin = i;
                }

                // The new slice runs from window positions before the first minimum to window - 1
                // after the last, capped by the previous slice length and by n. Example: window 2,
                // _minInd 0, minima at 5 and 6, previous length 10 and n = 20 give minInd 3 and
                // rowEndInd min(10, 20, 7) = 7. Rows 3 to 7 are kept and startIndex[j] = 3.
                minInd = Math.Max(0, minIndOfMin - window);
                
                rowEndInd = Math2.Min(_maxInd - _minInd + 1, n - _minInd, maxIndOfMin + window - 1);
                
                // The last column always reaches row n, so backtracking can start at row n of
                // column m.
                if(j == m)
                    rowEndInd = n - _minInd;

                matrix[j] = new int[rowEndInd - minInd + 1];
                actionMatrix[j] = new int[rowEndInd - minInd + 1];
                startIndex[j] = _minInd + minInd;

                int i_ = 0;
                for (; (i_ <= rowEndInd - minInd) && ((minInd + i_) < col.Length); i_++)
                {
                    matrix[j][i_] = col[minInd + i_];
                    actionMatrix[j][i_] = actCol[minInd + i_];
                }

                // Rows past the computed values are filled with the n + m cost and DELETE; in the
                // last column this can reach all the way to row n.
                for ( ; i_ <= rowEndInd - minInd; i_++)
                {
                    matrix[j][i_] = n + m;
                    actionMatrix[j][i_] = DELETE;
                }
            }

            // The distance is counted from the non-MATCH actions during backtracking rather than
            // read from the table.
            distance = 0;
            List<int> actions = new List<int>();

            int col_ = m;
            int row_ = n;

            while (row_ >= 1)
            {
                // Rows are stored relative to startIndex[col_], so each lookup subtracts it.
                actions.Add(actionMatrix[col_][row_ - startIndex[col_]]);

                switch (actionMatrix[col_][row_ - startIndex[col_]])
                {
                    case INSERT:
                        col_--;
                        distance++;
                        break;
                    case DELETE:
                        row_--;
                        distance++;
                        break;
                    case SUBS:
                        distance++;
                        col_--;
                        row_--;
                        break;
                    default:
                        col_--;
                        row_--;
                        break;
                }
            }

            return actions;
        }

        /// <summary>
        /// Replays the action list from the ends of both arrays and records an s and a t index only
        /// for MATCH steps, then reverses both lists into ascending order. Example: s = {a, b} and
        /// t = {b} with actions MATCH, DELETE give _s_ind = {1} and _t_ind = {0}.
        /// </summary>
        public static void ExtractPairs<T>(T[] s, T[] t, List<int> actions, out int[] _s_ind, out int[] _t_ind)
        {
            List<int> ret = new List<int>();
            List<int> ret_ = new List<int>();

            int ti = t.Length;
            int si = s.Length;

            foreach (int act in actions)
            {
                switch (act)
                {
                    case SUBS:
                        si--;
                        ti--;
                        break;
                    case MATCH:
                        ret.Add(--si);
                        ret_.Add(--ti);
                        break;
                    case INSERT:
                        ti--;
                        break;
                    case DELETE:
                        si--;
                        break;
                }
            }

            ret.Reverse();
            ret_.Reverse();

            _s_ind = ret.ToArray();
            _t_ind = ret_.ToArray();
        }

        /// <summary>
        /// For each row the walk visits, stores the t index current before the step. Later steps
        /// overwrite earlier ones, and -1 means no t element remained. Example: actions MATCH,
        /// DELETE for s = {a, b} and t = {b} give {-1, 0}. Rows never visited keep 0.
        /// </summary>
        public static int[] GetMappingST<T>(T[] s, T[] t, List<int> actions)
        {
            int n = s.Length;
            int m = t.Length;

            int[] ret = new int[n];

            int col = m - 1;
            int row = n - 1;

            foreach (int act in actions)
            {
                ret[row] = col;

                switch (act)
                {
                    case INSERT:
                        col--;
                        break;
                    case DELETE:
                        row--;
                        break;
                    default:
                        col--;
                        row--;
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Mirror of GetMappingST, giving an s index for each t position. The col &gt;= 0 test
        /// skips steps taken after t is used up, and columns never visited keep 0. The same example
        /// gives {1}.
        /// </summary>
        public static int[] GetMappingTS<T>(T[] s, T[] t, List<int> actions)
        {
            int n = s.Length;
            int m = t.Length;

            int[] ret = new int[m];

            int col = m - 1;
            int row = n - 1;

            foreach (int act in actions)
            {
                if (col >= 0)
                    ret[col] = row;

                switch (act)
                {
                    case INSERT:
                        col--;
                        break;
                    case DELETE:
                        row--;
                        break;
                    default:
                        col--;
                        row--;
                        break;
                }
            }

            return ret;
        }
    }
}
