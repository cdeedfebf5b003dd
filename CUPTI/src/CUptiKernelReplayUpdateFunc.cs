namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// CUpti_KernelReplayUpdateFunc: called after every replay of a kernel with the kernel name,
    /// the number of replays done so far and the custom data given at subscription.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CUptiKernelReplayUpdateFunc([MarshalAs(UnmanagedType.LPStr)] string kernelName, int numReplaysDone, IntPtr customData);
}
