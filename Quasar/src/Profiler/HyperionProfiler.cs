using System;
using System.Collections.Generic;

using Quasar.Computations.CUDA;
using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Profiler
{
    /// <summary>
    /// The low byte (Mask = 0xff) holds one numbered kind 0 to 10 or the APICall and FunctionCall
    /// bits. Async and Peer sit above it. Example: KernelLaunch | Async = 0x101, and 0x101 &amp;
    /// Mask = 1.
    /// </summary>
    [System.Flags]
    public enum GPUCommandTypes
    {
        /// <summary>
        /// None and Sync share the value 0, so they cannot be told apart.
        /// </summary>
        None = 0x0,
        Sync = 0,
        KernelLaunch = 1,
        MemoryTransferDeviceToHost = 2,
        MemoryTransferDeviceToDevice = 3,
        MemoryTransferHostToDevice = 4,
        MemoryMgr = 5,
        DeviceSynchronization = 6,
        DeviceFunctionCall = 7,
        ZeroMemory = 8,
        /// <summary>
        /// Copy from host memory to a CUDA array (texture memory).
        /// </summary>
        MemcpyHtoA = 9,
        MemoryFree = 10,
        /// <summary>
        /// Marks the start and the end of a frame, which the timeline shows as delimiters.
        /// </summary>
        FrameStart = 11,
        FrameStop = 12,

        APICall = 0x40,
        FunctionCall = 0x80,

        Mask = 0xff,

        Async = 0x100,
        Peer = 0x200,
    }

    /// <summary>
    /// Kinds are plain numbers 1 to 8 inside Mask, not independent bits; 3 equals KernelLaunch |
    /// MemoryMgr.
    /// </summary>
    [System.Flags]
    public enum CPUCommandTypes
    {
        None = 0x0,

        KernelLaunch = 1,
        MemoryMgr = 2,
        DeviceFunctionCall = 3,
        LibraryFunctionCall = 4,
        LibraryMethodCall = 5,
        MemoryCopy = 6,
        MemorySet = 7,
        DeviceSynchronization = 8,

        Mask = 0xff,
    }

    /// <summary>
    /// User stream n has the value n + 2, e.g. UserStream8 = 10 and UserStream128 = 130.
    /// </summary>
    public enum DeviceStreamId
    {
        DeviceSyncStream = 0,
        MemoryMgtStream = 1,

        DefaultStream = 2,

        UserStream1 = 3,
        UserStream2 = 4,
        UserStream3 = 5,
        UserStream4 = 6,
        UserStream5 = 7,
        UserStream6 = 8,
        UserStream7 = 9,
        UserStream8 = 10,

        UserStream128 = 130,
    }

    /// <summary>
    /// Each capability is its own bit and 0x8 is unassigned; DeviceLevelProfiling | MemoryProfiling
    /// = 0x6.
    /// </summary>
    [System.Flags]
    public enum ProfilerCapabilities
    {
        LinenumberLevelProfiling = 0x1,

        DeviceLevelProfiling = 0x2,
        MemoryProfiling = 0x4,
        /// <summary>
        /// Measures the numerical accuracy of the computed values (the accuracy profiler).
        /// </summary>
        AccuracyProfiling = 0x8,
        
        CUDAToolsProfiling = 0x10,
        CUDAKernelLevelProfiling = 0x20,
    }

    public interface IHyperionProfiler
    {
        void SetVersion(int version);
        void SetDevices(IEnumerable<ProfilerComputationDevice> devices);
        void SetStreams(IEnumerable<ProfilerStreamInfo> streams);
        void SetUnits(IEnumerable<ProfilerComputationUnit> units);

        void GpuProfilingEndKernelLaunch(int id,
            GPUCommandTypes commandType,
            DeviceStreamId streamId,
            int sharedMemBytes,
            int[] launchDims,
            float occupancy,
            string moduleName,
            string kernelName,
            DependencyInfo[] dependencies);

        /// <summary>
        /// memTransferBytes and address are long, so values above the int limit of 2^31 - 1 still
        /// fit.
        /// </summary>
        void GpuProfilingEndMemoryOperation(int id,
            GPUCommandTypes commandType,
            DeviceStreamId streamId,
            int deviceIdFrom,
            int deviceIdTo,
            long memTransferBytes,
            long address,
            string operationName,
            DependencyInfo[] dependencies);

        int HostEventId { get; }
        void PushHostEventId(int id);
        void PopHostEventId();
    }
}
