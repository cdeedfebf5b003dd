namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Options of NVPA_MetricsContext_Create (the first metrics API): the chip of the context.
    /// </summary>
    public unsafe class NVPA_MetricsContextOptions : NativeParamsBlock<NVPA_MetricsContextOptions.__Internal>
    {
        /// <summary>
        /// Image of the native NVPA_MetricsContextOptions (16 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pChipName;
        }

        public ulong StructSize
        {
            get { return Native->structSize; }
            set { Native->structSize = value; }
        }

        public string PChipName
        {
            get { return Marshal.PtrToStringAnsi(Native->pChipName); }
            set { Native->pChipName = KeepString(value); }
        }
    }
}
