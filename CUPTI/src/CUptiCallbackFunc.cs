namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// CUpti_CallbackFunc: called by CUPTI for every enabled callback of a subscriber. cbdata
    /// points to the domain's callback record (CUptiCallbackData for the API domains).
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CUptiCallbackFunc(IntPtr userdata, CUptiCallbackDomain domain, uint cbid, IntPtr cbdata);
}
