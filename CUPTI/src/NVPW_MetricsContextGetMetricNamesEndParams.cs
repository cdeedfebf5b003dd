namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_GetMetricNames_End.
    /// </summary>
    public unsafe class NVPW_MetricsContextGetMetricNamesEndParams : NativeParamsBlock<NVPW_MetricsContextGetMetricNamesEndParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_GetMetricNames_End_Params (24 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;
        }

        public ulong StructSize
        {
            get { return Native->structSize; }
            set { Native->structSize = value; }
        }

        public global::System.IntPtr PPriv
        {
            get { return Native->pPriv; }
            set { Native->pPriv = value; }
        }

        public NVPA_MetricsContext PMetricsContext
        {
            get { return Native->pMetricsContext == global::System.IntPtr.Zero ? null : NVPA_MetricsContext.__CreateInstance(Native->pMetricsContext); }
            set { Native->pMetricsContext = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }
    }
}
