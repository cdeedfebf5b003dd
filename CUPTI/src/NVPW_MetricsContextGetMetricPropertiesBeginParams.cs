namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_GetMetricProperties_Begin: description, units and raw
    /// metric dependencies of a metric.
    /// </summary>
    public unsafe class NVPW_MetricsContextGetMetricPropertiesBeginParams : NativeParamsBlock<NVPW_MetricsContextGetMetricPropertiesBeginParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_GetMetricProperties_Begin_Params (80 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [FieldOffset(24)]
            internal global::System.IntPtr pMetricName;

            [FieldOffset(32)]
            internal global::System.IntPtr pDescription;

            [FieldOffset(40)]
            internal global::System.IntPtr pDimUnits;

            [FieldOffset(48)]
            internal global::System.IntPtr ppRawMetricDependencies;

            [FieldOffset(56)]
            internal double gpuBurstRate;

            [FieldOffset(64)]
            internal double gpuSustainedRate;

            [FieldOffset(72)]
            internal global::System.IntPtr ppOptionalRawMetricDependencies;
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

        public string PMetricName
        {
            get { return Marshal.PtrToStringAnsi(Native->pMetricName); }
            set { Native->pMetricName = KeepString(value); }
        }

        public global::System.IntPtr PpRawMetricDependencies
        {
            get { return Native->ppRawMetricDependencies; }
            set { Native->ppRawMetricDependencies = value; }
        }

        public double GpuBurstRate
        {
            get { return Native->gpuBurstRate; }
            set { Native->gpuBurstRate = value; }
        }

        public double GpuSustainedRate
        {
            get { return Native->gpuSustainedRate; }
            set { Native->gpuSustainedRate = value; }
        }
    }
}
