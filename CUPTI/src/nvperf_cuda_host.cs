namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// The CUDA part of the host library (nvperf_cuda_host.h). Each function returns the native
    /// NVPA_Status unchanged.
    /// </summary>
    public unsafe class nvperf_cuda_host
    {
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = CallingConvention.Cdecl, EntryPoint = "NVPW_CUDA_MetricsContext_Create")]
            internal static extern NVPA_Status NVPW_CUDA_MetricsContextCreate(IntPtr pParams);
        }

        /// <summary>
        /// Creates the metrics context of the chip named in the params block; the context is
        /// returned in its PMetricsContext.
        /// </summary>
        public static NVPA_Status NVPW_CUDA_MetricsContextCreate(NVPW_CUDA_MetricsContextCreateParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? IntPtr.Zero : pParams.__Instance;
            return __Internal.NVPW_CUDA_MetricsContextCreate(__arg0);
        }
    }
}
