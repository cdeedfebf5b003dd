namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_Adapter_GetDeviceIndex.
    /// </summary>
    public unsafe class NVPW_AdapterGetDeviceIndexParams : NativeParamsBlock<NVPW_AdapterGetDeviceIndexParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_Adapter_GetDeviceIndex_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pAdapter;

            [FieldOffset(24)]
            internal ulong sliIndex;

            [FieldOffset(32)]
            internal ulong deviceIndex;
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

        public ulong DeviceIndex
        {
            get { return Native->deviceIndex; }
            set { Native->deviceIndex = value; }
        }
    }
}
