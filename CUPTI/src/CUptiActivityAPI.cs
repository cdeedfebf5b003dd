/*
 * Wraps a 40-byte unmanaged record laid out as __Internal and exposes its callback id, correlation
 * id, start and end as properties that read and write that memory in place. A wrapper either
 * borrows a pointer it is handed, or owns a block it allocates with Marshal.AllocHGlobal: left
 * unset, copied from a struct value, or copied from another wrapper. Only owning wrappers go into
 * NativeToManagedMap, keyed by address. Dispose removes the entry, frees the block only when
 * owned, and zeroes __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityAPI : IDisposable
    {
        /// <summary>
        /// The explicit offsets let a raw pointer be cast to this struct. The 8-byte start and end
        /// sit at 8 and 16, and six 4-byte fields fill the rest, giving 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint cbid;

            [FieldOffset(8)]
            internal ulong start;

            [FieldOffset(16)]
            internal ulong end;

            [FieldOffset(24)]
            internal uint processId;

            [FieldOffset(28)]
            internal uint threadId;

            [FieldOffset(32)]
            internal uint correlationId;

            [FieldOffset(36)]
            internal uint returnValue;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityAPI@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Holds only wrappers that own their memory. Borrowed-pointer wrappers are never added, so
        /// a lookup by their address finds nothing.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityAPI> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityAPI>();

        internal static CUptiActivityAPI __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityAPI(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityAPI __CreateInstance(CUptiActivityAPI.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityAPI(native, skipVTables);
        }

        /// <summary>
        /// Copies the struct by value into a fresh block of its exact size. The block is
        /// independent of the caller's struct, and the new wrapper takes ownership of it.
        /// </summary>
        private static void* __CopyValue(CUptiActivityAPI.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityAPI.__Internal));
            *(CUptiActivityAPI.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor, which stores the copied block's address. Ownership
        /// and registration are added only afterwards, since __Instance must already be set to
        /// serve as the map key.
        /// </summary>
        private CUptiActivityAPI(CUptiActivityAPI.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Borrows the pointer without owning or registering it, so Dispose never frees it. A null
        /// pointer leaves __Instance as IntPtr.Zero, which Dispose treats as already released.
        /// </summary>
        public CUptiActivityAPI(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityAPI()
        {
            // Marshal.AllocHGlobal does not clear memory, so every field holds leftover bytes
            // until it is assigned.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Reads _0.__Instance directly, so _0 must not have been disposed. All 40 bytes are
        /// copied, and the new block is registered before the copy.
        /// </summary>
        public CUptiActivityAPI(global::CUPTI.CUptiActivityAPI _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityAPI.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityAPI.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityAPI.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters, frees only an owned block, then zeroes the pointer, so a second call
        /// returns at the first check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityAPI __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Each accessor goes straight to native memory with no caching, so writes are visible
        /// through any holder of the same pointer. A nonzero __Instance is required.
        /// </summary>
        public uint Cbid
        {
            get
            {
                return ((__Internal*) __Instance)->cbid;
            }

            set
            {
                ((__Internal*) __Instance)->cbid = value;
            }
        }

        public uint CorrelationId
        {
            get
            {
                return ((__Internal*) __Instance)->correlationId;
            }

            set
            {
                ((__Internal*) __Instance)->correlationId = value;
            }
        }

        public ulong Start
        {
            get
            {
                return ((__Internal*) __Instance)->start;
            }

            set
            {
                ((__Internal*) __Instance)->start = value;
            }
        }

        public ulong End
        {
            get
            {
                return ((__Internal*) __Instance)->end;
            }

            set
            {
                ((__Internal*) __Instance)->end = value;
            }
        }
    }
}
