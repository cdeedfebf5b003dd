/*
 * Gives managed access to a 24-byte native parameter block, with each property reading or writing
 * one field in place through __Instance. The public constructors allocate the block on the
 * unmanaged heap, own it and register the object in a static map keyed by address.
 * __CreateInstance(IntPtr) wraps an existing address that it neither owns nor registers. Dispose
 * removes the map entry, frees the block only if owned and zeroes __Instance, so the properties
 * must not be used once it has run.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiProfilerUnsetConfigParams : IDisposable
    {
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// A single concurrent map serves all instances and threads. It holds owning objects from
        /// construction until Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerUnsetConfigParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerUnsetConfigParams>();

        /// <summary>
        /// This flag is true only for blocks this object allocated, and Dispose frees the block
        /// only when it is set.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps a foreign address with no copy and no map entry. A null pointer leaves __Instance
        /// at zero.
        /// </summary>
        protected CUptiProfilerUnsetConfigParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiProfilerUnsetConfigParams()
        {
            // AllocHGlobal leaves the memory uncleared, so StructSize, PPriv and Ctx are undefined
            // until set.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerUnsetConfigParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates a separate block and copies all 24 bytes from _0. The pointer fields are
        /// copied as addresses, not as the data they point to.
        /// </summary>
        public CUptiProfilerUnsetConfigParams(CUptiProfilerUnsetConfigParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerUnsetConfigParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerUnsetConfigParams.__Internal*) __Instance) = *((CUptiProfilerUnsetConfigParams.__Internal*) _0.__Instance);
        }

        internal static CUptiProfilerUnsetConfigParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerUnsetConfigParams((void*) native, skipVTables);
        }

        private static void* __CopyValue(CUptiProfilerUnsetConfigParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerUnsetConfigParams.__Internal));
            *(CUptiProfilerUnsetConfigParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __Instance is set by the chained constructor before this body marks it owned and adds it
        /// to the map.
        /// </summary>
        private CUptiProfilerUnsetConfigParams(CUptiProfilerUnsetConfigParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerUnsetConfigParams __CreateInstance(CUptiProfilerUnsetConfigParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerUnsetConfigParams(native, skipVTables);
        }

        /// <summary>
        /// A repeated call exits at the zero check. The disposing flag makes no difference.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerUnsetConfigParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// The 8-byte fields at offsets 0, 8 and 16 fill the 24-byte size, assuming 8-byte
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr ctx;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_Profiler_UnsetConfig_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// This is a plain 8-byte field at offset 0. Nothing here fills it in, so the caller
        /// assigns it.
        /// </summary>
        public ulong StructSize
        {
            get
            {
                return ((__Internal*) __Instance)->structSize;
            }

            set
            {
                ((__Internal*) __Instance)->structSize = value;
            }
        }

        public global::System.IntPtr PPriv
        {
            get
            {
                return ((__Internal*) __Instance)->pPriv;
            }

            set
            {
                ((__Internal*) __Instance)->pPriv = value;
            }
        }

        public CUctx_st Ctx
        {
            get
            {
                // A zero address reads as null. Any other value is wrapped in a new CUctx_st on
                // each read, so two reads return different objects.
                return ((__Internal*) __Instance)->ctx == IntPtr.Zero ? null : new CUctx_st(((__Internal*) __Instance)->ctx.ToPointer());
            }

            // Null writes zero. Otherwise the wrapper's native address is written, not the wrapper
            // object.
            set
            {
                ((__Internal*) __Instance)->ctx = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }
}
