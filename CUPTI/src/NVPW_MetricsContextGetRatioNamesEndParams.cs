/*
 * Keeps a 24-byte native parameter block in unmanaged memory and tracks whether the wrapper
 * allocated it. Allocating constructors register the block in NativeToManagedMap by address. The
 * pointer constructor wraps an address without taking ownership. Dispose removes the registration,
 * frees only owned memory and clears __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetRatioNamesEndParams : IDisposable
    {
        /// <summary>
        /// Offsets 0, 8 and 16 each hold 8 bytes, totalling the 24 bytes used by every allocation
        /// in this class.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetRatioNames_End_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static concurrent table from native address to the wrapper that allocated the block at
        /// that address.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams>();

        /// <summary>
        /// The result does not own the memory and is not in the map, so its Dispose frees nothing.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams(native, skipVTables);
        }

        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(24);
            *(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The constructor chain calls __CopyValue first, so ownership and registration apply to
        /// the freshly copied 24-byte block.
        /// </summary>
        private NVPW_MetricsContextGetRatioNamesEndParams(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Null input keeps __Instance at IntPtr.Zero, which Dispose treats as nothing to release.
        /// </summary>
        protected NVPW_MetricsContextGetRatioNamesEndParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The new block holds whatever bytes were in that memory until the fields are written.
        /// </summary>
        public NVPW_MetricsContextGetRatioNamesEndParams()
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Duplicates the source's 24 bytes into a separately owned block, keeping the same pPriv
        /// and pMetricsContext addresses.
        /// </summary>
        public NVPW_MetricsContextGetRatioNamesEndParams(global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters, frees when owned and zeroes __Instance in that order, so a second call
        /// returns at the first check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetRatioNamesEndParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
