namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// Managed handle over an unmanaged block laid out like the native event group sets struct.
    /// __Instance is that block's address, or IntPtr.Zero after Dispose or when built from a null
    /// pointer.
    /// </summary>
    public unsafe class CUptiEventGroupSets : IDisposable
    {
        /// <summary>
        /// Size 16 with sets at offset 8 leaves 4 padding bytes after numSets, so the pointer sits
        /// on an 8-byte boundary. These offsets must match the native layout, or numSets and sets
        /// are read from the wrong bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal uint numSets;

            [FieldOffset(8)]
            internal global::System.IntPtr sets;

            /// <summary>
            /// The entry point is the exact exported name of the native copy constructor, so it
            /// must match the library export character for character.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_EventGroupSets@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block itself. Only then does Dispose free it;
        /// wrapped foreign pointers are left alone.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing native pointer without taking ownership and without registering it in
        /// NativeToManagedMap.
        /// </summary>
        internal static CUptiEventGroupSets __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiEventGroupSets((void*) native, skipVTables);
        }

        internal static CUptiEventGroupSets __CreateInstance(CUPTI.CUptiEventGroupSets.__Internal native, bool
            skipVTables = false)
        {
            return new CUptiEventGroupSets(native, skipVTables);
        }

        /// <summary>
        /// Copies the 16 bytes into a new unmanaged block that the caller then owns and must free.
        /// </summary>
        private static void* __CopyValue(CUPTI.CUptiEventGroupSets.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUPTI.CUptiEventGroupSets.__Internal));
            *(CUPTI.CUptiEventGroupSets.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor stores the pointer first, so the ownership flag and the map
        /// entry both refer to the new copy.
        /// </summary>
        internal CUptiEventGroupSets(CUptiEventGroupSets.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Does not own or register the pointer. A null pointer leaves __Instance at Zero, which
        /// makes Dispose a no-op.
        /// </summary>
        public CUptiEventGroupSets(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// AllocHGlobal does not zero memory, so numSets and sets hold leftover bytes until they
        /// are written.
        /// </summary>
        public CUptiEventGroupSets()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUPTI.CUptiEventGroupSets.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Bitwise copy of both fields: the sets pointer is shared, not duplicated. Disposing
        /// either wrapper frees only its own 16-byte block, never the array it points to.
        /// </summary>
        public CUptiEventGroupSets(CUPTI.CUptiEventGroupSets _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUPTI.CUptiEventGroupSets.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUPTI.CUptiEventGroupSets.__Internal*) __Instance) = *((CUPTI.CUptiEventGroupSets.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A second call returns at the Zero check. The entry is removed from the map before the
        /// block is freed, so the map never holds a freed address. Only an explicit Dispose
        /// releases owned memory.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiEventGroupSets __dummy;
            // TryRemove tolerates a missing key, because non-owning wrappers were never added.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Keyed by native address. A concurrent dictionary lets wrappers created on different
        /// threads register and unregister without extra locking.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiEventGroupSets>
            NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiEventGroupSets>();

        public uint NumSets
        {
            get
            {
                return ((__Internal*) __Instance)->numSets;
            }

            set
            {
                ((__Internal*) __Instance)->numSets = value;
            }
        }

        public CUptiEventGroupSet Sets
        {
            get
            {
                return CUptiEventGroupSet.__CreateInstance(((__Internal*) __Instance)->sets);
            }

            set
            {
                ((__Internal*) __Instance)->sets = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }
}
