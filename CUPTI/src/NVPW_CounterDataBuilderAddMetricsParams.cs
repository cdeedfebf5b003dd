namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CounterDataBuilder_AddMetrics.
    /// </summary>
    public unsafe class NVPW_CounterDataBuilderAddMetricsParams : NativeParamsBlock<NVPW_CounterDataBuilderAddMetricsParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CounterDataBuilder_AddMetrics_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataBuilder;

            [FieldOffset(24)]
            internal global::System.IntPtr pRawMetricRequests;

            [FieldOffset(32)]
            internal ulong numMetricRequests;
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

        public NVPA_CounterDataBuilder PCounterDataBuilder
        {
            get { return Native->pCounterDataBuilder == global::System.IntPtr.Zero ? null : NVPA_CounterDataBuilder.__CreateInstance(Native->pCounterDataBuilder); }
            set { Native->pCounterDataBuilder = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }

        public global::System.IntPtr PRawMetricRequests
        {
            get { return Native->pRawMetricRequests; }
            set { Native->pRawMetricRequests = value; }
        }

        public ulong NumMetricRequests
        {
            get { return Native->numMetricRequests; }
            set { Native->numMetricRequests = value; }
        }
    }
}
