namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Options of the counter data image: its prefix and how many ranges it holds.
    /// </summary>
    public unsafe class CUptiProfilerCounterDataImageOptions : NativeParamsBlock<CUptiProfilerCounterDataImageOptions.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_CounterDataImageOptions (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal byte* pCounterDataPrefix;

            [FieldOffset(24)]
            internal ulong counterDataPrefixSize;

            [FieldOffset(32)]
            internal uint maxNumRanges;

            [FieldOffset(36)]
            internal uint maxNumRangeTreeNodes;

            [FieldOffset(40)]
            internal uint maxRangeNameLength;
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

        public byte* PCounterDataPrefix
        {
            get { return Native->pCounterDataPrefix; }
            set { Native->pCounterDataPrefix = value; }
        }

        public ulong CounterDataPrefixSize
        {
            get { return Native->counterDataPrefixSize; }
            set { Native->counterDataPrefixSize = value; }
        }

        public uint MaxNumRanges
        {
            get { return Native->maxNumRanges; }
            set { Native->maxNumRanges = value; }
        }

        public uint MaxNumRangeTreeNodes
        {
            get { return Native->maxNumRangeTreeNodes; }
            set { Native->maxNumRangeTreeNodes = value; }
        }

        public uint MaxRangeNameLength
        {
            get { return Native->maxRangeNameLength; }
            set { Native->maxRangeNameLength = value; }
        }
    }
}
