/*
 * Frees device memory, works out thread-block shapes for kernel launches, packs kernel arguments
 * into a byte buffer, and loads and looks up CUDA modules and functions. It also issues zero-fill
 * and host-to-device copy commands for the CUDA engine. CalculateBlockShape swaps the first two
 * dimensions and their limits, then InternalCalculateBlockShape splits the dimensions into prime
 * factors and calls SolveIntegerProblem to choose which factors go into one block.
 * InternalSetParameters writes the argument values, and InternalCalculateArgPointers must walk the
 * same alignment and size rules to point at the same offsets. Modules are registered by name in
 * moduleLookup and by handle in modules, and resolved functions are cached both by (module,
 * function) pair and by function pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.IO.Compression;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Computations.CPU;
using Quasar.Computations.Math;
using Quasar.Profiler;

using Quasar.Compiler;
using Quasar.Utils;
using Quasar.TypeSystem;



namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// CUDA Backend compute engine
    /// </summary>
    public sealed partial class CuEngine
        : IComputationEngine, IBasicLoadBalancer, IDisposable
    {

        /// <summary>
        /// Free memory that has been previously allocated with either 'Alloc' or 'AllocHost'
        /// </summary>
        /// <param name="devicePtr"></param>
        public void Free(Type T, ref CUdeviceptr devicePtr, long length, CuMemFlags allocatorType = CuMemFlags.None)
        {
            // The command id is only filled in when a profiler is attached; otherwise it stays 0
            // and is never used.
            int gpuCommandId = 0;
            if (deviceProfiler != null)
                deviceProfiler.GpuProfilingStart(out gpuCommandId);

            // Byte size handed to the memory manager; a length of 0 or below still counts as one
            // element, so freeing a float buffer with length 0 reports 4 bytes.
            long sizetCount = (long)Marshal.SizeOf(T) * System.Math.Max(1, length);

            // Start ticks are subtracted here and end ticks added at the bottom, so totalAllocTime
            // grows by the elapsed time of the whole free, including the profiler calls.
            totalAllocTime -= System.DateTime.UtcNow.Ticks;

            var mmgr = GetMemoryMgr(allocatorType);
            // The owner is read before the pointer is released so the profiler record written
            // below can still list it as a dependency.
            var owner = mmgr.GetOwner(devicePtr);

            mmgr.Free(devicePtr, sizetCount);

            // Usage statistics are read from memoryMgr, not from the manager picked for
            // allocatorType.
            curMemUse = memoryMgr.GetCurMemoryUsage();
            curMemAllocated = memoryMgr.GetCurMemoryAllocated();

            if (deviceProfiler != null)
                deviceProfiler.GpuProfilingEndMemoryOperation(gpuCommandId, Profiler.GPUCommandTypes.MemoryMgr, DeviceStreamId.MemoryMgtStream, sizetCount, (long)devicePtr,
                    "mem_free_" + memoryMgr.Name, OwnerToDependencies(owner));

            // devicePtr is passed by ref, so the caller's variable is reset to the default pointer
            // after the free.
            devicePtr = new CUdeviceptr();

            totalAllocTime += System.DateTime.UtcNow.Ticks;

            // Keeps the highest fragmentation seen across all frees.
            maxMemFragmentation = System.Math.Max(maxMemFragmentation, memoryMgr.GetMemFragmentation());
        }

        /// <summary>
        /// Turns an optional owner into profiler dependencies: an empty array for null, else one
        /// entry for its object id with ReadWriteModes.None.
        /// </summary>
        DependencyInfo[] OwnerToDependencies(IPinnableObject owner)
        {
            return (owner == null ? new DependencyInfo[0] : new DependencyInfo[] { new DependencyInfo(owner.GetOid(), ReadWriteModes.None) });
        }

        public void Touch(CUdeviceptr devicePtr)
        {
            memoryMgr.Touch(devicePtr);
        }




        #region Block-Shape calculation

        /// <summary>
        /// Returns the prime factors of val in ascending order, with repeats, by trial division; 12
        /// gives [2, 2, 3], 14 gives [2, 7], and 1, 0 or negative values give an empty list.
        /// </summary>
        internal static List<int> Factors(int val)
        {
            List<int> factors = new List<int>();
            
            // The bound comes from the original value, so a factor still left after the loop
            // exceeds it, must be prime, and is appended below.
            int upper = (int)System.Math.Ceiling(System.Math.Sqrt(val));
            
            for (int t = 2; t <= upper && val > 1; t++)
            {
                while (val % t == 0)
                {
                    factors.Add(t);
                    val = val / t;
                }
            }

            if (val > 1)
                factors.Add(val);

            return factors;
        }

        /// <summary>
        /// Branch-and-bound search that chooses how many items of each group to keep so the
        /// weighted sum of kept items is as large as possible without exceeding limit. cur[i]
        /// counts removed items, so group i contributes weights[i] * (maxVals[i] - cur[i]). Returns
        /// those removed counts for the best solution, or null when no kept set with a positive sum
        /// fits.
        /// </summary>
        static int[] SolveIntegerProblem(double[] weights, int[] maxVals, double limit)
        {
            int dims = weights.Length;
            // remFromBelow[i] is the largest possible contribution of all groups after i, which
            // gives an optimistic bound for pruning.
            double[] remFromBelow = new double[dims];
            remFromBelow[dims - 1] = 0.0;

            for (int i = dims - 1; i > 0; i--)
                remFromBelow[i - 1] = remFromBelow[i] + weights[i] * maxVals[i];


            int[] cur = new int[dims];
            int depth = 0;
            double curSum = 0.0;

            double bestSum = 0.0;
            int[] bestVals = null;

            int counter = 0;
            while (depth >= 0)
            {
                // On entry curSum holds the contributions of the groups before depth; the current
                // group's kept count is added here.
                curSum += weights[depth] * (maxVals[depth] - cur[depth]);       //Compute an upper bound, but dont go over the limit
                
                // Prune when the partial sum exceeds the limit, or when even keeping everything
                // left could not beat the best found so far.
                if (curSum > limit || (curSum + remFromBelow[depth]) <= bestSum)
                {
                    double sumExt = curSum;
                    curSum -= weights[depth] * (maxVals[depth] - cur[depth]);
                    
                    // If the branch was cut only because it cannot beat the best, removing more
                    // items cannot help, so the search backtracks at once; otherwise one more item
                    // is removed (short-circuit skips the increment in the first case) and it
                    // backtracks only when the count runs past the maximum.
                    if (sumExt <= limit || (++cur[depth]) > maxVals[depth])
                    {
                        Backtracking(weights, maxVals, cur, ref depth, ref curSum);
                    }
                    continue;
                }

                // The comparison is strict and bestSum starts at 0, so a zero-sum choice is never
                // recorded and the method returns null when nothing positive fits under limit.
                if (curSum > bestSum)
                {
                    // Only groups up to depth are copied; groups after it are absent from the
                    // result, which callers treat as none of them kept.
                    bestVals = new int[depth + 1];
                    Array.Copy(cur, bestVals, depth + 1);
                    bestSum = curSum;
                }

                // At the last group, try the next removal count in place instead of going deeper.
                if (depth >= dims - 1)
                {
                    curSum -= weights[depth] * (maxVals[depth] - cur[depth]);
                    if (++cur[depth] > maxVals[depth])
                    {
                        Backtracking(weights, maxVals, cur, ref depth, ref curSum);
                    }
                } else
                {
                    // A new group starts with cur = 0, meaning all of its items kept, so the
                    // largest candidates are tried first.
                    ++depth;
                    cur[depth] = 0;
                }

                counter++;
            }

            return bestVals;
        }

        /// <summary>
        /// Moves up one group and advances its removal count, keeping curSum equal to the sum of
        /// contributions before the new depth; groups whose counts overflow are dropped and the
        /// climb continues, and depth reaches -1 when the whole space is done.
        /// </summary>
        private static void Backtracking(double[] weights, int[] maxVals, int[] cur, ref int depth, ref double curSum)
        {
            --depth;
            
            while (depth >= 0 && ((++cur[depth]) > maxVals[depth]))
            {
                // cur was already incremented, so the contribution to undo uses the old count,
                // maxVals - cur + 1.
                curSum = curSum - weights[depth] * (maxVals[depth] - cur[depth] + 1);
                --depth;
            }

            // Remove the old contribution of the group that advanced; the main loop adds the new
            // one on its next pass.
            if (depth >= 0)
                curSum = curSum - weights[depth] * (maxVals[depth] - cur[depth] + 1);
        }

        /// <summary>
        /// Public entry point: gathers device limits, adjusts the thread budget, and calls the
        /// internal solver with the first two dimensions swapped. The outputs are swapped back, so
        /// each caller dimension stays paired with its own limit.
        /// </summary>
        public static bool CalculateBlockShape(CuEngine engine, int maxThreadsPerBlock, bool useSharedMemory, int dim1, int dim2, int dim3, int kernelNumDims, out int blkdim1, out int blkdim2, out int blkdim3)
        {			
            int[] maxBlockDims, maxGridDims;

            if (engine != null)
            {
                maxBlockDims = engine.GetEffectiveMaxBlockDims(kernelNumDims);
                // Swap the first two entries so they line up with the swapped dimension order
                // passed below.
                maxBlockDims = new int[] { maxBlockDims[1], maxBlockDims[0], maxBlockDims[2] };
                maxGridDims = engine.GetEffectiveMaxGridDims(kernelNumDims);
                maxGridDims = new int[] { maxGridDims[1], maxGridDims[0], maxGridDims[2] };
                
            }
            else {
                // Without an engine the block and grid sizes have no limit, and only the thread
                // budget constrains the shape.
                maxBlockDims = new int[] { Int32.MaxValue, Int32.MaxValue, Int32.MaxValue };
                maxGridDims = new int[] { Int32.MaxValue, Int32.MaxValue, Int32.MaxValue };
            }
            
            // When the request reaches the engine's maxThreadsPerBlock field, only half is used; a
            // request of 1024 against a field of 1024 becomes 512.
            if (engine != null && maxThreadsPerBlock >= engine.maxThreadsPerBlock)
                maxThreadsPerBlock /= 2;
            
            // dim1/dim2 and blkdim1/blkdim2 are swapped together, so index 0 inside the solver
            // refers to the caller's second dimension.
            return InternalCalculateBlockShape(maxThreadsPerBlock, useSharedMemory, dim2, dim1, dim3, kernelNumDims, maxBlockDims, maxGridDims, out blkdim2, out blkdim1, out blkdim3);            
        }
		
		/// <summary>
		/// Chooses block extents whose product is at most maxThreadsPerBlock and that respect
		/// maxBlockDim. Power-of-two inputs use repeated doubling; other inputs reserve enough
		/// threads in dimensions 1 and 2 for the grid limits, then pick prime factors with
		/// SolveIntegerProblem. Returns false with a 1x1x1 block only when a grid limit cannot be
		/// met.
		/// </summary>
		private static bool InternalCalculateBlockShape(int maxThreadsPerBlock, bool useSharedMemory, int dim1, int dim2, int dim3, int kernelNumDims, int[] maxBlockDim, int[] maxGridDim, out int blkdim1, out int blkdim2, out int blkdim3)
        {
            bool fitsExactly = true;

            // A one-thread budget leaves only the 1x1x1 shape.
            if (maxThreadsPerBlock == 1)
            {
                blkdim1 = blkdim2 = blkdim3 = 1;
                return true;
            }

            // Fast path -- the 3 dims fit within the maximum available resources
            if (dim1 * dim2 * dim3 <= maxThreadsPerBlock && dim1 <= maxBlockDim[0] && dim2 <= maxBlockDim[1] && dim3 <= maxBlockDim[2])
            {
                blkdim1 = dim1;
                blkdim2 = dim2;
                blkdim3 = dim3;

                return true;
            }

            // Collects the prime factors picked to go inside the block, one entry per occurrence.
            List<int> grid_counts = new List<int>();
            int[] result = new int[] { 1, 1, 1 };
                        
            // x & (x - 1) == 0 tests for a power of two, and here it must hold for the budget and
            // all three dimensions.
            if (((maxThreadsPerBlock & (maxThreadsPerBlock - 1)) == 0)
                && ((dim1 & (dim1 - 1)) == 0)
                && ((dim2 & (dim2 - 1)) == 0)
                && ((dim3 & (dim3 - 1)) == 0))
            {                
                int[] thNdim = new int[] { dim1, dim2, dim3 };
                
                int prod_threads = 1;
                int cur_result = 0;
                // Each doubling of the budget doubles one dimension, tried in rotation starting
                // after the last one grown. A dimension can grow only while it is below both its
                // extent and its limit. For a budget of 256 and dims (64, 64, 1), dimensions 1 and
                // 0 alternate and the result is (16, 16, 1).
                while (prod_threads < maxThreadsPerBlock)
                {
                    prod_threads *= 2;
                    for (int i = 0; i < 3; ++i)
                    {
                        ++cur_result;
                        cur_result %= 3;
                        // If no dimension can grow, the budget still doubles and this step adds
                        // nothing.
                        if (result[cur_result] < thNdim[cur_result] && result[cur_result] < maxBlockDim[cur_result])
                        {
                            result[cur_result] *= 2;
                            break;
                        }
                    }
                }
            }
            else
            { 
                
                // uneven strategy
                int[] blocks = new int[] { 1, (maxGridDim[1]+dim2) / maxGridDim[1], (maxGridDim[2] + dim3) / maxGridDim[2] };
                int maxBlocksInner = maxThreadsPerBlock;
                
                // blocks[k] = dim / maxGridDim + 1 is the smallest thread count along k that keeps
                // the grid within its limit; dim2 = 100000 with a grid limit of 65535 gives 2.
                if (blocks[1] > 1)
                {
                    var factors = Factors(dim2);

                    // Multiply ascending prime factors of dim2 into the block until the required
                    // count is reached or the next factor would pass the block limit.
                    for (int i = 0; i < factors.Count && result[1] < blocks[1] && result[1] * factors[i] <= maxBlockDim[1]; ++i)
                        result[1] *= factors[i];

                    // Only the unreserved part of dim2 and the leftover thread budget go on to the
                    // factor search below.
                    dim2 /= result[1];
                    maxBlocksInner /= result[1];

                    // The grid requirement cannot be met with the factors of dim2 under the block
                    // limit, so the shape is reported as failed.
                    if (result[1] < blocks[1])
                    {
                        blkdim1 = blkdim2 = blkdim3 = 1;
                        return false;
                    }
                }

                if (blocks[2] > 1)
                {
                    var factors = Factors(dim3);

                    for (int i = 0; i < factors.Count && result[2] < blocks[2] && result[2] * factors[i] <= maxBlockDim[2]; ++i)
                        result[2] *= factors[i];

                    dim3 /= result[2];
                    maxBlocksInner /= result[2];

                    if (result[2] < blocks[2])
                    {
                        blkdim1 = blkdim2 = blkdim3 = 1;
                        return false;
                    }
                }

                // Prime factors of the remaining extents, one list per dimension; the later
                // distribution removes entries from these lists as it uses them.
                var thNfactors = new List<int>[] { Factors(dim1), Factors(dim2), Factors(dim3) };

                int[] distinct_factors = thNfactors[0].Concat(thNfactors[1].Concat(thNfactors[2])).ToArray();
                int[] facs = new int[distinct_factors.Length];
                Array.Copy(distinct_factors, facs, distinct_factors.Length);
                // Sort in descending order so equal factors sit next to each other and can be
                // grouped.
                Array.Sort(facs, (int a, int b) => { return b - a; });

                // groupedfacs turns the sorted list into (factor, count) pairs; [3, 3, 2, 2, 2]
                // becomes (3, 2) and (2, 3).
                GroupedFactor[] groupedfacs = new GroupedFactor[facs.Length];
                int numDistinctFactors = 0;
                foreach (int fac in facs)
                {
                    if (numDistinctFactors > 0 && groupedfacs[numDistinctFactors - 1].factor == fac)
                        ++groupedfacs[numDistinctFactors - 1].count;
                    else
                        groupedfacs[numDistinctFactors++] = new GroupedFactor() { factor = fac, count = 1 };
                }


                // Distribute the possible factors among the array dimensions
                // greedy way doesnt work always, for example the case (5, 2, 4) on CC1.3, assume the dst[sz / n] <= maxGridDim[0] constraint
                // therefore, do it the "stupid" way - compute all the possible distributions until some limit is exceeded
                //  weight for the ith element = log(power[ith])
                //  w*x <= log(Limit)
                double[] weights = new double[numDistinctFactors];
                int[] power_factors = new int[numDistinctFactors];
                int[] power_occurence_max = new int[numDistinctFactors];

                // Logarithms turn the product limit into a sum limit: a product of kept factors at
                // most maxBlocksInner is the same as a sum of their logs at most
                // log(maxBlocksInner).
                int group_idx = 0;
                foreach (GroupedFactor grp in groupedfacs.Take(numDistinctFactors))
                {
                    power_factors[group_idx] = grp.factor;
                    weights[group_idx] = (System.Math.Log(grp.factor));
                    power_occurence_max[group_idx] = grp.count;
                    group_idx++;
                }

                // With factors [3, 3, 2, 2, 2] and a budget of 16, the largest product that fits
                // is 3 * 2 * 2 = 12, so the solver returns removed counts [1, 1].
                int[] result_coeffs = SolveIntegerProblem(weights, power_occurence_max, System.Math.Log(maxBlocksInner));

                // No factor fits the remaining budget; the shape falls back to 1x1x1, and the
                // per-dimension reservations made above are dropped.
                if (result_coeffs == null)
                {
                    blkdim1 = 1;
                    blkdim2 = 1;
                    blkdim3 = 1;
                    return true;
                }

                group_idx = 0;
                // Adds each kept factor as many times as it is kept (available minus removed); [1,
                // 1] from the example above gives [3, 2, 2].
                for (; group_idx < result_coeffs.Length; group_idx++)
                    for (int i = 0; i < power_occurence_max[group_idx] - result_coeffs[group_idx]; ++i)
                        grid_counts.Add(power_factors[group_idx]);
                                               

                int byDim = 0;
                int invalidDim = -1;

                // Places the kept factors round robin, starting at dimension 1 and moving on from
                // the last dimension tried. A factor goes to the first dimension that still has it
                // unused and stays within its block limit. With lists 12 -> [2, 2, 3], 6 -> [2,
                // 3], 1 -> [] and kept [3, 2, 2], the result is (2, 6, 1).
                foreach (int bestSol in grid_counts)
                {
                    for (int i = 0; i < 3; ++i)
                    {
                        ++byDim;
                        byDim %= 3;

                        // A dimension that has the factor but would exceed its block limit is
                        // remembered as invalidDim, even if another dimension takes the factor
                        // afterwards.
                        if (thNfactors[byDim].Contains(bestSol) 
                            && result[byDim] * bestSol <= maxBlockDim[byDim])
                        {
                            thNfactors[byDim].Remove(bestSol);
                            result[byDim] *= bestSol;
                            break;
                        }
                        else if (thNfactors[byDim].Contains(bestSol))
                            invalidDim = byDim;
                    }
                }                

                // Retry on what is left: the remaining extents, with the blocked dimension set to
                // 1, go through the solver again using the thread budget left over. The extra
                // extents are then multiplied into every dimension except the blocked one.
                if (invalidDim >= 0)
                {
                    //Either a ridiculous dimensions were provided, or we ran out of threads
                    //Try a fallback strategy by reducing the threads and dims
                    int[] nd = new int[] { dim1 / result[0], dim2 / result[1], dim3 / result[2] };
                    nd[invalidDim] = 1;
                    int[] cres = new int[3];
                    InternalCalculateBlockShape(maxThreadsPerBlock / CoreUtils.Prod(result), useSharedMemory, nd[0], nd[1], nd[2], kernelNumDims, maxBlockDim, maxGridDim, out cres[0], out cres[1], out cres[2]);

                    if (invalidDim != 0)
                        result[0] *= cres[0];
                    if (invalidDim != 1)
                        result[1] *= cres[1];
                    if (invalidDim != 2)
                        result[2] *= cres[2];
                }
            }

            blkdim1 = result[0];
            blkdim2 = result[1];
            blkdim3 = result[2];

            // fitsExactly is not changed anywhere above, so reaching this line returns true.
            return fitsExactly;
        }


        /// <summary>
        /// Convenience overload that only reports whether a shape could be found; note that
        /// kernelNumDims comes before the dimensions here, unlike the overload it calls.
        /// </summary>
        public static bool CalculateBlockShape(CuEngine engine, int maxThreadsPerBlock, bool useSharedMemory, int kernelNumDims, int dim1, int dim2, int dim3)
        {
            int blkdim1, blkdim2, blkdim3;
            return CalculateBlockShape(engine, maxThreadsPerBlock, useSharedMemory, dim1, dim2, dim3, kernelNumDims, out blkdim1, out blkdim2, out blkdim3);
        }

        #endregion


        #region Kernel launching

        /// <summary>
        /// Rounds offset up to the next multiple of arg_bytes: align(5, 4) = 8 - 8 % 4 = 8, and
        /// align(8, 4) = 11 - 11 % 4 = 8.
        /// </summary>
        static int align(int offset, int arg_bytes) {
            return (offset + arg_bytes - 1) - (((offset + arg_bytes - 1)) % (arg_bytes));
        }
        
        /// <summary>
        /// Writes each parameter value into the unmanaged buffer at its aligned offset, packing
        /// them one after another, and returns the number of bytes used. buffer must hold nBytes
        /// bytes, and num_parameters must not exceed parameters.Length.
        /// </summary>
        unsafe internal int InternalSetParameters(IntPtr buffer, int nBytes, CuParamValue[] parameters, int num_parameters)
        {
            int offset = 0;
            for (int arg = 0; arg < num_parameters; ++arg)
            {                
                offset = align(offset, parameters[arg].align);

                int arg_bytes = 8;
                // The bounds check reserves a fixed 8 bytes, whatever the actual type size is.
                if ((offset + arg_bytes) > nBytes)
                    throw new System.IndexOutOfRangeException(IndexOutOfRangeMessage);

                void* _buffer = (void*)((UIntPtr)buffer.ToPointer() + offset);

                // Apart from Int, each case unboxes with a plain cast, so the boxed value must be
                // exactly the mapped type or an InvalidCastException is thrown.
                object val = parameters[arg].value;
                var valT = parameters[arg].mappedParamType;

                switch (valT)
                {
                    case MappedParamTypes.IntPtr:
                        *(CUdeviceptr*)_buffer = (CUdeviceptr)val;
                        arg_bytes = sizeof(CUdeviceptr);
                        break;
                    case MappedParamTypes.Single:
                        *(float*)_buffer = (float)val;
                        arg_bytes = 4;
                        break;
                    case MappedParamTypes.Double:
                        *(double*)_buffer = (double)val;
                        arg_bytes = 8;
                        break;
                    case MappedParamTypes.Half:
						*(Quasar.Computations.Math.HalfFloat*)_buffer = (Quasar.Computations.Math.HalfFloat)val;
						arg_bytes = sizeof(Quasar.Computations.Math.HalfFloat);
						break;
                    case MappedParamTypes.Char:
                        *(sbyte*)_buffer = (sbyte)val;
                        arg_bytes = 1;
                        break;
                    case MappedParamTypes.Short:
                        *(short*)_buffer = (short)val;
                        arg_bytes = 2;
                        break;
                    case MappedParamTypes.Int:
                        *(int*)_buffer = Convert.ToInt32(val);
                        arg_bytes = 4;
                        break;
                    case MappedParamTypes.Long:
                        *(long*)_buffer = (long)val;
                        arg_bytes = 8;
                        break;
                    case MappedParamTypes.SingleComplex:
                        *(FltComplex*)_buffer = (FltComplex)val;
                        arg_bytes = sizeof(FltComplex);
                        break;
                    case MappedParamTypes.DoubleComplex:
                        *(Complex*)_buffer = (Complex)val;
                        arg_bytes = sizeof(Complex);
                        break;
					case MappedParamTypes.HalfComplex:
						*(HalfFltComplex*)_buffer = (HalfFltComplex)val;
						arg_bytes = sizeof(HalfFltComplex);
						break;
                    case MappedParamTypes.Struct:
                        // Structs are marshalled in their unmanaged layout, and Marshal.SizeOf
                        // gives the bytes they take.
                        Marshal.StructureToPtr(val, (IntPtr)_buffer, false);
                        arg_bytes = Marshal.SizeOf(val);
                        break;
                    default:
                        throw new System.NotImplementedException();
                }

                offset += arg_bytes;                
            }

            return offset;
        }

        /// <summary>
        /// Fills pointers with one entry for the buffer start plus one per kernel argument, each
        /// pointing at the first buffer slot of that argument. It walks the parameters with the
        /// same alignment and size rules as InternalSetParameters, so both agree on offsets.
        /// pointers needs room for inArgs.Length + 1 entries.
        /// </summary>
        unsafe internal void InternalCalculateArgPointers(void** pointers, IntPtr buffer, CuParamValue[] parameters, ArgumentDecl[] inArgs)
        {
            // Parameter 0 sits at the start of the buffer and has its own pointer entry, so the
            // walk over the arguments starts after one device pointer, at parameter 1.
            int offset = sizeof(CUdeviceptr);
            int p_offset = 1;
            *(UIntPtr*)pointers = (UIntPtr)buffer.ToPointer();

            for (int arg = 0; arg < inArgs.Length; ++arg)            
            {
                // ndim is the number of consecutive parameters one argument uses; scalars take 1,
                // vec takes 2, mat takes 3, cube takes 4, and ncube takes 1 plus its maximum
                // dimension count.
                int ndim = 1;
                switch(inArgs[arg].typeId)
                {
                    case KTypeId.vec:
                    case KTypeId.cvec:
                        ndim = 2;
                        break;

                    case KTypeId.mat:
                    case KTypeId.cmat:
                        ndim = 3;
                        break;

                    case KTypeId.cube:
                    case KTypeId.ccube:
                        ndim = 4;
                        break;

                    case KTypeId.ncube:
                    case KTypeId.cncube:
                        ndim = 1 + inArgs[arg].type.max_dims;
                        break;

                    // A const fixed-length vector passes typeLength element values, so a const
                    // vecX of length 3 uses 3 parameters.
                    case KTypeId.vecX:
                    case KTypeId.ivecX:
                    case KTypeId.cvecX:
                        // by value (const) one value per element, else the device pointer alone
                        ndim = (inArgs[arg].type.access_modifier & AccessModifiers.@const) > 0 ? inArgs[arg].type.typeLength.Value : 1;
                        break;

                    case KTypeId.lambda_expression:
                        ndim = 2;       // Pass fptr as well as the fixed argument
                        break;
                    
                }

                // ParallelDo pads a pointer and an odd number of sizes to a multiple of 8 bytes on 64-bit
                if (CUDA64 && ndim > 1 && (ndim & 1) == 0 && inArgs[arg].typeId != KTypeId.lambda_expression && parameters[p_offset].mappedParamType == MappedParamTypes.IntPtr)
                    ndim++;
                // The argument's parameters run from p_offset up to, but not including,
                // p_offset_end.
                int p_offset_end = p_offset + ndim;
                
                offset = align(offset, parameters[p_offset].align);
                *(UIntPtr*)((UIntPtr)pointers + (arg + 1) * sizeof(void*)) = (UIntPtr)buffer.ToPointer() + offset;

                int arg_bytes;
                // The loop only moves offset and p_offset past the argument's parameters, each
                // aligned and sized by its mapped type; nothing is written to the buffer here.
                for (; p_offset < p_offset_end; offset += arg_bytes, ++p_offset) {

                    offset = align(offset, parameters[p_offset].align);

                    arg_bytes = 8;
                    switch (parameters[p_offset].mappedParamType)
                    {
                        case MappedParamTypes.IntPtr:
                            arg_bytes = sizeof(CUdeviceptr);
                            break;
                        case MappedParamTypes.Single:
                            arg_bytes = 4;
                            break;
                        case MappedParamTypes.Double:
                            arg_bytes = 8;
                            break;
                        case MappedParamTypes.Half:
                            // Half, Char, Short, Long and HalfComplex throw here, even though
                            // InternalSetParameters can write them.
                            throw new NotImplementedException();
                        case MappedParamTypes.Char:
                            throw new NotImplementedException();
                        case MappedParamTypes.Short:
                            throw new NotImplementedException();
                        case MappedParamTypes.Int:
                            arg_bytes = sizeof(int);
                            break;
                        case MappedParamTypes.Long:
                            throw new NotImplementedException();
                        case MappedParamTypes.SingleComplex:
                            arg_bytes = sizeof(FltComplex);
                            break;
                        case MappedParamTypes.DoubleComplex:
                            arg_bytes = sizeof(Complex);
                            break;
                        case MappedParamTypes.HalfComplex:
                            throw new NotImplementedException();
                        case MappedParamTypes.Struct:
                            arg_bytes = Marshal.SizeOf(parameters[p_offset].value);
                            break;
                        default:
                            throw new System.NotImplementedException();
                    }
                }
            }
        }
        #endregion
		

        #region Modules
		
		/// <summary>
        /// Load a CUDA PTX module from a file and register it with the given name
        /// </summary>
        /// <param name="moduleFileName">Filename of the module</param>
        /// <param name="shortModuleName">Internal identifier of the module</param>
        public void LoadModule(string moduleFileName, string shortModuleName)
        {
            // IsModuleLoaded also unloads the module when the file on disk is newer, so a changed
            // PTX file is loaded again.
            if (IsModuleLoaded(moduleFileName, File.GetLastWriteTimeUtc(moduleFileName)))
                return;
            
            CUmodule mod;
            string loadedFilename = moduleFileName;

            try
            {
                // With JIT enabled, a .cubin beside the PTX file is ignored and the PTX is always
                // linked.
                bool doJit = ConfigurationSystem.Runtime["RUNTIME_CUDA_ENABLEJIT"].ToBool();
                string binmoduleFilename = Path.ChangeExtension(moduleFileName, ".cubin");
                mod = new CUmodule();
                
                // A prebuilt .cubin is loaded as is; loadedFilename is updated so the error
                // message names the file actually used.
                if (!doJit && File.Exists(binmoduleFilename))
                {
                    loadedFilename = binmoduleFilename;
                    byte[] image = File.ReadAllBytes(binmoduleFilename);
                    cuda.LastError = CUDADriver.cuModuleLoadData(ref mod, image);
                }
                else
                {
                    int version = cuda.Version.Major * 100 + cuda.Version.Minor;

                    // The device runtime library is linked in only when the compiler configuration
                    // exists and turns on dynamic parallelism or cooperative groups.
                    bool useDynamicParallelism = ConfigurationSystem.Compiler != null
                        && (ConfigurationSystem.Compiler["CUDA_BACKEND_DYNAMICPARALLELISM"] || ConfigurationSystem.Compiler["CUDA_BACKEND_COOPERATIVEGROUPS"]);

                    IntPtr linkerBinaryPtr;
                    IntPtr linkerBinarySize;
                    // The linker is disposed at the end of the block, after the linked image has
                    // been loaded into mod.
                    using (CuLinker jit = new CuLinker(cuda))
                    {
                        jit.AddOption(CUjitOption.OPTIMIZATION_LEVEL, runtimeSettings.CUDAJitOptimizationLevel);
                        
                        jit.AddFile(moduleFileName, CUjitInputType.PTX);
                        if (useDynamicParallelism) {
                            string libFilename = (DeviceRuntimeLibFileName.Value);
                            jit.AddFile(libFilename, CUjitInputType.LIBRARY);
                        }
                        jit.Link(out linkerBinaryPtr, out linkerBinarySize);
                        cuda.LastError = CUDADriver.cuModuleLoadData(ref mod, linkerBinaryPtr);
                    }
                }
            } catch (CUDAException ex)
            {
                // Driver errors are wrapped with the name of the file that was being loaded.
                throw new ApplicationException(string.Format(
                    "cudaModuleLoad ('{0}') failed: {1}!",
                    loadedFilename,
                    ex.Message));
            }

            // A zero module handle means loading failed even though no exception was thrown.
            if (mod.Pointer == IntPtr.Zero)
                throw new InvalidOperationException(string.Format("CUDA module '{0}' could not be loaded!", shortModuleName));


            ModuleInfo m = new ModuleInfo(shortModuleName, moduleFileName, mod);
            // Looks up the module's "_error" global; GetModuleErrorPointer returns this pointer
            // later.
            m.errorPtr = cuda.GetModuleGlobal(mod, "_error");

            // Both maps must be updated together: name to handle for GetModule, and handle to info
            // for GetModuleInfo and function lookups.
            moduleLookup[shortModuleName] = mod;
            modules[mod] = m;


            if (dynamicMemoryMgr != null)
                dynamicMemoryMgr.InitializeModule(mod, shortModuleName);

            // Clears the grid-sync counter arrays the module defines (1024, 32 and 1 uint),
            // skipping any global that comes back as a zero pointer.
            try
            {
                CUdeviceptr counter = cuda.GetModuleGlobal(mod, "syncgrid_mutex_array_l3");
                if ((ulong)counter != (ulong)new CUdeviceptr())
                    this.ZeroMemory(counter, 1024 * Marshal.SizeOf(typeof(uint)), null, null);
                
                counter = cuda.GetModuleGlobal(mod, "syncgrid_mutex_array_l2");
                if ((ulong)counter != (ulong)new CUdeviceptr())
                    this.ZeroMemory(counter, 32 * Marshal.SizeOf(typeof(uint)), null, null);
                
                counter = cuda.GetModuleGlobal(mod, "syncgrid_mutex_array_l1");
                if ((ulong)counter != (ulong)new CUdeviceptr())
                    this.ZeroMemory(counter, Marshal.SizeOf(typeof(uint)), null, null);
                
            } catch (CUDAException)
            {
                // A failure here is only logged; the module stays registered.
                CoreLibrary.StdOut.WriteLine("Syncgrid barrier initialization failed for {0}!", moduleFileName.ToString());
            }
        }


        /// <summary>
        /// Loads a CUDA engine-specific CUbin module from a managed assembly
        /// </summary>
        /// <param name="assembly">The assembly input to load from</param>
        /// <param name="moduleName">Idententifier of the binary module to load</param>
        /// <param name="flags">Module registration flags</param>
        /// <returns>Returns true if loading was successful; otherwise false</returns>
        public bool LoadModuleFromAssembly(Assembly assembly, string moduleName, RegisterModuleFlags flags)
        {
            bool read = false;
            // A module already registered under this name counts as loaded, and the assembly is
            // not read.
            if (moduleLookup.ContainsKey(moduleName))
                return true;

            // Resource names encode pointer size and scalar type; a 64-bit double-precision build
            // looks for "<moduleName>.64D.ptz".
            string binaryExt = CUDA32 ? ".32" : ".64";

            if (settings.TypeEnvironment.ScalarType == ScalarTypes.Double)
                binaryExt += "D";

            using (Stream dataStream = assembly.GetManifestResourceStream(moduleName + binaryExt + ".ptz"))
            {
                if (dataStream != null)
                {
                    using (MemoryStream ms = DecompressData(dataStream, true))
                    {
                        // The resource is decompressed and loaded as a PTX module under
                        // moduleName.
                        LoadModuleFromData(ms.GetBuffer(), moduleName, flags, RegisterModuleOptions.RM_PTX_MODULE);
                        read = true;
                    }
                }
            }            

            // The CPU engine gets a chance to load its own module from the same assembly; the
            // result is true if either engine loaded something.
            read |= cpuEngine.LoadModuleFromAssembly(assembly, moduleName);

            return read;
        }
        
        /// <summary>
        /// Loads a module from a buffer in memory and register it with the given name
        /// </summary>
        /// <param name="bytes">The input module</param>
        /// <param name="moduleName">Name of the resulting module</param>
        /// <param name="flags">Binary loading flags</param>
        /// <param name="options">Loading options for PTX modules</param>
        public void LoadModuleFromData(byte[] bytes, string moduleName, RegisterModuleFlags flags, RegisterModuleOptions options)
        {
            switch(options)
            {
                case RegisterModuleOptions.RM_PTX_MODULE:
                    // A module with the same name is unloaded first, so reloading replaces it and
                    // does not leave a stale entry.
                    if (moduleLookup.ContainsKey(moduleName))
                        UnloadModule(moduleName);

                    CUmodule mod;
                    try {
                        mod = cuda.LoadModule(bytes);
                    } catch (CUDAException ex)
                    {
                        throw new ApplicationException(string.Format(
                            "cudaModuleLoad ('{0}') failed: {1}!",
                            moduleName,
                            ex.Message));
                    }

                    if (mod.Pointer == IntPtr.Zero)
                        throw new InvalidOperationException(string.Format("CUDA module '{0}' could not be loaded!", moduleName));


                    // Data-loaded modules have no file, so the name is stored as the file name as
                    // well.
                    ModuleInfo module = new ModuleInfo(moduleName, moduleName, mod);
                    module.errorPtr = cuda.GetModuleGlobal(mod, "_error");

                    moduleLookup[moduleName] = mod;
                    modules[mod] = module;

                    if (dynamicMemoryMgr != null)
                        dynamicMemoryMgr.InitializeModule(mod, moduleName);

                    break;

                // CPU modules go straight to the CPU engine; other option values do nothing.
                case RegisterModuleOptions.RM_CPU_MODULE:
                    cpuEngine.LoadModuleFromData(bytes, moduleName, flags, options);
                    break;
            }
        }
		
		/// <summary>
		/// Lists all the resgistered modules
		/// </summary>
		public IEnumerable<String> Modules
		{
			get
			{
				// Lists names from the handle-to-info map, which is evaluated lazily on each
				// enumeration.
				return from m in modules select m.Value.moduleName;
			}
		}
		
		
		
		/// <summary>
        /// Get the CUDA module function corresponding to the given function name and module name
        /// </summary>
        /// <param name="moduleName">Name of the module containing kernel</param>
        /// <param name="functionName">Entry-point function</param>
        /// <returns>FunctionInfo for the module</returns>
        public FunctionInfo GetModuleFunction(string moduleName, string functionName)
        {
            CUfunction func;
            ModuleFunctionEntry funcentry = new ModuleFunctionEntry(moduleName, functionName);
            FunctionInfo funcinfo;

            // Cached results are keyed by the (module, function) pair, so repeat lookups make no
            // driver call.
            if (moduleFunctionLookup.TryGetValue(funcentry, out funcinfo))
                return funcinfo;

            // GetModule throws InvalidOperationException when the module name is not registered.
            CUmodule module = GetModule(moduleName);
            try
            {
                func = cuda.GetModuleFunction(module, functionName);
            } catch (CUDAException ex)
            {
                throw new ApplicationException(string.Format(
                    "cudaGetModuleFunction ('{0}', '{1}') failed: {2}!", 
                    moduleName, 
                    functionName,
                    ex.Message));
            }

            if (func.Pointer == IntPtr.Zero)
                throw new InvalidOperationException(string.Format(
                    "Unexpected error - function '{0}' not found in CUDA module!",
                    functionName));

            // Registers the function in both caches: by pointer for GetModuleFunctionFromPointer
            // and by name pair for later lookups.
            funcinfo = new FunctionInfo(modules[module], functionName, func);
            functionLookup[func] = funcinfo;
            moduleFunctionLookup[funcentry] = funcinfo;

            return funcinfo;
        }

        /// <summary>
        /// Try to get the CUDA module function corresponding to the given function name and module name
        /// </summary>
        /// <param name="moduleName">Name of the module containing kernel</param>
        /// <param name="functionName">Entry-point function</param>
        /// <param name="funcInfo">Out parameter, function information</param>
        /// <returns>Returns true if function was found; otherwise false</returns>
        public bool TryGetModuleFunction(string moduleName, string functionName, out FunctionInfo funcInfo)
        {
            CUmodule module;
            // An unknown module name returns false with funcInfo set to null, instead of throwing
            // as GetModuleFunction does.
            if (moduleLookup.TryGetValue(moduleName, out module))
            {
                ModuleFunctionEntry entry = new ModuleFunctionEntry(moduleName, functionName);
                if (moduleFunctionLookup.TryGetValue(entry, out funcInfo))
                    return true;

                CUfunction func;
                try
                {
                    cuda.UseRuntimeExceptions = false;
                    func = cuda.GetModuleFunction(module, functionName);
                }
                finally
                {
                    cuda.UseRuntimeExceptions = false;
                }

                // A zero function pointer means the module has no such function, and this is
                // reported as false.
                if (func.Pointer == IntPtr.Zero)
                    return false;

                funcInfo = new FunctionInfo(modules[module], functionName, func);
                functionLookup[func] = funcInfo;
                moduleFunctionLookup[entry] = funcInfo;
                return true;
            }

            funcInfo = null;
            return false;
        }

        
        /// <summary>
        /// Get the function corresponding to the function pointer
        /// </summary>
        /// <param name="ptr">Function pointer</param>
        /// <returns>Function info or null if not found</returns>
        public FunctionInfo GetModuleFunctionFromPointer(CUfunction ptr)
        {
            FunctionInfo info = null;
            // Reverse lookup that finds functions resolved by GetModuleFunction or
            // TryGetModuleFunction; unknown pointers give null.
            functionLookup.TryGetValue(ptr, out info);
            return info; 
        }


        
        /// <summary>
        /// Gets the texture reference corresponding to the given texture name and module name
        /// </summary>
        /// <param name="moduleName">Hosting module</param>
        /// <param name="textureName">Texture variable name</param>
        /// <returns>Texture reference</returns>
        public CUtexref GetModuleTexRef(string moduleName, string textureName)
        {
            // Throws through GetModule when the module is not loaded.
            return cuda.GetModuleTexture(GetModule(moduleName), textureName);
        }

        /// <summary>
        /// Gets the surface reference corresponding to the given surface reference name
        /// </summary>
        /// <param name="moduleName">Hosting module</param>
        /// <param name="surfaceName">Surface variable name</param>
        /// <returns></returns>
        public CUsurfref GetModuleSurfaceRef(string moduleName, string surfaceName)
        {
            return cuda.GetModuleSurface(GetModule(moduleName), surfaceName);
        }

        /// <summary>
        /// Get module instance from its name
        /// </summary>
        /// <param name="moduleName">Name of the module in CUDA engine</param>
        /// <returns>Module instance</returns>
        public CUmodule GetModule(string moduleName)
        {
            CUmodule module;
            // Throws InvalidOperationException for names that were never loaded or have been
            // unloaded.
            if (!moduleLookup.TryGetValue(moduleName, out module))
                throw new InvalidOperationException(string.Format("CUDA module '{0}' is currently not loaded!", moduleName));

            return module;
        }

        /// <summary>
        /// Get module information from name
        /// </summary>
        /// <param name="moduleName">Name of the module in CUDA engine</param>
        /// <returns>Information about the module - entry point, device pointers etc.</returns>
        public ModuleInfo GetModuleInfo(string moduleName)
        {
            // The handle found by name indexes the info map; LoadModule and LoadModuleFromData add
            // to both maps together.
            return modules[GetModule(moduleName)];
        }


        /// <summary>
        /// Get device pointer to the error variable
        /// </summary>
        /// <param name="moduleName">Specific module</param>
        /// <param name="errorPtr">Device pointer</param>
        public void GetModuleErrorPointer(string moduleName, out CUdeviceptr errorPtr)
        {
            ModuleInfo module = GetModuleInfo(moduleName);
            errorPtr = module.errorPtr;
        }


        #endregion

        #region Copying

        /// <summary>
        /// Check if the module is loadad and the timestamp matches
        /// </summary>
        /// <param name="moduleFileName">The module filename</param>
        /// <param name="lastWriteTime">The last modified timestamp, optional</param>
        /// <returns>True if loaded; otherwise false</returns>
        public bool IsModuleLoaded(string moduleFileName, DateTime? lastWriteTime = null)
        {
            // Linear search by file name over every registered module; modules loaded from data
            // carry their module name as the file name.
            var existingModule = modules.Values.FirstOrDefault(mod => mod.moduleFilename == moduleFileName);

            if (existingModule == null)
                return false;

            // A module older than the given timestamp is unloaded and reported as not loaded, so
            // the caller reloads it; a null timestamp skips this check.
            if (lastWriteTime != null && existingModule.lastWriteTime < lastWriteTime)
            {
                UnloadModule(existingModule.moduleName);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Asynchronously initializes data in the device memory to zero
        /// </summary>
        /// <param name="dst">The pointer to the target object</param>
        /// <param name="size">Number of bytes to init</param>
        /// <param name="stream">Command stream</param>
        public void ZeroMemory(CUdeviceptr dst, SizeT size, CuStream stream, IPinnableObject owner)
        {
            // Start the data transfer operation itself
            using (var command = CreateCommand())
            {
                // Only profiled commands record an owner, and only when one is given.
                if (command is CuProfiledCommand && owner != null)
                    ((CuProfiledCommand)command).SetOwner(owner);

                command.ZeroMemory(dst, size, stream);
            }
        }

        /// <summary>
        /// Asynchronously copies data from host to device memory buffer
        /// </summary>
        /// <param name="dst">The device memory pointer</param>
        /// <param name="src">Pointer to data in host memory</param>
        /// <param name="size">Number of bytes to copy</param>
        /// <param name="stream">Command stream</param>
        /// <param name="onCompleted">Event to be raised when the operation is completed</param>
        /// <param name="owner">Object register as owner of the memory</param>
        /// <param name="callOnCompletedInMainThread">Determines if async callbacks are supposed to be raised within the scope of the main thread, or in the CUDA driver callback thread.</param>
        public void CopyHostToDevice(CUdeviceptr dst, IntPtr src, SizeT size, CuStream stream, EventHandler onCompleted, 
            IPinnableObject owner, bool callOnCompletedInMainThread = true)
        {
            // Start the data transfer operation itself
            using (var command = CreateCommand())
            {
                // The owner is passed even when null, unlike in ZeroMemory.
                if (command is CuProfiledCommand)
                    ((CuProfiledCommand)command).SetOwner(owner);

                command.CopyHostToDevice(src, dst, size, stream);
            }

            // With a stream, the callback is queued behind the copy; without one it runs at once
            // on the calling thread.
            if (onCompleted != null)
            {
                // Raise callback
                if (stream != null)
                    stream.AddCallback(onCompleted, callOnCompletedInMainThread);
                else
                    onCompleted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Asynchronously copies data from host to device memory buffer
        /// </summary>
        /// <param name="dst">The device memory pointer</param>
        /// <param name="src">Array with the data in host memory</param>
        /// <param name="stream">Command stream</param>
        /// <param name="owner">The pinnable owner</param>
        public void CopyHostToDevice(CUdeviceptr dst, System.Array src, CuStream stream, IPinnableObject owner)
        {
            // Empty arrays return early and queue no command.
            if (src.Length == 0)
                return;

            // Byte count is elements times the unmanaged size of the element type; a float[100]
            // copies 400 bytes.
            SizeT size2 = (SizeT)(src.Length * Marshal.SizeOf(src.GetType().GetElementType()));

            // The array is pinned so the GC cannot move it while the copy reads from its address.
            GCHandle ghandle = GCHandle.Alloc(src, GCHandleType.Pinned);
            using (var command = CreateCommand())
            {
                if (command is CuProfiledCommand)
                    ((CuProfiledCommand)command).SetOwner(owner);

                command.CopyHostToDevice(ghandle.AddrOfPinnedObject(), dst, size2, stream);
            }

            // With a stream, the pin is released from a callback queued behind the copy, so the
            // array stays fixed until the copy is done; the callback does not run on the main
            // thread.
            if (stream != null)
                stream.AddCallback((object a, EventArgs b) => ghandle.Free(), false);
            else
                ghandle.Free();
        }

        /// <summary>
        /// Asynchronously copies data from host to device memory buffer
        /// </summary>
        /// <param name="dst">The device memory pointer</param>
        /// <param name="span">Span of data in host memory</param>
        /// <param name="stream">Command stream</param>
        /// <param name="onCompleted">Event to be raised when the operation is completed</param>
        /// <param name="owner">The pinnable owner</param>
        /// <param name="callOnCompletedInMainThread">Determines if async callbacks are supposed to be raised within the scope of the main thread, or in the CUDA driver callback thread.</param>
        public void CopyHostToDevice<T>(CUdeviceptr dst, MemorySpan<T> span, CuStream stream, EventHandler onCompleted, IPinnableObject owner, bool callOnCompletedInMainThread = true)
            where T : struct
        {
            // Forwards the span's pointer and byte size to the IntPtr overload.
            CopyHostToDevice(dst, span.Pointer, (SizeT)span.SizeBytes, stream, onCompleted, owner, callOnCompletedInMainThread);
        }

        #endregion

        

    }
}
