namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_Device_GetNames: device and chip name of a device index.
    /// </summary>
    public unsafe class NVPW_DeviceGetNamesParams : NativeParamsBlock<NVPW_DeviceGetNamesParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_Device_GetNames_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong deviceIndex;

            [FieldOffset(24)]
            internal global::System.IntPtr pDeviceName;

            [FieldOffset(32)]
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

        public ulong DeviceIndex
        {
            get { return Native->deviceIndex; }
            set { Native->deviceIndex = value; }
        }

        public string PChipName
        {
            get { return Marshal.PtrToStringAnsi(Native->pChipName); }
            set { Native->pChipName = KeepString(value); }
        }
    }
}
