namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Options of NVPA_MetricsContext_ExecScript_Begin: the source to evaluate and whether it is a
    /// statement.
    /// </summary>
    public unsafe class NVPA_MetricsExecOptions : NativeParamsBlock<NVPA_MetricsExecOptions.__Internal>
    {
        /// <summary>
        /// Image of the native NVPA_MetricsExecOptions (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal byte printErrors;

            [FieldOffset(9)]
            internal byte isStatement;

            [FieldOffset(16)]
            internal global::System.IntPtr pSourceFileName;

            [FieldOffset(24)]
            internal global::System.IntPtr pSource;
        }

        public ulong StructSize
        {
            get { return Native->structSize; }
            set { Native->structSize = value; }
        }
    }
}
