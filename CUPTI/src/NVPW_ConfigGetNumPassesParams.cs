namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Parameters of NVPW_Config_GetNumPasses: pipelined and isolated passes of a configuration.
    /// </summary>
    public unsafe class NVPW_ConfigGetNumPassesParams : NativeParamsBlock<NVPW_ConfigGetNumPassesParams.__Internal>
    {
        /// <summary>
        /// Image of the native NVPW_Config_GetNumPasses_Params (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal byte* pConfig;

            [FieldOffset(24)]
            internal ulong numPipelinedPasses;

            [FieldOffset(32)]
            internal ulong numIsolatedPasses;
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

        public byte* PConfig
        {
            get { return Native->pConfig; }
            set { Native->pConfig = value; }
        }

        public ulong NumPipelinedPasses
        {
            get { return Native->numPipelinedPasses; }
            set { Native->numPipelinedPasses = value; }
        }

        public ulong NumIsolatedPasses
        {
            get { return Native->numIsolatedPasses; }
            set { Native->numIsolatedPasses = value; }
        }
    }
}
