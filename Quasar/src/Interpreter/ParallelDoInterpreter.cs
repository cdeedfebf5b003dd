/*
 * Runs a parallel_do kernel one thread at a time inside the direct interpreter, so that a
 * GPU-style launch can be stepped through in the debugger. EmulateParallelDo turns the size
 * argument into data, block and grid extents through SetupBlockDimensions. It then fills kernel
 * parameters named pos, blkpos, blkidx, blkdim, blkcnt and warpsize with position values and binds
 * the remaining parameters in order from the call arguments. A SequentialBlockProcessor is set up
 * by InitializeCall, InitializeVariables, InitalizeDimensions and InitializeWarps, in that order,
 * since each later step reads what the earlier ones stored. Its Work method visits the blocks and
 * switches interpreter contexts at sync points to emulate barriers and shared memory, and the
 * kernel's output arguments are read back from thread 0's context.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using Quasar.Interpreter;

namespace Quasar.Interpreter
{
    /// <summary>
    /// Sequential emulation of parallel_do parallel processing
    /// </summary>
    public sealed class ParallelDoInterpreter
    {
        /// <summary>
        /// Runs each kernel invocation; its Engine also supplies the device limits when it is a
        /// CuEngine.
        /// </summary>
        private readonly DirectInterpreter interpreter;


        /// <summary>
        /// Holds data about the hardware description of the emulated accelerator over which
        /// the data distribution is modeled.
        /// </summary>
        public class VirtualDeviceParams
        {
            /// <summary>
            /// These defaults apply only when the interpreter's engine is not a CuEngine; otherwise
            /// the constructor overwrites all five values with the engine's own.
            /// </summary>
            public int MaxThreadsPerBlock = 1024;    // An upper bound on threads per block on any device
            public int WarpSize = 32;                // number of threads in a warp
            public int MaxWarpsPerStreamingProcessor = 48;// maximum number of warps per streaming multiprocessor
            public int MaxRegistersPerBlock = 8192;    // maximum number of 32-bit registers per block
            /// <summary>
            /// Compared against the kernel's declared shared memory size in InitializeWarps to
            /// bound how many blocks fit at once.
            /// </summary>
            public int MaxSharedMemoryPerBlock = 32768; 
        }

        /// <summary>
        /// Query device params from the engine
        /// </summary>
        private readonly VirtualDeviceParams vdxParams;
        /// <summary>
        /// Its model is copied by each new block processor when it is constructed, so changing it
        /// affects only later EmulateParallelDo calls.
        /// </summary>
        public  ParallelEmulationParams emulationParams { get; set; }

        /// <summary>
        /// Block processor of the current emulation
        /// </summary>
        private BlockProcessor blockProcessor;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="interpreter"></param>
        public ParallelDoInterpreter(DirectInterpreter interpreter)
        {
            this.interpreter = interpreter;
            vdxParams = new VirtualDeviceParams();
            // The "as" cast yields null for any other engine type, and then the
            // VirtualDeviceParams defaults stay in force.
            CuEngine ce = interpreter.Engine as CuEngine;
            if (ce != null)
            {
                vdxParams.WarpSize = ce.WarpSize;
                vdxParams.MaxThreadsPerBlock = ce.MaxThreadsPerBlock;
                vdxParams.MaxRegistersPerBlock = ce.MaxRegistersPerBlock;
                vdxParams.MaxWarpsPerStreamingProcessor = ce.MaxWarpsPerStreamingProcessor;
                vdxParams.MaxSharedMemoryPerBlock = ce.MaxSharedMemoryPerBlock;
            }

            // Starts with default emulation settings; callers may replace it through the public
            // setter before emulating.
            emulationParams = new ParallelEmulationParams();
        }


        /// <summary>
        /// Entry point for the direct emulation of parallel_do
        /// </summary>
        /// <param name="kf"></param>
        /// <param name="serialLoop"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public QValue EmulateParallelDo(FunctionDescriptor kf, bool serialLoop, QValue[] args)
        {
            // Step 1: setup block dimensions
            QValue qv_size = args[0];
            int nRealOutArgs = args.Length - 2;
            // args[0] is the launch size and the last argument is the kernel lambda; only its
            // closure is used, and its fields are copied into every thread context.
            var lambda = (QLambdaExpression)args.Last().value;
            int dim1, dim2, dim3;
            int blkdim1, blkdim2, blkdim3;
            int griddim1, griddim2, griddim3;
            // A false result means at least one extent is zero; the kernel is then never called
            // and the result is empty.
            if (!SetupBlockDimensions(qv_size, serialLoop, out blkdim1, out blkdim2, out blkdim3, out dim1, out dim2, out dim3,
                                  out griddim1, out griddim2, out griddim3))
                return QValue.Empty;


            // Step 3: initialize return value and parse kernel arguments
            FunctionDescriptor lkf = kf;

            // Pre-incremented at each use, so the first ordinary kernel parameter is bound to
            // args[1], skipping the size in args[0].
            int arg = 0;
            // These stay null for special parameters declared as scalars or not declared at all;
            // the block processor writes positions into the non-null ones in place.
            Matrix blkIdxMatrix = null, blkPosMatrix = null, blkDimMatrix = null, blkCntMatrix = null, posMatrix = null;
            // An index of -1 marks a special parameter the kernel does not declare; the processor
            // checks for >= 0 before writing it.
            int blkPosIdx = -1, blkIdxIdx = -1, blkDimIdx = -1, blkCntIdx = -1, posIdx = -1;
            // Taken from the typeLength of whichever special parameter comes last. If the kernel
            // declares none of them it stays 0, and SetBlockPos then matches no case and reports
            // every position as in bounds.
            int nDims = 0;
            
            // Built in the kernel's own parameter order and shared with the block processor, which
            // overwrites the special-parameter entries for each emulated thread.
            QValue[] fargs = new QValue[lkf.inArgs.Length];
            // Replaced by the output values that Work returns.
            QValue[] outArgs = new QValue[0];

            for (int i = 0; i < lkf.inArgs.Length; i++)
            {
                ArgumentDecl ad = lkf.inArgs[i];
                switch (ad.name)
                {
                    case "pos":
                        // A missing typeLength counts as 1, giving a scalar 0.0 placeholder; a
                        // vec[3] parameter instead gets a zero vector of length 3 that is kept in
                        // posMatrix so it can be updated in place.
                        nDims = ad.type.typeLength ?? 1;
                        if (nDims == 1)
                            fargs[i] = new QValue(QValue.Types.QVT_SCALAR, 0.0);
                        else
                            fargs[i] = posMatrix = (Matrix)CoreLibrary.vec(new double[(int)ad.type.typeLength]).value;
                        posIdx = i;
                        break;

                    // Same scheme as pos: a scalar placeholder for one dimension, otherwise a zero
                    // vector that the processor updates with the thread's offset inside its block.
                    case "blkpos":
                        nDims = ad.type.typeLength ?? 1;
                        if (nDims == 1)
                            fargs[i] = new QValue(QValue.Types.QVT_SCALAR, 0.0);
                        else
                            fargs[i] = blkPosMatrix = (Matrix)CoreLibrary.vec(new double[(int)ad.type.typeLength]).value;
                        blkPosIdx = i;
                        break;

                    // Same scheme; the processor writes the block's grid coordinates here in
                    // SetBlockIdx.
                    case "blkidx":
                        nDims = ad.type.typeLength ?? 1;
                        if (nDims == 1)
                            fargs[i] = new QValue(QValue.Types.QVT_SCALAR, 0.0);
                        else
                            fargs[i] = blkIdxMatrix = (Matrix)CoreLibrary.vec(new double[(int)ad.type.typeLength]).value;
                        blkIdxIdx = i;
                        break;

                    // Same scheme; InitalizeDimensions writes the block extents here once, since
                    // they do not change during the run.
                    case "blkdim":
                        nDims = ad.type.typeLength ?? 1;
                        if (nDims == 1)
                            fargs[i] = new QValue(QValue.Types.QVT_SCALAR, 0.0);
                        else
                            fargs[i] = blkDimMatrix = (Matrix)CoreLibrary.vec(new double[(int)ad.type.typeLength]).value;
                        blkDimIdx = i;
                        break;

                    // Same scheme; InitalizeDimensions writes the number of blocks per dimension
                    // here once.
                    case "blkcnt":
                        nDims = ad.type.typeLength ?? 1;    
                        if (nDims == 1)
                            fargs[i] = new QValue(QValue.Types.QVT_SCALAR, 0.0);
                        else
                            fargs[i] = blkCntMatrix = (Matrix)CoreLibrary.vec(new double[(int)ad.type.typeLength]).value;
                        blkCntIdx = i;
                        break;

                    // A scalar constant holding the warp size of the emulated device.
                    case "warpsize":
                        fargs[i] = new QValue(QValue.Types.QVT_SCALAR, vdxParams.WarpSize);
                        break;

                    case "this_grid":
                    case "this_thread_block":
                    case "this_multi_grid":
                    case "coalesced_threads":
                        // Kernels that take any cooperative-group parameter are rejected with
                        // NotSupportedException, because this emulation does not model those
                        // groups.
                        throw new NotSupportedException("Kernel functions with cooperative threading are currently not supported by the kernel debugger!");

                    default:
                        {
                            // Every parameter without a reserved name consumes the next call
                            // argument, in order.
                            fargs[i] = args[++arg];
                            // Acquire read locks for kernel input arguments - the locks will be held for duration of whole kernel execution
                            if (fargs[i].type == QValue.Types.QVT_MATRIX)
                                ((Matrix)fargs[i]).BeginRead();
                            if (fargs[i].type == QValue.Types.QVT_COMPLEXMATRIX)
                                ((ComplexMatrix)fargs[i]).BeginRead();
                            if (fargs[i].type == QValue.Types.QVT_TYPEDOBJECT)
                                ((QTypedObject)fargs[i]).BeginRead();
                        }
                        break;
                }
            }

            // Step 4: call KERNEL function blockwise
            try
            {
                // May be null when the lambda captures nothing; ReinitContext checks for that
                // before copying fields.
                QTypedObject closure = lambda.closure;
                // The barrier-capable processor is used for every call; the field also becomes the
                // debugger event payload below.
                blockProcessor = new SequentialBlockProcessor(emulationParams);
                // Must come first: InitalizeDimensions writes into these functionArgs, and
                // InitializeWarps reads these vdxParams.
                blockProcessor.InitializeCall(interpreter, lkf, fargs, closure, vdxParams);
                blockProcessor.InitializeVariables(blkPosMatrix, blkIdxMatrix, blkDimMatrix, blkCntMatrix, posMatrix,
                                                    blkPosIdx, blkIdxIdx, blkDimIdx, blkCntIdx, posIdx);
                // Needs the parameter indices and matrices from InitializeVariables, because it
                // writes blkdim and blkcnt into them.
                blockProcessor.InitalizeDimensions(nDims, dim1, dim2, dim3,
                                               blkdim1, blkdim2, blkdim3,
                                               griddim1, griddim2, griddim3);
                // Uses numThreads, which comes from the block extents set just above, so it has to
                // follow InitalizeDimensions.
                blockProcessor.InitializeWarps(kf);

                // The debugger receives the processor itself, so it can read positions and barrier
                // counts, set break targets and switch threads while the kernel runs.
                var dbgEvent = new DebuggerEvent { type = DebuggerEvent.Types.ParallelDebugStart, data = blockProcessor };
                // Raised before the kernel starts; the matching end event reuses the same object
                // and is raised in the finally block even when Work throws.
                DirectInterpreter.Contexts.RaiseDebuggerCallback(interpreter, dbgEvent);
                // Gives the kernel run its own evaluation stack context, which is popped again
                // whether Work returns or throws.
                interpreter.Engine.EvaluationStack.PushContext();
                try
                {
                    outArgs = blockProcessor.Work();
                }
                finally
                {
                    interpreter.Engine.EvaluationStack.PopContext();
                    dbgEvent.type = DebuggerEvent.Types.ParallelDebugEnd;
                    DirectInterpreter.Contexts.RaiseDebuggerCallback(interpreter, dbgEvent);
                }
            }
            finally
            {
                // Sits in the outer finally, so the position vectors created above are released
                // even when the kernel throws or is rejected during setup.
                if (posMatrix != null)
                    posMatrix.Release();
                if (blkPosMatrix != null)
                    blkPosMatrix.Release();
                if (blkIdxMatrix != null)
                    blkIdxMatrix.Release();
                if (blkDimMatrix != null)
                    blkDimMatrix.Release();
            }

            // Step 5: test for validity and convert to output object
            switch (outArgs.Length)
            {
                // No outputs give an empty value, one output is returned directly, and two or more
                // are wrapped in a QMultiVarRef.
                case 0:
                    return QValue.Empty;
                case 1:
                    return outArgs[0];
                default:
                    return new QMultiVarRef(outArgs);
            }
        }


        /// <summary>
        /// Calculates how to optimally assign the total number of threads to the block and grid dimensions of the kernel
        /// launch configuration.
        /// </summary>
        /// <param name="qv_size"></param>
        /// <param name="serialLoop"></param>
        /// <param name="blkdim1"></param>
        /// <param name="blkdim2"></param>
        /// <param name="blkdim3"></param>
        /// <param name="griddim1"></param>
        /// <param name="griddim2"></param>
        /// <param name="griddim3"></param>
        /// <returns></returns>
        private bool SetupBlockDimensions(QValue qv_size, bool serialLoop,
            out int blkdim1, out int blkdim2, out int blkdim3,
            out int dim1, out int dim2, out int dim3,
            out int griddim1, out int griddim2, out int griddim3)
        {
            // A block extent of zero means "choose automatically"; only a two-row size matrix
            // supplies explicit block extents.
            blkdim1 = blkdim2 = blkdim3 = 0;
            switch (qv_size.type)
            {
                case QValue.Types.QVT_MATRIX:
                    Matrix qmdim = (Matrix)qv_size.value;
                    // A vector gives up to three data extents, and missing ones default to 1; for
                    // example [64,32] gives 64x32x1.
                    if (qmdim.numdims == 1)
                    {
                        dim1 = (int)qmdim[0];
                        dim2 = qmdim.numel > 1 ? (int)qmdim[1] : 1;
                        dim3 = qmdim.numel > 2 ? (int)qmdim[2] : 1;
                    }
                    else if (qmdim.numdims == 2)
                    {
                        // For a two-row matrix, row 0 holds the data extents and row 1 the block
                        // extents; for example [[512,512],[16,16]] gives data 512x512x1 and blocks
                        // 16x16x1.
                        dim1 = (int)qmdim[0, 0];
                        dim2 = qmdim.dim2 > 1 ? (int)qmdim[0, 1] : 1;
                        dim3 = qmdim.dim2 > 2 ? (int)qmdim[0, 2] : 1;
                        blkdim1 = (int)qmdim[1, 0];
                        blkdim2 = qmdim.dim2 > 1 ? (int)qmdim[1, 1] : 1;
                        blkdim3 = qmdim.dim2 > 2 ? (int)qmdim[1, 2] : 1;
                    }
                    else 
                        throw new InvalidOperationException("serial_do/parallel_do: the first argument should be a vector!");

                    break;

                // A scalar N becomes the 1xNx1 shape. One-dimensional position code therefore
                // works along dimension 2, using g2, n and blkdim2.
                case QValue.Types.QVT_SCALAR:
                    dim1 = 1;
                    dim2 = Convert.ToInt32(qv_size.value);
                    dim3 = 1;
                    break;

                default:
                    // Any other type of size argument is rejected.
                    throw new InvalidOperationException("serial_do/parallel_do: the first argument should be a vector!");
            }


            // Step 1: determine optimal block sizes
            if (dim1 == 0 || dim2 == 0 || dim3 == 0)
            {
                // No need to call the thing at all - just return an empty result
                griddim1 = griddim2 = griddim3 = 1;
                // The out block extents are already zero here, and the caller discards everything
                // on a false result.
                return false;
            }

            // N1..N3 are the padded extents used only to derive the grid size; dim1..dim3 stay the
            // real data extents that later bounds checks compare against.
            int N1 = dim1,
                N2 = dim2,
                N3 = dim3;

            int blkSize = vdxParams.MaxThreadsPerBlock;

            if (blkdim1 == 0)
            {
                // Automatic shaping rejects a third dimension that exceeds the per-block thread
                // limit.
                if (dim3 > blkSize)
                    throw new InvalidOperationException(string.Format("(parallel_do) The block size in the 3rd dimension ({0}) exceeds the maximum allowed ({1})!", dim3, blkSize));

                // Optimized auto-assignment of number of threads to block dimensions & grid dimensions for optimum thread utilization
                CuEngine.CalculateBlockShape(CuMgr.Engine, vdxParams.MaxThreadsPerBlock, true, dim1, dim2, dim3, 3,
                                            out blkdim1, out blkdim2, out blkdim3);
                // Percentage of a block's capacity that is used, relative to the smaller of the
                // thread limit and the total data size. Example: a 16x16x1 block over 100x100x1
                // data gives 256*100/min(1024,10000) = 25.
                int occ = blkdim1 * blkdim2 * blkdim3 * 100 / Math.Min(vdxParams.MaxThreadsPerBlock, dim1 * dim2 * dim3);

                // Below 85 the extents are rounded up so that whole blocks cover the data; the
                // extra positions are later rejected by the per-position bounds check.
                if (occ < 85)
                {
                    // We can waste at most 15% of all threads.
                    if (dim1 == 1 && dim3 == 1)
                    {
                        // Vector case
                        var whalf = (Math2.NextPow2(vdxParams.MaxThreadsPerBlock) >> 1);
                        // Rounds dim2 up to a multiple of whalf with a mask, which is exact when
                        // whalf is a power of two; for example, with whalf 512, dim2 1000 becomes
                        // 1024.
                        N2 = (dim2 + whalf - 1) & ~(whalf - 1);
                    }
                    else
                    {
                        // Matrix case
                        if (N1 > 31)
                            N1 = (N1 + 31) & ~31;
                        else if (N1 > 15)
                            N1 = (N1 + 15) & ~15;
                        else if (N1 > 3)
                            N1 = (N1 + 3) & ~3;

                        // Each extent is rounded up to a multiple of 32, 16 or 4 depending on its
                        // size: 100 becomes 128, 20 becomes 32, 5 becomes 8, and 3 or less is left
                        // alone.
                        if (N2 > 31)
                            N2 = (N2 + 31) & ~31;
                        else if (N2 > 15)
                            N2 = (N2 + 15) & ~15;
                        else if (N2 > 3)
                            N2 = (N2 + 3) & ~3;

                        // Same rounding for the third extent.
                        if (N3 > 31)
                            N3 = (N3 + 31) & ~31;
                        else if (N3 > 15)
                            N3 = (N3 + 15) & ~15;
                        else if (N3 > 3)
                            N3 = (N3 + 3) & ~3;
                    }
                }

            }
            else if (dim1 % blkdim1 > 0 || dim2 % blkdim2 > 0 || dim3 % blkdim3 > 0)
            {
                // Explicit block extents that do not divide the data are handled by padding each
                // extent up to the next multiple. Example: dim2 1000 with blkdim2 256 gives N2
                // 1024 and therefore 4 blocks.
                if (dim1 == 1 && dim3 == 1)
                {
                    // Vector case
                    N2 = ((dim2 + blkdim2 - 1) / blkdim2) * blkdim2;
                }
                else
                {
                    // Matrix case
                    N1 = ((dim1 + blkdim1 - 1) / blkdim1) * blkdim1;
                    N2 = ((dim2 + blkdim2 - 1) / blkdim2) * blkdim2;
                    N3 = ((dim3 + blkdim3 - 1) / blkdim3) * blkdim3;
                }
            }

            // Rejects any data extent smaller than its block extent; extents that are not
            // multiples are already covered by the padding above.
            if (dim1 < blkdim1 || dim2 < blkdim2 || dim3 < blkdim3)
                throw new InvalidOperationException(string.Format(
                "(serial_do/parallel_do) The data dimensions ({3},{4},{5}) must be a multiple of the block dimensions ({0}x{1}x{2}).",
                blkdim1, blkdim2, blkdim3, dim1, dim2, dim3));


            // Accepts up to twice the device limit, so with a limit of 1024 a block may hold up to
            // 2048 threads here.
            if (blkdim1 * blkdim2 * blkdim3 > 2 * vdxParams.MaxThreadsPerBlock) // note: might be <=  maximum threads per block 
                throw new InvalidOperationException(string.Format(
                    "(serial_do/parallel_do) Invalid block dimensions for kernel ({0}x{1}x{2}), the maximum number of threads is {3}.",
                    blkdim1, blkdim2, blkdim3, 2 * vdxParams.MaxThreadsPerBlock));

            // Step 3: determine grid size for given data size and block size
            griddim1 = N1 / blkdim1;
            // Counts blocks over the padded extents; for example, N2 1024 / blkdim2 256 gives
            // griddim2 4. Positions in the overhanging part of the last block are later found to
            // be out of bounds.
            griddim2 = N2 / blkdim2;
            griddim3 = N3 / blkdim3;

            return true;
        }


        /// <summary>
        /// Computes block positions 
        /// </summary>
        public abstract class BlockProcessor : MarshalByRefObject
        {
            /// <summary>
            /// Copied once at construction, so later changes to the params object do not affect
            /// this processor.
            /// </summary>
            protected ParallelEmulationParams.Model emuModel;

            protected BlockProcessor(ParallelEmulationParams @params)
            {
                // -1 means no position has been set yet; the pos getter then reports (0,0,0).
                linearPos = -1;
                emuModel = @params.model;
            }

            /// <summary>
            /// interpreter running the computation
            /// </summary>
            public DirectInterpreter interpreter { get; private set; }

            /// <summary>
            /// pass execution of kernel function to the block processor
            /// </summary>
            protected FunctionDescriptor functionDescriptor { get; private set; }
            /// <summary>
            /// The same array EmulateParallelDo built; its special-parameter entries are
            /// overwritten in place as the emulated thread changes.
            /// </summary>
            protected QValue[] functionArgs { get; private set; }
            protected QTypedObject closure { get; private set; }

            /// <summary>
            /// Null for special parameters that are scalars or not declared; 2-D and 3-D positions
            /// are written into these shared vectors.
            /// </summary>
            protected Matrix blkPosMtx { get; private set; }
            protected Matrix blkIdxMtx { get; private set; }
            protected Matrix blkDimMtx { get; private set; }
            protected Matrix blkCntMtx { get; private set; }
            protected Matrix posMtx { get; private set; }

            /// <summary>
            /// -1 when the kernel does not declare the corresponding parameter.
            /// </summary>
            protected int blkPosIdx { get; private set; }
            protected int blkIdxIdx { get; private set; }
            protected int blkDimIdx { get; private set; }
            protected int blkCntIdx { get; private set; }
            protected int posIdx { get; private set; }



            /// <summary>
            /// Set once by InitalizeDimensions; dims are the real data extents, blkdims the block
            /// extents and griddims the block counts.
            /// </summary>
            public int nDims { get; private set; }
            public int dim1 { get; private set; }
            public int dim2 { get; private set; }
            public int dim3 { get; private set; }
            public int blkdim1 { get; private set; }
            public int blkdim2 { get; private set; }
            public int blkdim3 { get; private set; }
            public int griddim1 { get; private set; }
            public int griddim2 { get; private set; }
            public int griddim3 { get; private set; }


            /// <summary>
            /// Each read returns a new array, so callers may change it without affecting the
            /// processor.
            /// </summary>
            public int[] griddims { get { return new int[] { griddim1, griddim2, griddim3 }; } }
            public int[] blkdims { get { return new int[] { blkdim1, blkdim2, blkdim3 }; } }
            public int[] dims { get { return new int[] { dim1, dim2, dim3 }; } }

            /// <summary>
            /// Base processors track no barriers; the debugger queries these three hooks and gets
            /// neutral answers unless a subclass overrides them.
            /// </summary>
            public virtual int? getBarrier(int linearBlockPos)
            {
                return null;
            }

            public virtual bool isBlockPosFinished(int linearBlockPos)
            {
                return false;
            }

            public virtual bool switchToBlockPos(int linearBlockPos)
            {
                return false;
            }

            /// <summary>
            /// Runs the whole launch and returns the values of the kernel's output arguments, in
            /// their declared order.
            /// </summary>
            public abstract QValue[] Work();


            /// <summary>
            /// Internal position in a blocked multi-dimensional space, 
            /// linearized to simplify array access and computed once per work unit.
            /// Use this for regular array accesses in the primary outer dimension.
            /// </summary>
            public int linearPos { get; private set; }

            /// <summary>
            /// parameters specific to a virtual / physical device
            /// </summary>
            public ParallelDoInterpreter.VirtualDeviceParams vdxParams { get; private set; }

            /// <summary>
            /// This and the three properties below are filled by InitializeWarps and feed the
            /// occupancy figure shown to the debugger.
            /// </summary>
            public int sharedMemBytes { get; private set; }

            public int registerCount { get; private set; }

            public int numWarpsPerBlock { get; private set; }

            public int numWarpsActive { get; private set; }

            public int maxBlocksPerSM { get; private set; }

            /// <summary>
            /// Decodes linearPos with the third coordinate varying fastest, over the padded extents
            /// blkdim*griddim. Example: blocks 16x16x1 and grid 2x2x1 give extents 32x32x1, and
            /// linearPos 70 decodes to (2,6,0).
            /// </summary>
            public int[] pos
            {
                get
                {
                    var ret = new int[3];
                    if (this.linearPos >= 0)
                    {
                        ret[0] = this.linearPos / (blkdim3 * griddim3 * blkdim2 * griddim2);
                        ret[1] = this.linearPos / (blkdim3 * griddim3) % (blkdim2 * griddim2);
                        ret[2] = this.linearPos % (blkdim3 * griddim3);
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Same decoding but over the real data extents with no block padding; for example,
            /// index 70 in 100x50x1 data gives (1,20,0).
            /// </summary>
            public int[] GetPositionForLinearUnstrided(int index)
            {
                var ret = new int[3];
                ret[0] = index / (dim3 * dim2);
                ret[1] = index / dim3 % dim2;
                ret[2] = index % dim3;
                return ret;

            }

            /// <summary>
            /// Returns the corner position of a block given its linear index. Example: grid 2x2x1
            /// with 16x16x1 blocks maps index 3 to (16,16,0).
            /// </summary>
            public int[] GetPositionForBlock(int blockIndex)
            {
                var ret = new int[3];
                ret[0] = blockIndex / (griddim3 * griddim2) * blkdim1;
                ret[1] = blockIndex / griddim3 % griddim2 * blkdim2;
                ret[2] = blockIndex % griddim3 * blkdim3;
                return ret;
            }

            /// <summary>
            /// The block that contains the current position, found by dividing each coordinate by
            /// the block extent; (2,6,0) with 16x16x1 blocks lies in block (0,0,0).
            /// </summary>
            public int[] blkidx
            {
                get
                {
                    var ret = new int[3];
                    int[] pos = this.pos;
                    ret[0] = pos[0] / blkdim1;
                    ret[1] = pos[1] / blkdim2;
                    ret[2] = pos[2] / blkdim3;
                    return ret;
                }
            }

            /// <summary>
            /// The offset inside the block, found as the remainder per coordinate; (18,6,0) with
            /// 16x16x1 blocks gives (2,6,0).
            /// </summary>
            public int[] blkpos
            {
                get
                {
                    var ret = new int[3];
                    int[] pos = this.pos;
                    ret[0] = pos[0] % blkdim1;
                    ret[1] = pos[1] % blkdim2;
                    ret[2] = pos[2] % blkdim3;
                    return ret;
                }
            }

            /// <summary>
            /// Row-major over the grid with the last coordinate varying fastest; block (1,1,0) in a
            /// 2x2x1 grid gives 3.
            /// </summary>
            public int linearBlockIndex
            {
                get
                {
                    var blkidx = this.blkidx;
                    return (blkidx[0] * griddim2 + blkidx[1]) * griddim3 + blkidx[2];
                }
            }

            /// <summary>
            /// Row-major inside the block; blkpos (2,6,0) in a 16x16x1 block gives (2*16+6)*1+0 =
            /// 38. This is also the thread id used by the barrier-aware processor.
            /// </summary>
            public int linearBlockPos
            {
                get
                {
                    var blkpos = this.blkpos;
                    return (blkpos[0] * blkdim2 + blkpos[1]) * blkdim3 + blkpos[2];
                }
            }

            public int numThreads
            {
                get { return blkdim1 * blkdim2 * blkdim3; }
            }

            /// <summary>
            /// Multiplies active warps by resident blocks and scales by the per-SM warp limit; for
            /// example, 8 warps and 1 block against 48 gives about 16.7 percent.
            /// </summary>
            public double occupancy
            {
                get
                {
                    var numBlocksPerSM = numWarpsActive * maxBlocksPerSM;
                    return numBlocksPerSM * 100.0 / vdxParams.MaxWarpsPerStreamingProcessor;
                }
            }

            /// <summary>
            /// Global warp number: 8 warps per block, block index 3 and linearBlockPos 70 with warp
            /// size 32 give 3*8 + 70/32 = 26.
            /// </summary>
            public int warpIndex
            {
                get { return this.linearBlockIndex * numWarpsPerBlock + this.linearBlockPos / vdxParams.WarpSize; }
            }

            /// <summary>
            /// Total blocks in the grid; for example, 2x2x1 gives 4.
            /// </summary>
            public int totalNumBlocks
            {
                get { return griddim1 * griddim2 * griddim3; }
            }

            /// <summary>
            /// Warps per block times total blocks; this counts whole warps, including those only
            /// partly filled.
            /// </summary>
            public int totalNumWarps
            {
                get { return numWarpsPerBlock * totalNumBlocks; }
            }


            /// <summary>
            /// This is the name of the executed kernel
            /// </summary>
            public string kernelName
            {
                get { return functionDescriptor.name; }
            }

            /// <summary>
            /// This is the name of the module where the kernel is executed
            /// </summary>
            public string moduleName
            {
                get { return functionDescriptor.declaring_module; }
            }

            /// <summary>
            /// If set, halts execution when then the specified linear block position and the block index are reached.
            /// The value is reset to null immediately upon a breakpoint event.
            /// </summary>
            public int? debugBreakOnLinearBlockIndex { get; set; }

            /// <summary>
            /// Used by the device property of debug context to query and 
            /// indicate the position processed when the execution stopped the next time.
            /// </summary>
            public int? debugBreakOnLinearBlockPos { get; set; }


            /// <summary>
            /// Stores references only; it must run before the other initializers because they read
            /// functionArgs and vdxParams.
            /// </summary>
            internal void InitializeCall(DirectInterpreter interpreter, FunctionDescriptor functionDescriptor, QValue[] functionArgs, 
                                            QTypedObject closure, VirtualDeviceParams vdxParams)
            {
                this.interpreter = interpreter;
                this.functionDescriptor = functionDescriptor;
                this.functionArgs = functionArgs;
                this.closure = closure;
                this.vdxParams = vdxParams;
            }

            /// <summary>
            /// Records where the special parameters live; SetBlockPos and SetBlockIdx write into
            /// them later for every emulated thread.
            /// </summary>
            internal void InitializeVariables(Matrix blkPos, Matrix blkIdx, Matrix blkDim, Matrix blkCnt, Matrix pos,
                                              int blkPosIdx, int blkIdxIdx, int blkDimIdx, int blkCntIdx, int posIdx)
            {
                this.blkPosMtx = blkPos;
                this.blkIdxMtx = blkIdx;
                this.blkDimMtx = blkDim;
                this.blkCntMtx = blkCnt;
                this.posMtx = pos;

                this.blkPosIdx = blkPosIdx;
                this.blkIdxIdx = blkIdxIdx;
                this.blkDimIdx = blkDimIdx;
                this.blkCntIdx = blkCntIdx;
                this.posIdx = posIdx;
            }

            /// <summary>
            /// Also writes blkdim and blkcnt into the kernel arguments once, because they stay
            /// fixed for the whole launch. Example in 1-D: dim2 1000 with blkdim2 256 yields blkdim
            /// 256 and blkcnt 4.
            /// </summary>
            internal void InitalizeDimensions(int nDims, int dim1, int dim2, int dim3, 
                                              int blkdim1, int blkdim2, int blkdim3,
                                              int griddim1, int griddim2, int griddim3)
            {
                this.nDims = nDims;
                this.dim1 = dim1;
                this.dim2 = dim2;
                this.dim3 = dim3;
                this.blkdim1 = blkdim1;
                this.blkdim2 = blkdim2;
                this.blkdim3 = blkdim3;
                this.griddim1 = griddim1;
                this.griddim2 = griddim2;
                this.griddim3 = griddim3;

                if (blkDimIdx >= 0)
                {
                    switch (nDims)
                    {
                        case 1:
                            // In 1-D the block lies along dimension 2, where a scalar size is
                            // placed.
                            functionArgs[blkDimIdx].value = (double)blkdim2;
                            break;
                        case 2:
                            // In 2-D and 3-D the extents go into the shared vector instead of
                            // replacing a scalar value.
                            blkDimMtx[0] = blkdim1;
                            blkDimMtx[1] = blkdim2;
                            break;
                        case 3:
                            blkDimMtx[0] = blkdim1;
                            blkDimMtx[1] = blkdim2;
                            blkDimMtx[2] = blkdim3;
                            break;
                    }
                }

                if (blkCntIdx >= 0)
                {
                    switch (nDims)
                    {
                        case 1:
                            // In 1-D the block count likewise comes from dimension 2, where a
                            // scalar size is placed.
                            functionArgs[blkCntIdx].value = (double)griddim2;
                            break;
                        case 2:
                            blkCntMtx[0] = griddim1;
                            blkCntMtx[1] = griddim2;
                            break;
                        case 3:
                            blkCntMtx[0] = griddim1;
                            blkCntMtx[1] = griddim2;
                            blkCntMtx[2] = griddim3;
                            break;
                    }
                }
            }

            /// <summary>
            /// Estimates how many warps and blocks can be resident at once under the warp, register
            /// and shared-memory limits. With the defaults, a 256-thread block gives 8 warps per
            /// block, 8 active warps, 1 block per SM and about 16.7 percent occupancy.
            /// </summary>
            internal void InitializeWarps(FunctionDescriptor kf)
            {
                // A kernel that declares no shared memory is charged the device's full per-block
                // amount, so the zero branches below apply only when the device reports zero
                // shared memory.
                sharedMemBytes = kf.sharedMemSize == 0 ? vdxParams.MaxSharedMemoryPerBlock : kf.sharedMemSize;

                //Fermi 
                registerCount = 24;

                // Ceiling division: a 100-thread block with warp size 32 needs 4 warps.
                numWarpsPerBlock = (numThreads + vdxParams.WarpSize - 1) / vdxParams.WarpSize;              // Number of warps per thread block

                int maxWarpsPerSMallowed = vdxParams.MaxWarpsPerStreamingProcessor;
                // Integer division: 8192 registers / (24 * 32) allows 10 warps.
                int maxWarpsAllowedByRegisterLimits = vdxParams.MaxRegistersPerBlock / (registerCount * vdxParams.WarpSize);
                // Counts how many blocks fit in shared memory and multiplies by warps per block;
                // 32768/32768 * 8 gives 8.
                int maxWarpsAllowedBySharedMemory = (sharedMemBytes == 0) ? numWarpsPerBlock : (vdxParams.MaxSharedMemoryPerBlock / sharedMemBytes) * numWarpsPerBlock;
                // The smallest of the four limits; in the example it is min(48,10,8,8) = 8.
                numWarpsActive = Math2.Min(maxWarpsPerSMallowed, maxWarpsAllowedByRegisterLimits, maxWarpsAllowedBySharedMemory, numWarpsPerBlock); //number of warps residing simultaneously

                // Each blockLimit expresses one resource as a number of blocks: the warp budget,
                // the registers for a whole block, the shared memory per block, and the grid size.
                int blockLimit1 = maxWarpsPerSMallowed / numWarpsActive;
                int blockLimit2 = vdxParams.MaxRegistersPerBlock / (registerCount * numWarpsPerBlock * vdxParams.WarpSize);
                int blockLimit3 = (sharedMemBytes == 0) ? blockLimit1 : (vdxParams.MaxSharedMemoryPerBlock / sharedMemBytes);
                int blockLimit4 = griddim1 * griddim2 * griddim3;
                // In the example min(6, 1, 1, gridBlocks) = 1, because a single 256-thread block
                // already uses 6144 of the 8192 registers.
                maxBlocksPerSM = Math2.Min(blockLimit1, blockLimit2, blockLimit3, blockLimit4);                    // The actual number of blocks residing in parallel on a single SM
                
            }


            /// <summary>
            /// Returns true if the given position was stable, false if it was out of bounds of the grid
            /// </summary>
            /// <param name="g1"></param>
            /// <param name="g2"></param>
            /// <param name="g3"></param>
            /// <param name="m"></param>
            /// <param name="n"></param>
            /// <param name="k"></param>
            protected bool SetBlockPos(int g1, int g2, int g3, int m, int n, int k)
            {
                // Combines block coordinates g1..g3 with in-block offsets m,n,k into a global
                // position, publishes it to the kernel's pos and blkpos parameters, updates
                // linearPos, and reports whether the position lies within the real data.
                bool isStable = true;
                switch (nDims)
                {
                    case 1:
                        // 1-D launches use only g2 and n. Example: blkdim2 256 with g2 3 and n 10
                        // gives 778, which is in bounds for dim2 1000; n 240 gives 1008, which is
                        // out of bounds.
                        linearPos = g2 * blkdim2 + n;

                        if (posIdx >= 0)
                        {
                            functionArgs[posIdx].value = (double)linearPos;
                            // Scalar values are written both into functionArgs and into the
                            // interpreter's local context under the parameter name; vector
                            // positions are written into the shared matrices instead.
                            interpreter.LocalContext["pos"] = linearPos;
                        }

                        if (blkPosIdx >= 0)
                        {
                            functionArgs[blkPosIdx].value = (double)n;
                            interpreter.LocalContext["blkpos"] = n;
                        }

                        isStable = linearPos < dim2;
                        break;

                    case 2:
                        // In 2-D, g1 and m give the first coordinate and g2 and n the second; the
                        // third is ignored.
                        int xpos = g1 * blkdim1 + m;
                        int ypos = g2 * blkdim2 + n;

                        // The vectors are updated in place, so every context holding them sees the
                        // new position.
                        if (posMtx != null)
                        {
                            posMtx.BeginWrite();
                            posMtx[0] = (double)xpos;
                            posMtx[1] = (double)ypos;
                        }

                        if (blkPosIdx >= 0)
                        {
                            blkPosMtx.BeginWrite();
                            blkPosMtx[0] = m;
                            blkPosMtx[1] = n;
                        }

                        // Row-major over the padded second extent; xpos 2 and ypos 6 with
                        // griddim2*blkdim2 32 give 70, which the pos getter decodes back to
                        // (2,6,0).
                        linearPos = (ypos) + (xpos) * griddim2 * blkdim2;

                        isStable = xpos < dim1 && ypos < dim2;
                        break;

                    case 3:
                        // In 3-D, g3 and k supply the third coordinate in the same way.
                        xpos = g1 * blkdim1 + m;
                        ypos = g2 * blkdim2 + n;
                        int zpos = g3 * blkdim3 + k;

                        if (posMtx != null)
                        {
                            posMtx.BeginWrite();
                            posMtx[0] = (double)xpos;
                            posMtx[1] = (double)ypos;
                            posMtx[2] = (double)zpos;
                        }

                        if (blkPosIdx >= 0)
                        {
                            blkPosMtx.BeginWrite();
                            blkPosMtx[0] = m;
                            blkPosMtx[1] = n;
                            blkPosMtx[2] = k;
                        }

                        // Third coordinate fastest: with padded extents 32x32x4, the position
                        // (1,2,3) gives 3 + (2 + 1*32)*4 = 139.
                        linearPos = (zpos) + (ypos + xpos * griddim2 * blkdim2) * griddim3 * blkdim3;

                        isStable = xpos < dim1 && ypos < dim2 && zpos < dim3;
                        break;
                }

                // Runs the debugger hooks after the position is fully published, so a breakpoint
                // sees consistent pos and blkpos values.
                OnPositionChanged();
                return isStable;
            }

            /// <summary>
            /// Copies step-into mode from the context at index 1 of DirectInterpreter.Contexts into
            /// the current thread's context, and fires pending break targets when the current
            /// position matches them.
            /// </summary>
            void OnPositionChanged()
            {
                
                // Handle step mode
                if (DirectInterpreter.Contexts.ElementAt(1).DebugStepMode == DirectInterpreter.StepModes.StepInto)
                    interpreter.LocalContext.DebugStepMode = DirectInterpreter.StepModes.StepInto;

                // Handle breakpoints where we know when the position is requested
                if (debugBreakOnLinearBlockPos.HasValue)
                {
                    // With both targets set, it stops only at that exact thread in that exact
                    // block; both are cleared before stopping, so the break fires once.
                    if (debugBreakOnLinearBlockIndex.HasValue)
                    {
                        if (debugBreakOnLinearBlockPos.Value == linearBlockPos)
                        {
                            if (debugBreakOnLinearBlockIndex.Value == linearBlockIndex)
                            {
                                debugBreakOnLinearBlockIndex = null;
                                debugBreakOnLinearBlockPos = null;
                                interpreter.RaiseBreakpoint(DebuggerEvent.Types.Stop);
                            }
                        }
                    }
                }

                    // Handle breakpoints where we do not know where the position will occur
                if (debugBreakOnLinearBlockIndex != null)
                {
                    // With only a block target set, it stops at the first position visited in that
                    // block. A position target without a block target never triggers.
                    if (debugBreakOnLinearBlockPos == null)
                    {
                        if (debugBreakOnLinearBlockIndex.Value == linearBlockIndex)
                        {
                            debugBreakOnLinearBlockIndex = null;
                            interpreter.RaiseBreakpoint(DebuggerEvent.Types.Stop);
                        }
                    }
                }
                
                
                
            }


            /// <summary>
            /// Callers invoke this only when the kernel declares blkidx, because case 1 writes
            /// through blkIdxIdx without checking it.
            /// </summary>
            protected void SetBlockIdx(int g1, int g2, int g3)
            {
                switch (nDims)
                {
                    case 1:
                        // In 1-D the block index is g2, because a scalar size is placed in
                        // dimension 2.
                        functionArgs[blkIdxIdx].value = (double)g2;
                        interpreter.LocalContext["blkidx"] = g2;
                        break;
                    // In 2-D and 3-D the grid coordinates go into the shared vector in place.
                    case 2:
                        blkIdxMtx.BeginWrite();
                        blkIdxMtx[0] = g1;
                        blkIdxMtx[1] = g2;
                        break;
                    case 3:
                        blkIdxMtx.BeginWrite();
                        blkIdxMtx[0] = g1;
                        blkIdxMtx[1] = g2;
                        blkIdxMtx[2] = g3;
                        break;
                }
            }
        }

        /// <summary>
        /// Simple sequential processor (no barrier support)
        /// </summary>
        private sealed class SimpleSequentialProcessor : BlockProcessor
        {
            public SimpleSequentialProcessor(ParallelEmulationParams @params) : base(@params)
            {
                
            }

            /// <summary>
            /// Visits every block and every in-range thread in row-major order, calling the kernel
            /// once per position with no context switching, so barriers and shared memory are not
            /// emulated here.
            /// </summary>
            public override QValue[] Work()
            {
                for (int g1 = 0; g1 < griddim1; g1++)
                {
                    for (int g2 = 0; g2 < griddim2; g2++)
                    {
                        for (int g3 = 0; g3 < griddim3; g3++)
                        {
                            if (blkIdxIdx >= 0)
                                SetBlockIdx(g1, g2, g3);

                            // Clamps the last block to the data; with dim2 1000, blkdim2 256 and
                            // g2 3, only 232 threads run.
                            int bb1 = Math.Min(blkdim1, dim1 - g1 * blkdim1);
                            int bb2 = Math.Min(blkdim2, dim2 - g2 * blkdim2);
                            int bb3 = Math.Min(blkdim3, dim3 - g3 * blkdim3);

                            for (int m = 0; m < bb1; m++)
                            {
                                for (int n = 0; n < bb2; n++)
                                {
                                    for (int k = 0; k < bb3; k++)
                                    {
                                        if (SetBlockPos(g1, g2, g3, m, n, k))
                                        {
                                            foreach (var fa in functionArgs)
                                                fa.Retain();

                                            interpreter.UserFunctionCall(functionDescriptor, closure, functionArgs);
                                            // Clears whatever the call left on the evaluation
                                            // stack so it does not accumulate across threads.
                                            interpreter.Engine.EvaluationStack.Clear();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Collects no outputs, so a launch through this processor returns an empty result.
                return new QValue[0];
            }

            public override bool isBlockPosFinished(int linearBlockPos)
            {
                // Positions run in increasing linearBlockPos order, so every lower position in the
                // block has already finished.
                return linearBlockPos < this.linearBlockPos;
            }
        }

        /// <summary>
        /// Processes data in blocks assigning threads from the same block sequentially,
        /// one thread after another.
        /// Supports barriers and shared memory.
        /// </summary>
        private sealed class SequentialBlockProcessor : BlockProcessor
        {
            /// <summary>
            /// Used only to shuffle thread order under the MimickedConcurrency model.
            /// </summary>
            private readonly Random random = new Random();
            
            /// <summary>
            /// Indexed by thread id. Slot 0 is null while thread 0 runs in the interpreter's own
            /// context; each switch stores the context returned by ContextSwitch into the slot of
            /// the thread being left.
            /// </summary>
            private DirectInterpreter.Context[] threadContexts; // for each thread
            /// <summary>
            /// Shared matrices of the current block in allocation order: filled in allocation mode
            /// and handed out again by index in replay mode.
            /// </summary>
            private List<Matrix> sharedMemMatrices;
            /// <summary>
            /// Highest barrier count known to have been reached by all threads, plus one;
            /// isBlockPosFinished compares per-thread counts against it.
            /// </summary>
            private int maxBarrier;
            /// <summary>
            /// Set once any thread reports through SyncThreadsHandler that it has finished the
            /// kernel.
            /// </summary>
            private bool finalBarrierReached;
            /// <summary>
            /// Fields rather than locals because SyncThreadsHandler and switchToBlockPos both need
            /// the current block and thread.
            /// </summary>
            private int threadId, g1, g2, g3;
            /// <summary>
            /// Maps an execution slot to an in-block offset, so threads can run in shuffled order.
            /// </summary>
            private int[]           threadPosPermutation;

            public SequentialBlockProcessor(ParallelEmulationParams @params): base(@params)
            {
                
            }

            public override QValue[] Work()
            {
                // True means shared allocations create new matrices; false means they replay the
                // ones already recorded, so every thread of a block gets the same k-th matrix.
                bool sharedMemInit      = false;
                int sharedMemCounter    = 0;
                sharedMemMatrices       = new List<Matrix>();

                maxBarrier              = 0;
                finalBarrierReached     = false;

                // Contexts for all threads of one block, reused for every block.
                threadContexts = new DirectInterpreter.Context[numThreads];

                //Initialize the contexts of all threads but the first; the first thread runs in the current context.
                for (int o = 1; o < numThreads; o++)
                {
                    var context = new DirectInterpreter.Context(interpreter, false) { fd = functionDescriptor, sourceFileName = interpreter.Program.source_filename };
                    // g1..g3 are still zero at this point, so these contexts start out set up for
                    // the first block.
                    ReinitContext(context, g1, g2, g3, o);
                    threadContexts[o] = context;
                }

                // Builds the thread order for the first block; later blocks rebuild it in the main
                // loop.
                StartNewBlock();

                // When sharedMemInit is set, allocates a zeroed CPU matrix and records it;
                // otherwise it returns the next recorded matrix and throws if a thread allocates
                // more than were recorded. In both cases a reference is added before returning.
                CoreLibrary.AllocatorFunction sharedMemAllocator = (engine, dims) =>
                {
                    Matrix dm;
                    if (sharedMemInit)
                    {
                        dm = engine.MatrixFactory.Zeros(AllocationFlags.ForceCPUTarget, interpreter.Engine.FltType, dims);
                        sharedMemMatrices.Add(dm);
                    }
                    else
                    {
                        if (sharedMemCounter >= sharedMemMatrices.Count)
                            throw new NotSupportedException("(shared) Thread-unbalanced shared memory allocations are not supported!");

                        dm = sharedMemMatrices[sharedMemCounter++];

                        if (dm.dim1 != dims[0] &&
                            (dims.Length < 2 || dm.dim2 != dims[1]) &&
                            (dims.Length < 3 || dm.dim3 != dims[2])
                          )
                            throw new NotSupportedException("(shared) Thread-unbalanced shared memory allocations are not supported!");
                    }
                    dm.Addref();
                    return dm;
                };

                // Installed as a static hook so that shared-memory allocations in the kernel go
                // through the allocator above; the result is pushed onto the evaluation stack.
                DirectInterpreter.SharedMemoryHandler = args =>
                {
                    var qm = CoreLibrary.alloc(args, QValue.Types.QVT_MATRIX, sharedMemAllocator);
                    interpreter.Engine.EvaluationStack.Push(qm);
                };


                // Emulates a barrier. The calling thread's count goes up and execution moves
                // round-robin to a valid thread still behind it. When none is behind, the barrier
                // is complete. Example with 4 threads: threads 0 to 2 each hand over in turn, and
                // thread 3 finds everyone at count 1, so control returns to thread 0 in allocation
                // mode.
                DirectInterpreter.SyncThreadsHandler = finished =>
                {
                    var currentContext = interpreter.LocalContext;
                    int currentBarrier = ++currentContext.barrier;
                    finalBarrierReached |= finished;

                    //Switch to a thread that has not reached this barrier
                    int nextThread = threadId;
                    // If no thread is found behind, the loop wraps all the way back to the current
                    // thread, whose count already equals currentBarrier.
                    for (int i = 0; i < numThreads; i++)
                    {
                        if (++nextThread >= numThreads)
                            nextThread = 0;

                        if (threadContexts[nextThread] != null &&
                             threadContexts[nextThread].valid && threadContexts[nextThread].barrier < currentBarrier)
                            break;
                    }

                    //iterate from here
                    if (threadContexts[nextThread] == null ||
                        threadContexts[nextThread].barrier >= currentBarrier)
                    {
                        // All threads have passed this barrier. If this was the finishing call and
                        // no thread is further ahead, it returns true and the block ends.
                        maxBarrier = Math.Max(maxBarrier, currentBarrier+1);
                        if (maxBarrier == currentBarrier + 1 && finished)
                            return true;

                        if (++nextThread >= numThreads)
                            nextThread = 0;
                        // Skips threads whose position lies outside the data, since they never
                        // run.
                        while (!threadContexts[nextThread].valid)
                            if (++nextThread >= numThreads)
                                nextThread = 0;

                        // The first thread past a completed barrier allocates shared memory
                        // afresh.
                        sharedMemInit = true; 
                    }
                    else
                    {
                        maxBarrier = Math.Max(maxBarrier, currentBarrier);
                        // A thread that is catching up replays the allocations already made in
                        // this phase, starting from the first one.
                        sharedMemInit = false;
                        sharedMemCounter = 0;
                    }

                    // Copies output arguments into the next thread's context so writes by earlier
                    // threads carry over.
                    SynchronizeKernelOutputArgs(currentContext, threadContexts[nextThread]);
                    threadContexts[threadId] = interpreter.ContextSwitch(threadContexts[nextThread]);
                    if (interpreter.Engine.EvaluationStack != null)
                        interpreter.Engine.EvaluationStack.Clear();

                    threadId = nextThread;

                    // Derives m,n,k from the permuted offset; offset 38 in a 16x16x1 block gives
                    // (2,6,0).
                    SetBlockPos(g1, g2, g3,
                                threadPosPermutation[threadId] / (blkdim2 * blkdim3),
                                threadPosPermutation[threadId] / blkdim3 % blkdim2,
                                threadPosPermutation[threadId] % blkdim3);
                    // False lets the interpreter continue, now running in the switched-in context.
                    return false;
                };

                // Visits the blocks in row-major order with g3 fastest; the fields g1..g3 are
                // updated so the handlers see the current block.
                try
                {
                    // Process all blocks
                    for (g1 = 0; g1 < griddim1; g1++)
                        for (g2 = 0; g2 < griddim2; g2++)
                            for (g3 = 0; g3 < griddim3; g3++)
                            {
                                if (blkIdxIdx >= 0)
                                    SetBlockIdx(g1, g2, g3);

                                // Any nonzero block coordinate means this is not the first block,
                                // so every context is rebuilt for the new block and all barrier
                                // state is reset.
                                if ((g1 | g2 | g3) > 0)
                                {
                                    for (int ti = 0; ti < numThreads; ti++)
                                    {
                                        if (threadContexts[ti] == null)
                                            threadContexts[ti] = new DirectInterpreter.Context(interpreter, false) {fd = functionDescriptor, sourceFileName = interpreter.Program.source_filename};

                                        ReinitContext(threadContexts[ti], g1,g2,g3, ti);
                                        threadContexts[ti].barrier = 0;
                                    }

                                    maxBarrier = 0;
                                    finalBarrierReached = false;
                                    // Thread 0 again runs in the interpreter's own context, so its
                                    // slot is emptied and filled only when it is first switched
                                    // away from.
                                    threadContexts[0] = null;
                                    StartNewBlock();
                                }

                                // Shared memory is reset for each block, and the first thread
                                // starts in allocation mode.
                                sharedMemInit = true;
                                sharedMemMatrices.Clear();
                                sharedMemCounter = 0;
                                threadId = 0;

                                // The kernel is entered only through the first thread in the
                                // order; the other threads run only when SyncThreadsHandler
                                // switches to their contexts.
                                if (SetBlockPos(g1, g2, g3,
                                            threadPosPermutation[threadId] / (blkdim2 * blkdim3),
                                            threadPosPermutation[threadId] / blkdim3 % blkdim2,
                                            threadPosPermutation[threadId] % blkdim3))
                                {
                                    foreach (var fa in functionArgs)
                                        fa.Retain();

                                    interpreter.UserFunctionCall(functionDescriptor, closure, functionArgs);
                                    interpreter.Engine.EvaluationStack.Clear();
                                }

                                // Outside a kernel call no allocation should create new shared
                                // matrices.
                                sharedMemInit = false;
                            }

                }
                finally
                {
                    // Clears every thread context except slot 0, which still supplies the outputs,
                    // and removes the static hooks so later code is not routed into this
                    // processor.
                    for (int i = 1; i < numThreads; i++)
                        ClearContext(threadContexts[i]);
                    DirectInterpreter.SharedMemoryHandler = null;
                    DirectInterpreter.SyncThreadsHandler = null;
                }
                // Reads each declared output argument by name from thread 0's context.
                return CoreUtils.Map<ArgumentDecl, QValue>(functionDescriptor.outArgs, arg => threadContexts[0][arg.name]);
            }

            /// <summary>
            /// Moves each output value by name: the target's old value is disposed, and the new one
            /// is retained because both contexts now refer to it.
            /// </summary>
            private void SynchronizeKernelOutputArgs(DirectInterpreter.Context from, DirectInterpreter.Context to)
            {
                foreach (var arg in functionDescriptor.outArgs)
                {
                    QValue a1 = from[arg.name];
                    QValue a0 = to[arg.name];
                    to[arg.name] = a1;
                    a0.Dispose();
                    a1.Retain();
                }
            }

            private void StartNewBlock()
            {
                // One entry per thread in the block, starting as the identity; a 4-thread block
                // gives [0,1,2,3].
                threadPosPermutation = new int[blkdim1 * blkdim2 * blkdim3];

                int l = threadPosPermutation.Length;
                for (int di = 0; di < l; di++)
                    threadPosPermutation[di] = di;


                // Only MimickedConcurrency shuffles the order, using as many random swaps as there
                // are threads; otherwise threads run in plain index order.
                if (emuModel == ParallelEmulationParams.Model.MimickedConcurrency)
                {
                    // Swap the positions randomly
                    for (int di = 0; di < l; di++)
                    {
                        var randIdx1 = random.Next(l - 1);
                        var randIdx2 = random.Next(l - 1);
                        var tmp = threadPosPermutation[randIdx1];
                        threadPosPermutation[randIdx1] = threadPosPermutation[randIdx2];
                        threadPosPermutation[randIdx2] = tmp;
                    }
                }
            }

            /// <summary>
            /// Resets a context to the start of the kernel and rebinds all of its variables. The
            /// thread is marked invalid when its position falls outside the data; for example, dim2
            /// 1000 with blkdim2 256, g2 3 and thread 240 gives 1008.
            /// </summary>
            private void ReinitContext(DirectInterpreter.Context ctx, int g1, int g2, int g3, int thread_id)
            {
                ctx.ip = functionDescriptor.ip;
                ctx.valid = true;
                // Check block validity
                int pidx = g1 * blkdim1 + thread_id / (blkdim2 * blkdim3);
                int pidy = g2 * blkdim2 + thread_id / blkdim3 % blkdim2;
                int pidz = g3 * blkdim3 + thread_id % blkdim3;

                // Check for invalid threads
                if (pidx >= dim1 || pidy >= dim2 || pidz >= dim3)
                    ctx.valid = false;

                // clear entire context and set arguments
                ClearContext(ctx);

                // Type parameters are bound by name so that generic kernel code can resolve them
                // in this context.
                foreach (var type_parameter in functionDescriptor.typeArgs)
                    ctx[type_parameter.name] = (QTypeInfo) type_parameter;

                int iarg = 0;
                // Binds parameters to the shared argument values by name and retains each one,
                // because the context now also refers to it.
                for (; iarg < functionDescriptor.inArgs.Length && iarg < functionArgs.Length; iarg++)
                {
                    ctx[functionDescriptor.inArgs[iarg].name] = functionArgs[iarg];
                    // ReSharper disable once PossibleNullReferenceException
                    functionArgs[iarg].Retain();
                }

                // Parameters with no supplied argument get their default, evaluated on the
                // interpreter's stack and popped into this context.
                for (; iarg < functionDescriptor.inArgs.Length; iarg++)
                {
                    if (functionDescriptor.inArgs[iarg].defaultValue != null)
                    {
                        interpreter.EvaluateExpression(functionDescriptor.inArgs[iarg].defaultValue);
                        ctx[functionDescriptor.inArgs[iarg].name] = interpreter.Engine.EvaluationStack.PopValue();
                    }
                    
                }


                // Copies each captured closure field into the context under its field name.
                if (closure != null)
                    foreach (var field in closure.TypeInfo.typedObjectDef.fields.Values)
                        ctx[field.name] = closure.GetValue(interpreter.Engine, field.name);
            }

            private void ClearContext(DirectInterpreter.Context ctx)
            {
                ctx.Clear();
            }

            /// <summary>
            /// Here the argument is a thread id; it returns null when it is out of range or when
            /// that thread has no stored context, as with slot 0 while thread 0 is running.
            /// </summary>
            public override int? getBarrier(int linearBlockPos)
            {
                if (threadContexts == null || linearBlockPos < 0 || linearBlockPos >= threadContexts.Length || threadContexts[linearBlockPos] == null)
                    return null;
                return threadContexts[linearBlockPos].barrier;
            }

            /// <summary>
            /// A thread is finished only after some thread has reported finishing and its own count
            /// has reached maxBarrier; without a stored context, the finishing flag alone decides.
            /// </summary>
            public override bool isBlockPosFinished(int linearBlockPos)
            {
                int? barrier = getBarrier(linearBlockPos);
                if (barrier == null)
                    return finalBarrierReached;
                else
                    return finalBarrierReached && (barrier == maxBarrier);
            }

            /// <summary>
            /// Lets the debugger move execution to another thread of the current block. It refuses
            /// threads outside the data and threads already finished, and otherwise switches
            /// contexts the same way a barrier does.
            /// </summary>
            public override bool switchToBlockPos(int newThreadId)
            {
                if (!threadContexts[newThreadId].valid)
                    return false;

                if (isBlockPosFinished(newThreadId))
                    return false;

                threadContexts[threadId] = interpreter.ContextSwitch(threadContexts[newThreadId]);
                interpreter.Engine.EvaluationStack.Clear();
                threadId = newThreadId;

                // Here the thread id is used directly as the in-block offset.
                SetBlockPos(g1, g2, g3,
                            threadId / (blkdim2 * blkdim3),
                            threadId / blkdim3 % blkdim2,
                            threadId % blkdim3);
                return true;
            }
        }

        static Dictionary<string, int> aei;
    }
}
