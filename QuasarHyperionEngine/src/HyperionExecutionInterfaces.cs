
/*
 * Declares the contracts the Hyperion engine is built on: execution streams and timing events on
 * compute units, unit capabilities, kernels and modules, load balancing and kernel launch setup,
 * memory managers and chunks, and pinnable objects that move between device memory pools and link
 * into an object dataflow graph, plus flag enums for logging and module loading. Every member here
 * is a signature, so behaviour comes from the types that implement them. The types thread through
 * one another: a load balancer yields an IComputeKernel and an IComputationUnit, a stream exposes
 * its unit, and pinnable-object calls are keyed by a DeviceMemoryPool and often an
 * IExecutionStream.
 */
using Quasar.Compiler;
using Quasar.Utils;

using System;
using System.Linq;
using System.Diagnostics;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;


using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataFlow;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.Devices;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.TypeSystem;


namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Represents an execution stream on compute units
    /// </summary>
    public interface IExecutionStream : IDisposable, IRefCountable
    {
        int Id { get; }
        bool Finished();
        void SynchronizeHost();
        /// <summary>
        /// Unlike SynchronizeHost, this takes a second stream as its argument, so it relates two
        /// streams to each other.
        /// </summary>
        void SynchronizeToStream(IExecutionStream stream);
        void OnCommandCompleted(Command command);
        /// <summary>
        /// Takes any Action and returns nothing, so the caller gets no handle for the queued work;
        /// Finished and GetState are the members that return status.
        /// </summary>
        void EnqueueOperation(Action operation);
        /// <summary>
        /// This is the same IComputationUnit type that ILoadBalancer and IKernelLaunchParams expose
        /// as targetUnit.
        /// </summary>
        IComputationUnit Unit { get; }

        ExecutionStreamState GetState();
    }




    /// <summary>
    /// Interface for wait event
    /// </summary>
    public interface IWaitEvent : IDisposable
    {
        /// <summary>
        /// Start, stop and read each take the stream as an argument, and elapsed time comes back as
        /// a long tick count.
        /// </summary>
        void StartClock(IExecutionStream stream);
        void StopClock(IExecutionStream stream);
        long GetElapsedTicks(IExecutionStream stream);
    }

    /// <summary>
    /// A plain struct of public fields: copying it copies the scalars, but maxGridSize and
    /// maxBlockSize are arrays, so copies share those arrays and a write through one copy shows in
    /// all of them.
    /// </summary>
    public struct UnitCapabilities
    {
        public UnitTypes deviceType;
        /// <summary>
        /// Memory size and clock frequency are long because device memory byte counts overflow int
        /// past about 2 GiB.
        /// </summary>
        public long globalMemoryBytes;
        public long maxClockFrequency;

        public string driverName;
        public string driverVersion;
        public string vendorName;

        /// <summary>
        /// Size of the pointer in bytes (for CUDA >= 8 this should be 8 for 64-bit pointers)
        /// </summary>
        public int ptrSizeBytes;
        public int numParallelProcessors;
        /// <summary>
        /// The struct itself does not tie these array lengths to maxDimensions, so the two can
        /// disagree.
        /// </summary>
        public int[] maxGridSize;
        public int[] maxBlockSize;
        public int maxDimensions;
        public bool supportsHardwareImages;
        public bool unifiedHostMemory;

        public bool supportsDeviceFunctions;
        public bool supportsUnifiedMemory;

        public int maxThreadsPerBlock;
        public int warpSize;
        public int maxWarpsPerStreamingProcessor;

        public int maxRegistersPerBlock;
        public int maxSharedMemoryPerBlock;

        public int maxBlocksPerStreamingProcessor;
    }

    /// <summary>
    /// Unknown is 0, the default value, so a UnitCapabilities left at default reports deviceType
    /// Unknown.
    /// </summary>
    public enum UnitTypes
    {
        Unknown = 0,
        CPU = 1,
        GPU = 2,
        Accelerator = 3,
        Remote = 4
    }



    public interface IComputeKernel
    {
        string DeclaringModule { get; }
        string Name { get; }
        /// <summary>
        /// Both limits take the unit as an argument, so one kernel can report different thread and
        /// register counts on different units.
        /// </summary>
        int GetMaxThreadsPerBlock(IComputationUnit unit);
        int GetNumRegisters(IComputationUnit unit);
        bool IsPrimeFunction { get; }
    }

    public interface IModule
    {
        string ModuleName { get; }

        /// <summary>
        /// raiseException lets the caller choose the failure path when no kernel named kernelName
        /// is found: an exception, or a result the caller must check.
        /// </summary>
        IComputeKernel FindKernel(string kernelName, bool raiseException);
    }



    public interface ILoadBalancer
    {
        /// <summary>
        /// Gets the kernel and unit for a given target platform (in the operation descriptor) without actual load balancing computation
        /// </summary>
        bool GetKernelByPlatform(FunctionDescriptor kernelDescriptor, PlatformTargets targetPlatform, out IComputeKernel kernel, out IComputationUnit targetUnit);

        /// <summary>
        /// Chooses both kernel and unit through out parameters, with grid and block dimensions and
        /// the actual argument values as inputs, so the choice can differ per launch.
        /// </summary>
        void LoadBalance(FunctionDescriptor kernelDescriptor, int[] dim, int[] blkdim, QValue[] args, out IComputeKernel kernel, out IComputationUnit targetUnit);
        /// <summary>
        /// A kernelless variant: it takes an operation name instead of a FunctionDescriptor and
        /// yields only a unit, with no kernel out parameter.
        /// </summary>
        void LoadBalanceKernelless(string opName, QValue[] args, int[] dims, PlatformTargets platformTargets, out IComputationUnit targetUnit);

        /// <summary>
        /// SchedulingParams is a struct, so GetParameters hands out a copy: editing its mode or
        /// gpuPreference changes nothing until it is passed back through SetParameters, but its
        /// dims array is still shared by reference.
        /// </summary>
        void SetParameters(SchedulingParams schedParams);
        void GetParameters(out SchedulingParams schedParams);
    }

    public interface IKernelLaunchParams
    {
        IComputeKernel kernel { get; }
        IComputationUnit targetUnit { get; }
        QValue[] retVals { get; }

        /// <summary>
        /// Grid and block sizes are three separate ints each, set together by SetGridDims and
        /// SetBlockDims; ndims is a separate, read-only value.
        /// </summary>
        int griddim1 { get; }
        int griddim2 { get; }
        int griddim3 { get; }

        int blkdim1 { get; }
        int blkdim2 { get; }
        int blkdim3 { get; }

        int ndims { get; }

        /// <summary>
        /// Nullable, so null stays distinct from a size of 0.
        /// </summary>
        int? sharedMemSize { get; set; }

        void SetGridDims(int griddim1, int griddim2, int griddim3);
        void SetBlockDims(int blkdim1, int blkdim2, int blkdim3);

        #region Kernel Arg
        /// <summary>
        /// The overload is picked at compile time from the static type of the value: SetArg(0, 3)
        /// binds to the int overload and SetArg(0, 3.0) to the double one. A bare null literal is
        /// ambiguous among the reference-type overloads and does not compile without a cast.
        /// </summary>
        void SetArg(int argIndex, double value);
        void SetArg(int argIndex, int value);
        void SetArg(int argIndex, Complex value);
        /// <summary>
        /// Matrix arguments carry an explicit dims array alongside the value.
        /// </summary>
        void SetArg(int argIndex, int[] dims, Matrix value);
        void SetArg(int argIndex, int[] dims, ComplexMatrix value);

        void SetArg(int argIndex, float[] value);
        void SetArg(int argIndex, double[] value);
        void SetArg(int argIndex, HalfFloat[] value);
        void SetArg(int argIndex, int[] value);
        void SetArg(int argIndex, sbyte[] value);
        void SetArg(int argIndex, byte[] value);
        void SetArg(int argIndex, short[] value);
        void SetArg(int argIndex, ushort[] value);
        void SetArg(int argIndex, uint[] value);
        void SetArg(int argIndex, long[] value);
        void SetArg(int argIndex, ulong[] value);
        void SetArg(int argIndex, HyStruct structPtr);
        void SetArg(int argIndex, QLambdaExpression lambdaExpr);
        void SetArg(int argIndex, FltComplex[] value);
        void SetArg(int argIndex, HalfFltComplex[] value);
        void SetArg(int argIndex, Complex[] value);
        void SetArg(int argIndex, UnifiedPtr value);
        void SetArg(int argIndex, QValue param);

        /// <summary>
        /// For values whose type is only known at run time: the Type travels beside the boxed
        /// object instead of being chosen by overload.
        /// </summary>
        void SetArg(int argIndex, object obj, Type type);

        void SetArgCount(int count);
        /// <summary>
        /// Returns two results through out parameters: occupancy as a float and a
        /// blocks-per-streaming-processor count as an int.
        /// </summary>
        void CalculateOccupancy(out float occupancy, out int maxBlocksPerSM);
        #endregion


        #region Kernel MemoryBinding
        /// <summary>
        /// Memory bindings are addressed by argument name, unlike SetArg, which uses a position,
        /// and they take the DeviceMemoryPool to bind from.
        /// </summary>
        void SetArgTextureParams(string argName, AccessModifiers accessModifiers, IPinnableObject pinnable, DeviceMemoryPool dmp, int numDims);
        void SetArgConstMem(string argName, IPinnableObject pinnable, DeviceMemoryPool dmp);
        #endregion
    }




    #region Memory Manager
    /// <summary>
    /// Not a [Flags] enum: All is simply the next value, 5, after the five pools, not their bitwise
    /// union, so test it with == rather than &amp;.
    /// </summary>
    public enum MemoryPool
    {
        Device = 0,
        MappedHost = 1,
        SharedHost = 2,
        TextureMem = 3,
        Managed = 4,


        All = 5,
    }

    public interface IDynKernelMemoryMgr
    {
        /// <summary>
        /// Allocators are handed out per IComputationDevice, while IsAllocated, Allocate,
        /// MaxBlockSize and DataSize describe the one manager.
        /// </summary>
        DynKernelMemAllocator GetAllocator(IComputationDevice device);
        bool IsAllocated { get; }
        void Allocate(long size);
        int MaxBlockSize { get; }
        long DataSize { get; }
    }

    /// <summary>
    /// Common interface of memory manager. it's a allocator that does profiling and touching management
    /// </summary>
    public interface IMemoryMgr : IAllocator, IDisposable
    {
        /// <summary>
        /// Pinning returns nothing while unpinning returns a bool, so only UnpinMemoryBlock reports
        /// an outcome to the caller.
        /// </summary>
        void PinMemoryBlock(UnifiedPtr ptr);
        bool UnpinMemoryBlock(UnifiedPtr ptr);

        void Touch(UnifiedPtr ptr);

        /// <summary>
        /// Try pattern: the bool says whether a size was found, and size is meaningful only when it
        /// is true.
        /// </summary>
        bool TryGetSize(UnifiedPtr ptr, out long size);


        /// <summary>
        /// Goes from a UnifiedPtr to an IPinnableObject, the opposite direction of
        /// IPinnableObject.GetUnifiedPointer.
        /// </summary>
        IPinnableObject GetOwner(UnifiedPtr ptr);

        bool IsPinned(UnifiedPtr ptr);

        /// <summary>
        /// Gets the accumulated memory statistics on this memory manager
        /// </summary>
        MemoryStats GetMemoryStats();

        string Name { get; }
    }


    /// <summary>
    /// The size is a long, so a chunk can exceed 2 GiB.
    /// </summary>
    public interface IMemChunk : IDisposable
    {
        long SizeBytes { get;}
    }

    public interface ISharedHostMemChunk : IMemChunk, IDisposable
    {
        IntPtr GetPointer();
        IntPtr GetPointer(long offset);
        bool IsDisposed { get; }
    }
    #endregion

    

    /// <summary>
    /// auto is 0, so default(SchedulingParams) has mode auto, a null gpuPreference and null dims.
    /// </summary>
    public enum SchedulingModes
    {
        auto,
        cpu,
        gpu
    }

    public struct SchedulingParams
    {
        public SchedulingModes mode;

        public int? gpuPreference;

        /// <summary>
        /// Dimensions of the kernel launch being scheduled (null when not known).
        /// </summary>
        public int[] dims;
    }


    /// <summary>
    /// Adds per-pool pointer and state queries, graph membership and internal reference counting on
    /// top of IPinnable.
    /// </summary>
    public interface IPinnableObject : IPinnable, IRefCountable
    {
        UnifiedPtr GetUnifiedPointer(DeviceMemoryPool target);


        bool IsDirty(DeviceMemoryPool target);
        bool IsUptodate(DeviceMemoryPool target);

        IEnumerable<IPinnableObject> EnumLinkedObjects();

        /// <summary>
        /// EditorBrowsable(Never) only hides these members from IntelliSense; they stay public and
        /// callable by any code that holds the interface.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool InternalReleaseRef();
        [EditorBrowsable(EditorBrowsableState.Never)]
        void InternalAddref();
        /// <summary>
        /// Takes a Queue instead of returning a list, so released objects are appended to a queue
        /// the caller owns.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        void InternalReleaseRefs(Queue<IPinnableObject> releaseList);

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        IObjectGraph Graph { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        void Dispose(bool isExternal);

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        MemoryResourceMgr.MemoryResource MemResource { get; }
    }

    public interface IPinnable : IRefCountable
    {
        void AcquireDeviceResources(DeviceMemoryPool target);
        void AcquireDeviceResourcesForDevice(ComputationEngine engine, IComputationDevice device, int index);
        void InitializeDeviceResourcesForDeviceFromPtr(ComputationEngine engine, IComputationDevice device, int index, UnifiedPtr ptr);
        void DisposeDeviceResources(DeviceMemoryPool target);
        /// <summary>
        /// Transfers are bound to an IExecutionStream, as are SetPinnedState and the marshal calls
        /// below.
        /// </summary>
        void TransferTo(DeviceMemoryPool target, IExecutionStream stream, bool nocopy);

        bool IsDisposed { get; }
        bool IsTransferNeeded(DeviceMemoryPool target);

        bool IsPinned();
        bool IsPinned(DeviceMemoryPool target);

        bool IsAllocated(DeviceMemoryPool target);
        void MarkDirty(DeviceMemoryPool target);

        /// <summary>
        /// Reports a byte count through an out long, the same unit as the MemorySpan&lt;byte&gt;
        /// buffer and long offset used by MarshalToBuffer and UnmarshalFromBuffer.
        /// </summary>
        void QueryMarshalSize(int dstResId, out long numBytes);
        void MarshalToBuffer(int dstResId, MemorySpan<byte> buffer, long offset, IExecutionStream stream);
        /// <summary>
        /// createList is a HashSet, so an object added twice appears once, while releaseList is a
        /// List and keeps duplicates.
        /// </summary>
        void UnmarshalFromBuffer(
            int srcResId,
            MemorySpan<byte> buffer,
            long offset,
            IExecutionStream stream,
            HashSet<IPinnableObject> createList,
            List<IPinnableObject> releaseList);



        void SetPinnedState(DeviceMemoryPool target, bool pinned, ReadWriteModes readWriteMode, IExecutionStream stream);

        #region DataFlow DAG
        /// <summary>
        /// External users should never use this methods
        /// </summary>

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int ExternalRefCount { get; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        Pin Pin { get; set; }

        // these are the methods that we need to implement to make this object participate in the DAG
        int GetOid();

        // For scheduling policies
        uint SchedulingMask { get; set; }
        #endregion
    }


    /// <summary>
    /// represents any object maintained by the Hyperion engine that manages the object-centric dataflow graph
    /// </summary>
    public interface IObjectGraph : IEnumerable<IPinnableObject>, IPinnable, IRefCountable
    {
        #region DataFlow Graph Functions
        /// <summary>
        /// Checks whether any object of the graph is dirty in the given target memory pool
        /// </summary>
        bool IsAnyDirty(DeviceMemoryPool target);
        bool IsAnyOutdated(DeviceMemoryPool target);
        bool IsAnyNonallocated(DeviceMemoryPool target);

        /// <summary>
        /// Linking and unlinking take a stream as well as the two endpoints, so graph edits are
        /// tied to a stream the way transfers are.
        /// </summary>
        void LinkTo(IPinnableObject from, IPinnableObject to, IExecutionStream stream);
        void UnlinkTo(IPinnableObject from, IPinnableObject to, IExecutionStream stream);
        #endregion

        void Delete();
    }





    /// <summary>
    /// Stores IRefCountable values under arbitrary object keys, and Lookup returns the value stored
    /// for a key.
    /// </summary>
    public interface IObjectStore
    {
        void Add(object ptr, IRefCountable obj);
        void Remove(object ptr);
        IRefCountable Lookup(object ptr);
    }




    /// <summary>
    /// Contains flags that determine the level of the log msgs
    /// </summary>
    [Flags]
    public enum LogMsg
    {
        /// <summary>
        /// Each level is one bit, so levels combine with |. For example, KernelLaunches |
        /// MemTransfer is 0x6. A new level needs the next free bit, 0x2000.
        /// </summary>
        ExecutionFlow = 0x1,
        KernelLaunches = 0x2,
        MemTransfer = 0x4,
        Scheduler = 0x8,
        Pinning = 0x10,
        Object = 0x20,
        Interpreter = 0x40,
        Reductions = 0x80,
        Command = 0x100,
        Profiler = 0x200,
        Error = 0x400,
        StackInfo = 0x800,
        CompilerInfo = 0x1000,

        /// <summary>
        /// Because this is a [Flags] enum, HasFlag(LogMsg.None) is true for every value, so test
        /// for None with == 0.
        /// </summary>
        None = 0,


        /// <summary>
        /// 0x7FFFFFFF sets all 31 non-sign bits, which covers every level above and any later one
        /// up to bit 30; for example, All &amp; Error is 0x400.
        /// </summary>
        All = 0x7FFFFFFF,
    }


    /// <summary>
    /// Options combine with |, so CompileFromSource | LoadDeviceRuntime is 0x3.
    /// </summary>
    [Flags]
    public enum LoadModuleOptions
    {
        None = 0,
        CompileFromSource = 0x1,
        LoadDeviceRuntime = 0x2,
        /// <summary>
        /// Look for an intermediate (compiled) form of the module beside its source first.
        /// </summary>
        LookForIntermediate = 0x4,
    }

    /// <summary>
    /// Defines the metadata properties of hyperion units
    /// </summary>
    public enum UnitProperties
    {
        /// <summary>
        /// These are sequential values, not flags, so properties cannot be combined with |.
        /// </summary>
        Capabilities = 0,
        UnitType = 1,
        NumStreamingProcessors = 2,
    }

    /// <summary>
    /// Uses the same createList shape as IPinnable.UnmarshalFromBuffer, but reads from a byte[] at
    /// a long offset and returns a QValue.
    /// </summary>
    public delegate QValue UnmarshalPointerDelegate_v2(byte[] bytes, long offset, QTypeInfo type, HashSet<IPinnableObject> createList);

}
