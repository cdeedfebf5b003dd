namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CUDA_MetricsContext_Create: creates the metrics context of a chip.
    /// </summary>
    public unsafe class NVPW_CUDA_MetricsContextCreateParams : NativeParamsBlock<NVPW_CUDA_MetricsContextCreateParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CUDA_MetricsContext_Create_Params (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pChipName;

            [FieldOffset(24)]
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

        public string PChipName
        {
            get { return Marshal.PtrToStringAnsi(Native->pChipName); }
            set { Native->pChipName = KeepString(value); }
        }

        public NVPA_MetricsContext PMetricsContext
        {
            get { return Native->pMetricsContext == global::System.IntPtr.Zero ? null : NVPA_MetricsContext.__CreateInstance(Native->pMetricsContext); }
            set { Native->pMetricsContext = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }
    }
}
