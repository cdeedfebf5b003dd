/*
 * Wraps a 32-byte unmanaged record that embeds a CUptiMetricValue.__Internal along with an id, an
 * instance number, a correlation id and a one-byte flags field. Only __Instance is exposed. A
 * wrapper may borrow a pointer or own an AllocHGlobal block, which is uninitialized or copied from
 * a struct or another wrapper. Owning wrappers are registered in NativeToManagedMap under their
 * address. Dispose reverses the registration, frees owned memory, and resets __Instance to
 * IntPtr.Zero.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityMetricInstance : IDisposable
    {
        /// <summary>
        /// value occupies 8–15, before instance at 16. flags is one byte at 24, and the fixed
        /// pad[7] fills 25–31 so the record reaches 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal global::CUPTI.CUptiMetricValue.__Internal value;

            [FieldOffset(16)]
            internal uint instance;

            [FieldOffset(20)]
            internal uint correlationId;

            [FieldOffset(24)]
            internal byte flags;

            [FieldOffset(25)]
            internal fixed byte pad[7];

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityMetricInstance@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Contains only owning wrappers. A wrapper built from a raw pointer is never looked up
        /// here.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityMetricInstance> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityMetricInstance>();

        internal static CUptiActivityMetricInstance __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityMetricInstance(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityMetricInstance __CreateInstance(CUptiActivityMetricInstance.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityMetricInstance(native, skipVTables);
        }

        /// <summary>
        /// Allocates 32 bytes and copies the struct in by value, pad included. The returned pointer
        /// belongs to the caller.
        /// </summary>
        private static void* __CopyValue(CUptiActivityMetricInstance.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityMetricInstance.__Internal));
            *(CUptiActivityMetricInstance.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// After the chained constructor stores the copy's address, this body claims ownership and
        /// adds the map entry keyed by it.
        /// </summary>
        private CUptiActivityMetricInstance(CUptiActivityMetricInstance.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Borrowing constructor: memory stays with the caller and is never freed here. A null
        /// pointer leaves __Instance as IntPtr.Zero.
        /// </summary>
        public CUptiActivityMetricInstance(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityMetricInstance()
        {
            // The 32-byte block comes uninitialized from AllocHGlobal, and the wrapper owns it.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// _0 must still hold live memory, because its record is dereferenced. All 32 bytes,
        /// including the nested value and pad, are copied after registration.
        /// </summary>
        public CUptiActivityMetricInstance(global::CUPTI.CUptiActivityMetricInstance _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityMetricInstance.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityMetricInstance.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityMetricInstance.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Stops at once when already released. Otherwise it removes the entry, frees an owned
        /// block, and zeroes the pointer so memory is not freed twice.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityMetricInstance __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
