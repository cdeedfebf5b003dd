namespace CUPTI
{
    /// <summary>
    /// Callback ids of the driver API domain (cupti_driver_cbid.h); the ids that the profilers
    /// trace. Values are those of the native header.
    /// </summary>
    public enum CUpti_driver_api_trace_cbid_enum
    {
        CUPTI_DRIVER_TRACE_CBID_cuCtxSynchronize = 17,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoD = 43,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyHtoD = 44,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoH = 45,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoH = 46,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoD = 47,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoD = 48,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoDAsync = 60,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyHtoDAsync = 61,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoHAsync = 62,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoHAsync = 63,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoDAsync = 64,
        CUPTI_DRIVER_TRACE_CBID_cu64MemcpyDtoDAsync = 65,
        CUPTI_DRIVER_TRACE_CBID_cuLaunch = 115,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchGrid = 116,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchGridAsync = 117,
        CUPTI_DRIVER_TRACE_CBID_cuEventCreate = 118,
        CUPTI_DRIVER_TRACE_CBID_cuEventRecord = 119,
        CUPTI_DRIVER_TRACE_CBID_cuEventQuery = 120,
        CUPTI_DRIVER_TRACE_CBID_cuEventSynchronize = 121,
        CUPTI_DRIVER_TRACE_CBID_cuEventDestroy = 122,
        CUPTI_DRIVER_TRACE_CBID_cuEventElapsedTime = 123,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoD_v2 = 276,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyHtoDAsync_v2 = 277,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoH_v2 = 278,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoHAsync_v2 = 279,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoD_v2 = 280,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyDtoDAsync_v2 = 281,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchKernel = 307,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyPeer = 318,
        CUPTI_DRIVER_TRACE_CBID_cuMemcpyPeerAsync = 319,
        CUPTI_DRIVER_TRACE_CBID_cuEventDestroy_v2 = 325,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchKernel_ptsz = 442,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernel = 477,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernel_ptsz = 478,
        CUPTI_DRIVER_TRACE_CBID_cuLaunchCooperativeKernelMultiDevice = 480
    }
}
