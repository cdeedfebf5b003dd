/*
 * Chooses how to lay out a launch grid. Optimize factors the thread-per-block product and the
 * block-count product into primes and lines the two prime lists up with GroupFactors. It then
 * tries every way of sharing each prime's exponent among the axes and keeps the layout whose
 * rounded-up grid covers the data size best. BruteForce2D and BruteForce3D recurse over shared
 * tables that they change in place and restore after each branch, and they score each finished
 * layout with CalculateEfficiency. The winner is stored under a key made of both products, ndim
 * and the data size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.TypeSystem;
using System.Diagnostics;

namespace Quasar.Computations.CUDA
{
	using size_t = System.Int32;
	
	/// <summary>
	/// Splits a total thread-per-block count and a total block count over up to three grid axes. It
	/// picks the split that wastes the fewest threads on the data size and caches the result per
	/// instance.
	/// </summary>
	public sealed class SyncGridBlockDimensioning
    {
        public SyncGridBlockDimensioning()
        {
        }


        /// <summary>
        /// Trial division. Factors come out in rising order, which GroupFactors relies on. 12 gives
        /// [2^2, 3^1]. 1 or less gives an empty array.
        /// </summary>
        private static Factor[] Factors(int number) //Ex. 12 = 2^2 * 3
        {
            List<Factor> factors = new List<Factor>();
            // The bound is taken once from the starting number. The loop also stops as soon as
            // number has been divided down to 1, so 12 never tries i = 4.
            for (int i = 2, sqrt = (int)System.Math.Ceiling(System.Math.Sqrt(number)); i <= sqrt && number > 1; i++)
            {
                int mult = 0;
                for (; number % i == 0; number /= i)
                {
                    ++mult;
                }
                if (mult > 0)
                {
                    factors.Add(new Factor(i, mult));
                }
            }
            // Whatever remains above 1 is a prime larger than every divisor tried. Example: 14 has
            // bound 4, 2 divides it once leaving 7, then 3 and 4 fail, so 7 is added as 7^1.
            if (number > 1)
            {
                factors.Add(new Factor(number, 1));
            }
            return factors.ToArray();
        }

        //http://stackoverflow.com/questions/2916616/efficient-algorithm-for-grouping-a-set-of-integers-into-a-minimum-of-pairs
        private static void GroupFactors(ref Factor[] blkdimFactors, ref Factor[] blkcntFactors)
        {
            // a and b are built in lockstep, so index n holds the same prime in both results. Both
            // inputs must be sorted ascending, as Factors gives them. Example: 12 = [2^2, 3^1] and
            // 10 = [2^1, 5^1] become a = [2^2, 3^1, 5^0] and b = [2^1, 3^0, 5^1].
            List<Factor> a = new List<Factor>(), b = new List<Factor>();
            for (int i = 0, j = 0; i < blkdimFactors.Length || j < blkcntFactors.Length; ) 
            {
                if (i < blkdimFactors.Length && j < blkcntFactors.Length && blkdimFactors[i].value == blkcntFactors[j].value)
                {
                    a.Add(blkdimFactors[i++]);
                    b.Add(blkcntFactors[j++]);
                }
                else if (i < blkdimFactors.Length && (j == blkcntFactors.Length || (j < blkcntFactors.Length && blkdimFactors[i].value < blkcntFactors[j].value)))
                {
                    // A prime found only in the block-size list gets exponent 0 in the count list.
                    // Exponent 0 gives a power of 1, so that column changes no product.
                    a.Add(blkdimFactors[i]);
                    b.Add(new Factor(blkdimFactors[i].value, 0));
                    ++i;
                }
                else if (j < blkcntFactors.Length && (i == blkdimFactors.Length || (i < blkdimFactors.Length && blkdimFactors[i].value > blkcntFactors[j].value)))
                {
                    // A prime found only in the count list is padded with exponent 0 on the
                    // block-size side.
                    a.Add(new Factor(blkcntFactors[j].value, 0));
                    b.Add(blkcntFactors[j++]);
                }
            }
            blkdimFactors = a.ToArray();
            blkcntFactors = b.ToArray();
        }

        /// <summary>
        /// The share of launched threads that cover real data along one axis. Example: data 100
        /// with grid 64 rounds up to 128 threads, so 100/128 ≈ 0.78.
        /// </summary>
        private static double CalculateEfficiency(size_t datadim, size_t griddim)
        {
            return (double)datadim / (((datadim + griddim - 1) / griddim) * griddim);
        }

        /// <summary>
        /// The score multiplies the three per-axis coverages, so one badly covered axis pulls the
        /// whole layout down. Example: data {100,50,1}, blkdim {16,8,1}, blkcnt {8,8,1} gives
        /// 0.78125 × 0.78125 × 1, minus 0.000042 for the dimension sum of 42.
        /// </summary>
        private static double CalculateEfficiency(size_t[] datadim, size_t[] blkdim, size_t[] blkcnt)
        {
            // The small penalty breaks ties toward smaller sums of dimensions.
            return CalculateEfficiency(datadim[0], blkdim[0] * blkcnt[0]) * CalculateEfficiency(datadim[1], blkdim[1] * blkcnt[1]) * CalculateEfficiency(datadim[2], blkdim[2] * blkcnt[2]) - 0.000001 * (blkdim[0] + blkdim[1] + blkdim[2] + blkcnt[0] + blkcnt[1] + blkcnt[2]);
        }

        /// <summary>
        /// One prime with its exponent. In the per-axis tables, multiplicity is that axis's share
        /// of the exponent.
        /// </summary>
        [DebuggerDisplay("{value}^{multiplicity}")]
        public struct Factor
        {
            public size_t value, multiplicity;

            public Factor(size_t value, size_t multiplicity)
            {
                this.value = value;
                this.multiplicity = multiplicity;
            }

            /// <summary>
            /// Repeated multiplication, so multiplicity 0 gives 1. The share never exceeds the
            /// exponent found in the product, so the power is at most that product.
            /// </summary>
            public size_t IPow()
            {
                size_t r = 1;
                for (int i = 0; i < multiplicity; ++i)
                {
                    r *= value;
                }
                return r;
            }
        }

        public struct SearchKey
        {
            public size_t blkdimProd, blkcntProd;
            public size_t ndim;
            public ivec3 datadim;

            public SearchKey(size_t blkdimProd, size_t blkcntProd, size_t ndim, size_t[] datadim)
            {
                this.blkdimProd = blkdimProd;
                this.blkcntProd = blkcntProd;
                this.ndim = ndim;
                this.datadim = new ivec3 { a = datadim[0], b = datadim[1], c = datadim[2] };
            }

            /// <summary>
            /// Collisions only cost lookup speed, because Equals compares all six fields.
            /// </summary>
            public override int GetHashCode()
            {
                return blkdimProd ^ (blkcntProd << 13) ^ (ndim << 17) ^ (datadim.a << 4) ^ (datadim.b << 9) ^ (datadim.c << 11);
            }

            public override bool Equals(object obj)
            {
                SearchKey o_ = (SearchKey)obj;
                return o_.blkdimProd == blkdimProd && o_.blkcntProd == blkcntProd && o_.ndim == ndim && o_.datadim.a == datadim.a && o_.datadim.b == datadim.b && o_.datadim.c == datadim.c;
            }
        }

        /// <summary>
        /// The result is copied into ivec3 values, so the cache keeps no reference to the arrays
        /// handed back to callers.
        /// </summary>
        public struct SearchValue
        {
            public ivec3 blkdim, blkcnt;
            public double maxEfficiency;

            public SearchValue(size_t[] blkdim, size_t[] blkcnt, double maxEfficiency)
            {
                this.blkdim = new ivec3 { a = blkdim[0], b = blkdim[1], c = blkdim[2] };
                this.blkcnt = new ivec3 { a = blkcnt[0], b = blkcnt[1], c = blkcnt[2] };
                this.maxEfficiency = maxEfficiency;
            }
        }

        /// <summary>
        /// Belongs to this instance. Entries are only added, never removed, so each distinct key
        /// stays for the instance's lifetime.
        /// </summary>
        private Dictionary<SearchKey, SearchValue> cache = new Dictionary<SearchKey, SearchValue>();

        /// <summary>
        /// Even index values spread the multiplicity of block-size factor index/2 over x, y and z.
        /// Odd values do the same for block-count factors. When both factor lists are used up, the
        /// leaf scores the product. Each step restores the arrays it changed so sibling branches
        /// start from the same state.
        /// </summary>
        private static void BruteForce3D(size_t index, size_t[] datadim, Factor[,] blkdimFactorsPerDim, Factor[,] blkcntFactorsPerDim, size_t[,] blkdimMul, size_t[,] blkcntMul, Factor[] blkdimFactors, Factor[] blkcntFactors, ref double maxEfficiency, ref size_t[] blkdimOut, ref size_t[] blkcntOut)
        {
            // The parity picks the list and the upper bits pick the prime. Example: index 5 means
            // odd, dimIndex 2, so the third block-count prime.
            var parmi2 = index & 1;
            var dimIndex = index >> 1;
            bool hasIndexUpperBoundary = false;
            if (parmi2 == 0 && dimIndex < blkdimFactors.Length)
            {
                for (size_t i = 0; i <= blkdimFactors[dimIndex].multiplicity; ++i)
                {
                    // The loops list every split i+j+k equal to the exponent. For 2^2 there are
                    // six: (0,0,2), (0,1,1), (0,2,0), (1,0,1), (1,1,0) and (2,0,0). A padded
                    // exponent of 0 gives one split and adds no branching.
                    for (size_t j = 0; j <= blkdimFactors[dimIndex].multiplicity - i; ++j)
                    {
                        size_t k = blkdimFactors[dimIndex].multiplicity - i - j;
                        // The old shares and powers are saved so they can be put back after the
                        // recursive call.
                        size_t oldI = blkdimFactorsPerDim[0, dimIndex].multiplicity, oldJ = blkdimFactorsPerDim[1, dimIndex].multiplicity, oldK = blkdimFactorsPerDim[2, dimIndex].multiplicity;
                        blkdimFactorsPerDim[0, dimIndex].multiplicity = i;
                        blkdimFactorsPerDim[1, dimIndex].multiplicity = j;
                        blkdimFactorsPerDim[2, dimIndex].multiplicity = k;
                        size_t mulI = blkdimMul[0, dimIndex], mulJ = blkdimMul[1, dimIndex], mulK = blkdimMul[2, dimIndex];
                        blkdimMul[0, dimIndex] = blkdimFactorsPerDim[0, dimIndex].IPow();
                        blkdimMul[1, dimIndex] = blkdimFactorsPerDim[1, dimIndex].IPow();
                        blkdimMul[2, dimIndex] = blkdimFactorsPerDim[2, dimIndex].IPow();
                        // Deeper levels read this column through blkdimMul, which CalculateDim
                        // multiplies across all primes.
                        BruteForce3D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
                        // Restoring here lets the next split, and the caller's later branches, see
                        // the tables as they were before.
                        blkdimFactorsPerDim[0, dimIndex].multiplicity = oldI;
                        blkdimFactorsPerDim[1, dimIndex].multiplicity = oldJ;
                        blkdimFactorsPerDim[2, dimIndex].multiplicity = oldK;
                        blkdimMul[0, dimIndex] = mulI;
                        blkdimMul[1, dimIndex] = mulJ;
                        blkdimMul[2, dimIndex] = mulK;
                        hasIndexUpperBoundary = true;
                    }
                }
            }
            else if (parmi2 == 1 && dimIndex < blkcntFactors.Length)
            {
                // Mirrors the block-size branch, but fills the block-count tables.
                for (size_t i = 0; i <= blkcntFactors[dimIndex].multiplicity; ++i)
                {
                    for (size_t j = 0; j <= blkcntFactors[dimIndex].multiplicity - i; ++j)
                    {
                        size_t k = blkcntFactors[dimIndex].multiplicity - i - j;
                        size_t oldI = blkcntFactorsPerDim[0, dimIndex].multiplicity, oldJ = blkcntFactorsPerDim[1, dimIndex].multiplicity, oldK = blkcntFactorsPerDim[2, dimIndex].multiplicity;
                        blkcntFactorsPerDim[0, dimIndex].multiplicity = i;
                        blkcntFactorsPerDim[1, dimIndex].multiplicity = j;
                        blkcntFactorsPerDim[2, dimIndex].multiplicity = k;
                        size_t mulI = blkcntMul[0, dimIndex], mulJ = blkcntMul[1, dimIndex], mulK = blkcntMul[2, dimIndex];
                        blkcntMul[0, dimIndex] = blkcntFactorsPerDim[0, dimIndex].IPow();
                        blkcntMul[1, dimIndex] = blkcntFactorsPerDim[1, dimIndex].IPow();
                        blkcntMul[2, dimIndex] = blkcntFactorsPerDim[2, dimIndex].IPow();
                        BruteForce3D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
                        blkcntFactorsPerDim[0, dimIndex].multiplicity = oldI;
                        blkcntFactorsPerDim[1, dimIndex].multiplicity = oldJ;
                        blkcntFactorsPerDim[2, dimIndex].multiplicity = oldK;
                        blkcntMul[0, dimIndex] = mulI;
                        blkcntMul[1, dimIndex] = mulJ;
                        blkcntMul[2, dimIndex] = mulK;
                        hasIndexUpperBoundary = true;
                    }
                }
            }
            else
            {
                // Only a strictly higher score replaces the best. Among equal scores the first
                // layout found stays. The outputs are pointed at new arrays from CalculateDim, not
                // filled in place.
                var blkdim = CalculateDim(blkdimMul);
                var blkcnt = CalculateDim(blkcntMul);
                var efficiency = CalculateEfficiency(datadim, blkdim, blkcnt);
                // The x block size is capped at 64 only in the 3D search.
                if (efficiency > maxEfficiency && blkdim[0] <= 64)
                {
                    maxEfficiency = efficiency;
                    blkdimOut = blkdim;
                    blkcntOut = blkcnt;
                }
                hasIndexUpperBoundary = true;
            }
            // When the factor list for this parity has ended but the other has not, the index is
            // skipped so the other list goes on.
            if (!hasIndexUpperBoundary)
            {
                BruteForce3D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
            }
        }

        private static void BruteForce2D(size_t index, size_t[] datadim, Factor[,] blkdimFactorsPerDim, Factor[,] blkcntFactorsPerDim, size_t[,] blkdimMul, size_t[,] blkcntMul, Factor[] blkdimFactors, Factor[] blkcntFactors, ref double maxEfficiency, ref size_t[] blkdimOut, ref size_t[] blkcntOut)
        {
            // Same scheme as BruteForce3D with two axes. Each prime has exponent+1 splits, and the
            // z row of each table stays at its initial 1.
            var parmi2 = index & 1;
            var dimIndex = index >> 1;
            bool hasIndexUpperBoundary = false;
            if (parmi2 == 0 && dimIndex < blkdimFactors.Length)
            {
                for (size_t i = 0; i <= blkdimFactors[dimIndex].multiplicity; ++i)
                {
                    // The y share is whatever x leaves, so the two always add up to the exponent.
                    size_t j = blkdimFactors[dimIndex].multiplicity - i;
                    size_t oldI = blkdimFactorsPerDim[0, dimIndex].multiplicity, oldJ = blkdimFactorsPerDim[1, dimIndex].multiplicity;
                    blkdimFactorsPerDim[0, dimIndex].multiplicity = i;
                    blkdimFactorsPerDim[1, dimIndex].multiplicity = j;
                    size_t mulI = blkdimMul[0, dimIndex], mulJ = blkdimMul[1, dimIndex];
                    blkdimMul[0, dimIndex] = blkdimFactorsPerDim[0, dimIndex].IPow();
                    blkdimMul[1, dimIndex] = blkdimFactorsPerDim[1, dimIndex].IPow();
                    BruteForce2D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
                    blkdimFactorsPerDim[0, dimIndex].multiplicity = oldI;
                    blkdimFactorsPerDim[1, dimIndex].multiplicity = oldJ;
                    blkdimMul[0, dimIndex] = mulI;
                    blkdimMul[1, dimIndex] = mulJ;
                    hasIndexUpperBoundary = true;
                }
            }
            else if (parmi2 == 1 && dimIndex < blkcntFactors.Length)
            {
                for (size_t i = 0; i <= blkcntFactors[dimIndex].multiplicity; ++i)
                {
                    size_t j = blkcntFactors[dimIndex].multiplicity - i;
                    size_t oldI = blkcntFactorsPerDim[0, dimIndex].multiplicity, oldJ = blkcntFactorsPerDim[1, dimIndex].multiplicity;
                    blkcntFactorsPerDim[0, dimIndex].multiplicity = i;
                    blkcntFactorsPerDim[1, dimIndex].multiplicity = j;
                    size_t mulI = blkcntMul[0, dimIndex], mulJ = blkcntMul[1, dimIndex];
                    blkcntMul[0, dimIndex] = blkcntFactorsPerDim[0, dimIndex].IPow();
                    blkcntMul[1, dimIndex] = blkcntFactorsPerDim[1, dimIndex].IPow();
                    BruteForce2D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
                    blkcntFactorsPerDim[0, dimIndex].multiplicity = oldI;
                    blkcntFactorsPerDim[1, dimIndex].multiplicity = oldJ;
                    blkcntMul[0, dimIndex] = mulI;
                    blkcntMul[1, dimIndex] = mulJ;
                    hasIndexUpperBoundary = true;
                }
            }
            else
            {
                // Unlike the 3D search, there is no cap on the x block size here.
                var blkdim = CalculateDim(blkdimMul);
                var blkcnt = CalculateDim(blkcntMul);
                var efficiency = CalculateEfficiency(datadim, blkdim, blkcnt);
                if (efficiency > maxEfficiency)
                {
                    maxEfficiency = efficiency;
                    blkdimOut = blkdim;
                    blkcntOut = blkcnt;
                }
                hasIndexUpperBoundary = true;
            }
            if (!hasIndexUpperBoundary)
            {
                BruteForce2D(index + 1, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdimOut, ref blkcntOut);
            }
        }

        /// <summary>
        /// For ndim 1 the whole product is put on the y axis without a search. ndim other than 1, 2
        /// or 3 leaves every axis at 1 with efficiency 0, and that result is cached too.
        /// </summary>
        public void Optimize(size_t blkdimProd, size_t blkcntProd, size_t ndim, size_t[] datadim, out size_t[] blkdim, out size_t[] blkcnt, out double maxEfficiency)
        {
            if (ndim == 1)
            {
                blkdim = new size_t[] { 1, blkdimProd, 1 };
                blkcnt = new size_t[] { 1, blkcntProd, 1 };
                maxEfficiency = CalculateEfficiency(datadim, blkdim, blkcnt);
                return;
            }
            // The key is checked only after the ndim 1 return, so ndim 1 results are recomputed on
            // each call and never cached. Different data sizes with the same products are searched
            // separately.
            var key = new SearchKey(blkdimProd, blkcntProd, ndim, datadim);
            SearchValue ret;
            if (cache.TryGetValue(key, out ret))
            {
                // New arrays are built from the stored ivec3 values, so a caller changing them
                // cannot change the cached entry.
                blkdim = new size_t[] { ret.blkdim.a, ret.blkdim.b, ret.blkdim.c };
                blkcnt = new size_t[] { ret.blkcnt.a, ret.blkcnt.b, ret.blkcnt.c };
                maxEfficiency = ret.maxEfficiency;
                return;
            }
            Factor[] blkdimFactors = Factors(blkdimProd);
            Factor[] blkcntFactors = Factors(blkcntProd);
            GroupFactors(ref blkdimFactors, ref blkcntFactors);

            // These start values are also the result if no layout scores above the starting
            // maxEfficiency.
            blkdim = new size_t[] { 1, 1, 1 };
            blkcnt = new size_t[] { 1, 1, 1 };
            var blkdimFactorsPerDim = BlkFactorsPerDim(blkdimFactors, blkdim);
            var blkcntFactorsPerDim = BlkFactorsPerDim(blkcntFactors, blkcnt);
            // A layout must score above zero to be taken. A large dimension sum can push the
            // penalty high enough to leave {1,1,1}.
            maxEfficiency = 0.0f;


            // Cell [axis, n] holds prime n raised to that axis's share. Starting every cell at 1
            // makes untouched cells neutral in the products.
            size_t[,] blkdimMul = new size_t[3, blkdimFactors.Length];
            // The size comes from blkdimFactors, which is the same length as blkcntFactors after
            // GroupFactors.
            size_t[,] blkcntMul = new size_t[3, blkdimFactors.Length];
            for (size_t i = 0; i < 3; ++i)
            {
                for (size_t j = 0; j < blkdimFactors.Length; ++j)
                {
                    blkdimMul[i, j] = blkcntMul[i, j] = 1;
                }
            }

            // Example for ndim 2: blkdimProd 4, blkcntProd 2, datadim {6,8,1}. Layouts with an x
            // grid of 1 or 2 cover the data fully. Of these, blkdim {2,2,1} with blkcnt {1,2,1}
            // has the smallest sum, 9, so it wins with a score of 1 − 0.000009.
            switch (ndim)
            {
                case 2:
                    BruteForce2D(0, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdim, ref blkcnt);
                    break;
                case 3:
                    BruteForce3D(0, datadim, blkdimFactorsPerDim, blkcntFactorsPerDim, blkdimMul, blkcntMul, blkdimFactors, blkcntFactors, ref maxEfficiency, ref blkdim, ref blkcnt);
                    break;
            }

            // The key covers both products, ndim and the data size.
            cache[key] = new SearchValue(blkdim, blkcnt, maxEfficiency);
        }

        /// <summary>
        /// Gives each axis the multiplicity of every grouped prime found in its starting size. With
        /// starting sizes {1,1,1} all of these are 0.
        /// </summary>
        private static Factor[,] BlkFactorsPerDim(Factor[] dimFactors, size_t[] dim)
        {
            Factor[][] blkFactorsPerDim = new Factor[3][] { Factors(dim[0]), Factors(dim[1]), Factors(dim[2]) };
            Factor[,] ret = new Factor[3, dimFactors.Length];
            for (size_t i = 0; i < 3; ++i)
            {
                for (size_t j = 0; j < dimFactors.Length; ++j)
                {
                    // GetMultiplicity gives 0 for a prime missing from an axis's starting size, so
                    // every column exists even when that axis has none of it.
                    ret[i, j] = new Factor(dimFactors[j].value, GetMultiplicity(blkFactorsPerDim[i], dimFactors[j].value));
                }
            }
            return ret;
        }

        private static size_t GetMultiplicity(Factor[] factors, size_t number)
        {
            var index = Array.FindIndex(factors, (f) => f.value == number);
            return index < 0 ? 0 : factors[index].multiplicity;
        }
        /// <summary>
        /// Each axis size is the product of its per-prime powers. The array needs at least one
        /// column, or index 0 throws.
        /// </summary>
        private static size_t[] CalculateDim(size_t[,] factors)
        {
            // Column 0 seeds each product and the loop multiplies in the rest. Example: columns
            // 2^1 and 3^0 on an axis give 2 × 1 = 2.
            size_t r0 = factors[0, 0];
            size_t r1 = factors[1, 0];
            size_t r2 = factors[2, 0];
            for (size_t i = 1, len = factors.GetLength(1); i < len; ++i)
            {
                r0 *= factors[0, i];
                r1 *= factors[1, i];
                r2 *= factors[2, i];
            }
            return new size_t[] { r0, r1, r2 };
        }
    }
}
