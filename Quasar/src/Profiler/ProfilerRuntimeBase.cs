/*
 * Defines a profiler base whose hooks all do nothing, plus plain data types describing
 * dependencies, devices, streams and computation units. Start methods hand back an id through an
 * out parameter, and the matching End, event-time and synchronization methods take an id as their
 * first argument. Subclasses override only the hooks they need. The others then fall back to these
 * defaults: ids of 0, zero times, no capabilities and no timer.
 */
using System;
using Quasar.Computations;

namespace Quasar.Profiler
{
    /// <summary>
    /// Deriving from MarshalByRefObject means a caller in another application domain reaches an
    /// instance through a proxy instead of getting a serialized copy.
    /// </summary>
    public abstract class ProfilerBase : MarshalByRefObject
    {
        protected ProfilerBase()
        {
        }

        /// <summary>
        /// The base hands out 0 on every call, so ids from this class cannot tell one measurement
        /// from another unless a subclass overrides this.
        /// </summary>
        public virtual void ProfilingStart(out int id)
        {
            id = 0;
        }

        public virtual void ProfilingEnd(int id, Compiler.CompiledProgram program, short lineNumber, int ip)
        {
        }

        public virtual void CpuProfilingStart(out int id)
        {
            id = 0;
        }

        public virtual void CpuProfilingEndKernelLaunch(int id, CPUCommandTypes commandType, int nThreads,
            int[] launchDims, string moduleName, string kernelName)
        {
        }

        public virtual void CpuProfilingEndMemoryOperation(int id, CPUCommandTypes commandType, long memTransferBytes,
            IntPtr address, string transferName)
        {
        }

        public virtual void CpuProfilingEndCallOperation(int id, CPUCommandTypes commandType, string moduleName, string functionName)
        {
        }

        public virtual void GpuProfilingStart(out int id)
        {
            id = 0;
        }

        public virtual void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, DeviceStreamId streamId,
            int sharedMemBytes, int[] launchDims, bool threeDims, float occupancy, string moduleName, string kernelName,
            DependencyInfo[] dependencies)
        {
        }

        public virtual void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType, DeviceStreamId streamId,
            long memTransferBytes,
            long address,
            string operationName,
            DependencyInfo[] dependencies)
        {
        }

        public virtual void GpuProfilingEndSynchronization(int id, GPUCommandTypes commandType,
            DeviceStreamId streamIdFrom, DeviceStreamId
                streamIdTo, string operationName)
        {
        }

        /// <summary>
        /// Both out values must be assigned before returning, so the base reports a zero start and
        /// end time for any id.
        /// </summary>
        public virtual void GpuProfilingGetEventTimes(int id, out long startTime, out long endTime)
        {
            startTime = endTime = 0;
        }

        public virtual void GpuProfilingSetEventTimes(int id, long startTime, long endTime)
        {
        }

        public virtual void GpuProfilingBeginKernelLaunch(int id, string name, string declaringModule, int[] launchDims,
            int sharedMemBytes, bool threeDims)
        {
        }

        /// <summary>
        /// Returning false for every query tells callers this base supports no profiler capability,
        /// whatever is asked.
        /// </summary>
        public virtual bool QueryCaps(ProfilerCapabilities caps)
        {
            return false;
        }

        public virtual long Ticks()
        {
            // The property is read once into a local so the null check and the GetElapsedTicks
            // call use the same instance; with the base getter's null, Ticks returns 0.
            var timer = EventTimer;
            return timer?.GetElapsedTicks() ?? 0;
        }

        /// <summary>
        /// The getter yields null and the setter throws NotSupportedException, so a subclass that
        /// accepts a timer must override both accessors.
        /// </summary>
        public virtual QEventTimer EventTimer
        {
            get { return null; }
            set { throw new NotSupportedException(); }
        }

        public virtual void Close()
        {
        }
    }

    public struct DependencyInfo
    {
        public int oid;
        public ReadWriteModes readWriteMode;

        public DependencyInfo(int oid, ReadWriteModes readWriteMode)
        {
            this.oid = oid;
            this.readWriteMode = readWriteMode;
        }

        public override string ToString()
        {
            // With the default mode only the id is printed, e.g. oid 5 gives "5"; otherwise the
            // lower-cased mode name follows a colon, so a mode named Write would give "5:write".
            return readWriteMode == default(ReadWriteModes)
                ? oid.ToString()
                : string.Format("{0}:{1}", oid, readWriteMode.ToString().ToLower());
        }
    }

    public class ProfilerComputationDevice
    {
        public string name;

        /// <summary>
        /// No constructor fills this array, so it stays null until a caller assigns it.
        /// </summary>
        public ProfilerComputationUnit[] units;
    }

    public class ProfilerStreamInfo
    {
        public int deviceId;

        public int streamId;

        public ProfilerComputationUnit computationUnit;
    }

    public class ProfilerComputationUnit
    {
        public string name;

        public PlatformTargets
            targetPlatform; // either CUDA specific version (i.e. sm_20, sm_30, ..), or generic parallel, cpu or specialized accelerator

        public Capabilities caps;

        /// <summary>
        /// Unknown is the first member, so a newly created Capabilities has deviceType Unknown
        /// until it is set.
        /// </summary>
        public enum UnitTypes
        {
            Unknown,
            CPU,
            GPU,
            Accelerator,
            Remote
        }

        public class Capabilities
        {
            public UnitTypes deviceType;
            public long globalMemoryBytes;
            public long maxClockFrequency;
            public string driverName;
            public string driverVersion;
            public string vendorName;
            public int ptrSizeBytes;
            public int numParallelProcessors; // ALUs for GPUS, cores for CPUS
            public int[] maxGridSize; // # of threads 
            public int[] maxBlockSize;
            public bool supportsHardwareImages;
            public bool unifiedHostMemory;
            public bool supportsDeviceFunctions;

            // GPU related restrictions
            public int maxThreadsPerBlock;
            public int warpSize;
            public int maxWarpsPerStreamingProcessor;
            public int maxRegistersPerBlock;
            public int maxSharedMemoryPerBlock;
            public int maxBlocksPerStreamingProcessor;
        }
    }
}
