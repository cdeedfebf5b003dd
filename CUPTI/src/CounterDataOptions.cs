/*
 * Wraps two 64-byte native parameter blocks that share their first seven fields and differ only in
 * their last 8 bytes: one ends in copyDataImageCounterSize, a ulong, and the other in
 * pCounterDataDst, a pointer. Each wrapper either owns a fresh AllocHGlobal block registered in
 * its class's static address map, or borrows an existing address without registering it. Dispose
 * unregisters the address, frees owned memory and zeroes __Instance. Because the wrappers expose
 * only the raw address, all fields are read and written through __Internal at the offsets declared
 * here.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
    /// An owned block is released only by Dispose. Dropping the wrapper without calling it leaves
    /// the unmanaged memory allocated.
    /// </summary>
    public unsafe class NVPW_CounterDataCalculateCounterDataImageCopySizeParams : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Borrowing path: the address is wrapped as is, so its lifetime and any eventual free stay
        /// with whoever allocated it.
        /// </summary>
        internal static NVPW_CounterDataCalculateCounterDataImageCopySizeParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCalculateCounterDataImageCopySizeParams(native.ToPointer(), skipVTables);
        }
        
        internal static NVPW_CounterDataCalculateCounterDataImageCopySizeParams __CreateInstance(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCalculateCounterDataImageCopySizeParams(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal));
            *(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Owning path from a value: __CopyValue allocates 64 bytes and stores the value, then
        /// ownership is set and the new address registered.
        /// </summary>
        private NVPW_CounterDataCalculateCounterDataImageCopySizeParams(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPW_CounterDataCalculateCounterDataImageCopySizeParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        /// <summary>
        /// The allocated bytes are not cleared, so structSize and every other field must be written
        /// before the block is used.
        /// </summary>
        public NVPW_CounterDataCalculateCounterDataImageCopySizeParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public NVPW_CounterDataCalculateCounterDataImageCopySizeParams(CUPTI.NVPW_CounterDataCalculateCounterDataImageCopySizeParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal*) __Instance) = *((NVPW_CounterDataCalculateCounterDataImageCopySizeParams.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_CounterDataCalculateCounterDataImageCopySizeParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// Offsets run structSize 0, pPriv 8, pCounterDataPrefix 16 and counterDataPrefixSize 24,
        /// then three 4-byte uints at 32, 36 and 40, ending at 44. Bytes 44 to 47 are padding, so
        /// the pointer at 48 is 8-byte aligned, and the final ulong at 56 ends at 64, matching
        /// Size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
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
            
            /// <summary>
            /// maxNumRanges, maxNumRangeTreeNodes and maxRangeNameLength are 32-bit unsigned, so
            /// each holds at most 4294967295.
            /// </summary>
            [FieldOffset(32)]
            internal uint maxNumRanges;
            
            [FieldOffset(36)]
            internal uint maxNumRangeTreeNodes;
            
            [FieldOffset(40)]
            internal uint maxRangeNameLength;
            
            [FieldOffset(48)]
            internal global::System.IntPtr pCounterDataSrc;
            
            /// <summary>
            /// The last 8 bytes hold an unsigned 64-bit value here, while the sibling struct below
            /// holds an address at the same offset.
            /// </summary>
            [FieldOffset(56)]
            internal ulong copyDataImageCounterSize;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_CounterData_CalculateCounterDataImageCopySize_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCalculateCounterDataImageCopySizeParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCalculateCounterDataImageCopySizeParams>();
    }
    
    /// <summary>
    /// Same wrapper scheme around another 64-byte block, laid out like the class above except for
    /// the field at offset 56.
    /// </summary>
    public unsafe class NVPW_CounterDataInitializeCounterDataImageCopyParams : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static NVPW_CounterDataInitializeCounterDataImageCopyParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_CounterDataInitializeCounterDataImageCopyParams(native.ToPointer(), skipVTables);
        }
        
        internal static NVPW_CounterDataInitializeCounterDataImageCopyParams __CreateInstance(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_CounterDataInitializeCounterDataImageCopyParams(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal));
            *(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private NVPW_CounterDataInitializeCounterDataImageCopyParams(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPW_CounterDataInitializeCounterDataImageCopyParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public NVPW_CounterDataInitializeCounterDataImageCopyParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Copies all 64 bytes, including pCounterDataSrc and pCounterDataDst as plain addresses,
        /// so the copy points at the same buffers as _0. Disposing either wrapper frees only its
        /// own parameter block, never those buffers.
        /// </summary>
        public NVPW_CounterDataInitializeCounterDataImageCopyParams(CUPTI.NVPW_CounterDataInitializeCounterDataImageCopyParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal*) __Instance) = *((NVPW_CounterDataInitializeCounterDataImageCopyParams.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Runs in a fixed order: the registration is dropped, owned memory is released, and then
        /// the address is cleared so that a second call stops at the first check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_CounterDataInitializeCounterDataImageCopyParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        [StructLayout(LayoutKind.Explicit, Size = 64)]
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
            
            [FieldOffset(48)]
            internal global::System.IntPtr pCounterDataSrc;
            
            /// <summary>
            /// Sits at offset 56 where copyDataImageCounterSize sits above, so the two structs
            /// share Size but cannot stand in for each other.
            /// </summary>
            [FieldOffset(56)]
            internal global::System.IntPtr pCounterDataDst;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_CounterData_InitializeCounterDataImageCopy_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// This class's own address map. An address registered here is never found through another
        /// class's map.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataInitializeCounterDataImageCopyParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataInitializeCounterDataImageCopyParams>();
    }
}
