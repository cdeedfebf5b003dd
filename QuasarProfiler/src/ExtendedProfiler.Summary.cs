using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Quasar.Compiler;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler
    {
        /// <summary>
        /// Direction of a memory transfer.
        /// </summary>
        public enum MemTransferTypes
        {
            [Description("Unknown")]
            Unknown,
            [Description("Host to host")]
            HostToHost,
            [Description("Host to device")]
            HostToDevice,
            [Description("Device to host")]
            DeviceToHost,
            [Description("Device to device")]
            DeviceToDevice,
            [Description("Peer to peer")]
            PeerToPeer
        }

        /// <summary>
        /// All launches of one kernel: counts, durations (100 ns ticks), the longest launch and
        /// the kernel's resource information.
        /// </summary>
        public struct KernelSummaryEntry
        {
            public bool isGPULaunch;
            public int numLaunches;
            public long totalDuration;
            public long avgDuration;
            public long minDuration;
            public long maxDuration;
            public ProfilerGPUEvent gpuBottleneckEvent;
            public ProfilerGPUEvent[] gpuEvents;
            public ProfilerCPUEvent cpuBottleneckEvent;
            public ProfilerCPUEvent[] cpuEvents;
            public ProfilerKernelFunctionInfo kernelInfo;
        }

        /// <summary>
        /// The memory transfers of one direction issued from one program line.
        /// </summary>
        public struct MemTransferEntry
        {
            public CompiledProgram program;
            public int lineNumber;
            public int ip;
            public MemTransferTypes memTransferType;
            public int numMemTransfers;
            public long totalTransferBytes;

            /// <summary>
            /// Bytes of the largest single transfer.
            /// </summary>
            public long transferBytes;
            public long totalDuration;
            public long minDuration;
            public long avgDuration;
            public long maxDuration;
            public int deviceIdFrom;
            public int deviceIdTo;

            /// <summary>
            /// The objects that the transfers moved.
            /// </summary>
            public int[] oids;
            public int firstGPUTimelineEvent;
        }

        /// <summary>
        /// The direction of a memory transfer: from the command type, or in a Hyperion profile
        /// from the platforms of the source and target device.
        /// </summary>
        public MemTransferTypes GetMemTransferType(ProfilerGPUEvent evt)
        {
            if (isHyperionProfile && computationDeviceData != null)
            {
                int idFrom = GetDeviceIdFrom(evt), idTo = GetDeviceIdTo(evt);
                if (idFrom < 0 || idTo < 0 || idFrom >= computationDeviceData.Length || idTo >= computationDeviceData.Length)
                    return MemTransferTypes.Unknown;
                if (IsHyperionCPU2GPUTransfer(evt))
                    return MemTransferTypes.HostToDevice;
                if (IsHyperionGPU2CPUTransfer(evt))
                    return MemTransferTypes.DeviceToHost;
                if (IsHyperionGPU2GPUTransfer(evt))
                    return MemTransferTypes.DeviceToDevice;
                if (IsHyperionPeer2PeerTransfer(evt))
                    return MemTransferTypes.PeerToPeer;
                if (IsMemoryTransfer(evt))
                    return MemTransferTypes.HostToHost;
                return MemTransferTypes.Unknown;
            }
            if (IsCPU2GPUTransfer(evt))
                return MemTransferTypes.HostToDevice;
            if (IsGPU2CPUTransfer(evt))
                return MemTransferTypes.DeviceToHost;
            if (IsGPU2GPUTransfer(evt))
                return (evt.commandType & GPUCommandTypes.Peer) != 0 ? MemTransferTypes.PeerToPeer : MemTransferTypes.DeviceToDevice;
            return MemTransferTypes.Unknown;
        }

        /// <summary>
        /// The kernels ordered by their total time, the most expensive first (GPU launches from
        /// the device timeline, CPU launches from the CPU timeline).
        /// </summary>
        public IEnumerable<KernelSummaryEntry> CollectKernelSummary(int maxEntries = int.MaxValue)
        {
            ProfilerGPUEvent[] gpuEvents;
            ProfilerCPUEvent[] cpuEvents;
            lock (gpuTimelineData)
                gpuEvents = gpuTimelineData.Where(IsKernelCall).ToArray();
            lock (cpuTimelineData)
                cpuEvents = cpuTimelineData.Where(IsKernelCall).ToArray();

            var entries = gpuEvents.GroupBy(e => new KernelFunctionName(e.moduleName, e.kernelName)).Select(g =>
            {
                var events = g.ToArray();
                var bottleneck = events.OrderByDescending(e => e.duration).First();
                long total = events.Sum(e => e.duration);
                return new KernelSummaryEntry()
                {
                    isGPULaunch = true,
                    numLaunches = events.Length,
                    totalDuration = total,
                    avgDuration = total / events.Length,
                    minDuration = events.Min(e => e.duration),
                    maxDuration = bottleneck.duration,
                    gpuBottleneckEvent = bottleneck,
                    gpuEvents = events,
                    kernelInfo = GetKernelFunctionInfo(g.Key.moduleName, g.Key.kernelName)
                };
            }).Concat(cpuEvents.GroupBy(e => new KernelFunctionName(e.moduleName, e.kernelName)).Select(g =>
            {
                var events = g.ToArray();
                var bottleneck = events.OrderByDescending(e => e.duration).First();
                long total = events.Sum(e => e.duration);
                return new KernelSummaryEntry()
                {
                    isGPULaunch = false,
                    numLaunches = events.Length,
                    totalDuration = total,
                    avgDuration = total / events.Length,
                    minDuration = events.Min(e => e.duration),
                    maxDuration = bottleneck.duration,
                    cpuBottleneckEvent = bottleneck,
                    cpuEvents = events
                };
            }));

            return entries.OrderByDescending(e => e.totalDuration).Take(maxEntries).ToArray();
        }

        /// <summary>
        /// The memory transfers grouped by program line, direction and devices, ordered by their
        /// total time, the most expensive first.
        /// </summary>
        public IEnumerable<MemTransferEntry> CollectMemTransferSummary(int maxEntries = int.MaxValue)
        {
            var transfers = new List<KeyValuePair<int, ProfilerGPUEvent>>();
            lock (gpuTimelineData)
            {
                for (int i = 0; i < gpuTimelineData.Count; i++)
                    if (IsMemoryTransfer(gpuTimelineData[i]))
                        transfers.Add(new KeyValuePair<int, ProfilerGPUEvent>(i, gpuTimelineData[i]));
            }

            Func<ProfilerGPUEvent, ProfilerHostEvent> hostEvent = e =>
                e.hostEventId >= 0 && e.hostEventId < timelineData.Count ? timelineData[e.hostEventId] : new ProfilerHostEvent();

            return transfers.GroupBy(t => new
            {
                program = hostEvent(t.Value).program,
                lineNumber = (int) hostEvent(t.Value).lineNumber,
                type = GetMemTransferType(t.Value),
                from = GetDeviceIdFrom(t.Value),
                to = GetDeviceIdTo(t.Value)
            }).Select(g =>
            {
                var events = g.Select(t => t.Value).ToArray();
                long total = events.Sum(e => e.duration);
                return new MemTransferEntry()
                {
                    program = g.Key.program,
                    lineNumber = g.Key.lineNumber,
                    ip = hostEvent(events[0]).ip,
                    memTransferType = g.Key.type,
                    numMemTransfers = events.Length,
                    totalTransferBytes = events.Sum(e => e.memTransferBytes),
                    transferBytes = events.Max(e => e.memTransferBytes),
                    totalDuration = total,
                    minDuration = events.Min(e => e.duration),
                    avgDuration = total / events.Length,
                    maxDuration = events.Max(e => e.duration),
                    deviceIdFrom = g.Key.from,
                    deviceIdTo = g.Key.to,
                    oids = events.Where(e => e.dependencies != null).SelectMany(e => e.dependencies).Select(d => d.oid).Distinct().ToArray(),
                    firstGPUTimelineEvent = g.First().Key
                };
            }).OrderByDescending(e => e.totalDuration).Take(maxEntries).ToArray();
        }

        /// <summary>
        /// One program line in several profiles: its time in each profile (ms, in the order of
        /// the profiles).
        /// </summary>
        public struct ProfilerComparisonEntry
        {
            public CompiledProgram program;
            public short lineNumber;
            public uint numCalls;
            public double[] timeElapsedCPU;
            public double[] timeElapsedGPU;
        }

        /// <summary>
        /// One kernel in several profiles: its launches and total time (100 ns ticks) in each
        /// profile.
        /// </summary>
        public struct KernelComparisonEntry
        {
            public string moduleName;
            public string kernelName;
            public bool isGPULaunch;
            public int[] numLaunches;
            public long[] totalDuration;
        }

        /// <summary>
        /// The index of the first device event at or after startIndex that starts at or after
        /// the given time (the event count when there is none).
        /// </summary>
        public int GetGPUTimeLineIndex(long timeStamp, int startIndex)
        {
            lock (gpuTimelineData)
            {
                int i = Math.Max(0, startIndex);
                while (i < gpuTimelineData.Count && gpuTimelineData[i].timeStamp < timeStamp)
                    i++;
                return i;
            }
        }

        /// <summary>
        /// The program lines of several profiles (of the same program, matched by source file),
        /// those that pass the filter, the most expensive first.
        /// </summary>
        public static IEnumerable<ProfilerComparisonEntry> CollectLineLevelComparison(ExtendedProfiler[] profilers, Predicate<ProfilerComparisonEntry> filter)
        {
            var lines = profilers.SelectMany(p => p.data.Values).Where(d => d.program != null)
                .SelectMany(d => Enumerable.Range(0, d.numCalls.Length).Where(i => d.numCalls[i] > 0)
                    .Select(i => new { file = d.program.source_filename, line = i, program = d.program }))
                .GroupBy(x => new { x.file, x.line }).Select(g => g.First());

            var result = new List<ProfilerComparisonEntry>();
            foreach (var line in lines)
            {
                var entry = new ProfilerComparisonEntry()
                {
                    program = line.program,
                    lineNumber = (short) line.line,
                    timeElapsedCPU = new double[profilers.Length],
                    timeElapsedGPU = new double[profilers.Length]
                };
                for (int i = 0; i < profilers.Length; i++)
                {
                    var info = profilers[i].GetData(line.file);
                    if (info == null || line.line >= info.numCalls.Length)
                        continue;
                    entry.numCalls = Math.Max(entry.numCalls, info.numCalls[line.line]);
                    entry.timeElapsedCPU[i] = info.timeElapsedCPU[line.line];
                    entry.timeElapsedGPU[i] = info.timeElapsedGPU[line.line];
                }
                if (filter == null || filter(entry))
                    result.Add(entry);
            }
            return result.OrderByDescending(e => e.timeElapsedCPU.Max());
        }

        /// <summary>
        /// The kernels of several profiles with their launches and time in each profile, those
        /// with the largest time first.
        /// </summary>
        public static IEnumerable<KernelComparisonEntry> CollectKernelComparisonSummary(ExtendedProfiler[] profilers, int maxEntries)
        {
            var summaries = profilers.Select(p => p.CollectKernelSummary().ToDictionary(
                e => new { isGPU = e.isGPULaunch, name = e.isGPULaunch ? new KernelFunctionName(e.gpuBottleneckEvent.moduleName, e.gpuBottleneckEvent.kernelName)
                    : new KernelFunctionName(e.cpuBottleneckEvent.moduleName, e.cpuBottleneckEvent.kernelName) })).ToArray();

            return summaries.SelectMany(s => s.Keys).Distinct().Select(key =>
            {
                var entry = new KernelComparisonEntry()
                {
                    moduleName = key.name.moduleName,
                    kernelName = key.name.kernelName,
                    isGPULaunch = key.isGPU,
                    numLaunches = new int[profilers.Length],
                    totalDuration = new long[profilers.Length]
                };
                for (int i = 0; i < summaries.Length; i++)
                {
                    KernelSummaryEntry summary;
                    if (summaries[i].TryGetValue(key, out summary))
                    {
                        entry.numLaunches[i] = summary.numLaunches;
                        entry.totalDuration[i] = summary.totalDuration;
                    }
                }
                return entry;
            }).OrderByDescending(e => e.totalDuration.Max()).Take(maxEntries).ToArray();
        }
    }
}
