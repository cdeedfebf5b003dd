/*
 * Declares the status codes, activity kinds and metric detail levels used with a native profiling
 * interface, plus a delegate type for a parameterless native function that returns a status.
 */
using System.Security;
using System.Runtime.InteropServices;

namespace CUPTI
{
    /// <summary>
    /// Members after INVALID are numbered implicitly, so COUNT is 4, the number of entries before
    /// it.
    /// </summary>
    public enum NVPA_ActivityKind
    {
        NVPA_ACTIVITY_KIND_INVALID = 0,
        NVPA_ACTIVITY_KIND_PROFILER,
        NVPA_ACTIVITY_KIND_REALTIME_SAMPLED,
        NVPA_ACTIVITY_KIND_REALTIME_PROFILER,
        NVPA_ACTIVITY_KIND_COUNT
    }

    /// <summary>
    /// Cdecl must match the native function's calling convention; a mismatch can corrupt the stack
    /// when the delegate is invoked.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate NVPA_Status NVPA_GenericFn();

    public enum NVPA_MetricDetailLevel
    {
        NVPA_METRIC_DETAIL_LEVEL_INVALID = 0,
        NVPA_METRIC_DETAIL_LEVEL_GPU,
        NVPA_METRIC_DETAIL_LEVEL_ALL,
        NVPA_METRIC_DETAIL_LEVEL_GPU_AND_LEAF_INSTANCES,
        NVPA_METRIC_DETAIL_LEVEL_COUNT
    }

    /// <summary>
    /// Codes follow declaration order from 0, e.g. NVPA_STATUS_INVALID_ARGUMENT is 8, so inserting
    /// a member shifts every later value.
    /// </summary>
    public enum NVPA_Status
    {
        NVPA_STATUS_SUCCESS = 0,
        NVPA_STATUS_ERROR,
        NVPA_STATUS_INTERNAL_ERROR,
        NVPA_STATUS_NOT_INITIALIZED,
        NVPA_STATUS_NOT_LOADED,
        NVPA_STATUS_FUNCTION_NOT_FOUND,
        NVPA_STATUS_NOT_SUPPORTED,
        NVPA_STATUS_NOT_IMPLEMENTED,
        NVPA_STATUS_INVALID_ARGUMENT,
        NVPA_STATUS_INVALID_METRIC_ID,
        NVPA_STATUS_DRIVER_NOT_LOADED,
        NVPA_STATUS_OUT_OF_MEMORY,
        NVPA_STATUS_INVALID_THREAD_STATE,
        NVPA_STATUS_FAILED_CONTEXT_ALLOC,
        NVPA_STATUS_UNSUPPORTED_GPU,
        NVPA_STATUS_INSUFFICIENT_DRIVER_VERSION,
        NVPA_STATUS_OBJECT_NOT_REGISTERED,
        NVPA_STATUS_INSUFFICIENT_PRIVILEGE,
        NVPA_STATUS_INVALID_CONTEXT_STATE,
        NVPA_STATUS_INVALID_OBJECT_STATE,
        NVPA_STATUS_RESOURCE_UNAVAILABLE,
        NVPA_STATUS_DRIVER_LOADED_TOO_LATE,
        NVPA_STATUS_INSUFFICIENT_SPACE,
        NVPA_STATUS_OBJECT_MISMATCH,
        /// <summary>
        /// Evaluates to 24, one past OBJECT_MISMATCH.
        /// </summary>
        NVPA_STATUS_COUNT
    }
}
