namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CounterDataBuilder_GetCounterDataPrefix: copies the prefix of a counter
    /// data image.
    /// </summary>
    public unsafe class NVPW_CounterDataBuilderGetCounterDataPrefixParams : NativeParamsBlock<NVPW_CounterDataBuilderGetCounterDataPrefixParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CounterDataBuilder_GetCounterDataPrefix_Params (48 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataBuilder;

            [FieldOffset(24)]
            internal ulong bytesAllocated;

            [FieldOffset(32)]
            internal byte* pBuffer;

            [FieldOffset(40)]
            internal ulong bytesCopied;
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

        public NVPA_CounterDataBuilder PCounterDataBuilder
        {
            get { return Native->pCounterDataBuilder == global::System.IntPtr.Zero ? null : NVPA_CounterDataBuilder.__CreateInstance(Native->pCounterDataBuilder); }
            set { Native->pCounterDataBuilder = ReferenceEquals(value, null) ? global::System.IntPtr.Zero : value.__Instance; }
        }

        public ulong BytesAllocated
        {
            get { return Native->bytesAllocated; }
            set { Native->bytesAllocated = value; }
        }

        public byte* PBuffer
        {
            get { return Native->pBuffer; }
            set { Native->pBuffer = value; }
        }

        public ulong BytesCopied
        {
            get { return Native->bytesCopied; }
            set { Native->bytesCopied = value; }
        }
    }
}
