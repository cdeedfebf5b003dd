/*
 * Wraps a 24-byte native parameter block in a managed object whose properties read and write the
 * fields in place through the address in __Instance. The public constructors allocate that block
 * from the unmanaged heap, mark it as owned and record it in a static map from address to object.
 * __CreateInstance(IntPtr) wraps an existing address without owning or registering it. Dispose
 * removes the map entry, frees the block only if this object owns it, and zeroes __Instance, so no
 * property may be read or written after Dispose.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiProfilerBeginPassParams : IDisposable
    {
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// One map is shared by every instance and every thread, keyed by native address. Only the
        /// owning constructors add entries, and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerBeginPassParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerBeginPassParams>();

        /// <summary>
        /// This is true only when this object allocated the block, and Dispose frees the block only
        /// in that case.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Takes the caller's address without copying or registering it. A null pointer leaves
        /// __Instance at zero.
        /// </summary>
        protected CUptiProfilerBeginPassParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiProfilerBeginPassParams()
        {
            // AllocHGlobal does not clear the 24 bytes, so StructSize, PPriv and Ctx hold no
            // defined value until they are assigned.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginPassParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates a new block and copies all 24 bytes from _0. The ctx and pPriv pointers are
        /// copied as addresses, so both objects refer to the same targets.
        /// </summary>
        public CUptiProfilerBeginPassParams(CUptiProfilerBeginPassParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginPassParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerBeginPassParams.__Internal*) __Instance) = *((CUptiProfilerBeginPassParams.__Internal*) _0.__Instance);
        }

        internal static CUptiProfilerBeginPassParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerBeginPassParams((void*) native, skipVTables);
        }

        private static void* __CopyValue(CUptiProfilerBeginPassParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerBeginPassParams.__Internal));
            *(CUptiProfilerBeginPassParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained pointer constructor sets __Instance first, and only then does the body claim
        /// ownership and register the copy made by __CopyValue.
        /// </summary>
        private CUptiProfilerBeginPassParams(CUptiProfilerBeginPassParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerBeginPassParams __CreateInstance(CUptiProfilerBeginPassParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerBeginPassParams(native, skipVTables);
        }

        /// <summary>
        /// The zero check turns a second call into a no-op. The disposing flag does not change any
        /// step.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerBeginPassParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// The three 8-byte fields at offsets 0, 8 and 16 make up the 24-byte size. The offsets
        /// assume 8-byte pointers.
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
                EntryPoint="??0CUpti_Profiler_BeginPass_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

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

        public CUctx_st Ctx
        {
            get
            {
                // A zero pointer reads as null. Otherwise each read builds a new CUctx_st over the
                // stored address, so two reads return different objects.
                return ((__Internal*) __Instance)->ctx == IntPtr.Zero ? null : new CUctx_st(((__Internal*) __Instance)->ctx.ToPointer());
            }

            // Null is stored as zero. Otherwise only the wrapper's native address is stored, and
            // the wrapper object itself is not kept.
            set
            {
                ((__Internal*) __Instance)->ctx = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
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
    }
}
