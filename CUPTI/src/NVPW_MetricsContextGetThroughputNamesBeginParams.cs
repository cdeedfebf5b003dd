/*
 * Keeps a 40-byte native parameter block in unmanaged memory, addressed by __Instance and laid out
 * by __Internal. Allocating constructors set __ownsNativeInstance and register the wrapper in
 * NativeToManagedMap by address. Pointer wrapping leaves both untouched. Dispose takes the entry
 * out of the map, frees owned memory and zeroes the address.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetThroughputNamesBeginParams : IDisposable
    {
        /// <summary>
        /// Five 8-byte slots at offsets 0 to 32 fill all 40 bytes with no padding.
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
            internal ulong numThroughputs;

            [FieldOffset(32)]
            internal global::System.IntPtr ppThroughputNames;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetThroughputNames_Begin_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Address-keyed and shared by every instance; only wrappers that allocated their block add
        /// themselves here.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams>();

        /// <summary>
        /// Wraps an existing address without copying it, so whoever allocated that memory still has
        /// to free it.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly 40 bytes and stores the struct there; the returned pointer becomes the
        /// new wrapper's owned block.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(40);
            *(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Runs after __CopyValue through the constructor chain, then claims the copied block and
        /// registers it.
        /// </summary>
        private NVPW_MetricsContextGetThroughputNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer means no block, and __Instance stays IntPtr.Zero.
        /// </summary>
        protected NVPW_MetricsContextGetThroughputNamesBeginParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// No field is initialised after allocation, so structSize and the rest are undefined until
        /// written.
        /// </summary>
        public NVPW_MetricsContextGetThroughputNamesBeginParams()
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of the source's 40-byte block into a new owned block, pointer fields
        /// included as plain addresses.
        /// </summary>
        public NVPW_MetricsContextGetThroughputNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams _0)
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The zero check makes repeated Dispose calls return at once after the first has cleared
        /// __Instance.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetThroughputNamesBeginParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
