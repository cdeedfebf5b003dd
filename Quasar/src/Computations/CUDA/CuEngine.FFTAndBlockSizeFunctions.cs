/*
 * Provides the CUDA engine's launch shaping, CPU-or-GPU placement, kernel error messages, FFT
 * entry points, block and grid size queries, synchronization, object pinning, engine property
 * queries and device allocation. A kernel launch goes through LoadBalancer: it first asks
 * LoadBalancerHelper whether the work should go to the CPU; if not, it looks up the compiled
 * function, picks or checks a block shape and may pad the data extents in place. The n-dimensional
 * FFT methods run a chain of passes over at most three axes each, feeding each pass's output into
 * the next and releasing the intermediate buffers. Allocate sends each request to the memory
 * manager chosen by GetMemoryMgr and then updates the engine's shared usage and timing counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GASS.CUDA.Types;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Profiler;
using Quasar.TypeSystem;

namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
        #region General launch support

        /// <summary>
        /// Picks the per-axis block size limits for a kernel: kernels with fewer than three
        /// dimensions read the first row of effectiveMaxBlockDim, and kernels with three or more
        /// read the second row.
        /// </summary>
        private int[] GetEffectiveMaxBlockDims(int dims)
        {
            return effectiveMaxBlockDim[dims < 3 ? 0 : 1];
        }

        /// <summary>
        /// Uses the same row choice as GetEffectiveMaxBlockDims, applied to the grid size limits.
        /// </summary>
        private int[] GetEffectiveMaxGridDims(int dims)
        {
            return effectiveMaxGridSize[dims < 3 ? 0 : 1];
        }

        /// <summary>
        /// Chooses the launch target and shape for a kernel. The data extents dim1..dim3 are passed
        /// by ref and may be padded in place; explicitDims then receives the unpadded extents, and
        /// stays null when no padding was applied. If blkdim1 is 0 on entry, the block shape is
        /// computed; otherwise the given block is used and checked. Throws
        /// InvalidOperationException when the final block does not fit the data or the thread
        /// limit.
        /// </summary>
        void LoadBalancer(QValue[] args, ref int dim1, ref int dim2, ref int dim3,
            ref int blkdim1, ref int blkdim2, ref int blkdim3, int prodDims, FunctionDescriptor kf, ref CuRuntimeAPI.Target target,
            out FunctionInfo functionInfo, out int[] explicitDims, out int maxThreads)
        {
            #region Load balancing: currently we do not support load balancing of synthetic benchmarks

            // Only the default target (either device) is balanced. When the helper moves the work to the CPU, the out
            // values are null/0 and no GPU function is looked up.
            if (target == CuRuntimeAPI.Target.@default && LoadBalancerHelper(args, prodDims, kf, ref target, 1))
            {
                // On the CPU path the function is not looked up, so every GPU-related output is
                // left empty and target has already been set to cpu by the helper.
                functionInfo = null;
                maxThreads = 0;
                explicitDims = null;
                return;
            }

            #endregion

            #region Asking CUDA for block size/grid size recommendations

            // Retrieve the function object
            functionInfo = GetModuleFunction(kf.declaring_module, kf.symbol_name);

            #endregion

            #region Shape workload to the most efficient block shape

            // Null means the kernel runs on the extents exactly as given.
            explicitDims = null;

            // The limit comes from the compiled function, not from the device, so kernels that use
            // many registers get a smaller value; it bounds the block product checked further
            // down.
            maxThreads = functionInfo.maxThreadsPerBlock;

            // Only blkdim1 is tested, so a zero here causes all three block dimensions to be
            // overwritten by CalculateBlockShape.
            if (blkdim1 == 0)
            {
                // The test below expresses the block's thread count as a percentage of the smaller
                // of maxThreads and the total work items. For example, a 64-thread block for
                // 100x100x1 data with maxThreads 1024 gives 64*100/1024 = 6, which is below 50, so
                // the extents get padded.
                CalculateBlockShape(this, maxThreads, (kf.flags & FunctionFlags.UseSharedMemory) > 0,
                    dim1, dim2, dim3, kf.ndims, out blkdim1, out blkdim2, out blkdim3);

                // Check, whether we should pad the dimensions with wasted threads. Currently, a treshold of 50% is implemented
                if ((blkdim1 * blkdim2 * blkdim3 * 100) / System.Math.Min(maxThreads, dim1 * dim2 * dim3) < 50)
                {
                    // Copy the current dimensions
                    explicitDims = new int[] { dim1, dim2, dim3 };

                    // pad dimensionality so that we use a large block
                    if (dim1 == 1 && dim3 == 1)
                    {
                        // n1 is half of the next power of two of maxThreads. If that power is
                        // 1024, n1 is 512, and the next two lines round dim2 = 1000 up to
                        // (1000+511) & ~511 = 1024.
                        int n1 = Computations.Math.Math2.NextPow2(maxThreads) >> 1;// make sure that the number of blocks is below the high treashold

                        // Adding n1-1 and then masking off the low bits rounds up to a multiple of
                        // n1. This only works because n1 is a power of two.
                        dim2 = dim2 + n1 - 1;
                        dim2 = dim2 & ~(n1 - 1); // align
                    }
                    else
                    {
                        // align dimensions of these tensors to "warp-sized" number of threads
                        if (dim1 > 31)
                            dim1 = (dim1 + 31) & ~(31); // align
                        else if (dim1 > 15)
                            dim1 = (dim1 + 15) & ~(15); // align
                        else if (dim1 > 3)
                            dim1 = (dim1 + 3) & ~(3); // align

                        // dim2 and dim3 follow the same ladder as dim1: extents above 31 round up
                        // to a multiple of 32, above 15 to a multiple of 16, and above 3 to a
                        // multiple of 4. So 100 becomes 128, 20 becomes 32 and 5 becomes 8, while
                        // extents of 3 or less stay as they are.
                        if (dim2 > 31)
                            dim2 = (dim2 + 31) & ~(31); // align
                        else if (dim2 > 15)
                            dim2 = (dim2 + 15) & ~(15); // align
                        else if (dim2 > 3)
                            dim2 = (dim2 + 3) & ~(3); // align

                        if (dim3 > 31)
                            dim3 = (dim3 + 31) & ~(31); // align
                        else if (dim3 > 15)
                            dim3 = (dim3 + 15) & ~(15); // align
                        else if (dim3 > 3)
                            dim3 = (dim3 + 3) & ~(3); // align
                    }

                    // Disable explicit dimensions if not required
                    if (explicitDims[0] == dim1 && explicitDims[1] == dim2 && explicitDims[2] == dim3)
                        explicitDims = null;
                }
            }
            else
            {
                // With a caller-supplied block, padding is needed only when some extent is not an
                // exact multiple of its block dimension.
                if (dim1 % blkdim1 > 0 || dim2 % blkdim2 > 0 || dim3 % blkdim3 > 0)
                {
                    explicitDims = new int[] {dim1, dim2, dim3};

                    // When the data runs only along the second axis, only dim2 is rounded; the
                    // other axes are 1 and are left alone.
                    if (dim1 == 1 && dim3 == 1)
                        dim2 = ((dim2 + blkdim2 - 1) / blkdim2) * blkdim2;
                    else
                    {
                        // Each extent is rounded up to the next multiple of its block size: dim1 =
                        // 100 with blkdim1 = 32 gives ((100+31)/32)*32 = 128.
                        dim1 = ((dim1 + blkdim1 - 1) / blkdim1) * blkdim1;
                        dim2 = ((dim2 + blkdim2 - 1) / blkdim2) * blkdim2;
                        dim3 = ((dim3 + blkdim3 - 1) / blkdim3) * blkdim3;
                    }
                }
            }

            // After padding, every axis must hold at least one full block, and the block must not
            // exceed the function's thread limit. A user block that is too large, or data smaller
            // than the block, ends here.
            if (dim1 < blkdim1 || dim2 < blkdim2 || dim3 < blkdim3
                || blkdim1 * blkdim2 * blkdim3 > maxThreads)
            {
                throw new InvalidOperationException(String.Format(
                    "(parallel_do) Invalid block dimensions for kernel ({0}x{1}x{2}), the data dimensions are ({3}x{4}x{5}) and the maximum number of threads is {6}.",
                        blkdim1, blkdim2, blkdim3, dim1, dim2, dim3, maxThreads));
            }

            // The target is fixed to gpu only after the shape has passed validation, so a default
            // target never leaves this method unresolved.
            target = CuRuntimeAPI.Target.gpu;

            #endregion
        }

        /// <summary>
        /// Returns true only when it has switched target to cpu. Kernel input i is matched with
        /// args[i + argOffset]; LoadBalancer passes 1, so args[0] is not counted. The loops stop at
        /// whichever of the two lists ends first.
        /// </summary>
        bool LoadBalancerHelper(QValue[] args, int prodDims, FunctionDescriptor kf, ref CuRuntimeAPI.Target target, int argOffset = 0)
        {
            // Small case: complexity below 8 and fewer than 512 (1<<9) work items. Here data
            // placement decides: the CPU is chosen when at least half the input bytes are already
            // in pinned system memory.
            if (kf.complexity_level < 8 && prodDims < (1 << 9))
            {
                // the kernel is simple and the number of work items is low

                Int64 sumMemGpu = 0;
                // Byte totals of the inputs that already live on each side, as reported by each
                // object's own footprint estimate.
                Int64 sumMemCpu = 0;

                for (int i = 0; i < kf.inArgs.Length && i + argOffset < args.Length; i++)
                {
                    ArgumentDecl inArg = kf.inArgs[i];

                    // outargs are allocated only, if an parallel_var is used
                    QValue farg = args[i + argOffset];

                    // Arguments whose value is not pinnable, such as scalars, add nothing to
                    // either total.
                    IPinnableObject pinnableObject = farg.value as IPinnableObject;
                    if (pinnableObject != null)
                    {
                        CuMemFlags memFlags = pinnableObject.MemFlags;
                        var memFootprint = pinnableObject.EstimateMemoryFootprint();

                        // The two flag tests are independent, so an object that is both pinned in
                        // system memory and resident on the device counts toward both totals.
                        if ((memFlags & CuMemFlags.PinnedInSysMem) > 0)
                        {
                            sumMemCpu += memFootprint;
                        }
                        if ((memFlags & CuMemFlags.InDeviceMemory) > 0)
                            sumMemGpu += memFootprint;


                        // Each CuTypedObject adds a fixed 1000 bytes to the CPU total on top of
                        // its footprint.
                        if (pinnableObject is CuTypedObject)
                            sumMemCpu += 1000L;
                    }
                }

                // The CPU wins when it holds at least half of all counted bytes, using integer
                // halving. CPU 3000 and GPU 5000 gives 3000 >= 4000, which is false, so the kernel
                // stays on the GPU. With no pinnable arguments both totals are 0 and 0 >= 0 sends
                // the kernel to the CPU.
                if (sumMemCpu >= (sumMemGpu + sumMemCpu) / 2L)
                {
                    target = CuRuntimeAPI.Target.cpu;
                    return true;
                }
            }
            else if (runtimeSettings.GPUSchedulingMode == GPUSchedulingMode.MaximizeStability)
            {
                // check whether all in and out arguments would fit into the GPU memory; otherwise, run the kenel on CPU

                bool ok = true;
                for (int i = 0; i < kf.inArgs.Length && i + argOffset < args.Length; i++)
                {
                    // outargs are allocated only, if an parallel_var is used
                    QValue farg = args[i + argOffset];

                    IPinnableObject pinnableObject = farg.value as IPinnableObject;
                    // Only inputs that are not yet in device memory are checked; resident ones
                    // need no new allocation.
                    if (pinnableObject != null && ((pinnableObject.MemFlags & CuMemFlags.InDeviceMemory) == 0))
                    {
                        Int64 memReq = pinnableObject.EstimateMemoryFootprint();
                        // Each footprint is tested on its own against the memory manager, not as a
                        // running total across arguments.
                        if (memoryMgr.CanAllocate(memReq))
                        {
                            // Device resources are acquired while checking. Arguments acquired
                            // before a later one fails keep their device memory, even though the
                            // kernel then moves to the CPU.
                            if ((ulong)pinnableObject.deviceptr == 0UL)
                                pinnableObject.AcquireDeviceResources();
                        }
                        else
                        {
                            ok = false;
                            break;
                        }
                    }
                }

                if (!ok)
                {
                    target = CuRuntimeAPI.Target.cpu;
                    return true;
                }
            }
            // False leaves target unchanged, so LoadBalancer goes on to launch on the GPU.
            return false;
        }


        #endregion

        #region Error management

        /// <summary>
        /// Turns an error code reported by a kernel into a message. Codes without a case produce a
        /// generic text that includes the numeric code.
        /// </summary>
        private static string GetErrorDescription(ErrorArgs error)
        {
            string sError;
            switch (error.code)
            {
                case ErrorCodes.OutOfBounds:
                    sError = "index out of bounds detected";
                    break;
                case ErrorCodes.Overflow:
                    sError = "integer overflow detected";
                    break;
                case ErrorCodes.UserError:
                    sError = "error from user-code";
                    break;
                case ErrorCodes.NanOrInf:
                    sError = "NaN (Not a number) or Inf (Infinite) value detected";
                    break;
                case ErrorCodes.NaN:
                    sError = "NaN (Not a number) value detected";
                    break;
                case ErrorCodes.AssertionFailed:
                    sError = "assertion failed";
                    break;
                case ErrorCodes.DynMemBlockSizeTooLarge:
                    sError = "the requested data dimensions for dynamic allocation were too large";
                    break;
                case ErrorCodes.DynMemOutOfMemory:
                    sError = "not sufficient memory in the dynamic memory pool";
                    break;
                case ErrorCodes.DynMemInvalidState:
                    sError = "the GPU dynamic memory system entered an invalid state";
                    break;
                default:
                    sError = String.Format("unspecified error: {0}. Please use 'cuda-memcheck' to obtain more information on the error.", (int)error.code);
                    break;
            }
            return sError;
        }

        #endregion

        // Temporary, for test purposes
        [Function()]
        public QValue SerialDo(params QValue[] args)
        {
            // Forwards the arguments unchanged to the CPU engine's serial implementation.
            return cpuEngine.SerialDo(args);
        }

        #region FFT

        // general FFT 1/2/3 dims
        public QValue fft1(QValue x, int dir)
        {
            // Scalars are returned as they are. Matrices produce a new complex result with the
            // same dims; the input matrix itself is not written.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                {
                    // Only the forward direction has a real-to-complex path. Any other dir first
                    // converts the real matrix to complex and reuses the complex case below.
                    if (dir != 1)
                    {
                        CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                        goto case QValue.Types.QVT_COMPLEXMATRIX;
                    }
                    CuMatrix A = (CuMatrix)x.value;
                    CuComplexMatrix B = new CuComplexMatrix(ComplexFltType, A.dims);
                    fft.fft1(A, B);
                    return (QValue)(ComplexMatrix)B;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    // The complex output keeps the input's element type, whereas the real path
                    // above always produces ComplexFltType.
                    CuComplexMatrix B = new CuComplexMatrix(A.elemType, A.dims);
                    fft.fft1(A, B, dir);
                    return (QValue)(ComplexMatrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        public QValue fft2(QValue x, int dir)
        {
            // Same dispatch as fft1, using the two-dimensional transform.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                {
                    if (dir != 1)
                    {
                        CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                        goto case QValue.Types.QVT_COMPLEXMATRIX;
                    }
                    CuMatrix A = (CuMatrix)x.value;
                    CuComplexMatrix B = new CuComplexMatrix(ComplexFltType, A.dims);
                    fft.fft2(A, B);
                    return (QValue)(ComplexMatrix)B;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    CuComplexMatrix B = new CuComplexMatrix(A.elemType, A.dims);
                    fft.fft2(A, B, dir);
                    return (QValue)(ComplexMatrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        public QValue fft3(QValue x, int dir)
        {
            // Same dispatch as fft1, using the three-dimensional transform.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                {
                    if (dir != 1)
                    {
                        CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                        goto case QValue.Types.QVT_COMPLEXMATRIX;
                    }
                    CuMatrix A = (CuMatrix)x.value;
                    CuComplexMatrix B = new CuComplexMatrix(ComplexFltType, A.dims);
                    fft.fft3(A, B);
                    return (QValue)(ComplexMatrix)B;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    CuComplexMatrix B = new CuComplexMatrix(A.elemType, A.dims);
                    fft.fft3(A, B, dir);
                    return (QValue)(ComplexMatrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Turns the optional axis argument into a list of axis indices and returns false if it is
        /// invalid. A scalar selects one axis, void selects every axis of x, and a matrix must list
        /// consecutive ascending axes within range. For a 3-D x, [1,2] is accepted, while [0,2] and
        /// [2,3] are rejected.
        /// </summary>
        private static bool ParseFFTnDims(QValue dims, QValue x, out int[] idims)
        {
            idims = null;
            int ndims = CoreLibrary.ndims(x).ToInt();

            switch (dims.type)
            {
                case QValue.Types.QVT_SCALAR:
                    idims = new int[] { dims.ToInt() };
                    if (idims[0] < 0 || idims[0] >= ndims)
                        return false;
                    break;
                case QValue.Types.QVT_VOID:
                    idims = new int[ndims];
                    for (int i = 0; i < ndims; i++)
                        idims[i] = i;
                    break;
                case QValue.Types.QVT_MATRIX:
                    idims = CoreUtils.Cast<int>(((Matrix)dims).raw);
                    for (int i = 0; i < idims.Length; i++)
                    {
                        if (idims[i] < 0 || idims[i] >= ndims)
                            return false;

                        if (i > 0 && idims[i] != idims[i - 1] + 1)
                            return false;
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns how many axes one pass transforms, given the number of axes still left. Up to
        /// three are done at once, four are split 2+2, and five or more take 3 now. For seven
        /// remaining axes this gives passes of 3, 2 and 2.
        /// </summary>
        private static int CalculateFFTStep(int ndims)
        {
            if (ndims <= 3)
                return ndims;
            if (ndims == 4)
                return 2;
            return 3;
        }

        /// <summary>
        /// dir 1 is forward and any other value is inverse. args holds the data and an optional
        /// axis selection, which defaults to all axes. The selected axes are covered in consecutive
        /// passes from the first to the last.
        /// </summary>
        public QValue fftn(int dir, params QValue[] args)
        {
            if (args.Length != 1 && args.Length != 2)
                throw new ArgumentException(String.Format("{0} - one or two parameters expected.", dir == 1 ? "fftn" : "ifftn"));

            QValue x = args[0];
            QValue dims = args.Length > 1 ? args[1] : QValue.Empty;
            CuComplexMatrix B = null;
            int[] idims;
            if (!ParseFFTnDims(dims, x, out idims))
                throw new ArgumentException(String.Format("{0} - second parameter is invalid.", dir == 1 ? "fftn" : "ifftn"));

            bool xIsTemporary = false;
            int dim1 = idims[0];
            // dim1..dim2 is the inclusive range of axes for the first pass. For axes 0..4, five
            // remain, the step is 3, and dim2 = min(4, 0+3-1) = 2.
            int dim2 = System.Math.Min(idims[idims.Length - 1], dim1 + CalculateFFTStep(idims.Last() + 1 - dim1) - 1);

            while (true)
            {
                switch (x.type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return x;
                    case QValue.Types.QVT_MATRIX:
                        {
                            // A real matrix is converted to complex before an inverse. The
                            // converted copy is marked temporary so it is released after this
                            // pass.
                            if (dir != 1)
                            {
                                x = CoreLibrary.complex(x);
                                xIsTemporary = true;
                                goto case QValue.Types.QVT_COMPLEXMATRIX;
                            }

                            // The real-to-complex path can only run on the first pass, because
                            // every later pass receives the complex result of the previous one.
                            CuMatrix A = (CuMatrix)x.value;
                            B = new CuComplexMatrix(ComplexFltType, A.dims);
                            fft.fftn(A, B, dim1, dim2);
                            break;
                        }
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        {
                            CuComplexMatrix A = (CuComplexMatrix)x.value;
                            // flag this returned value as a temporary; so that, it can be released as soon as it is used for the next transform
                            B = new CuComplexMatrix(A.elemType, A.dims);
                            fft.fftn(A, B, dim1, dim2, dir);
                            break;
                        }
                    default:
                        throw new NotSupportedException();
                }

                // Releasing here frees either a converted copy or the previous pass's output. The
                // caller's original x is never marked temporary and is never released.
                if (xIsTemporary)
                    CoreLibrary.Release(x);

                // The loop ends once the pass has reached the last selected axis, and B then holds
                // the full result.
                if (dim2 == idims[idims.Length - 1])
                    break;

                // The output of this pass becomes the input of the next, and is released after
                // that pass has used it.
                x = (QValue)(ComplexMatrix)B;
                xIsTemporary = true;

                // Continuing the example, the next range starts at axis 3; two axes remain, the
                // step is 2, and dim2 = min(4, 3+2-1) = 4, which ends the loop.
                dim1 = dim2 + 1;
                dim2 = System.Math.Min(idims[idims.Length - 1], dim1 + CalculateFFTStep(idims.Last() + 1 - dim1) - 1);
            }

            return (QValue)(ComplexMatrix)B;
        }

        // inverse real-valued FFT for 1/2/3 dims
        public QValue irealfft1(QValue x)
        {
            // Inverse transform that returns a real FltType matrix with the input's dims. Scalars
            // are returned unchanged, and real input is first converted to complex.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                    CoreUtils.Assign(ref x, CoreLibrary.complex(x)); //? another buffer allocation
                    goto case QValue.Types.QVT_COMPLEXMATRIX;
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    CuMatrix B = new CuMatrix(FltType, A.dims);
                    fft.ifft1(A, B);
                    return (QValue)(Matrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        public QValue irealfft2(QValue x)
        {
            // Same flow as irealfft1, using the two-dimensional inverse.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                    CoreUtils.Assign(ref x, CoreLibrary.complex(x)); //? another buffer allocation
                    goto case QValue.Types.QVT_COMPLEXMATRIX;
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    CuMatrix B = new CuMatrix(FltType, A.dims);
                    fft.ifft2(A, B);
                    return (QValue)(Matrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        public QValue irealfft3(QValue x)
        {
            // Same flow as irealfft1, using the three-dimensional inverse.
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;
                case QValue.Types.QVT_MATRIX:
                    CoreUtils.Assign(ref x, CoreLibrary.complex(x)); //? another buffer allocation
                    goto case QValue.Types.QVT_COMPLEXMATRIX;
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    CuComplexMatrix A = (CuComplexMatrix)x.value;
                    CuMatrix B = new CuMatrix(FltType, A.dims);
                    fft.ifft3(A, B);
                    return (QValue)(Matrix)B;
                }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Splits the selected axes into passes the same way fftn does. Every pass except the last
        /// is a complex-to-complex inverse (dir -1); only the final pass uses the complex-to-real
        /// inverse, so the result is real.
        /// </summary>
        public QValue irealfftn(params QValue[] args)
        {
            if (args.Length != 1 && args.Length != 2)
                throw new ArgumentException("ifftn - one or two parameters expected.");

            QValue x = args[0];
            QValue dims = args.Length > 1 ? args[1] : QValue.Empty;
            CuComplexMatrix A;
            QValue B;
            int[] idims;
            if (!ParseFFTnDims(dims, x, out idims))
                throw new ArgumentException("irealfftn - second parameter is invalid.");

            bool xIsTemporary = false;
            int dim1 = idims[0];
            int dim2 = System.Math.Min(idims[idims.Length - 1], dim1 + CalculateFFTStep(idims.Last() + 1 - dim1) - 1);

            while (true)
            {
                switch (x.type)
                {
                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return x;
                    case QValue.Types.QVT_MATRIX:
                        x = CoreLibrary.complex(x); //? another buffer allocation
                        xIsTemporary = true;
                        goto case QValue.Types.QVT_COMPLEXMATRIX;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        A = (CuComplexMatrix)x.value;
                        // Whether this pass covers the last selected axis decides between a real
                        // output buffer and a complex intermediate.
                        if (dim2 == idims[idims.Length - 1])
                        {
                            B = (QValue)(Matrix)new CuMatrix(FltType, A.dims);
                            fft.ifftn(A, (CuMatrix)(Matrix)B, dim1, dim2);
                        }
                        else
                        {
                            // Intermediate buffers always use ComplexFltType, whatever the input's
                            // element type.
                            B = (QValue)(ComplexMatrix)new CuComplexMatrix(ComplexFltType, A.dims);
                            fft.fftn(A, (CuComplexMatrix)(ComplexMatrix)B, dim1, dim2, -1);

                        }
                        break;
                    default:
                        throw new NotSupportedException();
                }

                if (xIsTemporary)
                    CoreLibrary.Release(x);

                if (dim2 == idims[idims.Length - 1])
                    break;

                // B is complex here, because only the final pass creates a real buffer, so the
                // next iteration takes the complex case.
                x = B;
                xIsTemporary = true;

                dim1 = dim2 + 1;
                dim2 = System.Math.Min(idims[idims.Length - 1], dim1 + CalculateFFTStep(idims.Last() + 1 - dim1) - 1);
            }

            // B is a real matrix, because the loop only breaks after the final complex-to-real
            // pass.
            return B;
        }

        #region Calling from the user layer

        /// <summary>
        /// These user-facing wrappers only fix the direction: 1 for the forward transforms and -1
        /// for the inverse ones.
        /// </summary>
        public QValue fft1(QValue x) { return fft1(x, 1); }

        public QValue fft2(QValue x) { return fft2(x, 1); }

        public QValue fft3(QValue x) { return fft3(x, 1); }

        public QValue fftn(params QValue[] args) { return fftn(1, args); }

        public QValue ifft1(QValue x) { return fft1(x, -1); }

        public QValue ifft2(QValue x) { return fft2(x, -1); }

        public QValue ifft3(QValue x) { return fft3(x, -1); }

        public QValue ifftn(params QValue[] args) { return fftn(-1, args); }


        #endregion

        #endregion

        # region max_block_size

        [Function(maxArguments = 3)]
        public QValue max_block_size(params QValue[] args)
        {
            // The default block is about square: x is the next power of two of
            // floor(sqrt(maxThreads)), and y takes what is left. For 512 threads, sqrt gives 22, x
            // becomes 32 and y = 512/32 = 16, so the result is (32,16,1).
            int x = Math2.NextPow2((int)System.Math.Sqrt(maxThreadsPerBlock));
            int y = maxThreadsPerBlock / x;

            if (args.Length == 0)
                return CoreLibrary.vec3(x, y, 1);

            if (args.Length == 1)
            {
                QValue reqDims = args[0];
                // Passing 3 as the kernel dimension count selects the second row of block limits.
                return max_block_size_helper(maxThreadsPerBlock, 3, reqDims);  // use the general compile-time known limits
            }

            if (args.Length == 2)
            {
                QValue reqDims = args[1];
                if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
                    throw new InvalidOperationException("max_block_size: kernel function expected!");
                QLambdaExpression le = (QLambdaExpression)args[0].value;
                FunctionDescriptor fd = le.functionDescriptor;
                // A null symbol name means the lambda has no compiled CUDA function, so there is
                // nothing to query.
                if (fd.symbol_name == null)
                    throw new InvalidOperationException(string.Format("max_block_size: the kernel function '{0}' is not targetting CUDA!", fd.name));

                FunctionInfo functionInfo = GetModuleFunction(fd.declaring_module, fd.symbol_name);

                // The limit used is the previous power of two of half the kernel's own thread
                // limit: 768 gives 384, which gives 256.
                maxThreadsPerBlock = Math2.PrevPow2(functionInfo.maxThreadsPerBlock / 2);

                return max_block_size_helper(maxThreadsPerBlock, fd.ndims, reqDims);  // use the compiled numbers (maxthreads)
            }

            throw new InvalidOperationException();
        }

        private QValue max_block_size_helper(int maxThreadsPerBlock, int kernelFunctionDims, QValue requestedDims)
        {
            // Axes missing from the request default to 1.
            int[] dims = CoreLibrary.ParseDims(requestedDims, new int[] { 1, 1, 1 });
            // A request whose product already fits the thread budget is returned unchanged by the
            // next test.
            int[] maxBlockDims = GetEffectiveMaxBlockDims(kernelFunctionDims);

            // try launching with the original dimensions directly
            if (dims[0] * dims[1] * dims[2] <= maxThreadsPerBlock)
                return CoreLibrary.vec3(dims[0], dims[1], dims[2]);

            // Support trivial cases first
            for (int i = 0; i <= 2; i++)
            {
                // An axis above its hardware limit is divided repeatedly by its smallest divisor
                // until it fits: 1200 with a limit of 1024 becomes 600.
                while (dims[i] > maxBlockDims[i])
                    dims[i] /= Math2.smallest_divisor(dims[i]);
            }


            // The y and z axes are then shrunk, y first, until their product fits the budget on
            // its own; x is not part of this test.
            while (dims[1] * dims[2] > maxThreadsPerBlock && dims[1] > 1)
                dims[1] /= Math2.smallest_divisor(dims[1]);

            while (dims[1] * dims[2] > maxThreadsPerBlock && dims[2] > 1)
                dims[2] /= Math2.smallest_divisor(dims[2]);

            // x is not taken from the request; it is recomputed to fill the remaining budget. With
            // 1024 threads and a 100x100x1 request whose axes are within limits, y*z = 100 and x =
            // 1024/100 = 10, giving (10,100,1).
            dims[0] = maxThreadsPerBlock / (dims[1] * dims[2]);

            return CoreLibrary.vec3(dims[0], dims[1], dims[2]);
        }

        [Function(maxArguments = 2)]
        public QValue opt_block_size(params QValue[] args)
        {
            // Exactly two arguments are required: the kernel lambda and the data dims. The result
            // is the block shape CalculateBlockShape picks for those dims, using the kernel's own
            // thread limit and shared memory flag.
            if (args.Length != 2)
                throw new InvalidOperationException("(opt_block_size) two parameters expected!");

            QValue reqDims = args[1];

            if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new InvalidOperationException("(opt_block_size) parameter 1: kernel function expected!");
            QLambdaExpression le = (QLambdaExpression)args[0].value;
            FunctionDescriptor fd = le.functionDescriptor;
            FunctionInfo functionInfo = GetModuleFunction(fd.declaring_module, fd.symbol_name);

            int[] dims = CoreLibrary.ParseDims(args[1], new int[] { 1, 1, 1 });

            int bsx, bsy, bsz;

            CalculateBlockShape(this, functionInfo.maxThreadsPerBlock, (fd.flags & FunctionFlags.UseSharedMemory) > 0,
                dims[0], dims[1], dims[2], fd.ndims, out bsx, out bsy, out bsz);

            return CoreLibrary.vec(bsx, bsy, bsz);
        }

        [Function(maxArguments = 3)]
        public QValue opt_block_cnt(params QValue[] args)
        {
            // The arguments are the kernel lambda, then optional block dims, then optional
            // per-axis limits on threads.
            if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new InvalidOperationException("(opt_block_cnt) parameter 1: kernel function expected!");
            QLambdaExpression le = (QLambdaExpression)args[0].value;
            FunctionDescriptor fd = le.functionDescriptor;
            FunctionInfo functionInfo = GetModuleFunction(fd.declaring_module, fd.symbol_name);

            // get the maximum dimensions limits
            int[] maxDims;
            // Without explicit limits, each axis may span up to 1<<30 threads, which in practice
            // never constrains the grid.
            if (args.Length > 2)
                maxDims = CoreLibrary.ParseDims(args[2], new int[] { 1, 1, 1 });
            else
                maxDims = new int[] { 1 << 30, 1 << 30, 1 << 30 };

            int[] blockDims;
            // get the block size (either recommended or user-provided)
            if (args.Length > 1)
                blockDims = CoreLibrary.ParseDims(args[1], new int[] { 1, 1, 1 });
            else
            {
                int x, y, z;

                // GPU-recommended dimensions
                CalculateBlockShape(this, functionInfo.maxThreadsPerBlock, (fd.flags & FunctionFlags.UseSharedMemory) > 0,
                                    maxGridSize[0], maxGridSize[1], maxGridSize[2], fd.ndims, out x, out y, out z);

                // With no block given, the recommended shape is computed as if the data were as
                // large as the device's maximum grid.
                blockDims = new int[] { x, y, z };
            }

            int[] gridDims = new int[] { 1, 1, 1 };

            // A positive block product takes the factor-distribution path; the path after this
            // block runs only when the block product is zero or negative.
            if (CoreUtils.Prod(blockDims) > 0)
            {
                // nblocks is the grid size reported by CalculateOptimalGridSize, which takes the
                // kernel's shared memory size, grid synchronization and power-of-two flags into
                // account.
                int nblocks = CalculateOptimalGridSize(functionInfo,
                    (fd.flags & FunctionFlags.UseSharedMemory) > 0 ? (int?)fd.sharedMemSize : null,
                    (fd.flags & FunctionFlags.UseRegularGridSynchronization) > 0,
                    (fd.flags & FunctionFlags.NumBlocksPowOfTwo) > 0,
                    CoreUtils.Prod(blockDims));

                List<int> nblocksFactors = Factors(nblocks);

                nblocksFactors.Reverse();

                // go in the reverse order, maximizing blockDim x,y,z successively
                int[] thrDims = new int[] { maxDims[0] / blockDims[0], maxDims[1] / blockDims[1], maxDims[2] / blockDims[2] };

                // fid indexes the factor list, fcnt counts consecutive axes that rejected the
                // current factor, and fdim is the current axis. Starting at 1 makes the
                // round-robin order y, z, x.
                int fid = 0;
                int fcnt = 0;
                int fdim = 1;
                while (fid < nblocksFactors.Count)
                {
                    // thrDims holds the room left on each axis, measured in blocks; a factor is
                    // placed only if it fits into that room.
                    if (thrDims[fdim] >= nblocksFactors[fid])
                    {
                        thrDims[fdim] /= nblocksFactors[fid];
                        gridDims[fdim] *= nblocksFactors[fid];
                        fid++;
                        fcnt = 0;
                    }
                    else
                    {
                        fcnt++;
                        // A factor that did not fit on any of the three axes in a row is dropped.
                        if (fcnt == 3)
                        {
                            fcnt = 0;
                            fid++;
                        }
                    }

                    fdim = (fdim + 1) % 3;
                }

                // Dropped factors are made up on the y axis by integer division. If nblocks is 12
                // but only 2 and 2 were placed, y is multiplied by 12/4 = 3. If a placed product
                // does not divide nblocks, the quotient is rounded down.
                if (CoreUtils.Prod(gridDims) < nblocks)
                {
                    gridDims[1] *= nblocks / CoreUtils.Prod(gridDims);
                }

                return CoreLibrary.vec(gridDims[0], gridDims[1], gridDims[2]);
            }

            // When the kernel's limit reaches the engine's limit, half of it is used; otherwise
            // the kernel's limit is used as it is.
            int mthr = functionInfo.maxThreadsPerBlock >= maxThreadsPerBlock ? functionInfo.maxThreadsPerBlock / 2 : functionInfo.maxThreadsPerBlock;

            int nbl = CalculateOptimalGridSize(functionInfo,
                (fd.flags & FunctionFlags.UseSharedMemory) > 0 ? (int?)fd.sharedMemSize : null,
                (fd.flags & FunctionFlags.UseRegularGridSynchronization) > 0,
                (fd.flags & FunctionFlags.NumBlocksPowOfTwo) > 0,
                mthr);

            double complexityRatio = 0;
            // The optimizer fills in both gridDims and blockDims, replacing the values computed
            // earlier.
            syncGridBlockDimensioning.Optimize(mthr, nbl, fd.ndims, maxDims, out gridDims, out blockDims, out complexityRatio);

            // One-dimensional kernels get the products as single-element vectors. Block dims are
            // pushed first and grid dims second, and ConstructCellMatrix(2) combines the two stack
            // entries into one cell value, which is popped and returned.
            if (fd.ndims == 1)
            {
                stack.Push(CoreLibrary.vec(CoreUtils.Prod(blockDims)));
                stack.Push(CoreLibrary.vec(CoreUtils.Prod(gridDims)));

                ConstructCellMatrix(2);
            }
            else
            {
                stack.Push(CoreLibrary.vec(blockDims[0], blockDims[1], blockDims[2]));
                stack.Push(CoreLibrary.vec(gridDims[0], gridDims[1], gridDims[2]));

                ConstructCellMatrix(2);
            }
            return stack.Pop();
        }

        #endregion

        # region Types and data

        public TypeCache TypeCache { get { return typeCache; } }

        # endregion

        #region Synchronization

        /// <summary>
        /// A null context means the engine was never initialized, so there is nothing to wait for.
        /// Otherwise a short-lived command waits with a default event value and is disposed when
        /// the block ends.
        /// </summary>
        public void Synchronize()
        {
            if (cuda == null) return; // not initialized
            using (CuCommand command = CreateCommand())
            {
                command.SynchronizeEvent(default(CUevent));
            }
        }

        public void SynchronizeDefaultStream()
        {
            // The flag avoids recording and waiting when nothing has been queued on the default
            // stream since the last wait.
            if (defaultStreamOperationsPending)
            {
                // The event is recorded before the wait so that it marks the latest queued work.
                // The flag is cleared only after the wait has returned.
                cuda.RecordEvent(defaultStreamEvent);
                using (CuCommand command = CreateCommand())
                {
                    command.SynchronizeEvent(defaultStreamEvent);
                }

                defaultStreamOperationsPending = false;
            }
        }

        #endregion

        public IPin PinObject(IRefCountable obj, PinningTargets target, ReadWriteModes readWriteMode)
        {
            // Every target requires this engine's IPinnableObject. The CPU and Managed cases
            // additionally cast to the CPU variant, which throws InvalidCastException for objects
            // that do not implement it.
            if (!(obj is IPinnableObject))
                throw new InvalidOperationException("Not possible to lock an object of this type!");

            switch (target)
            {
                case PinningTargets.CPU:
                    {
                        // A pin that allows writing marks the system-memory copy as dirty as soon
                        // as the pin is created.
                        IPin retVal = CPU.CpuPin.Get((CPU.IPinnableObject)obj, readWriteMode);
                        if ((readWriteMode & ReadWriteModes.Write) > 0)
                            ((IPinnableObject)obj).SetDirtyInSystemMemory();
                        return retVal;
                    }
                case PinningTargets.SingleCUDA:
                    {
                        // The device-memory pin is applied through a temporary command on
                        // CuMgr.Engine before it is returned.
                        IPin retVal = CuPin.Get((IPinnableObject)obj, readWriteMode, CuLockModes.DeviceMemory);
                        using (CuCommand command = new CuCommand(CuMgr.Engine))
                        {
                            ((CuPin)retVal).Apply(command);
                        }
                        return retVal;
                    }
                case PinningTargets.Managed:
                    // Managed pins take a plain write flag instead of the full read/write mode.
                    return CPU.CpuPin.Get((CPU.IPinnableObject)obj, (readWriteMode & ReadWriteModes.Write) > 0);
                default:
                    throw new InvalidOperationException();
            }
        }

        ICommand IComputationEngine.CreateCommand()
        {
            return CreateCommand();
        }

        bool IComputationEngine.QueryProperty(EngineProperties property, int index, out object value)
        {
            // Properties without a case return false with a null value.
            bool retVal = false;
            value = null;

            switch (property)
            {
                case EngineProperties.SupportedPlatformTargets:
                    value = PlatformTargets.CPU | PlatformTargets.NVidia_CUDA;
                    retVal = true;
                    break;
                case EngineProperties.CUDAContext:
                    value = cuda;
                    retVal = true;
                    break;
                case EngineProperties.CUDAContextHandle:
                    value = cuda.CurrentContext;
                    retVal = true;
                    break;
                // This engine always reports a single CUDA context.
                case EngineProperties.CUDANumContexts:
                    value = 1;
                    retVal = true;
                    break;
                case EngineProperties.HasLoadBalancer:
                    // The engine itself is returned, because it implements IBasicLoadBalancer.
                    value = this;
                    retVal = true;
                    break;
            }

            return retVal;
        }

        #region CPU engine

        public void AttachProfiler(ProfilerBase profiler)
        {
            // The same profiler is passed on to the CPU engine, when one exists, and to rre.
            deviceProfiler = profiler;

            if (cpuEngine != null)
                cpuEngine.AttachProfiler(profiler);

            rre.Profiler = profiler;
        }

        public QValue[] NativeCall(FunctionDescriptor fd, QValue[] args, QTypedObject closureVars)
        {
            // Native calls are available only through the CPU engine; without one they throw.
            if (cpuEngine != null)
                return cpuEngine.NativeCall(fd, args, closureVars);
            else
                throw new NotSupportedException("Native calls are not supported!");
        }

        IComputationEngine IComputationEngine.CpuEngine
        {
            get { return cpuEngine; }
        }

        #endregion

        RuntimeAPI IComputationEngine.RuntimeAPI { get { return runtimeAPI; } }
        RuntimeSettings IComputationEngine.RuntimeSettings { get { return runtimeSettings; } }

        public CuRuntimeAPI RuntimeAPI { get { return runtimeAPI; } }

        internal CuMemoryMgr GetMemoryMgr(CuMemFlags memFlags)
        {
            // The pinned flag is checked first. The separate pinned manager is used only when the
            // main manager is not already a pinned-memory allocator.
            if ((memFlags & CuMemFlags.PinnedHostMem) > 0 && memoryMgr.AllocatorType != CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory)
                return pinnedMemoryMgr;
            if ((memFlags & CuMemFlags.UnifiedMem) > 0 && memoryMgr.AllocatorType != CuMemoryMgr.AllocatorTypes.UnifiedMemory)
            {
                // The unified-memory manager is created on first request, with the runtime's
                // memory model and reserved-memory settings, and is reused afterwards.
                if (unifiedMemoryMgr == null)
                    unifiedMemoryMgr = new CuMemoryMgr(cuda, CuMemoryMgr.AllocatorTypes.UnifiedMemory, runtimeSettings.GPUMemoryModel, runtimeSettings.GPUReservedMemory);

                return unifiedMemoryMgr;
            }
            return memoryMgr;
        }

        #region basic memory management (in bytes)

        /// <summary>
        /// Allocates memory ptrRet on the GPU device (deviceptr)
        /// </summary>
        /// <param name="length">The required length</param>
        public CUdeviceptr Allocate(Type t, Int64 length, IPinnableObject owner, CuMemFlags allocatorType = CuMemFlags.None)
        {
            int eid = 0;

            if (deviceProfiler != null)
                deviceProfiler.GpuProfilingStart(out eid);

            // Subtracting the start ticks now and adding the end ticks later adds this call's
            // elapsed time to totalAllocTime.
            totalAllocTime -= DateTime.UtcNow.Ticks;

            // Length counts elements and is clamped to at least 1: for a 4-byte type, a length of
            // 0 allocates 4 bytes and a length of 10 allocates 40.
            long size = (long) Marshal.SizeOf(t) * System.Math.Max(1, length);
            
            CuMemoryMgr usedMemoryMgr = GetMemoryMgr(allocatorType);

            CUdeviceptr ptr = (CUdeviceptr) usedMemoryMgr.Allocate(size, CuMemoryMgr.AllocationFlags.None, owner);


            if (deviceProfiler != null)
            {
                deviceProfiler.GpuProfilingEndMemoryOperation(eid, GPUCommandTypes.MemoryMgr,
                    DeviceStreamId.MemoryMgtStream, size, (long)(ulong)ptr, "mem_alloc_" + usedMemoryMgr.Name,
                    OwnerToDependencies(owner));
            }

            // The counters are read from the manager just used, so after a pinned or unified
            // allocation they reflect that manager only; maxMemUse keeps the highest value seen.
            curMemUse = usedMemoryMgr.GetCurMemoryUsage();
            maxMemUse = System.Math.Max(maxMemUse, curMemUse);
            curMemAllocated = usedMemoryMgr.GetCurMemoryAllocated();

            totalAllocTime += DateTime.UtcNow.Ticks;

            return ptr;
        }

        #endregion
    }
}
