namespace CUPTI
{
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// CUpti_BuffersCallbackRequestFunc: CUPTI asks for an empty activity buffer. The callee
    /// stores the buffer, its size and the maximum record count (0: as many as fit).
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void CUptiBuffersCallbackRequestFunc(byte** buffer, ulong* size, ulong* maxNumRecords);
}
