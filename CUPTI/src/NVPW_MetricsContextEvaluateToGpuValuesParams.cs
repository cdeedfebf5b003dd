namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_EvaluateToGpuValues: evaluates metrics on the selected
    /// counter data range.
    /// </summary>
    public unsafe class NVPW_MetricsContextEvaluateToGpuValuesParams : NativeParamsBlock<NVPW_MetricsContextEvaluateToGpuValuesParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_EvaluateToGpuValues_Params (48 bytes).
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
            internal ulong numMetrics;

            [FieldOffset(32)]
            internal global::System.IntPtr ppMetricNames;

            [FieldOffset(40)]
            internal global::System.IntPtr pMetricValues;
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

        public ulong NumMetrics
        {
            get { return Native->numMetrics; }
            set { Native->numMetrics = value; }
        }

        public global::System.IntPtr PpMetricNames
        {
            get { return Native->ppMetricNames; }
            set { Native->ppMetricNames = value; }
        }

        public global::System.IntPtr PMetricValues
        {
            get { return Native->pMetricValues; }
            set { Native->pMetricValues = value; }
        }
    }
}
