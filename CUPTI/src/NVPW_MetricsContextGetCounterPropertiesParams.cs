namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_MetricsContext_GetCounterProperties_Begin: description and hardware unit
    /// of a counter.
    /// </summary>
    public unsafe class NVPW_MetricsContextGetCounterPropertiesParams : NativeParamsBlock<NVPW_MetricsContextGetCounterPropertiesParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_MetricsContext_GetCounterProperties_Begin_Params (48 bytes).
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
            internal global::System.IntPtr pCounterName;

            [FieldOffset(32)]
            internal global::System.IntPtr pDescription;

            [FieldOffset(40)]
            internal global::System.IntPtr pHwUnit;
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
