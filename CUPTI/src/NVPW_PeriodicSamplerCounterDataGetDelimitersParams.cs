namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_PeriodicSampler_CounterData_GetDelimiters: the delimiter names of a
    /// periodic sampler counter data image.
    /// </summary>
    public unsafe class NVPW_PeriodicSamplerCounterDataGetDelimitersParams : NativeParamsBlock<NVPW_PeriodicSamplerCounterDataGetDelimitersParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_PeriodicSampler_CounterData_GetDelimiters_Params (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal byte* pCounterDataImage;

            [FieldOffset(24)]
            internal ulong counterDataImageSize;

            [FieldOffset(32)]
            internal global::System.IntPtr ppDelimiterNames;

            [FieldOffset(40)]
            internal ulong numDelimiters;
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

        public ulong CounterDataImageSize
        {
            get { return Native->counterDataImageSize; }
            set { Native->counterDataImageSize = value; }
        }
    }
}
