/*
 * Wraps a 56-byte native record whose layout differs from the GlobalAccess2 one: pcOffset widens
 * to 8 bytes and executed moves ahead of it. Owning instances allocate a block, fill it and
 * register in the static NativeToManagedMap, while borrowed instances only keep an address.
 * Dispose removes the registration, frees the block only if the instance owns it, and zeroes
 * __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityGlobalAccess3 : IDisposable
    {
        /// <summary>
        /// With executed at 20 filling the slot before offset 24, the four 8-byte fields from 24 to
        /// 55 need no pad, and the record ends at 56, the declared Size.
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
            internal uint executed;

            /// <summary>
            /// Eight bytes wide here, so reading it as a 32-bit value would take only part of it.
            /// </summary>
            [FieldOffset(24)]
            internal ulong pcOffset;

            [FieldOffset(32)]
            internal ulong threadsExecuted;

            [FieldOffset(40)]
            internal ulong l2_transactions;

            [FieldOffset(48)]
            internal ulong theoreticalL2Transactions;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??0CUpti_ActivityGlobalAccess3@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess3> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess3>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows the address as given; no copy is made and no map entry is added, so the memory
        /// must outlive the returned object.
        /// </summary>
        internal static CUptiActivityGlobalAccess3 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityGlobalAccess3(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityGlobalAccess3 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityGlobalAccess3(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret.ToPointer() = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The struct is first copied into a new 56-byte block by __CopyValue. This constructor
        /// then marks that block as owned and registers it.
        /// </summary>
        private CUptiActivityGlobalAccess3(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityGlobalAccess3(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityGlobalAccess3()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the full 56 bytes from _0's block into a newly allocated one, so the two objects
        /// share no memory afterwards.
        /// </summary>
        public CUptiActivityGlobalAccess3(CUptiActivityGlobalAccess3 _0)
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
            // The map entry is dropped before any free, so NativeToManagedMap never refers to
            // released memory.
            CUptiActivityGlobalAccess3 removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
