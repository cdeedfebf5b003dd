/*
 * Holds memory-use counters for one manager and combines two sets with +. Addition sums every
 * field except MemFragmentation, which takes the larger value, so MemUsageMax of a sum is the sum
 * of the separate peaks.
 */
using System;

namespace Quasar.HyperionEngine.MemoryMgr
{
    public struct MemoryStats
    {
        public long MemUsageCurrent;
        public long MemUsageMax;
        public long MemUsageAllocated;
        public long MemAllocTime;
        public long MemFreeTime;
        public double MemFragmentation;
        public long DynamicKernelMemAllocated;
        public long DynamicKernelMemTotal;

        /// <summary>
        /// Used by HybridMemoryMgr to total its sub-managers; for example, fragmentation values of
        /// 0.2 and 0.5 combine to 0.5.
        /// </summary>
        public static MemoryStats operator +(MemoryStats A, MemoryStats B)
        {
            return new MemoryStats
            {
                MemUsageCurrent = A.MemUsageCurrent + B.MemUsageCurrent,
                MemUsageMax = A.MemUsageMax + B.MemUsageMax,
                MemUsageAllocated = A.MemUsageAllocated + B.MemUsageAllocated,
                MemAllocTime = A.MemAllocTime + B.MemAllocTime,
                MemFreeTime = A.MemFreeTime + B.MemFreeTime,
                MemFragmentation = Math.Max(A.MemFragmentation, B.MemFragmentation),
                DynamicKernelMemAllocated = A.DynamicKernelMemAllocated + B.DynamicKernelMemAllocated,
                DynamicKernelMemTotal = A.DynamicKernelMemTotal + B.DynamicKernelMemTotal
            };
        }
    }
}
