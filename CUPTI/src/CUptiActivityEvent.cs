/*
 * Wraps a 24-byte unmanaged record holding an id, a 64-bit value, a domain and a correlation id,
 * with no properties, so callers reach it only through __Instance. Construction either borrows an
 * external pointer or allocates and owns a block of its own. Owned blocks are listed in
 * NativeToManagedMap until Dispose removes them. Dispose frees owned memory once, then zeroes
 * __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityEvent : IDisposable
    {
        /// <summary>
        /// kind and id use offsets 0–7, the 8-byte value sits aligned at 8, and domain and
        /// correlationId fill 16–23.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal ulong value;

            [FieldOffset(16)]
            internal uint domain;

            [FieldOffset(20)]
            internal uint correlationId;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityEvent@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Keyed by native address. Only constructors that allocate add an entry, and Dispose
        /// removes it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityEvent> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityEvent>();

        internal static CUptiActivityEvent __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEvent(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityEvent __CreateInstance(CUptiActivityEvent.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEvent(native, skipVTables);
        }

        /// <summary>
        /// Allocates sizeof(__Internal), which is 24 bytes, and writes the struct there by value.
        /// The caller becomes responsible for freeing it.
        /// </summary>
        private static void* __CopyValue(CUptiActivityEvent.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityEvent.__Internal));
            *(CUptiActivityEvent.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Runs the pointer constructor on the copy first, then claims ownership and registers
        /// under the new address.
        /// </summary>
        private CUptiActivityEvent(CUptiActivityEvent.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// No allocation, ownership or registration happens here. A null pointer simply leaves
        /// __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityEvent(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityEvent()
        {
            // Allocates 24 uninitialized bytes owned by this wrapper.
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// The source wrapper must still be live, because its memory is read directly. The copy
        /// covers the whole 24-byte record.
        /// </summary>
        public CUptiActivityEvent(global::CUPTI.CUptiActivityEvent _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityEvent.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityEvent.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEvent.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Returns at once on IntPtr.Zero. Otherwise it unregisters, frees only owned memory, and
        /// clears the pointer.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityEvent __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
