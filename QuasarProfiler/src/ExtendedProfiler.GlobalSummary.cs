/*
 * Builds one SummaryInformation for a whole profiling run from the recorded timelines. A call to
 * CalculateGPUUtilization first yields per-device busy time, the global timestamp bounds and peak
 * memory usage. LINQ passes over gpuTimelineData and cpuTimelineData then count, sum and take the
 * maximum of event durations and byte sizes per category. The isHyperionProfile flag picks the
 * rules for memory, transfer and kernel figures: in one mode, generic predicates run over both
 * timelines; in the other, Hyperion predicates run over gpuTimelineData alone. Synchronization and
 * CUDA API figures use gpuTimelineData in both modes. The method reads the timelines and device
 * data and does not modify them.
 */
using System;
using System.Linq;

using Quasar.Compiler;
using Quasar.Remoting;

namespace Quasar.Profiler
{
    public partial class ExtendedProfiler : ProfilerBase, IDisposable, IHyperionProfiler, ITransferable
    {

        #region Hyperion profiles

        public virtual SummaryInformation CollectGlobalSummary()
        {
            var summary = new SummaryInformation();
            summary.profilingBackend = ProfilingBackends.Default;

            int numDevices = NumDevices;
            Int64 totalGPUtime = 0L;
            // The bounds start at opposite extremes and are passed by ref so the helper can move
            // them. If they come back unchanged, the end stays below the begin and the utilization
            // loop yields 0.0 for every device.
            Int64 globalBeginTimestamp = Int64.MaxValue;
            Int64 globalEndTimestamp = 0L;
            long[] averageDeviceUtilization = new long[numDevices];
            long numGPUMemoryAllocations = 0L;
            long maxGPUMemoryUsage = 0L;
            long numCPUMemoryAllocations = 0L;
            long maxCPUMemoryUsage = 0L;
            // Covers the whole GPU timeline, from index 0 to Count. It fills
            // averageDeviceUtilization in place, one slot per device, and this method later
            // divides each slot by the global time span.
            CalculateGPUUtilization(0, gpuTimelineData.Count, ref globalBeginTimestamp, ref globalEndTimestamp, averageDeviceUtilization, ref numGPUMemoryAllocations, ref maxGPUMemoryUsage, ref numCPUMemoryAllocations, ref maxCPUMemoryUsage);
            // Total GPU time is the sum of the per-device values the helper accumulated.
            summary.totalGPUtime = averageDeviceUtilization.Sum();

            // Total CPU time is the latest timestamp in timelineData. DefaultIfEmpty gives Max one
            // default element when the list is empty. The same value is reported as total
            // execution time.
            summary.totalCPUtime = this.timelineData.DefaultIfEmpty().Max(evt => evt.timeStamp);
            summary.totalExecutionTime = summary.totalCPUtime;

            #region Memory Allocation

            // Average GPU Utilization
            summary.averageDeviceUtilization = new double[numDevices];
            for (int device = 0; device < numDevices; ++device)
                summary.averageDeviceUtilization[device] = (globalEndTimestamp > globalBeginTimestamp) ? averageDeviceUtilization[device] * 1.0 / (globalEndTimestamp - globalBeginTimestamp) : 0.0;

            if (!isHyperionProfile)
            {
                // Both fields now refer to the same array object, so later writes to one show in
                // the other.
                summary.averageGPUUtilization = summary.averageDeviceUtilization;
            }
            else
            {
                // Keeps only devices whose first unit's targetPlatform has any of bits 1 to 4 set
                // (mask 30). The lambda index is the device index, so computationDeviceData must
                // have an entry with at least one unit for each of the numDevices devices.
                summary.averageGPUUtilization = 
                    summary.averageDeviceUtilization
                    .Where((util, index) => ((int)computationDeviceData[index].units[0].targetPlatform & 30) > 0)
                    .ToArray();
            }

            // The peak memory figures come from the CalculateGPUUtilization call, not from the
            // event filters below.
            summary.maxGPUMemoryUsage = maxGPUMemoryUsage;
            summary.maxCPUMemoryUsage = maxCPUMemoryUsage;

            #endregion

            #region Memory Management

            if (!isHyperionProfile)
            {
                // In this mode, GPU figures come from gpuTimelineData and CPU figures from
                // cpuTimelineData, using the same predicate on each.
                summary.numGPUMemoryAllocations = gpuTimelineData.Where(IsMemoryAllocation).Count();
                summary.numCPUMemoryAllocations = cpuTimelineData.Where(IsMemoryAllocation).Count();

                summary.totalGPUMemoryAllocationBytes = gpuTimelineData.Where(IsMemoryAllocation).Sum(evt => evt.memTransferBytes);
                summary.totalCPUMemoryAllocationBytes = cpuTimelineData.Where(IsMemoryAllocation).Sum(evt => evt.memTransferBytes);

                summary.totalGPUAllocationTime = gpuTimelineData.Where(IsMemoryAllocation).Sum(evt => evt.duration);
                summary.totalCPUAllocationTime = cpuTimelineData.Where(IsMemoryAllocation).Sum(evt => evt.duration);

                summary.numTransfersCPU2GPU = gpuTimelineData.Where(IsCPU2GPUTransfer).Count();
                summary.totalTransferTimeCPU2GPU = gpuTimelineData.Where(IsCPU2GPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesCPU2GPU = gpuTimelineData.Where(IsCPU2GPUTransfer).Sum(evt => evt.memTransferBytes);
                // Max over long? returns null for an empty sequence, and ?? 0 turns that into 0. A
                // non-nullable Max would throw on an empty sequence. The same pattern holds for
                // every maximum in this method.
                summary.maxCPU2GPUTransferTime = gpuTimelineData.Where(IsCPU2GPUTransfer).Max(evt => (long?)evt.duration) ?? 0;

                summary.numTransfersGPU2CPU = gpuTimelineData.Where(IsGPU2CPUTransfer).Count();
                summary.totalTransferTimeGPU2CPU = gpuTimelineData.Where(IsGPU2CPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesGPU2CPU = gpuTimelineData.Where(IsGPU2CPUTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxGPU2CPUTransferTime = gpuTimelineData.Where(IsGPU2CPUTransfer).Max(evt => (long?)evt.duration) ?? 0;

                summary.numTransfersGPU2GPU = gpuTimelineData.Where(IsGPU2GPUTransfer).Count();
                summary.totalTransferTimeGPU2GPU = gpuTimelineData.Where(IsGPU2GPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesGPU2GPU = gpuTimelineData.Where(IsGPU2GPUTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxGPU2GPUTransferTime = gpuTimelineData.Where(IsGPU2GPUTransfer).Max(evt => (long?)evt.duration) ?? 0;
            }
            else
            {
                // assumption: for each HyperionGPUMemoryAllocation event, New and Mapping of the target Unit also happen, so we count them only once
                summary.numGPUMemoryAllocations = gpuTimelineData.Where(IsHyperionGPUMemoryAllocation).Count();
                // In this mode, CPU allocations are also read from gpuTimelineData, and the
                // predicate alone tells CPU events from GPU events.
                summary.numCPUMemoryAllocations = gpuTimelineData.Where(IsHyperionCPUMemoryAllocation).Count();

                summary.totalGPUMemoryAllocationBytes = gpuTimelineData.Where(IsHyperionGPUMemoryAllocation).Sum(evt => evt.memTransferBytes);
                summary.totalCPUMemoryAllocationBytes = gpuTimelineData.Where(IsHyperionCPUMemoryAllocation).Sum(evt => evt.memTransferBytes);

                summary.totalGPUAllocationTime = gpuTimelineData.Where(IsHyperionGPUMemoryAllocation).Sum(evt => evt.duration);
                summary.totalCPUAllocationTime = gpuTimelineData.Where(IsHyperionCPUMemoryAllocation).Sum(evt => evt.duration);

                summary.numTransfersCPU2GPU = gpuTimelineData.Where(IsHyperionCPU2GPUTransfer).Count();
                summary.totalTransferTimeCPU2GPU = gpuTimelineData.Where(IsHyperionCPU2GPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesCPU2GPU = gpuTimelineData.Where(IsHyperionCPU2GPUTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxCPU2GPUTransferTime = gpuTimelineData.Where(IsHyperionCPU2GPUTransfer).Max(evt => (long?)evt.duration) ?? 0;

                summary.numTransfersGPU2CPU = gpuTimelineData.Where(IsHyperionGPU2CPUTransfer).Count();
                summary.totalTransferTimeGPU2CPU = gpuTimelineData.Where(IsHyperionGPU2CPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesGPU2CPU = gpuTimelineData.Where(IsHyperionGPU2CPUTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxGPU2CPUTransferTime = gpuTimelineData.Where(IsHyperionGPU2CPUTransfer).Max(evt => (long?)evt.duration) ?? 0;

                summary.numTransfersGPU2GPU = gpuTimelineData.Where(IsHyperionGPU2GPUTransfer).Count();
                summary.totalTransferTimeGPU2GPU = gpuTimelineData.Where(IsHyperionGPU2GPUTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesGPU2GPU = gpuTimelineData.Where(IsHyperionGPU2GPUTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxGPU2GPUTransferTime = gpuTimelineData.Where(IsHyperionGPU2GPUTransfer).Max(evt => (long?)evt.duration) ?? 0;

                // Peer-to-peer transfers are counted only in this mode. In the other branch these
                // fields are not assigned here.
                summary.numTransfersPeer2Peer = gpuTimelineData.Where(IsHyperionPeer2PeerTransfer).Count();
                summary.totalTransferTimePeer2Peer = gpuTimelineData.Where(IsHyperionPeer2PeerTransfer).Sum(evt => evt.duration);
                summary.totalTransferBytesPeer2Peer = gpuTimelineData.Where(IsHyperionPeer2PeerTransfer).Sum(evt => evt.memTransferBytes);
                summary.maxPeer2PeerTransferTime = gpuTimelineData.Where(IsHyperionPeer2PeerTransfer).Max(evt => (long?)evt.duration) ?? 0;
            }
            #endregion

            #region Execution

            if (!isHyperionProfile)
            {
                summary.numGPUKernelCalls = this.gpuTimelineData.Where(IsKernelCall).Count();
                summary.numCPUKernelCalls = this.cpuTimelineData.Where(IsKernelCall).Count();
                summary.totalGPUKernelCallTime = this.gpuTimelineData.Where(IsKernelCall).Sum(evt => evt.duration);
                summary.totalCPUKernelCallTime = this.cpuTimelineData.Where(IsKernelCall).Sum(evt => evt.duration);
                // This value is replaced two lines below, so the maxima in the summary are
                // per-kernel totals, not single-call maxima.
                summary.maxGPUKernelCallTime = this.gpuTimelineData.Where(IsKernelCall).Max(evt => (long?)evt.duration) ?? 0;
                summary.maxCPUKernelCallTime = this.cpuTimelineData.Where(IsKernelCall).Max(evt => (long?)evt.duration) ?? 0;
                // Groups calls by module and kernel name joined with "|", sums each group's
                // durations, and keeps the largest sum. For example, kernel A with calls of 5 and
                // 7 gives 12, and kernel B with one call of 10 gives 10, so the result is 12.
                summary.maxGPUKernelCallTime = this.gpuTimelineData.Where(IsKernelCall).GroupBy(evt => evt.moduleName + "|" + evt.kernelName).Select(g => g.Sum(evt => evt.duration)).MaxOrDefault();
                summary.maxCPUKernelCallTime = this.cpuTimelineData.Where(IsKernelCall).GroupBy(evt => evt.moduleName + "|" + evt.kernelName).Select(g => g.Sum(evt => evt.duration)).MaxOrDefault();
                // Picks the group whose summed duration equals that maximum. It reports the first
                // matching group's kernelName, without the module, and gives null when no kernel
                // calls exist.
                summary.gpuKernelBottleneckName = this.gpuTimelineData.Where(IsKernelCall).GroupBy(evt => evt.moduleName + "|" + evt.kernelName).Where(g => g.Sum(evt => evt.duration) == summary.maxGPUKernelCallTime).Select(g => g.First().kernelName).FirstOrDefault();
                summary.cpuKernelBottleneckName = this.cpuTimelineData.Where(IsKernelCall).GroupBy(evt => evt.moduleName + "|" + evt.kernelName).Where(g => g.Sum(evt => evt.duration) == summary.maxCPUKernelCallTime).Select(g => g.First().kernelName).FirstOrDefault();
            }
            else
            {
                summary.numGPUKernelCalls = gpuTimelineData.Where(IsHyperionGPUKernelCall).Count();
                summary.numCPUKernelCalls = gpuTimelineData.Where(IsHyperionCPUKernelCall).Count();
                summary.totalGPUKernelCallTime = gpuTimelineData.Where(IsHyperionGPUKernelCall).Sum(evt => evt.duration);
                summary.totalCPUKernelCallTime = gpuTimelineData.Where(IsHyperionCPUKernelCall).Sum(evt => evt.duration);
                summary.maxGPUKernelCallTime = gpuTimelineData.Where(IsHyperionGPUKernelCall).Max(evt => (long?)evt.duration) ?? 0;
                summary.maxCPUKernelCallTime = gpuTimelineData.Where(IsHyperionCPUKernelCall).Max(evt => (long?)evt.duration) ?? 0;
                // Here the bottleneck is the single longest call, not a summed group. On ties, the
                // earliest such event in timeline order wins, and the result is null when no
                // matching call exists.
                summary.gpuKernelBottleneckName = gpuTimelineData.Where(evt => IsHyperionGPUKernelCall(evt) && evt.duration == summary.maxGPUKernelCallTime).Select(evt => evt.kernelName).FirstOrDefault();
                summary.cpuKernelBottleneckName = gpuTimelineData.Where(evt => IsHyperionCPUKernelCall(evt) && evt.duration == summary.maxCPUKernelCallTime).Select(evt => evt.kernelName).FirstOrDefault();
            }

            #endregion

            #region Synchronization

            // Synchronization statistics use the same rules in both profile modes and read only
            // gpuTimelineData.
            summary.totalSyncTime = this.gpuTimelineData.Where(IsGlobalDeviceSynchronization).Sum(evt => evt.duration);
            summary.numSyncs = this.gpuTimelineData.Where(IsGlobalDeviceSynchronization).Count();
            // The zero check keeps the average at 0 when no synchronization events were recorded,
            // instead of dividing by zero.
            summary.avgSyncTime = summary.numSyncs == 0 ? 0 : summary.totalSyncTime / summary.numSyncs;
            summary.maxSyncTime = this.gpuTimelineData.Where(IsGlobalDeviceSynchronization).Select(evt => evt.duration).MaxOrDefault();

            #endregion

            #region CUDA API-Wide

            // CUDA API totals also read only gpuTimelineData, whichever mode is active.
            summary.totalCUDAAPICallTime = gpuTimelineData.Where(IsCUDAAPICall).Sum(evt => evt.duration);
            summary.numCUDAAPICalls = gpuTimelineData.Where(IsCUDAAPICall).Count();
            // Same guard as the synchronization average: a run with no CUDA API calls reports an
            // average of 0.
            summary.avgCUDAAPICallTime = summary.numCUDAAPICalls == 0 ? 0 : summary.totalCUDAAPICallTime / summary.numCUDAAPICalls;
            summary.maxCUDAAPICallTime = this.gpuTimelineData.Where(IsCUDAAPICall).Select(evt => evt.duration).MaxOrDefault();
            #endregion

            return summary;
        }

        #endregion
    }
}
