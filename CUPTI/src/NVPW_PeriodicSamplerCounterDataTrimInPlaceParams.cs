/*
 * Wraps one 40-byte unmanaged parameter block and records whether this object allocated it.
 * Instances either wrap an existing address, or take a new AllocHGlobal block that is left empty
 * or filled from a struct value or another wrapper's block. Allocating paths register the address
 * in a static per-class map. Dispose unregisters it, frees only an owned block, and zeroes the
 * pointer.
 */
namespace CUPTI
{
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_PeriodicSamplerCounterDataTrimInPlaceParams : global::System.IDisposable
    {
        /// <summary>
        /// Five 8-byte fields at offsets 0, 8, 16, 24 and 32 end at 40, the declared size. The
        /// IntPtr fields at offsets 8 and 16 assume 8-byte pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataImage;

            [FieldOffset(24)]
            internal ulong counterDataImageSize;

            [FieldOffset(32)]
            internal ulong counterDataImageTrimmedSize;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_PeriodicSampler_CounterData_TrimInPlace_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// The map is static and keyed by native address. A later write for the same address
        /// replaces the earlier wrapper.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, NVPW_PeriodicSamplerCounterDataTrimInPlaceParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, NVPW_PeriodicSamplerCounterDataTrimInPlaceParams>();

        /// <summary>
        /// No copy, no ownership and no map entry, so the caller keeps responsibility for freeing
        /// this memory.
        /// </summary>
        internal static NVPW_PeriodicSamplerCounterDataTrimInPlaceParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_PeriodicSamplerCounterDataTrimInPlaceParams((__Internal*) native, skipVTables);
        }

        internal static NVPW_PeriodicSamplerCounterDataTrimInPlaceParams __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPW_PeriodicSamplerCounterDataTrimInPlaceParams(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __CopyValue runs before this body, so __Instance already points at a private 40-byte
        /// copy when ownership is set.
        /// </summary>
        private NVPW_PeriodicSamplerCounterDataTrimInPlaceParams(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_PeriodicSamplerCounterDataTrimInPlaceParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The new block is not zeroed, so each field starts as whatever bytes AllocHGlobal
        /// returned.
        /// </summary>
        public NVPW_PeriodicSamplerCounterDataTrimInPlaceParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A full 40-byte struct assignment from the source block. The source wrapper must not be
        /// disposed, or its __Instance is zero.
        /// </summary>
        public NVPW_PeriodicSamplerCounterDataTrimInPlaceParams(global::CUPTI.NVPW_PeriodicSamplerCounterDataTrimInPlaceParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((__Internal*) __Instance) = *((__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            // Returning on a zero pointer makes Dispose idempotent.
            if(__Instance == global::System.IntPtr.Zero)
                return;

            global::CUPTI.NVPW_PeriodicSamplerCounterDataTrimInPlaceParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            
            // A wrapper made over a borrowed address leaves this flag false, so the caller's
            // memory is not freed here.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }
}
