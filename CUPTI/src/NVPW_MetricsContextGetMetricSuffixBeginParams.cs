namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_GetMetricSuffix_Begin: the suffixes a metric can take.
    /// </summary>
    public unsafe class NVPW_MetricsContextGetMetricSuffixBeginParams : NativeParamsBlock<NVPW_MetricsContextGetMetricSuffixBeginParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_GetMetricSuffix_Begin_Params (56 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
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
            internal ulong numSuffixes;

            [FieldOffset(40)]
            internal global::System.IntPtr ppSuffixes;

            [FieldOffset(48)]
            internal byte hidePeakSubMetrics;

            [FieldOffset(49)]
            internal byte hidePerCycleSubMetrics;

            [FieldOffset(50)]
            internal byte hidePctOfPeakSubMetrics;

            [FieldOffset(51)]
            internal byte hidePctOfPeakSubMetricsOnThroughputs;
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

        public byte HidePeakSubMetrics
        {
            get { return Native->hidePeakSubMetrics; }
            set { Native->hidePeakSubMetrics = value; }
        }

        public byte HidePerCycleSubMetrics
        {
            get { return Native->hidePerCycleSubMetrics; }
            set { Native->hidePerCycleSubMetrics = value; }
        }

        public byte HidePctOfPeakSubMetrics
        {
            get { return Native->hidePctOfPeakSubMetrics; }
            set { Native->hidePctOfPeakSubMetrics = value; }
        }

        public byte HidePctOfPeakSubMetricsOnThroughputs
        {
            get { return Native->hidePctOfPeakSubMetricsOnThroughputs; }
            set { Native->hidePctOfPeakSubMetricsOnThroughputs = value; }
        }
    }
}
