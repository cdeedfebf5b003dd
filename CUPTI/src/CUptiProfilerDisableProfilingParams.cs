namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerDisableProfiling.
    /// </summary>
    public unsafe class CUptiProfilerDisableProfilingParams : NativeParamsBlock<CUptiProfilerDisableProfilingParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_DisableProfiling_Params (24 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr ctx;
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

        public CUctx_st Ctx
        {
            get { return Native->ctx == global::System.IntPtr.Zero ? null : new CUctx_st(Native->ctx.ToPointer()); }
            set { Native->ctx = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }
    }
}
