/*
 * Wraps a 40-byte unmanaged record holding a kind, a flag set, a source locator id, a correlation
 * id, a PC offset and execution counts, exposing no properties beyond __Instance. A wrapper can
 * borrow an existing pointer or own a block from Marshal.AllocHGlobal, which it fills from a
 * struct value or another wrapper, or leaves unset. Owning wrappers are entered in
 * NativeToManagedMap under their address. Dispose removes that entry, frees only owned blocks, and
 * zeroes the pointer so repeated calls are harmless.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityGlobalAccess : IDisposable
    {
        /// <summary>
        /// Six 4-byte fields fill 0–23. threadsExecuted and l2_transactions follow as 8-byte values
        /// at 24 and 32, ending the record at 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal uint sourceLocatorId;

            [FieldOffset(12)]
            internal uint correlationId;

            [FieldOffset(16)]
            internal uint pcOffset;

            [FieldOffset(20)]
            internal uint executed;

            [FieldOffset(24)]
            internal ulong threadsExecuted;

            [FieldOffset(32)]
            internal ulong l2_transactions;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityGlobalAccess@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Only wrappers that own their memory are listed, so borrowed pointers never appear as
        /// keys.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityGlobalAccess>();

        internal static CUptiActivityGlobalAccess __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityGlobalAccess(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityGlobalAccess __CreateInstance(CUptiActivityGlobalAccess.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityGlobalAccess(native, skipVTables);
        }

        /// <summary>
        /// Copies the 40-byte struct by value into a new unmanaged block and hands back a raw
        /// pointer that the caller must own and free.
        /// </summary>
        private static void* __CopyValue(CUptiActivityGlobalAccess.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityGlobalAccess.__Internal));
            *(CUptiActivityGlobalAccess.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained pointer constructor sets __Instance before this body runs, which is why
        /// registration can use it as the key.
        /// </summary>
        private CUptiActivityGlobalAccess(CUptiActivityGlobalAccess.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A borrowed pointer is neither owned nor registered. A null pointer leaves __Instance at
        /// IntPtr.Zero, so Dispose does nothing.
        /// </summary>
        public CUptiActivityGlobalAccess(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityGlobalAccess()
        {
            // 40 matches sizeof(__Internal). The block is left uninitialized.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies every byte of _0's record, so _0 must still hold memory rather than IntPtr.Zero.
        /// The new block is owned and registered before the copy.
        /// </summary>
        public CUptiActivityGlobalAccess(global::CUPTI.CUptiActivityGlobalAccess _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityGlobalAccess.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityGlobalAccess.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityGlobalAccess.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Safe to call twice: the first call zeroes __Instance, so the second returns at the
        /// opening check. Borrowed memory is left for its owner.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityGlobalAccess __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
