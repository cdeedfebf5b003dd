namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Callback record of the driver and runtime API domains (CUpti_CallbackData), passed as cbdata
    /// to a CUptiCallbackFunc: whether the call is entered or left, and the kernel symbol of
    /// launches.
    /// </summary>
    public unsafe class CUptiCallbackData
    {
        /// <summary>
        /// Image of the native CUpti_CallbackData (72 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiApiCallbackSite callbackSite;

            [FieldOffset(8)]
            internal IntPtr functionName;

            [FieldOffset(16)]
            internal IntPtr functionParams;

            [FieldOffset(24)]
            internal IntPtr functionReturnValue;

            [FieldOffset(32)]
            internal IntPtr symbolName;

            [FieldOffset(40)]
            internal IntPtr context;

            [FieldOffset(48)]
            internal uint contextUid;

            [FieldOffset(56)]
            internal IntPtr correlationData;

            [FieldOffset(64)]
            internal uint correlationId;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiCallbackData(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiApiCallbackSite CallbackSite
        {
            get
            {
                return ((__Internal*) __Instance)->callbackSite;
            }
        }

        public string SymbolName
        {
            get
            {
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->symbolName);
            }
        }
    }
}
