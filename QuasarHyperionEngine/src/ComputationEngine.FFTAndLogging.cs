/*
 * Adds engine-level helpers to the computation engine: a launch-shape estimator for kernels, FFT
 * entry points, object pinning, engine property queries, device synchronization and a static
 * message log. The launch estimator chooses block dimensions either through the unit's block-shape
 * calculation or through a joint grid/block optimizer, sizes the grid from occupancy, and returns
 * both shapes through the interpreter stack. Each FFT method either calls the FFT gateway at once
 * or, when a global scheduling queue exists, queues a reorderable command that declares its input
 * read-only and its output write-only. Logging is reference-counted by StartLogging and
 * EndLogging, filters messages through a shared flag mask, buffers them in a static concurrent
 * queue and writes them to a file when the last session ends. Defining HYPERION_LOG here keeps the
 * Conditional log calls made in this file compiled in.
 */
#define HYPERION_LOG
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.Interpreter;
using Quasar.Utils;
using Quasar.HyperionEngine.Devices.OpenCL;
using Quasar.HyperionEngine.Devices.CUDA;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.LoadBalancer;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Gateways;
using Quasar.HyperionEngine.Utility;
using GASS.CUDA.Types;

namespace Quasar.HyperionEngine
{
 #region Computation Engine

 public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
 {
    // Debugging functionalities
    #region Built-in function 'opt_block_cnt'


    [Function(maxArguments = 3)]
    public QValue opt_block_cnt(params QValue[] args)
    {
        // The first argument must be a kernel function; the optional second gives block dimensions
        // and the optional third gives grid dimensions, so one, two or three arguments are
        // accepted.
        if (args[0].type != QValue.Types.QVT_LAMBDAEXPRESSION)
            throw new InvalidOperationException("(opt_block_cnt) parameter 1: kernel function expected!");

        var lambdaToken = (QLambdaExpression)args[0].value;

        IComputeKernel kernel;
        IComputationUnit unit;
        // Picks a kernel implementation from either CPU or GPU targets, together with the
        // computation unit it will run on; failure raises the target implementation error.
        if (!kernelLoadBalancer.GetKernelByPlatform(lambdaToken.functionDescriptor, PlatformTargets.CPU | PlatformTargets.GPU, out kernel, out unit))
            ThrowTargetImplementationError(lambdaToken);

        // Adding one before PrevPow2 means a limit that is already a power of two, e.g. 1024, is
        // passed in as 1025; the rounded result becomes the thread budget for block shaping.
        int maxThreads = kernel.GetMaxThreadsPerBlock(unit) + 1;
        maxThreads = Math2.PrevPow2(maxThreads);
        int ndims = lambdaToken.functionDescriptor.ndims;
        // The descriptor flags pick the occupancy inputs: the shared memory size is passed only
        // when the kernel uses shared memory, and regular grid synchronization limits the grid to
        // resident blocks in CalculateOptimalGridSize.
        bool sharedMemUsedFlag = lambdaToken.functionDescriptor.flags.HasFlag(FunctionFlags.UseSharedMemory);
        bool synchronized = lambdaToken.functionDescriptor.flags.HasFlag(FunctionFlags.UseSynchronization);  // uses __sync_threads() instruction
        bool syncBlocks = lambdaToken.functionDescriptor.flags.HasFlag(FunctionFlags.UseRegularGridSynchronization);
        // Note: We know the maximum grid size along each dimension if 'ndims' dimensions are used (e.g., if 2 dims are used 
        //  we know the max grid size along the X and Y axes)
        //  However: This doesn't mean that we are using the maximum block size!
        int[] maxGridSize = unit.CalculateMaxGridSize(ndims);

        // reqBlockDims stays null unless a second argument is given, and a null value is what
        // selects the automatic block shaping below.
        int[] reqGridDims, reqBlockDims = null;
        // Without an explicit grid, each axis gets the same large default, so the per-axis
        // quotients k below rarely stop a factor from being placed.
        if (args.Length > 2)
            reqGridDims = CoreLibrary.ParseDims(args[2], @default: new[] { 1, 1, 1 });
        else
            reqGridDims = new[] { 1073741824, 1073741824, 1073741824 };
        if (args.Length > 1)
            reqBlockDims = CoreLibrary.ParseDims(args[1], @default: new[] { 1, 1, 1 });
        if (reqBlockDims == null)
        {
            // ************************
            // Getting a good GPU occupancy without knowledge about kernel code (ndims, shared memory, blocking sync)
            // => Hybrid approach: 
            //      a) Derive block dimensions by using the CUDA occupancy calculator. 
            //      b) Derive grid dimensions by using a table-driven optimization approach.
            // ************************
            int[] blockDims = new int[3];
            // Fills the three block extents from the thread budget, shared-memory use, dimension
            // count and per-axis grid limits.
            BlockDimensioning.CalculateBlockShape(unit, maxThreads, sharedMemUsedFlag, ndims, maxGridSize[0], maxGridSize[1], maxGridSize[2], out blockDims[0], out blockDims[1], out blockDims[2]);
            reqBlockDims = blockDims;
        }

        int[] evGridDims = new[] { 1, 1, 1 };
        // A positive block volume takes the factor-distribution path; a block extent of zero or
        // less makes the product non-positive and sends control to the joint grid/block optimizer
        // instead.
        if (reqBlockDims.Prod() > 0)
        {
            // At this point the block dimensions are known
            int optGridSize = CalculateOptimalGridSize(kernel, unit, sharedMemUsedFlag ? lambdaToken.functionDescriptor.sharedMemSize : (int?)null,
                syncBlocks, true, reqBlockDims.Prod(), Int32.MaxValue);

            // Factors of the optimal block count are handed out one at a time across the three
            // grid axes, in the reverse of the order Factors returns them.
            List<int> gridPrimeFactors = Factors(optGridSize);
            gridPrimeFactors.Reverse();
            // k holds how many blocks of the requested block size fit along each axis of the
            // requested grid (integer division), and it shrinks as factors are assigned to that
            // axis.
            int[] k = new[] { reqGridDims[0] / reqBlockDims[0], reqGridDims[1] / reqBlockDims[1], reqGridDims[2] / reqBlockDims[2] };

            int c = 0;
            int c2 = 0;
            int dim = 1;

            // Each pass tries the current factor on one axis, starting at Y and cycling Y, Z, X.
            // For example optGridSize 8 (factors 2,2,2) with k = {32,32,1}: Y takes 2, Z is
            // skipped, X takes 2, Y takes 2 again, giving evGridDims {2,4,1}.
            while (c < gridPrimeFactors.Count)
            {
                if (k[dim] >= gridPrimeFactors[c])
                {
                    k[dim] /= gridPrimeFactors[c];
                    evGridDims[dim] *= gridPrimeFactors[c];
                    c++;
                    c2 = 0;
                }
                else
                {
                    // c2 counts consecutive axes on which the current factor did not fit; after
                    // three misses every axis has been tried, so the factor is dropped and the
                    // count reset.
                    if (++c2 == 3)
                    {
                        c2 = 0;
                        c++;
                    }
                }

                dim = (dim + 1) % 3;
            }

            // When factors were dropped, the shortfall goes to the Y axis as an integer multiple;
            // e.g. with every k equal to 1 the grid stays {1,1,1} and becomes {1,8,1} for
            // optGridSize 8.
            if (evGridDims.Prod() < optGridSize)
                evGridDims[1] *= optGridSize / evGridDims.Prod();

        }
        else
        {
            int maxThreadsPerBlock = unit.MaxThreadsPerBlock;
            var functionDesc = lambdaToken.functionDescriptor;
            // When the kernel's thread limit reaches the unit's block limit, half of it is used as
            // the thread budget, e.g. 1024 against a unit limit of 1024 gives 512; a smaller limit
            // is used as is.
            int effectiveMaxThreads = maxThreads >= maxThreadsPerBlock ? maxThreads / 2 : maxThreads;

            int optGridSize = CalculateOptimalGridSize(kernel, unit, sharedMemUsedFlag ? functionDesc.sharedMemSize : (int?)null,
                syncBlocks, true, effectiveMaxThreads, Int32.MaxValue);

            double evaluationValue = 0;
            // The optimizer chooses block and grid dimensions together from the thread budget,
            // block count, dimension count and requested grid; its evaluation score is not used
            // here.
            syncGridBlockDimensioning.Optimize(effectiveMaxThreads, optGridSize, functionDesc.ndims, reqGridDims, out reqBlockDims, out evGridDims, out evaluationValue);
        }

        // One-dimensional kernels get each shape collapsed to its total size, so their results are
        // one-element vectors, while other kernels keep all three components; the grid is always
        // pushed before the block.
        if (lambdaToken.functionDescriptor.ndims == 1)
        {
            stack.Push(new QValue(new double[] { evGridDims.Prod() }));
            stack.Push(new QValue(new double[] { reqBlockDims.Prod() }));

            // ConstructCellMatrix(2) combines the two values just pushed, and the final Pop takes
            // that combined value off the interpreter stack as the result.
            ConstructCellMatrix(2);
        }
        else
        {
            stack.Push(new QValue(new double[] { evGridDims[0], evGridDims[1], evGridDims[2] }));
            stack.Push(new QValue(new double[] { reqBlockDims[0], reqBlockDims[1], reqBlockDims[2] }));

            ConstructCellMatrix(2);
        }

        return stack.Pop();
    }

    /// <summary>
    /// Turns the unit's occupancy figure into a launch-wide block count: blocks resident per
    /// streaming processor times the processor count, times four more when the kernel does not
    /// synchronize across the grid, optionally rounded with PrevPow2. For example 2 blocks per
    /// processor on 20 processors gives 40 with grid synchronization and 160 without, before
    /// rounding.
    /// </summary>
    int CalculateOptimalGridSize(IComputeKernel kernel, IComputationUnit unit, int? sharedMemSize, bool usesGridSynchronization,
        bool numBlocksPowOfTwo, int numThreads, int maxBlocksLaunchDims)
    {
        // Occupancy = A/B
        // A: active warps per streaming MP (SMX)
        // B: max warps per streaming MP (SMX)

        float occupancy_not_used;
        int numBlocksPerSM;

        unit.CalculateOccupancy(kernel, sharedMemSize, numThreads, maxBlocksLaunchDims, out occupancy_not_used, out numBlocksPerSM);

        var val = new PropertyVal<int>();
        // If the unit does not report its streaming processor count, a single processor is
        // assumed.
        int numSMs = unit.QueryProperty(UnitProperties.NumStreamingProcessors, val) ? val.val : 1;

        // Grid-synchronizing kernels need all of their blocks resident at once, so their count
        // stays at the occupancy limit.
        if (usesGridSynchronization)
        {
            numBlocksPerSM *= numSMs;
        }
        else
            numBlocksPerSM *= (numSMs * 4); // on a no sync code we can launch a couple of blocks more than
        // the real occupancy restricting is

        // Only used for autovectorization tuning
        if (numBlocksPowOfTwo) numBlocksPerSM = Math2.PrevPow2(numBlocksPerSM);

        return numBlocksPerSM;
    }

    bool IsManagedTransferNeeded(IPinnable obj)
    {
        // A transfer is needed when the object has no allocation in the managed pool yet, or when
        // its managed copy is marked as needing a transfer.
        return !obj.IsAllocated(managedDevPool) || obj.IsTransferNeeded(managedDevPool);
    }

    /// <summary>
    /// Reports the number of accelerator device pools; any argument raises an error through
    /// CoreLibrary.error, and the int count is converted to a QValue on return.
    /// </summary>
    public QValue gpu_count(QValue[] args)
    {
        if (args.Length > 0)
            CoreLibrary.error("(gpu_count) expects 0 arguments!");
        return accDevPool.Length;
    }
    #endregion

    /// <summary>
    /// Maps a pinning target to a device memory pool and wraps the object in a pin bound to that
    /// pool and access mode; only objects implementing IPinnableObject can be pinned.
    /// </summary>
    public IPin PinObject(IRefCountable obj, PinningTargets target, ReadWriteModes readWriteMode)
    {
        if (!(obj is IPinnableObject))
            throw new InvalidOperationException("Not possible to lock an object of this type!");

        DeviceMemoryPool memPool;

        if (target == PinningTargets.Managed)
            memPool = DeviceMemoryPool.Managed;
        else if (target == PinningTargets.CPU)
            memPool = CpuDevPool;
        else if (target == PinningTargets.SingleCUDA)
            memPool = CudaDevPool;
        else if (target == PinningTargets.SingleOpenCL)
            memPool = ClDevPool;
        else
        {
            // Targets from PinningTargets.ID1 onward index memoryMgrs by their offset, e.g.
            // Devices+2 selects memoryMgrs[2].
            int i = target - PinningTargets.ID1;
            memPool = memoryMgrs[i].DeviceMemoryPool;
        }

        // A named pool such as CudaDevPool can be null, so pinning fails here with a clear message
        // rather than inside the wrapper.
        if (memPool == null)
            throw new InvalidOperationException("The current pinning target is not available!");

        return new Pin.Wrapper(this, (IPinnableObject)obj, memPool, readWriteMode);
    }

    #region IComputationEngine implementation


    /// <summary>
    /// Commands go to the primary device of the first available pool, preferring CUDA, then OpenCL,
    /// then CPU.
    /// </summary>
    ICommand IComputationEngine.CreateCommand()
    {
        // Execute the command on a compute device supporting general kernel execution   
        // Choose a device like this for now:
        var dev = CudaDevPool ?? ClDevPool ?? CpuDevPool;
        return CreateCommand(dev.PrimaryDevice);
    }

    /// <summary>
    /// Returns whether value was set. The CUDA context properties report true even when index is
    /// out of range, with value null or a default context; GPUPreference, HasLoadBalancer and
    /// GlobalSchedulingQueue report true only when something is available. Unlisted properties
    /// return false.
    /// </summary>
    bool IComputationEngine.QueryProperty(EngineProperties property, int index, out object value)
    {
        bool propertyIsSet = false;
        value = null;

        switch (property)
        {
            case EngineProperties.SupportedPlatformTargets:
                value = platformTargets;
                propertyIsSet = true;
                break;
            case EngineProperties.CUDAContext:
                // index selects the n-th CUDA device among all registered devices, not a position
                // in the devices array.
                var cuDevice = devices.OfType<CuDevice>().ElementAtOrDefault(index);
                value = cuDevice == null ? null : cuDevice.cuda;
                propertyIsSet = true;
                break;
            case EngineProperties.CUDAContextHandle:
                cuDevice = devices.OfType<CuDevice>().ElementAtOrDefault(index);
                // The context handle comes from the first computation unit of that device.
                value = cuDevice == null ? default(CUcontext) : ((CuComputationUnit)cuDevice.Units.First()).cudaContext;
                propertyIsSet = true;
                break;
            case EngineProperties.CUDANumContexts:
                value = devices.OfType<CuDevice>().Count();
                propertyIsSet = true;
                break;
            case EngineProperties.GPUPreference:
                SchedulingParams schedulingParams;
                this.kernelLoadBalancer.GetParameters(out schedulingParams);

                if (schedulingParams.gpuPreference != null)
                {
                    value = schedulingParams.gpuPreference.Value;
                    propertyIsSet = true;
                }
                break;
            case EngineProperties.HasLoadBalancer:
                value = this.kernelLoadBalancer as IBasicLoadBalancer;
                propertyIsSet = value != null;
                break;
            case EngineProperties.GlobalSchedulingQueue:
                value = globalSchedulingQueue;
                propertyIsSet = value != null;
                break;
        }

        return propertyIsSet;
    }


    /// <summary>
    /// Commands still held in the global scheduling queue are issued before any device waits, so
    /// they are part of what each device synchronizes on; the loop starts at index 1, so the device
    /// at index 0 is treated as the CPU device.
    /// </summary>
    public void Synchronize()
    {
        // Global thread synchronization
        if (globalSchedulingQueue != null)
            globalSchedulingQueue.IssueAll();

        // All GPU devices (except CPU device) are synchronized with the CPU for safety.
        for (int i = 1; i < devices.Length; i++)
            devices[i].SynchronizeHost();
    }

    #endregion
    #region Public properties & methods

    /// <summary>
    /// In fast mode the fast load balancer replaces the kernel load balancer as the scheduler.
    /// </summary>
    public ILoadBalancer Scheduler { get { return inFastMode ? fastLoadBalancer : kernelLoadBalancer; } }

    public DeviceMemoryPool ManagedDevPool { get { return managedDevPool; } }

    /// <summary>
    /// Retrieves a "core_module" instance for the specificed computation device. The core module contains all
    /// the function implementations in the Quasar standard library that were compiled using any of the language extensions available with HyperionEngine.
    /// For now these language extensions consist of MSIL source code that has been annotated
    /// with .NET method attributes to indicate to the HyperionEngine JIT compilation system how the
    /// source code should be translated into architecture-dependent instruction code.
    /// </summary>
    /// <param name="device">The specified target device.</param>
    /// <returns>Returns the 'core_module' instance.</returns>
    public IModule GetCoreModule(IComputationDevice device)
    {
        // moduleData is indexed by a device's position in this.devices, so this index selects the
        // device's module instance.
        int dev = Array.IndexOf(this.devices, device);

        if (dev < 0)
            throw new NotSupportedException("FindModule: The specified device is not registered with the current computation engine!");

        // The first module whose name starts with "compact_core" is taken; when none is loaded,
        // the method returns null rather than throwing.
        var m = this.modules.Values.FirstOrDefault(m2 => m2.name.StartsWith("compact_core"));

        return m != null ? m.moduleData[dev] : null;
    }

    public QEventTimer CreateEventTimer()
    {
        return new HyEventTimer(this);
    }

    #endregion

    /// <summary>
    /// dir 1 on a real matrix runs the real-to-complex transform into a new complex matrix of the
    /// same dims. Any other dir on a real matrix first converts it to complex, then continues into
    /// the complex branch when the converted value's type matches, and that branch passes dir to
    /// the gateway. Inputs of other types are returned unchanged.
    /// </summary>
    public QValue fft1(QValue x, int dir)
    {
        if (x.type == QValue.Types.QVT_MATRIX)
        {
            HyComplexMatrix cy;

            if (dir == 1)
            {
                var ry = (HyMatrix)x.value;
                cy = new HyComplexMatrix(this, null, ry.dims);

                // Without a global scheduling queue the transform runs at once. With one, it is
                // queued as a reorderable command whose read-only input and write-only output let
                // the queue order it against other commands, and cy is returned before the queued
                // transform runs.
                if (globalSchedulingQueue == null)
                    fftGateway.fft1(ry, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { ry, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.fft1(ry, cy); return QValue.Empty; }
                        )
                    );

                return cy;
            }
            else
            {

                CoreUtils.Assign(ref x, CoreLibrary.complex(x));
            }
        }
        if (x.type == QValue.Types.QVT_COMPLEXSCALAR)
        {
            HyComplexMatrix cy;

            var cx = (HyComplexMatrix)x.value;
            cy = new HyComplexMatrix(this, null, cx.dims);

            if (globalSchedulingQueue == null)
                fftGateway.fft1(cx, cy, dir);
            else
                globalSchedulingQueue.Add(
                    new ReorderableCommand(this, new QValue[] { cx, cy },
                        new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                        () => { fftGateway.fft1(cx, cy, dir); return QValue.Empty; }
                    )
                );

            return cy;
        }
        else
        {
            return x;
        }

    }

    /// <summary>
    /// Same dispatch as fft1 for two-dimensional transforms, except that inputs that are neither
    /// real matrices nor complex values raise NotSupportedException.
    /// </summary>
    public QValue fft2(QValue x, int dir)
    {
        if (x.type == QValue.Types.QVT_MATRIX)
        {
            HyMatrix ry;
            HyComplexMatrix cy;

            if (dir != 1)
                CoreUtils.Assign(ref x, CoreLibrary.complex(x));
            else
            {
                ry = (HyMatrix)x.value;
                cy = new HyComplexMatrix(this, null, ry.dims);

                if (globalSchedulingQueue == null)
                    fftGateway.fft2(ry, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { ry, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.fft2(ry, cy); return QValue.Empty; }
                        )
                    );

                return cy;
            }
        }
        if (x.type == QValue.Types.QVT_COMPLEXSCALAR)
        {
            HyComplexMatrix cy;

            var cx = (HyComplexMatrix)x.value;
            cy = new HyComplexMatrix(this, null, cx.dims);

            if (globalSchedulingQueue == null)
                fftGateway.fft2(cx, cy, dir);
            else
                globalSchedulingQueue.Add(
                    new ReorderableCommand(this, new QValue[] { cx, cy },
                        new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                        () => { fftGateway.fft2(cx, cy, dir); return QValue.Empty; }
                    )
                );

            return cy;
        }

        throw new NotSupportedException();
    }

    /// <summary>
    /// Three-dimensional counterpart of fft1; like fft1, it returns inputs of other types
    /// unchanged.
    /// </summary>
    public QValue fft3(QValue x, int dir)
    {
        if (x.type == QValue.Types.QVT_MATRIX)
        {
            HyMatrix ry;
            HyComplexMatrix cy;

            if (dir != 1)
                CoreUtils.Assign(ref x, CoreLibrary.complex(x));

            else
            {
                ry = (HyMatrix)x.value;
                cy = new HyComplexMatrix(this, null, ry.dims);


                if (globalSchedulingQueue == null)
                    fftGateway.fft3(ry, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { ry, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.fft3(ry, cy); return QValue.Empty; }
                        )
                    );

                return cy;
            }
        }
        if (x.type == QValue.Types.QVT_COMPLEXSCALAR)
        {
            HyComplexMatrix cy;

            var cx = (HyComplexMatrix)x.value;
            cy = new HyComplexMatrix(this, null, cx.dims);

            if (globalSchedulingQueue == null)
                fftGateway.fft3(cx, cy, dir);
            else
                globalSchedulingQueue.Add(
                    new ReorderableCommand(this, new QValue[] { cx, cy },
                        new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                        () => { fftGateway.fft3(cx, cy, dir); return QValue.Empty; }
                    )
                );

            return cy;
        }
        else
        {
            return x;
        }
    }

    /// <summary>
    /// Inverse transform from complex input to a real matrix of the same dims in the engine's
    /// floating-point type; scalars and real matrices are returned unchanged, and other types
    /// throw.
    /// </summary>
    public QValue irealfft1(QValue x)
    {
        switch (x.type)
        {
            case QValue.Types.QVT_SCALAR:
            case QValue.Types.QVT_MATRIX:
                return x;
            case QValue.Types.QVT_COMPLEXSCALAR:
                var cx = (HyComplexMatrix)x.value;
                var cy = new HyMatrix(this, FltType, null, ElemMaxDims.None, cx.dims);

                if (globalSchedulingQueue == null)
                    fftGateway.ifft1(cx, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { cx, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.ifft1(cx, cy); return QValue.Empty; }
                        )
                    );

                return cy;
        }
        throw new NotSupportedException();
    }

    /// <summary>
    /// Two-dimensional version of irealfft1, with the same handling of scalars, real matrices and
    /// unsupported types.
    /// </summary>
    public QValue irealfft2(QValue x)
    {
        switch (x.type)
        {
            case QValue.Types.QVT_SCALAR:
            case QValue.Types.QVT_MATRIX:
                return x;
            case QValue.Types.QVT_COMPLEXSCALAR:
                var cx = (HyComplexMatrix)x.value;
                var cy = new HyMatrix(this, FltType, null, ElemMaxDims.None, cx.dims);

                if (globalSchedulingQueue == null)
                    fftGateway.ifft2(cx, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { cx, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.ifft2(cx, cy); return QValue.Empty; }
                        )
                    );


                return cy;
        }
        throw new NotSupportedException();
    }

    /// <summary>
    /// Three-dimensional version of irealfft1, with the same handling of scalars, real matrices and
    /// unsupported types.
    /// </summary>
    public QValue irealfft3(QValue x)
    {
        switch (x.type)
        {
            case QValue.Types.QVT_SCALAR:
            case QValue.Types.QVT_MATRIX:
                return x;

            case QValue.Types.QVT_COMPLEXSCALAR:

                var cx = (HyComplexMatrix)x.value;
                var cy = new HyMatrix(this, FltType, null, ElemMaxDims.None, cx.dims);

                if (globalSchedulingQueue == null)
                    fftGateway.ifft3(cx, cy);
                else
                    globalSchedulingQueue.Add(
                        new ReorderableCommand(this, new QValue[] { cx, cy },
                            new[] { ReadWriteModes.ReadOnly, ReadWriteModes.WriteOnly },
                            () => { fftGateway.ifft3(cx, cy); return QValue.Empty; }
                        )
                    );


                return cy;
        }
        throw new NotSupportedException();
    }

    // Quasar calls functions without arguments!
    public QValue fft1(QValue x)
    {
        // Direction 1 selects the real-to-complex path for real matrices.
        return fft1(x, 1);
    }

    public QValue fft2(QValue x)
    {
        return fft2(x, 1);
    }

    public QValue fft3(QValue x)
    {
        return fft3(x, 1);
    }

    public QValue ifft1(QValue x)
    {
        // Direction -1 makes a real matrix go through complex conversion before the transform.
        return fft1(x, -1);
    }

    public QValue ifft2(QValue x)
    {
        return fft2(x, -1);
    }

    public QValue ifft3(QValue x)
    {
        return fft3(x, -1);
    }

    #region Debugging
    /// <summary>
    /// Receives every log message that passes the filter, after the message has been queued;
    /// because it is static, it sees messages from all engine instances.
    /// </summary>
    private static event LogListenerDelegate LogListener;

    #region Logger methods
    /// <summary>
    /// Starts logging.
    /// </summary>
    /// <param name="logFileName"></param>
    [Conditional("HYPERION_LOG")]
    static void StartLogging(string logFileName)
    {
        // Each call increments the session count so that only the matching final EndLogging writes
        // the file; the queue is created once and then reused.
        if (_log == null)
            _log = new ConcurrentQueue<string>();

        Interlocked.Increment(ref _logCount);

        // The level text is lower-cased, so configuration values match regardless of case; a level
        // not listed below leaves the previous filter in place.
        string loggingLevel = ConfigurationSystem.Runtime["RUNTIME_HYPERION_LOGGINGLEVEL"].ToString().ToLower();

        // Without an explicit file name, the log goes next to the engine assembly, with its
        // extension changed to .log.
        _logFileName = logFileName ?? Path.ChangeExtension(typeof(ComputationEngine).Assembly.Location, ".log");

        // Asking for a specific log file while logging is off raises the level to performance, so
        // the file receives kernel, transfer, scheduler, command and profiler messages.
        if (logFileName != null && loggingLevel == "off") loggingLevel = "performance";

        switch (loggingLevel)
        {
            case "off": _logMsgFilter = LogMsg.None; break;
            case "minimal": _logMsgFilter = LogMsg.MemTransfer | LogMsg.KernelLaunches | LogMsg.StackInfo | LogMsg.CompilerInfo; break;
            case "performance":
                _logMsgFilter = LogMsg.KernelLaunches | LogMsg.MemTransfer | LogMsg.Scheduler |
                    LogMsg.Command | LogMsg.Profiler; break;
            case "full": _logMsgFilter = LogMsg.All; break;
        }
    }

    [Conditional("HYPERION_LOG")]
    static void EndLogging()
    {
        // Only the call that brings the session count to zero writes the file; earlier calls
        // return without output.
        if (Interlocked.Decrement(ref _logCount) == 0)
        {
            var messages = _log.ToArray();

            // prevent empty log file from being emitted
            if (messages.Length > 0)
                File.WriteAllText(_logFileName, String.Join("\n", messages));
        }
    }

    [Conditional("HYPERION_LOG")]
    internal static void Log(LogMsg msg, string format, params object[] args)
    {
        // The message kind is tested against the filter mask before any string formatting, so
        // suppressed kinds cost only the bitwise test.
        if ((_logMsgFilter & msg) != 0)
        {
            // The kind name is right-aligned in a 16-character field inside brackets, and then
            // format is expanded with args.
            string msgText = String.Format("[{0,16}] ", msg) + String.Format(format, args);

            _log.Enqueue(msgText);

            LogListener?.Invoke(msgText);
        }
    }

    [Conditional("HYPERION_LOG")]
    internal static void Log(LogMsg msg, Lazy<string> message)
    {
        // The Lazy message is evaluated only when the kind passes the filter, so costly message
        // text is never built for suppressed kinds.
        if ((_logMsgFilter & msg) != 0)
        {
            string msgText = String.Format("[{0,16}] {1}", msg, message.Value);

            _log.Enqueue(msgText);

            LogListener?.Invoke(msgText);
        }
    }

    [Conditional("HYPERION_LOG")]
    internal static void Log(LogMsg msg, string text)
    {
        if ((_logMsgFilter & msg) != 0)
        {
            // text is appended as is, not used as a format string, so braces in it need no
            // escaping.
            string msgText = String.Format("[{0,16}] ", msg) + text;

            _log.Enqueue(msgText);

            LogListener?.Invoke(msgText);
        }
    }
    #endregion

    #region Reduction-specific diagnostics
    [Conditional("HYPERION_LOG")]
    static void LogReductionFunctionCall(string functionName, params QValue[] args)
    {
        // Returns before building the string when reduction messages are filtered out. The entry
        // lists the argument type names, so a two-argument call is logged as the function name
        // followed by both type names in parentheses, separated by a comma.
        if ((_logMsgFilter & LogMsg.Reductions) == 0)
            return;

        var sb = new StringBuilder();

        sb.AppendFormat("$$$ Reduction function call: {0}(", functionName);
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(args[i].TypeName);
        }
        sb.Append(")");

        Log(LogMsg.Reductions, sb.ToString());
    }

    [Conditional("HYPERION_LOG")]
    static void LogReductionOp(OperatorTypes op, params QValue[] args)
    {
        // Same layout as LogReductionFunctionCall, with the operator's custom string in place of a
        // function name.
        if ((_logMsgFilter & LogMsg.Reductions) == 0)
            return;

        var sb = new StringBuilder();

        sb.AppendFormat("$$$ Reduction operator: {0}(", op.ToCustomString());
        for (int i = 0; i < args.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(args[i].TypeName);
        }
        sb.Append(")");

        Log(LogMsg.Reductions, sb.ToString());
    }
    #endregion
    #endregion
    public int CreateOid()
    {
        // Pre-increment, so each call returns the counter's new value; the first call on a zero
        // counter returns 1.
        return ++_oidCount;
    }
    /// <summary>
    /// Shared by every engine instance; it stays null until the first StartLogging call, and
    /// messages accumulate here until EndLogging writes them.
    /// </summary>
    static ConcurrentQueue<string> _log = null;

    /// <summary>
    /// Pairs a module's name and file name with its per-device module instances; GetCoreModule
    /// indexes moduleData by a device's position in the devices array.
    /// </summary>
    sealed class ModuleInfo
    {
        public readonly string name;
        public readonly string fileName;
        public readonly IModule[] moduleData;

        public ModuleInfo(string name, string fileName, IModule[] moduleData)
        {
            this.name = name;
            this.fileName = fileName;
            this.moduleData = moduleData;
        }
    }
 }

 #endregion
}
