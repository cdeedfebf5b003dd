namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_CounterDataBuilder_Create.
    /// </summary>
    public unsafe class NVPW_CounterDataBuilderCreateParams : NativeParamsBlock<NVPW_CounterDataBuilderCreateParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_CounterDataBuilder_Create_Params (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataBuilder;

            [FieldOffset(24)]
            internal global::System.IntPtr pChipName;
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

        public string PChipName
        {
            get { return Marshal.PtrToStringAnsi(Native->pChipName); }
            set { Native->pChipName = KeepString(value); }
        }
    }
}
