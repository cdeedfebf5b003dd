namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerEndPass: ends a replay pass and tells whether all passes were
    /// submitted.
    /// </summary>
    public unsafe class CUptiProfilerEndPassParams : NativeParamsBlock<CUptiProfilerEndPassParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_EndPass_Params (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr ctx;

            [FieldOffset(24)]
            internal ushort targetNestingLevel;

            [FieldOffset(32)]
            internal ulong passIndex;

            [FieldOffset(40)]
            internal byte allPassesSubmitted;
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

        public ushort TargetNestingLevel
        {
            get { return Native->targetNestingLevel; }
            set { Native->targetNestingLevel = value; }
        }

        public ulong PassIndex
        {
            get { return Native->passIndex; }
            set { Native->passIndex = value; }
        }

        public byte AllPassesSubmitted
        {
            get { return Native->allPassesSubmitted; }
            set { Native->allPassesSubmitted = value; }
        }
    }
}
