namespace CUPTI
{
    /// <summary>
    /// Callback ids of the runtime API domain (cupti_runtime_cbid.h); the ids that the profilers
    /// subscribe to. Values are those of the native header.
    /// </summary>
    public enum CUpti_runtime_api_trace_cbid_enum
    {
        CUPTI_RUNTIME_TRACE_CBID_cudaLaunch_v3020 = 13,
        CUPTI_RUNTIME_TRACE_CBID_cudaLaunchKernel_v7000 = 211
    }
}
