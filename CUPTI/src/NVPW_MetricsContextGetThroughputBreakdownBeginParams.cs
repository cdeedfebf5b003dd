namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_GetThroughputBreakdown_Begin: counters and sub-throughputs
    /// of a throughput.
    /// </summary>
    public unsafe class NVPW_MetricsContextGetThroughputBreakdownBeginParams : NativeParamsBlock<NVPW_MetricsContextGetThroughputBreakdownBeginParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_GetThroughputBreakdown_Begin_Params (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [FieldOffset(24)]
            internal global::System.IntPtr pThroughputName;

            [FieldOffset(32)]
            internal global::System.IntPtr ppCounterNames;

            [FieldOffset(40)]
            internal global::System.IntPtr ppSubThroughputNames;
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
