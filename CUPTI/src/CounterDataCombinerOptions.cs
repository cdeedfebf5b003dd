/*
 * Wraps three fixed-layout native parameter blocks, each as a managed class that either owns or
 * borrows a block of unmanaged memory and exposes its address through __Instance for passing to
 * native calls. A wrapper owns its block when the public constructors allocate it or when
 * __CreateInstance copies a struct value into it. It only borrows the block when __CreateInstance
 * adopts an existing address. Owned wrappers are recorded in a per-class static map from address
 * to wrapper and are released only by Dispose, which unregisters the address, frees owned memory
 * and zeroes __Instance. Each nested __Internal struct describes the byte layout that every
 * pointer cast relies on.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    /// <summary>
    /// Managed handle for a 24-byte native block laid out as __Internal. All access goes through
    /// raw pointer casts of __Instance, so the layout below must match the native definition byte
    /// for byte.
    /// </summary>
    public unsafe class NVPA_CounterDataCombinerOptions : IDisposable
    {
        /// <summary>
        /// Address of the native block. It is IntPtr.Zero when the wrapper was built from a null
        /// pointer or has been disposed.
        /// </summary>
        public IntPtr __Instance { get; protected set; }
        
        /// <summary>
        /// Set to true only when this wrapper allocated the block with AllocHGlobal. Dispose frees
        /// memory solely in that case, so a wrapper over a borrowed address never releases memory
        /// it did not allocate.
        /// </summary>
        protected bool __ownsNativeInstance;
        
        /// <summary>
        /// Adopts an existing native address without copying, taking no ownership and adding no map
        /// entry. The caller must keep that memory alive for as long as the wrapper is used. A zero
        /// address yields a wrapper whose __Instance stays zero.
        /// </summary>
        internal static NVPA_CounterDataCombinerOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_CounterDataCombinerOptions(native.ToPointer(), skipVTables);
        }
        
        /// <summary>
        /// Copies the struct value into a fresh unmanaged block via __CopyValue, so the resulting
        /// wrapper owns that copy and later changes to the caller's value do not reach it.
        /// </summary>
        internal static NVPA_CounterDataCombinerOptions __CreateInstance(NVPA_CounterDataCombinerOptions.__Internal native, bool skipVTables = false)
        {
            return new NVPA_CounterDataCombinerOptions(native, skipVTables);
        }
        
        /// <summary>
        /// Allocates exactly sizeof(__Internal) bytes (24 here) and writes the whole value in one
        /// struct assignment, returning the raw pointer for the chained constructor.
        /// </summary>
        private static void* __CopyValue(NVPA_CounterDataCombinerOptions.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataCombinerOptions.__Internal));
            *(NVPA_CounterDataCombinerOptions.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// The chained this(...) call runs first and sets __Instance to the new copy. Only then are
        /// ownership marked and the address registered, so the map key is the freshly allocated
        /// address.
        /// </summary>
        private NVPA_CounterDataCombinerOptions(NVPA_CounterDataCombinerOptions.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// A null pointer returns early and leaves __Instance at IntPtr.Zero, which Dispose treats
        /// as nothing to release.
        /// </summary>
        protected NVPA_CounterDataCombinerOptions(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        /// <summary>
        /// Allocates an owned 24-byte block. AllocHGlobal does not clear it, so every field holds
        /// leftover bytes until the caller writes it.
        /// </summary>
        public NVPA_CounterDataCombinerOptions()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataCombinerOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        /// <summary>
        /// Makes a new owned block and copies all bytes of _0's block into it. The IntPtr fields
        /// are copied as addresses, so both wrappers then refer to the same pointed-to data. _0
        /// must be non-null and still hold a live block.
        /// </summary>
        public NVPA_CounterDataCombinerOptions(CUPTI.NVPA_CounterDataCombinerOptions _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPA_CounterDataCombinerOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_CounterDataCombinerOptions.__Internal*) __Instance) = *((NVPA_CounterDataCombinerOptions.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Entry point of the dispose pattern, forwarding to the virtual overload so that derived
        /// classes can extend cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        /// <summary>
        /// Repeated calls are harmless: the first call ends by zeroing __Instance, so any later
        /// call returns at this check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPA_CounterDataCombinerOptions __dummy;
            // Unregisters the address before the memory is freed, so the map never hands out a
            // wrapper for released memory. For a borrowed wrapper that was never added, TryRemove
            // just returns false.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the address marks the wrapper as disposed, and the check at the top relies
            // on that.
            __Instance = IntPtr.Zero;
        }
     
        /// <summary>
        /// Explicit layout pins each field to a byte offset. An 8-byte ulong at 0 and two 8-byte
        /// IntPtr fields at 8 and 16 give 8 + 8 + 8 = 24 bytes, matching Size. These offsets assume
        /// 8-byte pointers, that is, a 64-bit process.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;
            
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
            
            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataDst;
            
            /// <summary>
            /// Native import bound by its exported symbol name with the Cdecl convention. It takes
            /// two raw addresses, __instance and _0, and returns an address.
            /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on each call.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_CounterDataCombinerOptions@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// One static dictionary for this class, shared by all threads and keyed by native address.
        /// The constructors add entries through the indexer, and Dispose removes them with
        /// TryRemove.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataCombinerOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataCombinerOptions>();
    }
    
    /// <summary>
    /// Same wrapper scheme around a 32-byte block. Its __Internal struct adds a fourth pointer
    /// field.
    /// </summary>
    public unsafe class NVPW_CounterDataCombinerCreateParams : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static NVPW_CounterDataCombinerCreateParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCombinerCreateParams(native.ToPointer(), skipVTables);
        }
        
        internal static NVPW_CounterDataCombinerCreateParams __CreateInstance(NVPW_CounterDataCombinerCreateParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCombinerCreateParams(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPW_CounterDataCombinerCreateParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateParams.__Internal));
            *(NVPW_CounterDataCombinerCreateParams.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        /// <summary>
        /// Owning path from a value: the 32-byte copy is made before ownership is set and the
        /// address registered.
        /// </summary>
        private NVPW_CounterDataCombinerCreateParams(NVPW_CounterDataCombinerCreateParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPW_CounterDataCombinerCreateParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public NVPW_CounterDataCombinerCreateParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public NVPW_CounterDataCombinerCreateParams(CUPTI.NVPW_CounterDataCombinerCreateParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerCreateParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_CounterDataCombinerCreateParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerCreateParams.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_CounterDataCombinerCreateParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// Four 8-byte fields at offsets 0, 8, 16 and 24 give 4 × 8 = 32 bytes, with
        /// pCounterDataCombiner last.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;
            
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
            
            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataDst;
            
            [FieldOffset(24)]
            internal global::System.IntPtr pCounterDataCombiner;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_CounterDataCombiner_Create_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Separate from the maps of the other classes here, so lookups in it only ever return
        /// wrappers of this class.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerCreateParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerCreateParams>();
    }
    
    /// <summary>
    /// Same scheme around a 24-byte block. Its third field at offset 16 is pCounterDataCombiner
    /// rather than pCounterDataDst, so it matches the first class in size but not in field meaning.
    /// </summary>
    public unsafe class NVPW_CounterDataCombinerDestroyParams : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static NVPW_CounterDataCombinerDestroyParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCombinerDestroyParams(native.ToPointer(), skipVTables);
        }
        
        internal static NVPW_CounterDataCombinerDestroyParams __CreateInstance(NVPW_CounterDataCombinerDestroyParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_CounterDataCombinerDestroyParams(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPW_CounterDataCombinerDestroyParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerDestroyParams.__Internal));
            *(NVPW_CounterDataCombinerDestroyParams.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private NVPW_CounterDataCombinerDestroyParams(NVPW_CounterDataCombinerDestroyParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPW_CounterDataCombinerDestroyParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        public NVPW_CounterDataCombinerDestroyParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerDestroyParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public NVPW_CounterDataCombinerDestroyParams(CUPTI.NVPW_CounterDataCombinerDestroyParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_CounterDataCombinerDestroyParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_CounterDataCombinerDestroyParams.__Internal*) __Instance) = *((NVPW_CounterDataCombinerDestroyParams.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_CounterDataCombinerDestroyParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;
            
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
            
            [FieldOffset(16)]
            internal global::System.IntPtr pCounterDataCombiner;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_CounterDataCombiner_Destroy_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerDestroyParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_CounterDataCombinerDestroyParams>();
    }
}
