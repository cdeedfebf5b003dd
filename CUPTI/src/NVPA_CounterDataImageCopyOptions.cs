/*
 * Wraps a single 48-byte native parameter block that holds the common header and prefix fields,
 * without the source, destination or size fields that the 64-byte copy blocks append. A wrapper
 * owns its memory when built by a public constructor or from a struct value, and then appears in
 * the class's static address map until Dispose. A wrapper built from a raw address only borrows
 * that address. All field access is by pointer through __Instance at the offsets given in
 * __Internal.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
    /// The copy constructor duplicates all 48 bytes of the source block, including
    /// pCounterDataPrefix as a plain address.
    /// </summary>
    public unsafe class NVPA_CounterDataImageCopyOptions : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Returns a non-owning wrapper. Disposing it removes nothing from the map, frees nothing
        /// and only zeroes __Instance.
        /// </summary>
        internal static NVPA_CounterDataImageCopyOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_CounterDataImageCopyOptions(native.ToPointer(), skipVTables);
        }
        
        internal static NVPA_CounterDataImageCopyOptions __CreateInstance(NVPA_CounterDataImageCopyOptions.__Internal native, bool skipVTables = false)
        {
            return new NVPA_CounterDataImageCopyOptions(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPA_CounterDataImageCopyOptions.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataImageCopyOptions.__Internal));
            *(NVPA_CounterDataImageCopyOptions.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private NVPA_CounterDataImageCopyOptions(NVPA_CounterDataImageCopyOptions.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPA_CounterDataImageCopyOptions(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        /// <summary>
        /// Creates a fresh owned 48-byte block with uninitialised contents, registered under its
        /// address before any field is written.
        /// </summary>
        public NVPA_CounterDataImageCopyOptions()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataImageCopyOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public NVPA_CounterDataImageCopyOptions(CUPTI.NVPA_CounterDataImageCopyOptions _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataImageCopyOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_CounterDataImageCopyOptions.__Internal*) __Instance) = *((NVPA_CounterDataImageCopyOptions.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPA_CounterDataImageCopyOptions __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// The layout places an 8-byte structSize at 0, pPriv at 8, pCounterDataPrefix at 16,
        /// counterDataPrefixSize at 24, and three uints at 32, 36 and 40 ending at byte 44. The
        /// declared Size of 48 adds 4 trailing bytes so that the total is a multiple of 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;
            
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
            
            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataPrefix;
            
            [FieldOffset(24)]
            internal ulong counterDataPrefixSize;
            
            [FieldOffset(32)]
            internal uint maxNumRanges;
            
            [FieldOffset(36)]
            internal uint maxNumRangeTreeNodes;
            
            [FieldOffset(40)]
            internal uint maxRangeNameLength;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_CounterDataImageCopyOptions@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// ConcurrentDictionary lets constructors and Dispose running on different threads add and
        /// remove entries without external locking.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataImageCopyOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataImageCopyOptions>();
    }
}
