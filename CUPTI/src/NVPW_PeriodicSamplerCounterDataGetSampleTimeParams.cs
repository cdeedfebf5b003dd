/*
 * Wraps one 48-byte unmanaged parameter block and tracks whether this object owns it. The block is
 * either wrapped from an existing address, or allocated with AllocHGlobal and left empty or filled
 * from a struct value or another wrapper. Each allocating path records the block's address in a
 * static map, so the wrapper can be found again from the raw pointer. Dispose removes that entry,
 * frees the block only if this object allocated it, and zeroes the pointer so a second Dispose
 * does nothing.
 */
namespace CUPTI
{
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_PeriodicSamplerCounterDataGetSampleTimeParams : global::System.IDisposable
    {
        /// <summary>
        /// Six 8-byte fields sit at offsets 0, 8, 16, 24, 32 and 40, ending at exactly 48 bytes.
        /// The two IntPtr fields at offsets 8 and 16 fit only when pointers are 8 bytes wide, as in
        /// a 64-bit process.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataImage;

            [FieldOffset(24)]
            internal ulong rangeIndex;

            [FieldOffset(32)]
            internal ulong timestampStart;

            [FieldOffset(40)]
            internal ulong timestampEnd;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_PeriodicSampler_CounterData_GetSampleTime_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// One map is shared by every instance of this class and is keyed by native address. The
        /// indexer overwrites, so an address that AllocHGlobal hands out again after a Dispose maps
        /// to the newest wrapper.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, NVPW_PeriodicSamplerCounterDataGetSampleTimeParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, NVPW_PeriodicSamplerCounterDataGetSampleTimeParams>();

        /// <summary>
        /// Wraps the given address as it is. Nothing is copied or registered, and ownership stays
        /// false, so Dispose will not free that memory.
        /// </summary>
        internal static NVPW_PeriodicSamplerCounterDataGetSampleTimeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_PeriodicSamplerCounterDataGetSampleTimeParams((__Internal*) native, skipVTables);
        }

        internal static NVPW_PeriodicSamplerCounterDataGetSampleTimeParams __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPW_PeriodicSamplerCounterDataGetSampleTimeParams(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The this(...) call runs __CopyValue first, so by this point __Instance points at a fresh
        /// 48-byte copy of the value, which this object then owns.
        /// </summary>
        private NVPW_PeriodicSamplerCounterDataGetSampleTimeParams(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_PeriodicSamplerCounterDataGetSampleTimeParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// AllocHGlobal does not clear memory, so all six fields hold leftover bytes until
        /// something writes them.
        /// </summary>
        public NVPW_PeriodicSamplerCounterDataGetSampleTimeParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 48 bytes from the other wrapper's block into a new block owned by this
        /// object. _0 must still hold a non-zero __Instance.
        /// </summary>
        public NVPW_PeriodicSamplerCounterDataGetSampleTimeParams(global::CUPTI.NVPW_PeriodicSamplerCounterDataGetSampleTimeParams _0)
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
            // A zero pointer means the wrapper is already disposed or was built over a null
            // address, so repeat calls stop here.
            if(__Instance == global::System.IntPtr.Zero)
                return;

            global::CUPTI.NVPW_PeriodicSamplerCounterDataGetSampleTimeParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }
}
