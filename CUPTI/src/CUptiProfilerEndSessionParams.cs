/*
 * Wraps a 24-byte native parameter block and maps its three fields to properties that read and
 * write the memory directly through __Instance. Each public constructor allocates and owns a block
 * and records the object in a static map keyed by address. __CreateInstance(IntPtr) wraps a
 * foreign address without taking ownership or adding a map entry. Dispose removes the entry, frees
 * the block if owned and zeroes __Instance, after which any property access goes through a zero
 * pointer.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiProfilerEndSessionParams : IDisposable
    {
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// This static concurrent map is shared across every instance and thread. The owning
        /// constructors add to it and Dispose removes from it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerEndSessionParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerEndSessionParams>();

        /// <summary>
        /// Set only when this object allocated the block, and read by Dispose to decide whether to
        /// free it.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// The address is stored without copying, owning or registering it. Null leaves __Instance
        /// at zero.
        /// </summary>
        protected CUptiProfilerEndSessionParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiProfilerEndSessionParams()
        {
            // The 24 bytes from AllocHGlobal are not cleared, so every field is undefined until
            // assigned.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerEndSessionParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 24 bytes from _0 into a new block. ctx and pPriv keep the same addresses, so
        /// their targets are shared.
        /// </summary>
        public CUptiProfilerEndSessionParams(CUptiProfilerEndSessionParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerEndSessionParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerEndSessionParams.__Internal*) __Instance) = *((CUptiProfilerEndSessionParams.__Internal*) _0.__Instance);
        }

        internal static CUptiProfilerEndSessionParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerEndSessionParams((void*) native, skipVTables);
        }

        private static void* __CopyValue(CUptiProfilerEndSessionParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerEndSessionParams.__Internal));
            *(CUptiProfilerEndSessionParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained call sets __Instance to the copied block before this body claims and
        /// registers it.
        /// </summary>
        private CUptiProfilerEndSessionParams(CUptiProfilerEndSessionParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerEndSessionParams __CreateInstance(CUptiProfilerEndSessionParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerEndSessionParams(native, skipVTables);
        }

        /// <summary>
        /// Calling this again does nothing, because __Instance is already zero. The disposing
        /// argument is not used.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerEndSessionParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Three 8-byte fields at offsets 0, 8 and 16 make 24 bytes. The offsets assume 8-byte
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
                EntryPoint="??0CUpti_Profiler_EndSession_Params@@QEAA@AEBU0@@Z")]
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

        /// <summary>
        /// Only the raw address is read and written, with nothing allocated or freed for it.
        /// </summary>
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
                // Zero gives null. Otherwise a new CUctx_st is built on every read, so repeated
                // reads return distinct objects over one address.
                return ((__Internal*) __Instance)->ctx == IntPtr.Zero ? null : new CUctx_st(((__Internal*) __Instance)->ctx.ToPointer());
            }

            // Null stores zero. Otherwise the wrapper's address is stored, and the wrapper itself
            // is not kept alive by this object.
            set
            {
                ((__Internal*) __Instance)->ctx = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }
}
