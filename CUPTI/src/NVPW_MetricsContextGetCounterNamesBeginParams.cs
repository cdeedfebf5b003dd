/*
 * Keeps a 40-byte native parameter block in unmanaged memory and exposes its address through
 * __Instance. __Internal fixes the byte layout. Each constructor either allocates and owns a block
 * or wraps an address it was given. Owned blocks are recorded in NativeToManagedMap under their
 * address, and Dispose undoes that registration and frees only what the wrapper owns.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetCounterNamesBeginParams : IDisposable
    {
        /// <summary>
        /// Five 8-byte fields at offsets 0, 8, 16, 24 and 32 fill the 40 bytes exactly, with
        /// pointers spaced 8 bytes apart as in a 64-bit native layout.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [FieldOffset(24)]
            internal ulong numCounters;

            [FieldOffset(32)]
            internal global::System.IntPtr ppCounterNames;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetCounterNames_Begin_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block itself; Dispose frees the memory only in
        /// that case.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Shared by every instance of this class and keyed by native address; assigning through
        /// the indexer replaces any earlier entry for the same address.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams>();

        /// <summary>
        /// Wraps the given address without taking ownership or adding a map entry, so disposing the
        /// result leaves that memory allocated.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams(native, skipVTables);
        }

        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(40);
            *(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained call runs first, copying native into a fresh 40-byte block and setting
        /// __Instance, so the body can then mark ownership and register that address.
        /// </summary>
        private NVPW_MetricsContextGetCounterNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_MetricsContextGetCounterNamesBeginParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Marshal.AllocHGlobal does not clear memory, so every field holds leftover bytes until
        /// something writes it.
        /// </summary>
        public NVPW_MetricsContextGetCounterNamesBeginParams()
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates an owned 40-byte block and copies the source's whole block into it; pointer
        /// fields are copied as addresses and are not followed.
        /// </summary>
        public NVPW_MetricsContextGetCounterNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams _0)
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetCounterNamesBeginParams __dummy;
            // The map entry is removed before the memory is freed, and __Instance is zeroed last,
            // so a later Dispose call stops at the first check.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
