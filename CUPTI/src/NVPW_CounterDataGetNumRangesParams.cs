namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CounterData_GetNumRanges.
    /// </summary>
    public unsafe class NVPW_CounterDataGetNumRangesParams : NativeParamsBlock<NVPW_CounterDataGetNumRangesParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CounterData_GetNumRanges_Params (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal byte* pCounterDataImage;

            [FieldOffset(24)]
            internal ulong numRanges;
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

        public byte* PCounterDataImage
        {
            get { return Native->pCounterDataImage; }
            set { Native->pCounterDataImage = value; }
        }
    }
}
