/*
 * Wraps 32-byte native parameter blocks in managed classes that hold an unmanaged pointer, and
 * binds one native entry point that takes such a block. Each wrapper either allocates its own
 * block with AllocHGlobal, which it owns and registers in a per-class static map from address to
 * wrapper, or adopts a pointer supplied by the caller without owning or registering it.
 * CUptiDeviceGetChipNameParams reads and writes fields straight through that pointer, so the block
 * must still be live. Dispose drops the map entry, frees only owned memory and zeroes the pointer,
 * so a repeat call returns early.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Managed handle over the native block whose address cupti_target.CuptiDeviceGetChipName
    /// passes to the native call; the properties below read and write its fields in place.
    /// </summary>
    public unsafe class CUptiDeviceGetChipNameParams : IDisposable
    {
        /// <summary>
        /// True when this wrapper allocated the block and must free it in Dispose; false for
        /// pointers adopted through the void* constructor.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Address of the native block; IntPtr.Zero after Dispose, and also when the void*
        /// constructor received null.
        /// </summary>
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps an existing native pointer as is: no copy, no ownership and no entry in
        /// NativeToManagedMap.
        /// </summary>
        internal static CUptiDeviceGetChipNameParams __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiDeviceGetChipNameParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies the struct value into fresh unmanaged memory that the new wrapper owns and
        /// registers.
        /// </summary>
        internal static CUptiDeviceGetChipNameParams __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiDeviceGetChipNameParams(native, skipVTables);
        }

        /// <summary>
        /// Allocates sizeof(__Internal) bytes, which is 32, and copies the value in bitwise; the
        /// caller takes over the returned pointer.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor first, so __Instance is set before ownership and the
        /// map entry are recorded.
        /// </summary>
        private CUptiDeviceGetChipNameParams(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero, so Dispose returns at once and the
        /// properties must not be used.
        /// </summary>
        protected CUptiDeviceGetChipNameParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Allocates a zeroed block that this wrapper owns.
        /// </summary>
        public CUptiDeviceGetChipNameParams()
        {
            // AllocHGlobal does not clear memory, which is why default(__Internal) is written over
            // all four fields after registration.
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((__Internal*) __Instance) = default(__Internal);
        }

        /// <summary>
        /// Bitwise copy of all 32 bytes, so pPriv and pChipName in the new block hold the same
        /// addresses as in _0; _0 must not be disposed yet.
        /// </summary>
        public CUptiDeviceGetChipNameParams(CUptiDeviceGetChipNameParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((__Internal*) __Instance) = *((__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Deterministic release of the block; a second call returns early at the zero check in
        /// Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            // After the first Dispose the pointer is zero, so later calls do nothing.
            if (__Instance == IntPtr.Zero)
                return;
            CUptiDeviceGetChipNameParams __dummy;
            // TryRemove succeeds quietly even for an address that was never registered, such as
            // one adopted through the void* constructor.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // Adopted pointers belong to their supplier, so only blocks this wrapper allocated are
            // freed.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing marks the wrapper disposed for the guard above.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Shared by every instance of the class on every thread, hence ConcurrentDictionary; an
        /// entry lives from an owning constructor until Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiDeviceGetChipNameParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiDeviceGetChipNameParams>();

        /// <summary>
        /// Explicit layout puts four 8-byte fields at offsets 0, 8, 16 and 24, giving Size = 32;
        /// the IntPtr fields take 8 bytes only in a 64-bit process, which these offsets rely on.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0CUpti_Device_GetChipName_Params@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr instance, IntPtr _0);
            /// <summary>
            /// Nothing in this class fills this in: it holds whatever StructSize last set, or zero
            /// after the parameterless constructor.
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong deviceIndex;

            /// <summary>
            /// Raw address of an ANSI string; PChipName converts it in both directions.
            /// </summary>
            [FieldOffset(24)]
            internal IntPtr pChipName;
        }

        public ulong StructSize
        {
            get
            {
                // Every getter and setter dereferences __Instance directly, so each needs a live,
                // non-disposed block.
                return ((__Internal*) __Instance)->structSize;
            }

            set
            {
                ((__Internal*) __Instance)->structSize = value;
            }
        }

        public ulong DeviceIndex
        {
            get
            {
                return ((__Internal*) __Instance)->deviceIndex;
            }

            set
            {
                ((__Internal*) __Instance)->deviceIndex = value;
            }
        }

        public IntPtr PPriv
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

        public string PChipName
        {
            get
            {
                // PtrToStringAnsi copies bytes up to the first zero byte into a new managed
                // string, and returns null when the stored pointer is zero.
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->pChipName);
            }

            // StringToHGlobalAnsi stores the address of a newly allocated ANSI copy of value; a
            // null value stores a zero pointer.
            set
            {
                ((__Internal*) __Instance)->pChipName = Marshal.StringToHGlobalAnsi(value);
            }
        }
    }

    /// <summary>
    /// Static entry points for the chip-name query; holds no state.
    /// </summary>
    public unsafe class cupti_target
    {
        public static CUptiResult CuptiDeviceGetChipName(CUptiDeviceGetChipNameParams pParams)
        {
            // A null pParams sends a zero pointer to the native call, and the CUptiResult comes
            // back unchecked, so callers must inspect it.
            var __ret = __Internal.CuptiDeviceGetChipName(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        public unsafe struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiDeviceGetChipName")]
            internal static extern CUptiResult CuptiDeviceGetChipName(IntPtr pParams);
        }
    }

    /// <summary>
    /// Same owning-wrapper pattern over a 32-byte block; numPaths and ppwPaths are reached only
    /// through __Internal, since no properties are declared.
    /// </summary>
    public unsafe class NVPW_SetLibraryLoadPathsW_Params : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPW_SetLibraryLoadPathsW_Params __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPW_SetLibraryLoadPathsW_Params(native.ToPointer(), skipVTables);
        }

        internal static NVPW_SetLibraryLoadPathsW_Params __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPW_SetLibraryLoadPathsW_Params(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_SetLibraryLoadPathsW_Params(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_SetLibraryLoadPathsW_Params(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Allocates, owns and registers the block but writes none of its fields, so each field
        /// must be set through __Internal before the block is read.
        /// </summary>
        public NVPW_SetLibraryLoadPathsW_Params()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Bitwise copy, so the new block's ppwPaths points at the same path array as _0's.
        /// </summary>
        public NVPW_SetLibraryLoadPathsW_Params(NVPW_SetLibraryLoadPathsW_Params _0)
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

        /// <summary>
        /// Same release sequence as the other wrappers: guard on zero, unregister, free only if
        /// owned, then zero the pointer.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_SetLibraryLoadPathsW_Params __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_SetLibraryLoadPathsW_Params> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_SetLibraryLoadPathsW_Params>();

        /// <summary>
        /// Four 8-byte fields at offsets 0, 8, 16 and 24 make up the 32 bytes, assuming 8-byte
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0NVPW_SetLibraryLoadPathsW_Params@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr instance, IntPtr _0);
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong numPaths;

            [FieldOffset(24)]
            internal IntPtr ppwPaths;
        }
    }

    /// <summary>
    /// Counterpart of NVPW_SetLibraryLoadPathsW_Params whose last field is ppPaths; it follows the
    /// same ownership and disposal rules.
    /// </summary>
    public unsafe class NVPW_SetLibraryLoadPathsParams : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPW_SetLibraryLoadPathsParams __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPW_SetLibraryLoadPathsParams(native.ToPointer(), skipVTables);
        }

        internal static NVPW_SetLibraryLoadPathsParams __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPW_SetLibraryLoadPathsParams(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_SetLibraryLoadPathsParams(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_SetLibraryLoadPathsParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// As with the wide variant, the fresh block is not zeroed, so its fields must be written
        /// before use.
        /// </summary>
        public NVPW_SetLibraryLoadPathsParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 32 bytes, so ppPaths is shared with _0 rather than duplicated.
        /// </summary>
        public NVPW_SetLibraryLoadPathsParams(NVPW_SetLibraryLoadPathsParams _0)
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

        /// <summary>
        /// Repeat calls return early at the zero check; memory is freed only for owned blocks.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_SetLibraryLoadPathsParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_SetLibraryLoadPathsParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_SetLibraryLoadPathsParams>();

        /// <summary>
        /// Same 32-byte layout as the wide variant, with ppPaths at offset 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0NVPW_SetLibraryLoadPaths_Params@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr instance, IntPtr _0);
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong numPaths;

            [FieldOffset(24)]
            internal IntPtr ppPaths;
        }
    }
}
