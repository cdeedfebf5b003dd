/*
 * Keeps a 40-byte native parameter block in unmanaged memory behind the address in __Instance,
 * with __Internal fixing where each field sits. Constructors that allocate mark the block as owned
 * and register it in NativeToManagedMap. Wrapping an existing pointer does neither. Dispose
 * reverses registration and ownership in a fixed order and leaves __Instance at zero.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetRatioNamesBeginParams : IDisposable
    {
        /// <summary>
        /// Fields at 0, 8, 16, 24 and 32, each 8 bytes, end exactly at the declared size of 40.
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

            /// <summary>
            /// Count at offset 24, directly ahead of the names pointer at offset 32.
            /// </summary>
            [FieldOffset(24)]
            internal ulong numRatios;

            [FieldOffset(32)]
            internal global::System.IntPtr ppRatioNames;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetRatioNames_Begin_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// One table per class, shared across threads; the indexer overwrites an existing entry for
        /// a reused address instead of throwing.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams>();

        /// <summary>
        /// Takes the address as is: no ownership flag, no map entry, no copy.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Goes through the private constructor, so the struct is copied into an owned, registered
        /// 40-byte block.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams(native, skipVTables);
        }

        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(40);
            *(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextGetRatioNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Returns early on null, leaving __Instance zero so Dispose is a no-op for this wrapper.
        /// </summary>
        protected NVPW_MetricsContextGetRatioNamesBeginParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Memory from Marshal.AllocHGlobal is not zeroed, so fields start with arbitrary bytes.
        /// </summary>
        public NVPW_MetricsContextGetRatioNamesBeginParams()
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the source's full 40-byte block into a new owned block; addresses inside it are
        /// duplicated, not the data they point to.
        /// </summary>
        public NVPW_MetricsContextGetRatioNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams _0)
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A zero __Instance means already disposed or never attached, so the method returns
        /// without touching the map.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetRatioNamesBeginParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
