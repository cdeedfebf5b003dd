/*
 * Keeps a 24-byte native parameter block in unmanaged memory, with __Internal giving its field
 * offsets and __Instance holding its address. Constructors that allocate set __ownsNativeInstance
 * and add the wrapper to NativeToManagedMap. The pointer-taking constructor only wraps an address
 * and does neither. Dispose removes the map entry, frees owned memory and zeroes the address.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetCounterNamesEndParams : IDisposable
    {
        /// <summary>
        /// Three 8-byte fields at offsets 0, 8 and 16 make up the 24 bytes; the allocation sizes
        /// below use the same 24.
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


            /// <summary>
            /// Binds a Cdecl export of the CUPTI native library by its exact entry-point name; it
            /// takes a destination address and a source address and returns an address.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetCounterNames_End_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and concurrent, so all instances on any thread share one address-to-wrapper
        /// table; entries exist only for blocks the wrapper allocated.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams>();

        /// <summary>
        /// No copy is made and nothing is registered, so the wrapper's lifetime does not control
        /// the native memory.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams(native, skipVTables);
        }

        /// <summary>
        /// Allocates 24 bytes and writes the struct into them in one assignment; the caller
        /// receives the raw pointer and takes over freeing it.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(24);
            *(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextGetCounterNamesEndParams(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// With a null pointer __Instance stays IntPtr.Zero, so Dispose returns immediately.
        /// </summary>
        protected NVPW_MetricsContextGetCounterNamesEndParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The block is not cleared after allocation, so structSize and the other fields must be
        /// written before the block is passed to native code.
        /// </summary>
        public NVPW_MetricsContextGetCounterNamesEndParams()
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 24 bytes from the source block, so pPriv and pMetricsContext end up pointing
        /// at the same targets as the source's fields.
        /// </summary>
        public NVPW_MetricsContextGetCounterNamesEndParams(global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetCounterNamesEndParams __dummy;
            // Removal comes first so the map never holds an address that has already been freed.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
