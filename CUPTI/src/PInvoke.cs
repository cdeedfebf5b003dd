/*
 * Exposes nvperf_host functions to managed code through thin static forwarders, plus
 * pointer-holding wrapper classes for native handle and identifier types. Most forwarders take a
 * wrapper object for a native parameter block and pass that block's unmanaged address, or zero for
 * null, so the native side reads and writes the wrapper's own memory. The rest take raw pointers,
 * or pin a managed ulong so native code can write a count into it. Every forwarder returns the
 * native NVPA_Status unchanged. The handle classes share the pattern of the parameter wrappers:
 * wrap an address without owning it, or copy a struct value into owned AllocHGlobal memory
 * recorded in a per-class address map.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Only static members. Each public method makes exactly one native call and hands back its
    /// status without checking it or throwing.
    /// </summary>
    public class nvperf_target
    {
        /// <summary>
        /// Raw imports from the nvperf_host library with the Cdecl calling convention.
        /// SuppressUnmanagedCodeSecurity skips the per-call security stack walk.
        /// </summary>
        public struct __Internal
        {
            /// <summary>
            /// The name is marshaled as a null-terminated UTF-8 copy that exists only for the
            /// length of the call.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_GetProcAddress")]
            internal static extern global::System.IntPtr NVPA_GetProcAddress1([MarshalAs(UnmanagedType.LPUTF8Str)] string pFunctionName);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_SetLibraryLoadPaths")]
            internal static extern NVPA_Status NVPW_SetLibraryLoadPaths(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_SetLibraryLoadPathsW")]
            internal static extern NVPA_Status NVPW_SetLibraryLoadPathsW(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_InitializeTarget")]
            internal static extern NVPA_Status NVPA_InitializeTarget();

            /// <summary>
            /// The native side writes through this pointer. The public wrapper supplies it by
            /// pinning a managed ulong.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_GetDeviceCount")]
            internal static extern unsafe NVPA_Status NVPA_GetDeviceCount(ulong* pNumDevices);

            /// <summary>
            /// The two sbyte** arguments let native code return char pointers. No string conversion
            /// happens at this layer.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_Device_GetNames")]
            internal static extern unsafe NVPA_Status NVPA_DeviceGetNames(ulong deviceIndex, sbyte** ppDeviceName, sbyte** ppChipName);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_CounterData_GetNumRanges")]
            internal static extern unsafe NVPA_Status NVPA_CounterDataGetNumRanges(byte* pCounterDataImage, ulong* pNumRanges);

            /// <summary>
            /// The image is passed as a raw byte pointer, so its memory must stay valid and unmoved
            /// for the whole call.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPA_CounterData_GetRangeDescriptions")]
            internal static extern unsafe NVPA_Status NVPA_CounterDataGetRangeDescriptions(byte* pCounterDataImage, ulong rangeIndex, ulong numDescriptions, sbyte** ppDescriptions, ulong* pNumDescriptions);

            /// <summary>
            /// From here on, each import takes a single address of a parameter block instead of
            /// separate arguments.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_InitializeTarget")]
            internal static extern NVPA_Status NVPW_InitializeTarget(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_GetDeviceCount")]
            internal static extern NVPA_Status NVPW_GetDeviceCount(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_Device_GetNames")]
            internal static extern NVPA_Status NVPW_DeviceGetNames(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_Adapter_GetDeviceIndex")]
            internal static extern NVPA_Status NVPW_AdapterGetDeviceIndex(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_CounterData_GetNumRanges")]
            internal static extern NVPA_Status NVPW_CounterDataGetNumRanges(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_Config_GetNumPasses")]
            internal static extern NVPA_Status NVPW_ConfigGetNumPasses(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_CounterData_GetRangeDescriptions")]
            internal static extern NVPA_Status NVPW_CounterDataGetRangeDescriptions(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_Profiler_CounterData_GetRangeDescriptions")]
            internal static extern NVPA_Status NVPW_ProfilerCounterDataGetRangeDescriptions(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_PeriodicSampler_CounterData_GetDelimiters")]
            internal static extern NVPA_Status NVPW_PeriodicSamplerCounterDataGetDelimiters(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_PeriodicSampler_CounterData_GetSampleTime")]
            internal static extern NVPA_Status NVPW_PeriodicSamplerCounterDataGetSampleTime(global::System.IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("nvperf_host", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="NVPW_PeriodicSampler_CounterData_TrimInPlace")]
            internal static extern NVPA_Status NVPW_PeriodicSamplerCounterDataTrimInPlace(global::System.IntPtr pParams);
        }

        /// <summary>
        /// A zero result becomes null instead of a delegate. Otherwise
        /// GetDelegateForFunctionPointer turns the returned address into a callable NVPA_GenericFn.
        /// </summary>
        public static global::CUPTI.NVPA_GenericFn NVPA_GetProcAddress1(string pFunctionName)
        {
            var __ret = __Internal.NVPA_GetProcAddress1(pFunctionName);
            var __ptrValue = __ret;
            return __ptrValue == global::System.IntPtr.Zero ? null : (global::CUPTI.NVPA_GenericFn) Marshal.GetDelegateForFunctionPointer(__ptrValue, typeof(global::CUPTI.NVPA_GenericFn));
        }

        /// <summary>
        /// A null pParams sends IntPtr.Zero, and the native status reports how that was handled.
        /// Otherwise the wrapper's unmanaged block is passed by address, so anything the native
        /// call writes lands in that same block.
        /// </summary>
        public static global::CUPTI.NVPA_Status NVPW_SetLibraryLoadPaths(global::CUPTI.NVPW_SetLibraryLoadPathsParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_SetLibraryLoadPaths(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_SetLibraryLoadPathsW(global::CUPTI.NVPW_SetLibraryLoadPathsW_Params pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_SetLibraryLoadPathsW(__arg0);
            return __ret;
        }

        /// <summary>
        /// Takes no arguments and returns the native status as it is.
        /// </summary>
        public static global::CUPTI.NVPA_Status NVPA_InitializeTarget()
        {
            var __ret = __Internal.NVPA_InitializeTarget();
            return __ret;
        }

        /// <summary>
        /// fixed pins pNumDevices so the garbage collector cannot move it while native code writes
        /// through the pointer. The write lands directly in the caller's variable: if the native
        /// side stores 2, pNumDevices is 2 after the return.
        /// </summary>
        public static unsafe global::CUPTI.NVPA_Status NVPA_GetDeviceCount(ref ulong pNumDevices)
        {
            fixed (ulong* __pNumDevices1 = &pNumDevices)
            {
                var __arg0 = __pNumDevices1;
                var __ret = __Internal.NVPA_GetDeviceCount(__arg0);
                return __ret;
            }
        }

        /// <summary>
        /// Both pointer arguments pass straight through. The caller provides the storage they point
        /// to and turns any returned char pointers into strings.
        /// </summary>
        public static unsafe global::CUPTI.NVPA_Status NVPA_DeviceGetNames(ulong deviceIndex, sbyte** ppDeviceName, sbyte** ppChipName)
        {
            var __ret = __Internal.NVPA_DeviceGetNames(deviceIndex, ppDeviceName, ppChipName);
            return __ret;
        }

        /// <summary>
        /// Only pNumRanges is pinned here. pCounterDataImage is already a raw pointer, and the
        /// caller must keep the image it points to fixed and alive.
        /// </summary>
        public static unsafe global::CUPTI.NVPA_Status NVPA_CounterDataGetNumRanges(byte* pCounterDataImage, ref ulong pNumRanges)
        {
            fixed (ulong* __pNumRanges1 = &pNumRanges)
            {
                var __arg1 = __pNumRanges1;
                var __ret = __Internal.NVPA_CounterDataGetNumRanges(pCounterDataImage, __arg1);
                return __ret;
            }
        }

        /// <summary>
        /// deviceIndex-style values pass by value. ppDescriptions must point at storage the caller
        /// sized, and only pNumDescriptions is pinned for the native write.
        /// </summary>
        public static unsafe global::CUPTI.NVPA_Status NVPA_CounterDataGetRangeDescriptions(byte* pCounterDataImage, ulong rangeIndex, ulong numDescriptions, sbyte** ppDescriptions, ref ulong pNumDescriptions)
        {
            fixed (ulong* __pNumDescriptions4 = &pNumDescriptions)
            {
                var __arg4 = __pNumDescriptions4;
                var __ret = __Internal.NVPA_CounterDataGetRangeDescriptions(pCounterDataImage, rangeIndex, numDescriptions, ppDescriptions, __arg4);
                return __ret;
            }
        }

        /// <summary>
        /// Same shape as NVPW_SetLibraryLoadPaths: a null wrapper becomes a zero address, and the
        /// status comes back unchanged. The wrappers that follow work the same way.
        /// </summary>
        public static global::CUPTI.NVPA_Status NVPW_InitializeTarget(global::CUPTI.NVPW_InitializeTargetParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_InitializeTarget(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_GetDeviceCount(global::CUPTI.NVPW_GetDeviceCountParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_GetDeviceCount(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_DeviceGetNames(global::CUPTI.NVPW_DeviceGetNamesParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_DeviceGetNames(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_AdapterGetDeviceIndex(global::CUPTI.NVPW_AdapterGetDeviceIndexParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_AdapterGetDeviceIndex(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_CounterDataGetNumRanges(global::CUPTI.NVPW_CounterDataGetNumRangesParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataGetNumRanges(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_ConfigGetNumPasses(global::CUPTI.NVPW_ConfigGetNumPassesParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_ConfigGetNumPasses(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_CounterDataGetRangeDescriptions(global::CUPTI.NVPW_CounterDataGetRangeDescriptionsParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_CounterDataGetRangeDescriptions(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_ProfilerCounterDataGetRangeDescriptions(global::CUPTI.NVPW_ProfilerCounterDataGetRangeDescriptionsParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_ProfilerCounterDataGetRangeDescriptions(__arg0);
            return __ret;
        }

        public static global::CUPTI.NVPA_Status NVPW_PeriodicSamplerCounterDataGetDelimiters(global::CUPTI.NVPW_PeriodicSamplerCounterDataGetDelimitersParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_PeriodicSamplerCounterDataGetDelimiters(__arg0);
            return __ret;
        }

        /// <summary>
        /// The block passed here has the 48-byte explicit layout of
        /// NVPW_PeriodicSamplerCounterDataGetSampleTimeParams, so native reads and writes use those
        /// field offsets.
        /// </summary>
        public static global::CUPTI.NVPA_Status NVPW_PeriodicSamplerCounterDataGetSampleTime(global::CUPTI.NVPW_PeriodicSamplerCounterDataGetSampleTimeParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_PeriodicSamplerCounterDataGetSampleTime(__arg0);
            return __ret;
        }

        /// <summary>
        /// The block passed here has the 40-byte layout of
        /// NVPW_PeriodicSamplerCounterDataTrimInPlaceParams. Values the native call writes stay in
        /// that wrapper's memory after the return.
        /// </summary>
        public static global::CUPTI.NVPA_Status NVPW_PeriodicSamplerCounterDataTrimInPlace(global::CUPTI.NVPW_PeriodicSamplerCounterDataTrimInPlaceParams pParams)
        {
            var __arg0 = ReferenceEquals(pParams, null) ? global::System.IntPtr.Zero : pParams.__Instance;
            var __ret = __Internal.NVPW_PeriodicSamplerCounterDataTrimInPlace(__arg0);
            return __ret;
        }
    }

    public unsafe partial class CUctx_st
    {
        protected int __PointerAdjustment;

        protected void*[] __OriginalVTables;

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and keyed by native address. Only the constructor that copies a struct value adds
        /// entries; wrapping a pointer does not.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUctx_st> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUctx_st>();

        /// <summary>
        /// Casts the address and wraps it without copying or taking ownership.
        /// </summary>
        internal static CUctx_st __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUctx_st((void*) native, skipVTables);
        }

        internal static CUctx_st __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUctx_st(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly sizeof(__Internal) bytes and copies the value in. The returned pointer
        /// belongs to the caller of this method.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The this(...) call stores the fresh copy's address first. The body then marks it owned
        /// and registers it.
        /// </summary>
        private CUctx_st(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Public, so callers can wrap an existing context address. A null pointer leaves
        /// __Instance at zero.
        /// </summary>
        public CUctx_st(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }

    /// <summary>
    /// Wraps a 16-byte native value and can dispose it. An owned copy is freed on Dispose; a
    /// borrowed address is left alone.
    /// </summary>
    public unsafe class CUuuid_st : global::System.IDisposable
    {
        /// <summary>
        /// The 16 bytes are held as a fixed sbyte buffer at offset 0. Struct assignment copies all
        /// 16 bytes at once.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal fixed sbyte bytes[16];

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUuuid_st@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
        }

        protected int __PointerAdjustment;

        protected void*[] __OriginalVTables;

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Shared by every CUuuid_st and keyed by native address. Dispose removes the entry before
        /// the memory is freed.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUuuid_st> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUuuid_st>();

        /// <summary>
        /// Borrows the address: no copy, no map entry, and Dispose will not free it.
        /// </summary>
        internal static CUuuid_st __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUuuid_st((void*) native, skipVTables);
        }

        internal static CUuuid_st __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUuuid_st(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUuuid_st(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance zero, so Dispose on that wrapper returns at once.
        /// </summary>
        public CUuuid_st(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
        
        /// <summary>
        /// The 16 bytes from AllocHGlobal are not cleared and hold leftover data until written.
        /// </summary>
        public CUuuid_st()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 16 bytes from _0's block into a new owned block. _0 must not be disposed.
        /// </summary>
        public CUuuid_st(global::CUPTI.CUuuid_st _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((__Internal*) __Instance) = *((__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters first, then frees an owned block, then zeroes the pointer so a repeat call
        /// returns at the first check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if(__Instance == global::System.IntPtr.Zero)
                return;

            global::CUPTI.CUuuid_st __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }

    public unsafe partial class CUstream_st
    {
        protected int __PointerAdjustment;

        protected void*[] __OriginalVTables;

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and keyed by native address. Only the value-copy constructor registers entries.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUstream_st> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUstream_st>();

        /// <summary>
        /// Wraps an existing stream address without copying or owning it.
        /// </summary>
        internal static CUstream_st __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUstream_st((void*) native, skipVTables);
        }

        internal static CUstream_st __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUstream_st(native, skipVTables);
        }

        /// <summary>
        /// Copies the value into new unmanaged memory the size of __Internal and returns its
        /// address for the private constructor.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __CopyValue runs through the this(...) call before this body, so the stored address is a
        /// private copy that this object then owns and registers.
        /// </summary>
        private CUstream_st(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Public, so callers can wrap an existing stream address. A null pointer leaves __Instance
        /// zero.
        /// </summary>
        public CUstream_st(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }
    }
}
