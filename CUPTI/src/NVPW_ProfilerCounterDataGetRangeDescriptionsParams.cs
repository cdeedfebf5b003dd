namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_Profiler_CounterData_GetRangeDescriptions: names of a range of a counter
    /// data image.
    /// </summary>
    public unsafe class NVPW_ProfilerCounterDataGetRangeDescriptionsParams : NativeParamsBlock<NVPW_ProfilerCounterDataGetRangeDescriptionsParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_Profiler_CounterData_GetRangeDescriptions_Params (48 bytes).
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
            internal ulong rangeIndex;

            [FieldOffset(32)]
            internal ulong numDescriptions;

            [FieldOffset(40)]
            internal global::System.IntPtr ppDescriptions;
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

        public ulong RangeIndex
        {
            get { return Native->rangeIndex; }
            set { Native->rangeIndex = value; }
        }
    }
}
