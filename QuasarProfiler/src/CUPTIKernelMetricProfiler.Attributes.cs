using System;
using System.Runtime.InteropServices;

namespace Quasar.Profiler
{
    public partial class CUPTIKernelMetricProfiler
    {
        /// <summary>
        /// Reads a string attribute of a metric (name or description). The buffer grows until
        /// CUPTI no longer reports it as too small.
        /// </summary>
        static string GetMetricStringAttribute(uint metric, CUPTI.CUptiMetricAttribute attr)
        {
            for (ulong capacity = 256; ; capacity *= 4)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int) capacity);
                try
                {
                    ulong size = capacity;
                    var result = CUPTI.cupti_metrics.CuptiMetricGetAttribute(metric, attr, ref size, buffer);
                    if (result == CUPTI.CUptiResult.CUPTI_ERROR_PARAMETER_SIZE_NOT_SUFFICIENT && capacity < 65536)
                        continue;
                    Verify(result);
                    return Marshal.PtrToStringAnsi(buffer, (int) Math.Min(size, capacity)).TrimEnd('\0');
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
