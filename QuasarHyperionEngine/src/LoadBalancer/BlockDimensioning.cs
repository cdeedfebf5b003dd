using System.Linq;
using System.Collections.Generic;
using System;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.HyperionEngine.LoadBalancer {
    static class BlockDimensioning {

        /// <summary>
        /// Returns the factors in val
        /// </summary>
        static List<int> Factors(int val) {

            List<int> lst = new List<int>();

            // Trial division up to the square root of the original value; each factor is divided
            // out fully, so the list is the prime factors in ascending order with repeats, e.g. 12
            // gives 2, 2, 3.
            for (int i = 2, lim = (int)Math.Ceiling(Math.Sqrt(val)); i <= lim && val > 1; i++)
                while (val % i == 0) {
                    lst.Add(i);
                    val /= i;
                }

            // What remains above 1 after the loop is a prime larger than the square root, e.g. 14
            // leaves 7.
            if (val > 1)
                lst.Add(val);

            // Values of 1 or less give an empty list.
            return lst;

        }

        /// <summary>
        /// Solves the bounded knapsack problem via branch and bound.
        /// Returns for each item the count of said item left out of the
        /// optimal solution given the item's weight and the item's limit.
        /// </summary>
        static int[] SolveIntegerProblem(double[] weights, int[] maxVals, double limit)  {

            // Weights are logarithms, so summing weights means multiplying factors, and the limit
            // is the log of the thread budget.
            int N = weights.Length;

            double[] bounds = new double[N];
            // bounds[i] holds the largest weight still obtainable from the item types after i,
            // used to prune branches that cannot beat the best found.
            bounds[N - 1] = 0;

            // build cumulative bound array
            for (int i = N - 1; i > 0; i--)
                bounds[i - 1] = bounds[i] + weights[i] * maxVals[i];
             
            int[] cur = new int[N];
            int depth = 0;
            double curSum = 0;
            double curBest = 0;
            int[] bestSolution = null;

            // cur[d] counts how many items of type d are left out; the search starts at all
            // included and removes one at a time.
            while (depth >= 0) {

                // add item k of type depth to knapsack
                curSum += weights[depth] * (maxVals[depth] - cur[depth]);

                // solution is either over bound, or below existing solution
                if(curSum > limit || curSum + bounds[depth] <= curBest) {

                    double sum = curSum;

                    // remove item
                    curSum -= weights[depth] * (maxVals[depth] - cur[depth]);

                    // When the sum only fell below the best (not over the limit), removing more of
                    // this item cannot help, so it backtracks at once.
                    if (sum <= limit || ++cur[depth] > maxVals[depth])
                        Backtracking(weights, maxVals, cur, ref depth, ref curSum);

                    continue;

                }
                
                if(curSum > curBest) {

                    // Only the prefix up to the current depth is copied; later types are
                    // implicitly all left out, and callers must read result.Length, not N.
                    bestSolution = new int[depth + 1];
                    Array.Copy(cur, bestSolution, depth + 1);

                    curBest = curSum;

                }

                if(depth < N - 1) {

                    // proceed to next item type if possible
                    depth++;
                    cur[depth] = 0;

                } else {
                    // remove last item
                    curSum -= weights[depth] * (maxVals[depth] - cur[depth]);

                    // proceed to next item or backtrack if at the end
                    if (++cur[depth] > maxVals[depth])
                        Backtracking(weights, maxVals, cur, ref depth, ref curSum);

                }

            }

            // Null when no combination has positive weight within the limit, e.g. no factors fit.
            return bestSolution;

        }

        /// <summary>
        /// On leaving a level, its contribution with the pre-increment count is subtracted, hence
        /// the +1.
        /// </summary>
        static void Backtracking(double[] weights, int[] maxVals, int[] cur, ref int depth, ref double curSum) {

            depth--; // backtrack one level

            while (depth >= 0 && ++cur[depth] > maxVals[depth]) {

                curSum -= weights[depth] * (maxVals[depth] - cur[depth] + 1);
                depth--;

            }

            if (depth >= 0) curSum -= weights[depth] * (maxVals[depth] - cur[depth] + 1);

        }

        public static bool CalculateBlockShape(IComputationUnit unit, int maxThreadsPerBlock, bool useSharedMemory, 
                                               int kernelNDims, int dim1, int dim2, int dim3, out int blkdim1, out int blkdim2, out int blkdim3) {

            // On CPU targets the budget is halved when it already reaches the product of the
            // maximum block dimensions.
            int[] maxBlockDims = unit.CalculateMaxBlockSize(kernelNDims);

            // on open-cl cpu's blocks generally have to be smaller
            if (((unit.TargetPlatform & PlatformTargets.CPU) > 0) &&
                 maxThreadsPerBlock >= CoreUtils.Prod(maxBlockDims))
                maxThreadsPerBlock /= 2;            

            // swap the x and y dimensions in the dimensioning as OpenCL
            // counters these as y and x dims (opposite) of CUDA
            maxBlockDims = new int[] { maxBlockDims[1], maxBlockDims[0], maxBlockDims[2] };

            // Dimensions 1 and 2 are swapped in and out again, matching the swapped limits above.
            return InternalCalculateBlockShape(maxThreadsPerBlock, useSharedMemory, dim2, dim1, dim3, kernelNDims, maxBlockDims, out blkdim2, out blkdim1, out blkdim3);

        }

        static bool InternalCalculateBlockShape(int maxThreadsPerBlock, bool useSharedMemory,
                                                int dim1, int dim2, int dim3, 
                                                int kernelNDims, int[] maxBlockDim, 
                                                out int blkdim1, out int blkdim2, out int blkdim3) {

            // recursion terminator
            if (maxThreadsPerBlock == 1) {
                // A budget of one thread always yields a 1x1x1 block and ends the recursion.
                blkdim1 = blkdim2 = blkdim3 = 1;
                return true;
            }

            // check for whether it's possible to use all threads
            // by simply tiling in each direction until all are used
            if (dim1 * dim2 * dim3 <= maxThreadsPerBlock &&
                 dim1 <= maxBlockDim[0] && dim2 <= maxBlockDim[1] && dim3 <= maxBlockDim[2]) {

                blkdim1 = dim1;
                blkdim2 = dim2;
                blkdim3 = dim3;
                return true;

            }

            // initial values
            int[] optimum = new int[] { 1, 1, 1 };

            // if this is a power of 2 block and array size
            if ((maxThreadsPerBlock & (maxThreadsPerBlock - 1)) == 0 &&
                 (dim1 & (dim1 - 1)) == 0 && (dim2 & (dim2 - 1)) == 0 && (dim3 & (dim3 - 1)) == 0) {

                int[] dims = new int[] { dim1, dim2, dim3 };
                int dim = 0;

                // find the bottommost power of 2 bigger than maxThreadsPerBlock
                int lim;
                // Each pass doubles one dimension, cycling 1, 2, 0, until the product reaches the
                // budget; e.g. a budget of 256 doubles eight times.
                for(lim = 1; lim < maxThreadsPerBlock; lim *= 2) {

                    for (int i = 0; i < 3; i++) {

                        dim++;
                        dim %= 3;

                        // A dimension is doubled only while below both its array size and its
                        // limit; if none qualifies, that doubling is skipped.
                        if (optimum[dim] < dims[dim] && optimum[dim] < maxBlockDim[dim]) {
                            optimum[dim] *= 2;
                            break;
                        }

                    }

                }

            } else {

                // compute the factors of each of the three dimensions
                List<int>[] dim_factors = new List<int>[] { Factors(dim1), Factors(dim2), Factors(dim3) };

                Tuple<int, int>[] gg = GetGroupedFactors(dim_factors);
                int N = gg.Count();

                double[] weights = new double[N];
                int[] groupSizes = new int[N];
                int[] maxVals = new int[N];

                int h = 0;

                foreach (Tuple<int, int> g in gg) {

                    groupSizes[h] = g.Item1;
                    // Each group is one distinct prime, with its count as the item limit, e.g.
                    // factors 2,2,2,3 give groups (3,1) and (2,3).
                    weights[h] = Math.Log(g.Item1);
                    maxVals[h] = g.Item2;

                    h++;
                    
                }

                double lim = Math.Log(maxThreadsPerBlock);
                int[] result = SolveIntegerProblem(weights, maxVals, lim);

                // no solution found (e.g. prime-sized array)
                if(result == null) {

                    blkdim1 = blkdim2 = blkdim3 = 1;
                    return true;
                    
                }

                List<int> resultGros = new List<int>();

                // Build a list of the factors proposed by the knapsack solution,
                // biased towards factors with high prime-occurance
                for(h = 0; h < result.Length; h++) {

                    // Included copies are maxVals minus the left-out count.
                    for(int i = 0; i < maxVals[h] - result[h]; i++) 
                        resultGros.Add(groupSizes[h]);
 
                }

                // distribute factors equally among the dimensions
                // to maximize number of threads per block
                int dim = 0;
                int invalid = -1;

                foreach (int val in resultGros) {

                    for (int i = 0; i < 3; i++) {

                        dim++;
                        dim %= 3;

                        // A factor goes only to a dimension whose own factorisation still contains
                        // it, so every block side divides its array size.
                        if (dim_factors[dim].Contains(val))
                        {

                            // if the corresponding dimension can be assigned the
                            // additional factor given its corresponding dimensioning
                            // limit, assign it
                            if (optimum[dim] * val <= maxBlockDim[dim])
                            {

                                dim_factors[dim].Remove(val);
                                optimum[dim] *= val;

                                break;
                            }
                            
                            // otherwise keep searching in the same dimension
                            // as it probably is the most suited one
                            invalid = dim;

                        }

                    }

                }

                // if distribution step terminated due to hitting a block dimensioning limit
                // then recursively dimension the block, subject to remaining threads
                // and dimension sizes - the limit of the last dimension will never actually
                // be hit in this case
                if (invalid >= 0) {

                    // The refused dimension is fixed at 1 and the remaining budget and sizes are
                    // shaped recursively, then multiplied in.
                    int[] newDims = new int[] { dim1 / optimum[0], dim2 / optimum[1], dim3 / optimum[2] };
                    newDims[invalid] = 1;

                    int[] newOptima = new int[3];
                    InternalCalculateBlockShape(maxThreadsPerBlock / CoreUtils.Prod(optimum), useSharedMemory, newDims[0], newDims[1], newDims[2], kernelNDims, maxBlockDim, out newOptima[0], out newOptima[1], out newOptima[2]);

                    if (invalid != 0) optimum[0] *= newOptima[0]; 
                    if (invalid != 1) optimum[1] *= newOptima[1]; 
                    if (invalid != 2) optimum[2] *= newOptima[2]; 

                }

            }

            blkdim1 = optimum[0];
            blkdim2 = optimum[1];
            blkdim3 = optimum[2];

            return true;

        }

        private static Tuple<int, int>[] GetGroupedFactors(List<int>[] dim_factors) {

            int[] allFactors = new int[dim_factors[0].Count + dim_factors[1].Count + dim_factors[2].Count];
            int N = allFactors.Length;

            int i = 0;
            int j = 0;
            int k = 0;

            // Factors are merged from the end of the array, so allFactors ends up in descending
            // order.
            int idx = N;

            while(i < dim_factors[0].Count || j < dim_factors[1].Count || k < dim_factors[2].Count) {

                for (; i < dim_factors[0].Count && (j == dim_factors[1].Count || dim_factors[0][i] <= dim_factors[1][j])
                                                && (k == dim_factors[2].Count || dim_factors[0][i] <= dim_factors[2][k]); i++)
                    allFactors[--idx] = dim_factors[0][i];

                for (; j < dim_factors[1].Count && (i == dim_factors[0].Count || dim_factors[1][j] <= dim_factors[0][i])
                                                && (k == dim_factors[2].Count || dim_factors[1][j] <= dim_factors[2][k]); j++)
                    allFactors[--idx] = dim_factors[1][j];

                for (; k < dim_factors[2].Count && (i == dim_factors[0].Count || dim_factors[2][k] <= dim_factors[0][i])
                                                && (j == dim_factors[1].Count || dim_factors[2][k] <= dim_factors[1][j]); k++)
                    allFactors[--idx] = dim_factors[2][k];

            }

            // get number of unique factors
            int uniques = 1;

            for (i = 1; i < N; i++) {
                if (allFactors[i] != allFactors[i - 1])
                    uniques++;
            }
                 

            Tuple<int, int>[] gg = new Tuple<int, int>[uniques];

            int elem = 1;
            idx = 0;

            for (i = 1; i <= N; i++) {

                if (i == N || allFactors[i] != allFactors[i - 1]) {
                    gg[idx++] = new Tuple<int, int>(allFactors[i - 1], elem);
                    // Reset to 0 because the following increment counts the current element.
                    elem = 0; // reset occurance counter
                }

                elem++;

            }

            return gg;

        }

        /// <summary>
        /// Calculates block shape for a CUDA-block of size <paramref name="maxThreadsPerBlock"></paramref>
        /// for grid of size [<paramref name="dim1"/>, <paramref name="dim2"/>, and <paramref name="dim3"/>].
        /// </summary>
        /// <param name="unit">The computation unit to run on.</param>
        /// <param name="maxThreadsPerBlock">Maximum number of threads per block.</param>
        /// <param name="useSharedMemory">True if local variables are used in the computation.</param>
        /// <param name="kernelNDims">Dimensionality of the kernel.</param>
        /// <param name="dim1">The X dimension.</param>
        /// <param name="dim2">The Y dimension.</param>
        /// <param name="dim3">The Z dimenision.</param>
        public static bool CalculateBlockShape(IComputationUnit unit, int maxThreadsPerBlock, bool useSharedMemory, 
                                               int kernelNDims, int dim1, int dim2, int dim3) {

            int dum1, dum2, dum3;
            return CalculateBlockShape(unit, maxThreadsPerBlock, useSharedMemory, kernelNDims, dim1, dim2, dim3, out dum1, out dum2, out dum3);

        }

        public static void SmallBlockSizeWorkaround(IComputationUnit unit, int maxThreadsPerBlock, bool useSharedMemory, 
                                                    bool hasPrimeFunction, int kernelNDims, ref int dim1, ref int dim2, ref int dim3,
                                                    ref int blkdim1, ref int blkdim2, ref int blkdim3, out bool usePrimeFunction) {

            // Block fill is measured against the smaller of budget and array size; e.g. 64 of 256
            // threads gives 25.
            int sizePct = (blkdim1 * blkdim2 * blkdim3 * 100) / Math.Min(maxThreadsPerBlock, dim1 * dim2 * dim3);

            // A block at least half full is kept unchanged.
            if (sizePct >= 50) {
                usePrimeFunction = false;
                return;
            }

            int dim1old = dim1;
            int dim2old = dim2;
            int dim3old = dim3;

            if(dim1 == 1 && dim3 == 1) {

                // If the computation is a vector computation, execute dim2 in
                // blocks as wide as possible

                var ldDim2 = Math2.NextPow2(maxThreadsPerBlock) >> 1;

                // Rounds dim2 up to a multiple of half the next power of two, e.g. budget 256
                // gives 128 and 300 becomes 384.
                dim2 += (ldDim2 - 1);
                dim2 &= ~(ldDim2 - 1);

            } else {

                // If the computation is a multidimensional computation, round
                // it up to nearest "linear multiple" to make it equal or nearly
                // equal N threads per block

                if (dim1 > 31)
                    dim1 = (dim1 + 31) & ~31;
                else if (dim1 > 15)
                    dim1 = (dim1 + 15) & ~15;
                else if (dim1 > 3)
                    dim1 = (dim1 + 3) & ~3;

                if (dim2 > 31)
                    dim2 = (dim2 + 31) & ~31;
                else if (dim2 > 15)
                    dim2 = (dim2 + 15) & ~15;
                else if (dim2 > 3)
                    dim2 = (dim2 + 3) & ~3;

                if (dim3 > 31)
                    dim3 = (dim3 + 31) & ~31;
                else if (dim3 > 15)
                    dim3 = (dim3 + 15) & ~15;
                else if (dim3 > 3)
                    dim3 = (dim3 + 3) & ~3;

            }

            // The dimensions stay padded only when a prime function exists, and the block is then
            // recomputed for them.
            usePrimeFunction = (dim1 != dim1old || dim2 != dim2old || dim3 != dim3old) && hasPrimeFunction;

            if(usePrimeFunction)
                CalculateBlockShape(unit, maxThreadsPerBlock, useSharedMemory, kernelNDims, dim1, dim2, dim3, out blkdim1, out blkdim2, out blkdim3);
            else {
                dim1 = dim1old;
                dim2 = dim2old;
                dim3 = dim3old;
            }

        }

    }
}
