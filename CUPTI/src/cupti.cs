/*
 * Declares managed wrappers for five native records (resource data, module resource data, graph
 * data, synchronize data and CUptiNvtxData), each laid out field by field at fixed offsets in an
 * __Internal struct. An instance either owns its unmanaged memory or borrows an address. All five
 * classes share one lifecycle: owning constructors allocate sizeof(__Internal) bytes with
 * AllocHGlobal and add the address to that class's static NativeToManagedMap, the pointer
 * constructor only wraps, and Dispose removes the entry, frees owned memory and zeroes __Instance.
 * Resource data embeds a ResourceHandle value type whose Stream property converts between a raw
 * stream address and a CUstream_st wrapper, reusing a mapped wrapper when one exists.
 */
namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// Owns or borrows a 24-byte record holding a context address, an embedded 8-byte resource
    /// handle and a descriptor address. No properties expose these fields, so they are reached
    /// through __Instance and the __Internal layout.
    /// </summary>
    unsafe public class CUptiResourceData : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// One map per class, safe to share across threads through ConcurrentDictionary; only
        /// owning constructors add to it, keyed by the address they allocated.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiResourceData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiResourceData>();

        /// <summary>
        /// Value-type view of the 8-byte handle that carries its own copy of the native bytes in
        /// __instance, so setting Stream on a copy never reaches the record it was read from.
        /// </summary>
        unsafe public struct ResourceHandle
        {
            [StructLayout(LayoutKind.Explicit, Size = 8)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal global::System.IntPtr stream;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-resourceHandle>@CUpti_ResourceData@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// The only state; copying a ResourceHandle copies these 8 bytes.
            /// </summary>
            private __Internal __instance;

            internal __Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }

            internal static global::CUPTI.CUptiResourceData.ResourceHandle __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiResourceData.ResourceHandle(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiResourceData.ResourceHandle __CreateInstance(global::CUPTI.CUptiResourceData.ResourceHandle.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiResourceData.ResourceHandle(native);
            }

            private ResourceHandle(global::CUPTI.CUptiResourceData.ResourceHandle.__Internal native, bool skipVTables = false)
            {
                __instance = native;
            }

            /// <summary>
            /// Copies the 8 bytes at native into __instance and keeps no pointer; native must be
            /// non-null, since it is dereferenced directly.
            /// </summary>
            private ResourceHandle(void* native, bool skipVTables = false)
            {
                __instance = *(global::CUPTI.CUptiResourceData.ResourceHandle.__Internal*) native;
            }

            /// <summary>
            /// The source bytes are first copied to the local ____arg0 so their address can be
            /// taken. cctor then receives the pinned address of this struct's __instance as
            /// destination. Assigning default first gives every field a defined value before its
            /// address is handed to native code.
            /// </summary>
            public ResourceHandle(global::CUPTI.CUptiResourceData.ResourceHandle _0)
            {
                this = default(global::CUPTI.CUptiResourceData.ResourceHandle);
                var ____arg0 = _0.__Instance;
                var __arg0 = new IntPtr(&____arg0);
                fixed (global::CUPTI.CUptiResourceData.ResourceHandle.__Internal* __instancePtr = &__instance)
                {
                    global::CUPTI.CUptiResourceData.ResourceHandle.__Internal.cctor((IntPtr) __instancePtr, __arg0);
                }
            }

            /// <summary>
            /// Getter: a zero address gives null, an address already in
            /// CUstream_st.NativeToManagedMap returns that existing wrapper, and any other address
            /// gets a wrapper from CUstream_st.__CreateInstance. Setter stores only the wrapper's
            /// address, with null becoming zero.
            /// </summary>
            public global::CUPTI.CUstream_st Stream
            {
                get
                {
                    global::CUPTI.CUstream_st __retVal;
                    if (__instance.stream == IntPtr.Zero)
                        __retVal = null;
                    else if (global::CUPTI.CUstream_st.NativeToManagedMap.ContainsKey(__instance.stream))
                        __retVal = (global::CUPTI.CUstream_st) global::CUPTI.CUstream_st.NativeToManagedMap[__instance.stream];
                    else __retVal = global::CUPTI.CUstream_st.__CreateInstance(__instance.stream);
                    return __retVal;
                }

                set
                {
                    __instance.stream = value == null ? IntPtr.Zero : value.__Instance;
                }
            }
        }

        /// <summary>
        /// context sits at 0, the 8-byte handle inline at 8 and resourceDescriptor at 16: three
        /// 8-byte slots, 24 bytes, matching the declared Size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr context;

            [FieldOffset(8)]
            internal global::CUPTI.CUptiResourceData.ResourceHandle.__Internal resourceHandle;

            [FieldOffset(16)]
            internal global::System.IntPtr resourceDescriptor;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ResourceData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Public borrowing constructor: the address is used as given, ownership stays with whoever
        /// allocated it, and a null pointer leaves an empty wrapper whose Dispose does nothing.
        /// </summary>
        public CUptiResourceData(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        internal static CUptiResourceData __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiResourceData(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// The returned block belongs to the constructor that calls this, which marks it as owned
        /// so Dispose frees it.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiResourceData.__Internal));
            *(global::CUPTI.CUptiResourceData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Runs the borrowing constructor on the fresh copy first, which sets __Instance, and only
        /// then marks ownership and registers, so the map key is the new block's address.
        /// </summary>
        private CUptiResourceData(global::CUPTI.CUptiResourceData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static global::CUPTI.CUptiResourceData __CreateInstance(global::CUPTI.CUptiResourceData.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiResourceData(native, skipVTables);
        }

        /// <summary>
        /// AllocHGlobal does not zero memory, so context, handle and descriptor hold unspecified
        /// bytes until written.
        /// </summary>
        public CUptiResourceData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiResourceData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Shallow byte copy: the context, stream and descriptor addresses are duplicated, not the
        /// objects behind them, and the new block is owned and freed independently of _0.
        /// </summary>
        public CUptiResourceData(global::CUPTI.CUptiResourceData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiResourceData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiResourceData.__Internal*) __Instance) = *((global::CUPTI.CUptiResourceData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Order matters: the entry is removed while __Instance still holds the key, then memory is
        /// freed, then the field is cleared. Clearing first would leave a map entry pointing at
        /// this disposed wrapper.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiResourceData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Same ownership pattern over a 24-byte record of moduleId, cubinSize and pCubin.
    /// </summary>
    unsafe public class CUptiModuleResourceData : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiModuleResourceData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiModuleResourceData>();

        /// <summary>
        /// moduleId is a 4-byte uint at 0, followed by 4 bytes of padding so the 8-byte cubinSize
        /// aligns at 8; pCubin follows at 16, for 24 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal uint moduleId;

            [FieldOffset(8)]
            internal ulong cubinSize;

            [FieldOffset(16)]
            internal global::System.IntPtr pCubin;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ModuleResourceData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Public, like CUptiResourceData's, so any caller can wrap an address obtained elsewhere
        /// without taking ownership of it.
        /// </summary>
        public CUptiModuleResourceData(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        internal static CUptiModuleResourceData __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiModuleResourceData(native.ToPointer(), skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiModuleResourceData.__Internal));
            *(global::CUPTI.CUptiModuleResourceData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiModuleResourceData(global::CUPTI.CUptiModuleResourceData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static global::CUPTI.CUptiModuleResourceData __CreateInstance(global::CUPTI.CUptiModuleResourceData.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiModuleResourceData(native, skipVTables);
        }

        public CUptiModuleResourceData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiModuleResourceData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Only the pCubin address is copied, so both wrappers refer to the same buffer, and
        /// freeing either wrapper's record leaves that buffer alone.
        /// </summary>
        public CUptiModuleResourceData(global::CUPTI.CUptiModuleResourceData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiModuleResourceData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiModuleResourceData.__Internal*) __Instance) = *((global::CUPTI.CUptiModuleResourceData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees only the 24-byte record when owned; the buffer at pCubin is never freed here.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiModuleResourceData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Wraps a 48-byte record of graph, originalGraph, node, nodeType, dependency and graphExec.
    /// Its pointer constructor is protected, so outside code wraps an existing address through the
    /// internal __CreateInstance or from a subclass.
    /// </summary>
    unsafe public class CUptiGraphData : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiGraphData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiGraphData>();

        /// <summary>
        /// Six 8-byte slots at offsets 0 through 40. nodeType is read as CUgraphNodeType_enum at
        /// 24, and any bytes of that slot beyond the enum's size are padding before dependency at
        /// 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr graph;

            [FieldOffset(8)]
            internal global::System.IntPtr originalGraph;

            [FieldOffset(16)]
            internal global::System.IntPtr node;

            [FieldOffset(24)]
            internal global::CUPTI.CUgraphNodeType_enum nodeType;

            [FieldOffset(32)]
            internal global::System.IntPtr dependency;

            [FieldOffset(40)]
            internal global::System.IntPtr graphExec;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_GraphData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Protected, unlike the public pointer constructors of CUptiResourceData and
        /// CUptiModuleResourceData; the static __CreateInstance below still reaches it because it
        /// is declared in the same class.
        /// </summary>
        protected CUptiGraphData(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        internal static CUptiGraphData __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiGraphData(native.ToPointer(), skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiGraphData.__Internal));
            *(global::CUPTI.CUptiGraphData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiGraphData(global::CUPTI.CUptiGraphData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Route used when a record arrives by value: it is copied into owned memory and
        /// registered, so the caller's struct and the wrapper no longer share storage.
        /// </summary>
        internal static global::CUPTI.CUptiGraphData __CreateInstance(global::CUPTI.CUptiGraphData.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiGraphData(native, skipVTables);
        }

        public CUptiGraphData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiGraphData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all five addresses and the node type; the graphs, nodes and dependency they refer
        /// to are shared with _0.
        /// </summary>
        public CUptiGraphData(global::CUPTI.CUptiGraphData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiGraphData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiGraphData.__Internal*) __Instance) = *((global::CUPTI.CUptiGraphData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiGraphData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Owns or borrows a 16-byte record with a context address at 0 and a stream address at 8.
    /// Unlike ResourceHandle.Stream, this stream is not exposed as a CUstream_st.
    /// </summary>
    unsafe public class CUptiSynchronizeData : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiSynchronizeData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiSynchronizeData>();

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr context;

            [FieldOffset(8)]
            internal global::System.IntPtr stream;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_SynchronizeData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        protected CUptiSynchronizeData(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Outside subclasses, the only route from a raw address to a borrowing wrapper, since the
        /// pointer constructor is protected; the result neither owns nor is registered.
        /// </summary>
        internal static CUptiSynchronizeData __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiSynchronizeData(native.ToPointer(), skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiSynchronizeData.__Internal));
            *(global::CUPTI.CUptiSynchronizeData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiSynchronizeData(global::CUPTI.CUptiSynchronizeData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static global::CUPTI.CUptiSynchronizeData __CreateInstance(global::CUPTI.CUptiSynchronizeData.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiSynchronizeData(native, skipVTables);
        }

        /// <summary>
        /// Allocates 16 uninitialised bytes, so context and stream are unspecified until written.
        /// </summary>
        public CUptiSynchronizeData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiSynchronizeData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiSynchronizeData(global::CUPTI.CUptiSynchronizeData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiSynchronizeData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiSynchronizeData.__Internal*) __Instance) = *((global::CUPTI.CUptiSynchronizeData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiSynchronizeData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Holds two addresses, functionName at 0 and functionParams at 8. Neither is read or converted
    /// by this class, so interpreting them is left to the caller.
    /// </summary>
    unsafe public class CUptiNvtxData : IDisposable
    {
        public IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiNvtxData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiNvtxData>();

        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::System.IntPtr functionName;

            [FieldOffset(8)]
            internal global::System.IntPtr functionParams;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_NvtxData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        protected CUptiNvtxData(void* native, bool skipVTables = false)
        {
            if ((IntPtr) native == IntPtr.Zero)
                return;
            __Instance = new IntPtr(native);
        }

        internal static CUptiNvtxData __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiNvtxData(native.ToPointer(), skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiNvtxData.__Internal));
            *(global::CUPTI.CUptiNvtxData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiNvtxData(global::CUPTI.CUptiNvtxData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static global::CUPTI.CUptiNvtxData __CreateInstance(global::CUPTI.CUptiNvtxData.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiNvtxData(native, skipVTables);
        }

        public CUptiNvtxData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiNvtxData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies both addresses only; the name and parameter data they point to are not duplicated
        /// and must outlive every copy that reads them.
        /// </summary>
        public CUptiNvtxData(global::CUPTI.CUptiNvtxData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiNvtxData.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiNvtxData.__Internal*) __Instance) = *((global::CUPTI.CUptiNvtxData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees the 16-byte record only when owned; memory behind functionName and functionParams
        /// is never released here.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiNvtxData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
