/*
 * Wraps a 56-byte native record in a disposable object whose handle, __Instance, points either to
 * memory it allocated or to memory the caller owns. Creating it by value or by copying another
 * instance allocates with AllocHGlobal, writes the full record and registers the object in
 * NativeToManagedMap. Creating it from a pointer only stores the address. Dispose undoes whichever
 * path was taken.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityGlobalAccess2 : IDisposable
    {
        /// <summary>
        /// After kind, five 32-bit fields fill 4 to 23 and three 8-byte counters occupy 24 to 47.
        /// executed sits at 48, and pad at 52 completes 56 bytes, keeping the size a multiple of
        /// the counters' 8-byte alignment.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal uint sourceLocatorId;

            [FieldOffset(12)]
            internal uint correlationId;

            [FieldOffset(16)]
            internal uint functionId;

            [FieldOffset(20)]
            internal uint pcOffset;

            [FieldOffset(24)]
            internal ulong threadsExecuted;

            [FieldOffset(32)]
            internal ulong l2_transactions;

            [FieldOffset(40)]
            internal ulong theoreticalL2Transactions;

            [FieldOffset(48)]
            internal uint executed;

            [FieldOffset(52)]
            internal uint pad;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityGlobalAccess2@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// ConcurrentDictionary lets instances on different threads add and remove entries without
        /// extra locking. Assigning through the indexer overwrites any entry already stored for the
        /// same address.
        /// </summary>
        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess2> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess2>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Calling ToPointer on IntPtr.Zero yields null, which the pointer constructor turns into
        /// an instance whose __Instance stays zero.
        /// </summary>
        internal static CUptiActivityGlobalAccess2 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityGlobalAccess2(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityGlobalAccess2 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityGlobalAccess2(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Ownership is set after the chained constructor has stored the copied block's address, so
        /// the map key below is that new block, not the caller's data.
        /// </summary>
        private CUptiActivityGlobalAccess2(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityGlobalAccess2(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityGlobalAccess2()
        {
            // Allocates exactly sizeof(__Internal), 56 bytes, with no initial contents written.
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityGlobalAccess2(CUptiActivityGlobalAccess2 _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance.ToPointer() = *(__Internal*) _0.__Instance.ToPointer();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityGlobalAccess2 removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            // Only blocks this instance allocated are freed. A borrowed address is just forgotten.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
