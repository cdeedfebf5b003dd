namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CUDA_RawMetricsConfig_Create: creates a raw metrics configuration of a
    /// chip.
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigCreateParams : NativeParamsBlock<NVPW_RawMetricsConfigCreateParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CUDA_RawMetricsConfig_Create_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal NVPA_ActivityKind activityKind;

            [FieldOffset(24)]
            internal global::System.IntPtr pChipName;

            [FieldOffset(32)]
            internal global::System.IntPtr pRawMetricsConfig;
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

        public NVPA_ActivityKind ActivityKind
        {
            get { return Native->activityKind; }
            set { Native->activityKind = value; }
        }

        public string PChipName
        {
            get { return Marshal.PtrToStringAnsi(Native->pChipName); }
            set { Native->pChipName = KeepString(value); }
        }

        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get { return Native->pRawMetricsConfig == global::System.IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(Native->pRawMetricsConfig); }
            set { Native->pRawMetricsConfig = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }
    }
}
