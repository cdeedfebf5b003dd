namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_SetCounterData: selects the range of a counter data image
    /// that metrics are evaluated on.
    /// </summary>
    public unsafe class NVPW_MetricsContextSetCounterDataParams : NativeParamsBlock<NVPW_MetricsContextSetCounterDataParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_SetCounterData_Params (48 bytes).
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
            internal byte* pCounterDataImage;

            [FieldOffset(32)]
            internal ulong rangeIndex;

            [FieldOffset(40)]
            internal byte isolated;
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

        public byte* PCounterDataImage
        {
            get { return Native->pCounterDataImage; }
            set { Native->pCounterDataImage = value; }
        }

        public ulong RangeIndex
        {
            get { return Native->rangeIndex; }
            set { Native->rangeIndex = value; }
        }

        public byte Isolated
        {
            get { return Native->isolated; }
            set { Native->isolated = value; }
        }
    }
}
