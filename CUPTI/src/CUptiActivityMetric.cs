/*
 * Wraps a 24-byte unmanaged record that embeds a CUptiMetricValue.__Internal together with an id,
 * a correlation id and a one-byte flags field, exposing only __Instance. Wrappers either borrow a
 * pointer or allocate their own block, filled from a struct, from another wrapper, or left unset.
 * Owned blocks are tracked in NativeToManagedMap by address. Dispose unregisters the wrapper,
 * frees only what it owns, and clears the pointer.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityMetric : IDisposable
    {
        /// <summary>
        /// value embeds CUptiMetricValue's own layout at 8, and correlationId at 16 bounds it to 8
        /// bytes. flags is one byte at 20, and the fixed pad[3] fills 21–23 to reach 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal global::CUPTI.CUptiMetricValue.__Internal value;

            [FieldOffset(16)]
            internal uint correlationId;

            [FieldOffset(20)]
            internal byte flags;

            [FieldOffset(21)]
            internal fixed byte pad[3];

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityMetric@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// An address appears here only while an owning wrapper for it is undisposed.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityMetric> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityMetric>();

        internal static CUptiActivityMetric __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityMetric(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityMetric __CreateInstance(CUptiActivityMetric.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityMetric(native, skipVTables);
        }

        /// <summary>
        /// Writes the whole 24-byte struct, including the nested value and pad, into a new
        /// unmanaged block that the caller then owns.
        /// </summary>
        private static void* __CopyValue(CUptiActivityMetric.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityMetric.__Internal));
            *(CUptiActivityMetric.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Ownership and registration follow the chained call, because only then does __Instance
        /// hold the copied block's address.
        /// </summary>
        private CUptiActivityMetric(CUptiActivityMetric.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Keeps the caller's pointer without copying it, so reads and writes act on the caller's
        /// memory. A null pointer leaves __Instance as IntPtr.Zero.
        /// </summary>
        public CUptiActivityMetric(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityMetric()
        {
            // Owns 24 uninitialized bytes.
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Reads all 24 bytes from _0's block, so _0 must not be disposed. The nested value is
        /// copied bytewise with the rest.
        /// </summary>
        public CUptiActivityMetric(global::CUPTI.CUptiActivityMetric _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityMetric.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityMetric.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityMetric.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Exits early on IntPtr.Zero. Otherwise it unregisters, frees when owned, and zeroes the
        /// pointer, so a later call is a no-op.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityMetric __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
