namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerCounterDataImageInitialize: lays out a counter data image.
    /// </summary>
    public unsafe class CUptiProfilerCounterDataImageInitializeParams : NativeParamsBlock<CUptiProfilerCounterDataImageInitializeParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_CounterDataImage_Initialize_Params (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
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

            [FieldOffset(40)]
            internal byte* pCounterDataImage;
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

        public byte* PCounterDataImage
        {
            get { return Native->pCounterDataImage; }
            set { Native->pCounterDataImage = value; }
        }
    }
}
