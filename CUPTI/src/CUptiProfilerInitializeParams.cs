namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerInitialize.
    /// </summary>
    public unsafe class CUptiProfilerInitializeParams : NativeParamsBlock<CUptiProfilerInitializeParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_Initialize_Params (16 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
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
    }
}
