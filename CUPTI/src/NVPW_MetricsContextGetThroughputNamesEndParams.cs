/*
 * Keeps a 24-byte native parameter block in unmanaged memory and releases it through Dispose.
 * Allocating constructors mark the block as owned and add it to NativeToManagedMap keyed by its
 * address. The pointer-taking constructor only records an address it does not own. Dispose
 * unregisters, frees owned memory and zeroes __Instance, in that order.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetThroughputNamesEndParams : IDisposable
    {
        /// <summary>
        /// Three 8-byte fields at offsets 0, 8 and 16 exactly fill the 24-byte size.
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
                EntryPoint="??0NVPW_MetricsContext_GetThroughputNames_End_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Shared concurrent table from block address to owning wrapper; a repeated address
        /// replaces the older entry.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams>();

        /// <summary>
        /// The wrapper gets the address without ownership or registration, so its Dispose leaves
        /// the memory in place.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Produces an owned copy: the struct value is written into a new 24-byte block by the
        /// private constructor.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams(native, skipVTables);
        }

        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(24);
            *(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __CopyValue has already set __Instance by the time this body marks ownership and
        /// registers the block.
        /// </summary>
        private NVPW_MetricsContextGetThroughputNamesEndParams(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// On null the method returns before __Instance is set, leaving it at IntPtr.Zero.
        /// </summary>
        protected NVPW_MetricsContextGetThroughputNamesEndParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The 24 bytes are not cleared after allocation, so every field must be written before
        /// native code reads it.
        /// </summary>
        public NVPW_MetricsContextGetThroughputNamesEndParams()
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the whole source block, so both wrappers hold equal field values in separate
        /// memory.
        /// </summary>
        public NVPW_MetricsContextGetThroughputNamesEndParams(global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// After the zero check, the map entry is removed, memory is freed only when owned, and
        /// __Instance is cleared for later calls.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetThroughputNamesEndParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
