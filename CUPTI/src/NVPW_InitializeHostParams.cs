/*
 * Wraps the smallest native block here, 16 bytes holding only structSize and pPriv. Unlike the
 * other wrappers, it exposes those two fields as read-write properties that go straight to
 * unmanaged memory. Lifetime follows the same rules: owned blocks come from AllocHGlobal and stay
 * registered by address until Dispose frees them. Borrowed addresses are wrapped without
 * registration and never freed.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public unsafe class NVPW_InitializeHostParams : IDisposable
    {
        public IntPtr __Instance { get; protected set; }
        
        protected bool __ownsNativeInstance;
        
        internal static NVPW_InitializeHostParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_InitializeHostParams(native.ToPointer(), skipVTables);
        }
        
        internal static NVPW_InitializeHostParams __CreateInstance(NVPW_InitializeHostParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_InitializeHostParams(native, skipVTables);
        }
        
        private static void* __CopyValue(NVPW_InitializeHostParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(NVPW_InitializeHostParams.__Internal));
            *(NVPW_InitializeHostParams.__Internal*) ret = native;
            return ret.ToPointer();
        }
        
        private NVPW_InitializeHostParams(NVPW_InitializeHostParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        protected NVPW_InitializeHostParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
        
        /// <summary>
        /// The new block's contents are undefined until set, so StructSize and PPriv must be
        /// assigned before the address is handed to native code.
        /// </summary>
        public NVPW_InitializeHostParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_InitializeHostParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }
        
        public NVPW_InitializeHostParams(CUPTI.NVPW_InitializeHostParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(NVPW_InitializeHostParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_InitializeHostParams.__Internal*) __Instance) = *((NVPW_InitializeHostParams.__Internal*) _0.__Instance);
        }
        
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_InitializeHostParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
        
        /// <summary>
        /// structSize occupies bytes 0 to 7 and pPriv bytes 8 to 15, giving the declared 16 bytes
        /// with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;
            
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;
            
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_InitializeHost_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_InitializeHostParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_InitializeHostParams>();

        /// <summary>
        /// Reads and writes the 8 bytes at offset 0 of the live block. There is no managed copy, so
        /// a value written here is exactly what native code sees at that address.
        /// </summary>
        public ulong StructSize
        {
            get
            {
                // Requires a live block. After Dispose, or for a wrapper built from a null
                // address, __Instance is zero and must not be dereferenced.
                return ((__Internal*) __Instance)->structSize;
            }

            set
            {
                ((__Internal*) __Instance)->structSize = value;
            }
        }

        /// <summary>
        /// Gives the same direct access to the pointer at offset 8. On a wrapper made with the copy
        /// constructor it acts on the copied block, so setting it leaves the source wrapper's value
        /// unchanged.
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
    }
}
