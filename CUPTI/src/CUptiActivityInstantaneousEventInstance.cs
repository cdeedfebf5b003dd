/*
 * Keeps a 32-byte native record in unmanaged memory and lets managed code allocate, copy and
 * release it through a pointer. The explicit-layout __Internal struct fixes every field offset,
 * while the class holds only the address in __Instance and whether it owns it. Owning constructors
 * allocate with AllocHGlobal and register in the shared NativeToManagedMap, keyed by address.
 * Wrapping a pointer supplied from outside takes no ownership, so Dispose then just forgets the
 * address. Dispose removes any map entry and frees only owned memory.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityInstantaneousEventInstance : IDisposable
    {
        /// <summary>
        /// Offsets fill exactly 32 bytes: kind and id 4 each (0–7), value and timestamp 8 each
        /// (8–23), deviceId 4 (24–27), then the single instance byte at 28 and three pad bytes at
        /// 29–31. All allocations below hard-code this 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal ulong value;

            [FieldOffset(16)]
            internal ulong timestamp;

            [FieldOffset(24)]
            internal uint deviceId;

            [FieldOffset(28)]
            internal byte instance;

            /// <summary>
            /// Fills bytes 29–31 so the struct ends on the declared 32-byte size right after the
            /// one-byte instance field.
            /// </summary>
            [FieldOffset(29)]
            internal fixed byte pad[3];

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityInstantaneousEventInstance@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Set only by constructors that allocate their own block; Dispose calls FreeHGlobal solely
        /// when it is true.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and shared by all instances and threads; maps each owned native address to its
        /// wrapper. Dispose removes the entry.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityInstantaneousEventInstance> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityInstantaneousEventInstance>();

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Borrows an existing block without owning or registering it; a null pointer leaves
        /// __Instance as zero.
        /// </summary>
        public CUptiActivityInstantaneousEventInstance(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static global::CUPTI.CUptiActivityInstantaneousEventInstance __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityInstantaneousEventInstance(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.CUptiActivityInstantaneousEventInstance __CreateInstance(global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityInstantaneousEventInstance(native, skipVTables);
        }

        /// <summary>
        /// Puts a by-value copy of the struct into a new 32-byte unmanaged block that the resulting
        /// wrapper owns.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Builds an owned, registered wrapper from a struct value by chaining to the pointer
        /// constructor with a fresh copy.
        /// </summary>
        private CUptiActivityInstantaneousEventInstance(global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal native, bool skipVTables = false)
        : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityInstantaneousEventInstance()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 32 bytes from _0's block into a newly allocated one, so _0 must be non-null
        /// and still hold a live pointer.
        /// </summary>
        public CUptiActivityInstantaneousEventInstance(global::CUPTI.CUptiActivityInstantaneousEventInstance _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityInstantaneousEventInstance.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        /// <summary>
        /// Clearing __Instance at the end makes later calls return at once. Borrowed blocks are
        /// only forgotten, never freed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityInstantaneousEventInstance __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
