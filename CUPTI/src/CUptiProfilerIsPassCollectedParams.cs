namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerIsPassCollected: whether the data of a pass has been decoded.
    /// </summary>
    public unsafe class CUptiProfilerIsPassCollectedParams : NativeParamsBlock<CUptiProfilerIsPassCollectedParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_IsPassCollected_Params (48 bytes).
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
            internal ulong numRangesDropped;

            [FieldOffset(32)]
            internal ulong numTraceBytesDropped;

            [FieldOffset(40)]
            internal byte onePassCollected;

            [FieldOffset(41)]
            internal byte allPassesCollected;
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

        public ulong NumRangesDropped
        {
            get { return Native->numRangesDropped; }
            set { Native->numRangesDropped = value; }
        }

        public ulong NumTraceBytesDropped
        {
            get { return Native->numTraceBytesDropped; }
            set { Native->numTraceBytesDropped = value; }
        }
    }
}
