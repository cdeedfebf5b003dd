namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of cuptiProfilerFlushCounterData: decodes the collected data into the counter
    /// data image.
    /// </summary>
    public unsafe class CUptiProfilerFlushCounterDataParams : NativeParamsBlock<CUptiProfilerFlushCounterDataParams.__Internal>
    {
        /// <summary>
        /// Image of the native CUpti_Profiler_FlushCounterData_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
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
