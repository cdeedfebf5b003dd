using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Quasar.Computations;
using Quasar.Compiler;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler
    {
        protected IComputationEngine computationEngine;

        /// <summary>
        /// Per-line totals per program, built by Close.
        /// </summary>
        protected Dictionary<CompiledProgram, ProgramProfileInformation> data;
        protected List<ProfilerHostEvent> timelineData;
        protected List<ProfilerGPUEvent> gpuTimelineData;
        protected List<ProfilerCPUEvent> cpuTimelineData;
        protected Dictionary<KernelFunctionName, ProfilerKernelFunctionInfo> kernelFunctions;
        protected List<DeviceMetricMeasurement> deviceMetricMeasurements;
        protected List<DeviceMetricMeter> deviceMetricData;

        /// <summary>
        /// Devices, streams and units announced by a Hyperion engine (IHyperionProfiler).
        /// </summary>
        protected ProfilerComputationDevice[] computationDeviceData;
        protected ProfilerStreamInfo[] streamData;
        protected ProfilerComputationUnit[] unitData;
        protected bool isHyperionProfile;
        protected int hyperionVersion;

        protected QEventTimer eventTimer;
        protected bool isCUDA;
        protected DeviceInformation deviceInfo;
        protected bool closed;

        private Stack<int> hostEventIdStack;
        private Thread profilingThread;
        private long curTicks;
        private ResourceMonitorProfiler resourceMonitorProfiler;

        /// <summary>
        /// An empty profile without an engine (used when a profile is loaded).
        /// </summary>
        protected ExtendedProfiler()
        {
            data = new Dictionary<CompiledProgram, ProgramProfileInformation>();
            timelineData = new List<ProfilerHostEvent>();
            gpuTimelineData = new List<ProfilerGPUEvent>();
            cpuTimelineData = new List<ProfilerCPUEvent>();
            kernelFunctions = new Dictionary<KernelFunctionName, ProfilerKernelFunctionInfo>();
            deviceMetricMeasurements = new List<DeviceMetricMeasurement>();
            deviceMetricData = new List<DeviceMetricMeter>();
            hostEventIdStack = new Stack<int>();
            deviceInfo = new CPUDeviceInformation();
            profilingThread = Thread.CurrentThread;
        }

        public List<ProfilerHostEvent> TimelineData
        {
            get { return timelineData; }
        }

        public List<ProfilerGPUEvent> GpuTimelineData
        {
            get { return gpuTimelineData; }
        }

        public List<ProfilerCPUEvent> CpuTimelineData
        {
            get { return cpuTimelineData; }
        }

        public ProfilerStreamInfo[] StreamData
        {
            get { return streamData; }
        }

        /// <summary>
        /// The device meters sampled during profiling; DeviceMetricMeasurement.meterId indexes
        /// this list.
        /// </summary>
        public List<DeviceMetricMeter> DeviceMetricData
        {
            get { return deviceMetricData; }
        }

        public List<DeviceMetricMeasurement> DeviceMetricMeasurements
        {
            get { return deviceMetricMeasurements; }
        }

        public bool IsHyperionProfile
        {
            get { return isHyperionProfile; }
        }

        public ProfilerComputationDevice[] ComputationDeviceData
        {
            get { return computationDeviceData; }
        }

        /// <summary>
        /// Per-line totals per program (after Close).
        /// </summary>
        public Dictionary<CompiledProgram, ProgramProfileInformation> Data
        {
            get { return data; }
        }

        /// <summary>
        /// The programs that were profiled.
        /// </summary>
        public List<CompiledProgram> Programs
        {
            get { return data.Keys.Concat(timelineData.Select(e => e.program)).Where(p => p != null).Distinct().ToList(); }
        }

        /// <summary>
        /// The profiled program of a module, or null.
        /// </summary>
        public CompiledProgram GetProgram(string moduleName)
        {
            return Programs.FirstOrDefault(p => p.module_name == moduleName);
        }

        /// <summary>
        /// The line totals of the program compiled from a source file, or null.
        /// </summary>
        public ProgramProfileInformation GetData(string fileName)
        {
            return data.Values.FirstOrDefault(d => d.program != null && d.program.source_filename == fileName);
        }

        public DeviceInformation DeviceInfo
        {
            get { return deviceInfo; }
        }

        /// <summary>
        /// The devices of a Hyperion profile; other profiles have one.
        /// </summary>
        public int NumDevices
        {
            get { return computationDeviceData != null && computationDeviceData.Length > 0 ? computationDeviceData.Length : 1; }
        }

        public override QEventTimer EventTimer
        {
            get { return eventTimer; }
            set { eventTimer = value; }
        }

        /// <summary>
        /// Resolution of the event clock in timeline ticks (100 ns): one step of the host
        /// stopwatch, at least 1. Commands not much longer than this are too short to link in a
        /// timeline view.
        /// </summary>
        public long SyncPeriod
        {
            get { return Math.Max(1, TimeSpan.TicksPerSecond / System.Diagnostics.Stopwatch.Frequency); }
        }

        /// <summary>
        /// The host event that device and CPU events started now belong to; int.MaxValue (past
        /// the end of the host timeline) when no host event is open.
        /// </summary>
        protected int timelineData_id
        {
            get
            {
                lock (hostEventIdStack)
                    return hostEventIdStack.Count > 0 ? hostEventIdStack.Peek() : int.MaxValue;
            }
        }

        #region IHyperionProfiler

        public int HostEventId
        {
            get { return timelineData_id; }
        }

        public void PushHostEventId(int id)
        {
            lock (hostEventIdStack)
                hostEventIdStack.Push(id);
        }

        public void PopHostEventId()
        {
            lock (hostEventIdStack)
            {
                if (hostEventIdStack.Count > 0)
                    hostEventIdStack.Pop();
            }
        }

        public virtual void SetVersion(int version)
        {
            hyperionVersion = version;
        }

        public virtual void SetDevices(IEnumerable<ProfilerComputationDevice> devices)
        {
            computationDeviceData = devices.ToArray();
            isHyperionProfile = true;
        }

        public virtual void SetStreams(IEnumerable<ProfilerStreamInfo> streams)
        {
            streamData = streams.ToArray();
            isHyperionProfile = true;
        }

        public virtual void SetUnits(IEnumerable<ProfilerComputationUnit> units)
        {
            unitData = units.ToArray();
        }

        /// <summary>
        /// The Hyperion form of a finished kernel launch (launchDims may be null for API calls).
        /// </summary>
        public virtual void GpuProfilingEndKernelLaunch(int id, GPUCommandTypes commandType, DeviceStreamId streamId, int sharedMemBytes, int[] launchDims, float occupancy, string moduleName, string kernelName, DependencyInfo[] dependencies)
        {
            GpuProfilingEndKernelLaunch(id, commandType, streamId, sharedMemBytes, launchDims ?? new int[6], false, occupancy, moduleName, kernelName, dependencies);
        }

        /// <summary>
        /// The Hyperion form of a finished memory operation, which also records the source and
        /// target device.
        /// </summary>
        public virtual void GpuProfilingEndMemoryOperation(int id, GPUCommandTypes commandType, DeviceStreamId streamId, int deviceIdFrom, int deviceIdTo, long memTransferBytes, long address, string operationName, DependencyInfo[] dependencies)
        {
            GpuProfilingEndMemoryOperation(id, commandType, streamId, memTransferBytes, address, operationName, dependencies);
            lock (gpuTimelineData)
            {
                var evt = gpuTimelineData[id];
                evt.deviceIdData = (deviceIdFrom << 16) | (deviceIdTo & 0xFFFF);
                gpuTimelineData[id] = evt;
            }
        }

        #endregion

        #region Event classification

        public static bool IsKernelCall(ProfilerGPUEvent evt)
        {
            return (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.KernelLaunch;
        }

        public static bool IsKernelCall(ProfilerCPUEvent evt)
        {
            return (evt.commandType & CPUCommandTypes.Mask) == CPUCommandTypes.KernelLaunch;
        }

        public bool IsHyperionGPUKernelCall(ProfilerGPUEvent evt)
        {
            return IsKernelCall(evt) && IsGPUStream(evt.streamId);
        }

        public bool IsHyperionCPUKernelCall(ProfilerGPUEvent evt)
        {
            return IsKernelCall(evt) && IsCPUStream(evt.streamId);
        }

        /// <summary>
        /// A copy between two different accelerator devices.
        /// </summary>
        public bool IsHyperionPeer2PeerTransfer(ProfilerGPUEvent evt)
        {
            var idFrom = GetDeviceIdFrom(evt);
            var idTo = GetDeviceIdTo(evt);
            const PlatformTargets accelerators = PlatformTargets.NVidia_CUDA | PlatformTargets.NVidia_OpenCL | PlatformTargets.AMD_OpenCL;
            return computationDeviceData != null && idFrom != idTo &&
                idFrom >= 0 && idFrom < computationDeviceData.Length && idTo >= 0 && idTo < computationDeviceData.Length &&
                (evt.commandType & GPUCommandTypes.Mask) == GPUCommandTypes.MemoryTransferDeviceToDevice &&
                (computationDeviceData[idFrom].units[0].targetPlatform & accelerators) > 0 &&
                (computationDeviceData[idTo].units[0].targetPlatform & accelerators) > 0;
        }

        /// <summary>
        /// The device a command ran on: the stream's device in a Hyperion profile, else 0.
        /// </summary>
        private int GetEventDevice(ProfilerGPUEvent evt, int numDevices)
        {
            int device = 0;
            if (isHyperionProfile && streamData != null)
            {
                int idx = evt.streamId - DeviceStreamId.UserStream1;
                if (idx >= 0 && idx < streamData.Length)
                    device = streamData[idx].deviceId;
            }
            return device >= 0 && device < numDevices ? device : 0;
        }

        #endregion

        /// <summary>
        /// Over the device events [start, end): the span they cover, the busy time of each device
        /// (overlapping commands of a device count once), the number of allocations and the peak
        /// of allocated memory on the GPUs and on the CPU.
        /// </summary>
        public void CalculateGPUUtilization(int start, int end, ref long beginTimestamp, ref long endTimestamp, long[] deviceBusyTime,
            ref long numGPUMemoryAllocations, ref long maxGPUMemoryUsage, ref long numCPUMemoryAllocations, ref long maxCPUMemoryUsage)
        {
            var intervals = new List<KeyValuePair<long, long>>[deviceBusyTime.Length];
            for (int i = 0; i < intervals.Length; i++)
                intervals[i] = new List<KeyValuePair<long, long>>();
            var allocations = new Dictionary<long, KeyValuePair<bool, long>>();
            long gpuMemory = 0, cpuMemory = 0;

            for (int i = start; i < end && i < gpuTimelineData.Count; i++)
            {
                var evt = gpuTimelineData[i];
                beginTimestamp = Math.Min(beginTimestamp, evt.timeStamp);
                endTimestamp = Math.Max(endTimestamp, evt.timeStamp + evt.duration);
                if (evt.duration > 0 && deviceBusyTime.Length > 0)
                    intervals[GetEventDevice(evt, deviceBusyTime.Length)].Add(new KeyValuePair<long, long>(evt.timeStamp, evt.timeStamp + evt.duration));

                if (IsMemoryAllocation(evt))
                {
                    bool onCPU = isHyperionProfile ? IsHyperionCPUMemoryAllocation(evt) : false;
                    allocations[evt.address] = new KeyValuePair<bool, long>(onCPU, evt.memTransferBytes);
                    if (onCPU)
                    {
                        numCPUMemoryAllocations++;
                        cpuMemory += evt.memTransferBytes;
                        maxCPUMemoryUsage = Math.Max(maxCPUMemoryUsage, cpuMemory);
                    }
                    else
                    {
                        numGPUMemoryAllocations++;
                        gpuMemory += evt.memTransferBytes;
                        maxGPUMemoryUsage = Math.Max(maxGPUMemoryUsage, gpuMemory);
                    }
                }
                else if (IsMemoryFree(evt))
                {
                    KeyValuePair<bool, long> allocation;
                    if (allocations.TryGetValue(evt.address, out allocation))
                    {
                        allocations.Remove(evt.address);
                        if (allocation.Key)
                            cpuMemory -= allocation.Value;
                        else
                            gpuMemory -= allocation.Value;
                    }
                }
            }

            for (int device = 0; device < deviceBusyTime.Length; device++)
            {
                long busy = 0, curBegin = 0, curEnd = long.MinValue;
                foreach (var interval in intervals[device].OrderBy(x => x.Key))
                {
                    if (interval.Key > curEnd)
                    {
                        if (curEnd != long.MinValue)
                            busy += curEnd - curBegin;
                        curBegin = interval.Key;
                        curEnd = interval.Value;
                    }
                    else
                        curEnd = Math.Max(curEnd, interval.Value);
                }
                if (curEnd != long.MinValue)
                    busy += curEnd - curBegin;
                deviceBusyTime[device] = busy;
            }
        }

        /// <summary>
        /// The resource information of a kernel function collected by Close; an empty record
        /// when the kernel is not known.
        /// </summary>
        public ProfilerKernelFunctionInfo GetKernelFunctionInfo(string moduleName, string kernelName)
        {
            ProfilerKernelFunctionInfo info;
            if (!kernelFunctions.TryGetValue(new KernelFunctionName(moduleName, kernelName), out info) || info == null)
                info = new ProfilerKernelFunctionInfo();
            return info;
        }

        public ProfilerKernelFunctionInfo GetKernelFunctionInfo(KernelFunctionName name)
        {
            return GetKernelFunctionInfo(name.ModuleName, name.KernelName);
        }

        public void SetKernelFunctionInfo(string moduleName, string kernelName, ProfilerKernelFunctionInfo info)
        {
            kernelFunctions[new KernelFunctionName(moduleName, kernelName)] = info;
        }

        /// <summary>
        /// The kernel functions that were launched (module and kernel name).
        /// </summary>
        public IEnumerable<KernelFunctionName> EnumKernelFunctions()
        {
            return kernelFunctions.Keys;
        }

        public void Dispose()
        {
            if (resourceMonitorProfiler != null)
                resourceMonitorProfiler.Dispose();
            resourceMonitorProfiler = null;
        }
    }
}
