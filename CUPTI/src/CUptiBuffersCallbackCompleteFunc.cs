namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// CUpti_BuffersCallbackCompleteFunc: CUPTI hands back a buffer holding validSize bytes of
    /// activity records of the given context and stream; the callee owns the buffer again.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void CUptiBuffersCallbackCompleteFunc(IntPtr context, uint streamId, byte* buffer, ulong size, ulong validSize);
}
