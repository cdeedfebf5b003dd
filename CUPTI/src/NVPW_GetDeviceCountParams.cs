namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_GetDeviceCount.
    /// </summary>
    public unsafe class NVPW_GetDeviceCountParams : NativeParamsBlock<NVPW_GetDeviceCountParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_GetDeviceCount_Params (24 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong numDevices;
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

        public ulong NumDevices
        {
            get { return Native->numDevices; }
            set { Native->numDevices = value; }
        }
    }
}
