namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Options of NVPA_MetricsContext_RunScript: the script text and the file name reported in
    /// errors.
    /// </summary>
    public unsafe class NVPA_MetricsScriptOptions : NativeParamsBlock<NVPA_MetricsScriptOptions.__Internal>
    {
        /// <summary>
        /// Image of the native NVPA_MetricsScriptOptions (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal byte printErrors;

            [FieldOffset(16)]
            internal global::System.IntPtr pFileName;

            [FieldOffset(24)]
            internal global::System.IntPtr pScript;
        }

        public ulong StructSize
        {
            get { return Native->structSize; }
            set { Native->structSize = value; }
        }
    }
}
