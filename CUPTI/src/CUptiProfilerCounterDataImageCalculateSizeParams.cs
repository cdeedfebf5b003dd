namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerCounterDataImageCalculateSize: size of a counter data image.
    /// </summary>
    public unsafe class CUptiProfilerCounterDataImageCalculateSizeParams : NativeParamsBlock<CUptiProfilerCounterDataImageCalculateSizeParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_CounterDataImage_CalculateSize_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong sizeofCounterDataImageOptions;

            [FieldOffset(24)]
            internal global::System.IntPtr pOptions;

            [FieldOffset(32)]
            internal ulong counterDataImageSize;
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

        public ulong SizeofCounterDataImageOptions
        {
            get { return Native->sizeofCounterDataImageOptions; }
            set { Native->sizeofCounterDataImageOptions = value; }
        }

        public global::System.IntPtr POptions
        {
            get { return Native->pOptions; }
            set { Native->pOptions = value; }
        }

        public ulong CounterDataImageSize
        {
            get { return Native->counterDataImageSize; }
            set { Native->counterDataImageSize = value; }
        }
    }
}
