/*
 * Managed wrappers read and write a 104-byte native NVLink activity record, and the NPU
 * identifiers nested inside it, in place through a raw pointer. The outer class and each Npu class
 * hold a pointer in __Instance. Memory they allocate themselves with Marshal.AllocHGlobal is
 * owned, recorded in a static NativeToManagedMap and freed by Dispose. Memory they only wrap is
 * never freed by them. IdDev0 and IdDev1 are value structs that carry their own 16-byte copy of an
 * endpoint identifier, so edits to one reach the record only when it is assigned back through
 * idDev0 or idDev1. The nested Npu getter copies the identifier into new unmanaged memory on every
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    /// <summary>
    /// <para>The following activity records provide information about topology and  </para>
    /// <para>attributes of NVLINK between the GPUs and CPUs. Each record has kind  </para>
    /// <para>as CUpti_ActivityNvLink. CUpti_ActivityNvLink3 activity record provides  </para>
    /// <para>instantaneous NVLINK information along with kind as NVLINK.  </para>
    /// </summary>
    public unsafe class CUptiActivityNvLink3 : IDisposable
    {
        /// <summary>
        /// Offsets mirror the native record. For example, bandwidth at 88 sits on an 8-byte
        /// boundary, and nvswitchConnected at 96 plus seven pad bytes ends at 104, the declared
        /// Size that sizeof(__Internal) returns for the allocations below.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 104)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint nvlinkVersion;

            [FieldOffset(8)]
            internal CUptiDevType typeDev0;

            [FieldOffset(12)]
            internal CUptiDevType typeDev1;

            /// <summary>
            /// Each endpoint identifier takes 16 bytes: idDev0 covers 16..31 and idDev1 covers
            /// 32..47, just before flag at 48.
            /// </summary>
            [FieldOffset(16)]
            internal IdDev0.__Internal idDev0;

            [FieldOffset(32)]
            internal IdDev1.__Internal idDev1;

            [FieldOffset(48)]
            internal uint flag;

            [FieldOffset(52)]
            internal uint physicalNvLinkCount;

            /// <summary>
            /// Two 16-byte port arrays fill 56..87, ending where bandwidth starts. The wrapper
            /// class has no property for them, so they can only be reached through __Internal.
            /// </summary>
            [FieldOffset(56)]
            internal fixed sbyte portDev0[16];

            [FieldOffset(72)]
            internal fixed sbyte portDev1[16];

            [FieldOffset(88)]
            internal ulong bandwidth;

            [FieldOffset(96)]
            internal byte nvswitchConnected;

            [FieldOffset(97)]
            internal fixed byte pad[7];
            /// <summary>
            /// Imported cctor from the CUPTI library, called with a destination pointer first and a
            /// source pointer second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
        EntryPoint="??0CUpti_ActivityNvLink3@@QEAA@AEBU0@@Z")]
            internal static extern System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// A value type that holds its own copy of the 16-byte identifier union rather than a
        /// pointer into the record, so assigning it to a variable or passing it copies all 16
        /// bytes.
        /// </summary>
        public struct IdDev0
        {
            /// <summary>
            /// uuidDev and npu both start at offset 0. The 8-byte npu therefore overlays the first
            /// half of the 16-byte uuidDev, and writing either one changes what the other reads.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                [FieldOffset(0)]
                internal Npu.__Internal npu;
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
            EntryPoint="??0<unnamed-type-idDev0>@CUpti_ActivityNvLink3@@QEAA@AEBT01@@Z")]
                internal static extern System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// A reference wrapper over the 8-byte index/domainId pair, with the same own-or-wrap
            /// pointer model as the outer class.
            /// </summary>
            public class Npu : IDisposable
            {
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint index;

                    [FieldOffset(4)]
                    internal uint domainId;
                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0<unnamed-type-npu>@<unnamed-type-idDev0>@CUpti_ActivityNvLink3@@QEAA@AEBU012@@Z")]
                    internal static extern System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
                }

                /// <summary>
                /// Keyed by the unmanaged address. Only constructors that allocate add entries, and
                /// Dispose removes them, so a wrapper that only borrows a pointer is never listed
                /// here.
                /// </summary>
                internal static readonly ConcurrentDictionary<IntPtr, Npu> NativeToManagedMap = new ConcurrentDictionary<IntPtr, Npu>();

                /// <summary>
                /// True only when this object allocated __Instance itself. It decides whether
                /// Dispose frees the memory.
                /// </summary>
                protected bool __ownsNativeInstance;

                public IntPtr __Instance { get; protected set; }

                public uint index
                {
                    get
                    {
                        // Reads and writes go straight through the pointer, so they see and change
                        // the current unmanaged bytes, not a snapshot.
                        return ((__Internal*)__Instance)->index;
                    }

                    set
                    {
                        ((__Internal*)__Instance)->index = value;
                    }
                }

                public uint domainId
                {
                    get
                    {
                        return ((__Internal*)__Instance)->domainId;
                    }

                    set
                    {
                        ((__Internal*)__Instance)->domainId = value;
                    }
                }

                /// <summary>
                /// Wraps the given address without copying it. The result is not owned and not
                /// registered, so disposing it leaves the memory alone.
                /// </summary>
                internal static Npu __CreateInstance(IntPtr native, bool skipVTables = false)
                {
                    return new Npu(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Unlike the IntPtr overload, this copies the value into newly allocated memory
                /// that the returned object owns.
                /// </summary>
                internal static Npu __CreateInstance(__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                /// <summary>
                /// Allocates sizeof(__Internal), which is 8 bytes, and stores the passed value
                /// there. The pointer it returns becomes owned by the caller.
                /// </summary>
                private static void* __CopyValue(__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(__Internal));
                    *(__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// The chained this(...) call runs first and sets __Instance to the fresh copy, so
                /// the ownership flag and the map entry below refer to that new block.
                /// </summary>
                private Npu(__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                // Initializes a new instance of the <see cref="Npu"/>
                // class from the memory buffer pointed by native.
                protected Npu(void* native, bool skipVTables = false)
                {
                    // A null pointer leaves __Instance as IntPtr.Zero. Dispose then returns at
                    // once.
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                // Initializes a new instance of the <see cref="Npu"/> class.
                public Npu()
                {
                    // AllocHGlobal does not clear memory, so index and domainId hold unspecified
                    // values until they are written.
                    __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                // Initializes a new instance of the <see cref="Npu"/> class from
                // another instance.
                public Npu(CUptiActivityNvLink3.IdDev0.Npu _0)
                {
                    // The map entry is made before the 8 bytes are copied from the source. The
                    // source must still have a live __Instance, because its pointer is
                    // dereferenced.
                    __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Can be called more than once: the first call unregisters, frees only owned
                /// memory and zeroes __Instance, and later calls return at the first check. The
                /// disposing flag does not change what happens.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    NativeToManagedMap.TryRemove(__Instance, out var __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// The struct's own copy of the identifier. Nothing here points back into the record it
            /// came from.
            /// </summary>
            private __Internal __instance;

            internal __Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }

            internal static IdDev0 __CreateInstance(IntPtr native, bool skipVTables = false)
            {
                return new IdDev0(native.ToPointer(), skipVTables);
            }

            internal static IdDev0 __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new IdDev0(native, skipVTables);
            }

            public CUuuid_st UuidDev
            {
                get
                {
                    // Passes the stored 16-byte value to CUuuid_st.__CreateInstance. Changing the
                    // result does not write back into this struct; assign it through the setter.
                    return CUuuid_st.__CreateInstance(__instance.uuidDev);
                }

                set
                {
                    // The setter dereferences value.__Instance and copies 16 bytes from it, so a
                    // null wrapper is rejected up front.
                    if (value == null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.uuidDev = *(CUuuid_st.__Internal*) value.__Instance;
                }
            }

            public Npu npu
            {
                get
                {
                    // Each read goes through Npu.__CreateInstance(__Internal), which allocates a
                    // new 8-byte owned block. That block stays allocated until Dispose is called
                    // on the returned Npu, and writes to it do not reach this struct.
                    return IdDev0.Npu.__CreateInstance(__instance.npu);
                }

                set
                {
                    if (value == null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies only 8 bytes into offset 0. Bytes 8..15 of the union, the second half
                    // of uuidDev, are left unchanged.
                    __instance.npu = *(IdDev0.Npu.__Internal*) value.__Instance;
                }
            }

            // Initializes a new instance of the <see cref="IdDev0"/> struct from
            // another instance.
            public IdDev0(CUptiActivityNvLink3.IdDev0 _0)
            {
                // Zeroes the struct first, then lets the native cctor copy into it. Because this
                // is a struct, the address of __instance has to be pinned with fixed. The source
                // is copied into the local __copy, whose address can be taken directly.
                this = default(IdDev0);
                var __copy = _0.__Instance;
                var __native = new IntPtr(&__copy);
                fixed (IdDev0.__Internal* __instancePtr = &__instance)
                {
                    __Internal.cctor(new IntPtr(__instancePtr), __native);
                }
            }

            // Initializes a new instance of the <see cref="IdDev0"/>
            // struct from the memory buffer pointed by native.
            private IdDev0(IdDev0.__Internal native, bool skipVTables = false)
            {
                // Keeps a copy of the passed union value. skipVTables has no effect.
                this = default(IdDev0);
                __instance = native;
            }

            // Initializes a new instance of the <see cref="IdDev0"/>
            // struct from the memory buffer pointed by native.
            private IdDev0(void* native, bool skipVTables = false)
            {
                this = default(IdDev0);
                // Reads 16 bytes from the given address into this struct. Later changes at that
                // address are not seen.
                __instance = *(__Internal*) native;
            }
        }

        /// <summary>
        /// Same layout and behavior as IdDev0, applied to the second endpoint at record offset 32.
        /// </summary>
        public struct IdDev1
        {
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                [FieldOffset(0)]
                internal Npu.__Internal npu;
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
            EntryPoint="??0<unnamed-type-idDev1>@CUpti_ActivityNvLink3@@QEAA@AEBT01@@Z")]
                internal static extern System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// Same as IdDev0.Npu, but with its own separate NativeToManagedMap.
            /// </summary>
            public class Npu : IDisposable
            {
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint index;

                    [FieldOffset(4)]
                    internal uint domainId;
                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0<unnamed-type-npu>@<unnamed-type-idDev1>@CUpti_ActivityNvLink3@@QEAA@AEBU012@@Z")]
                    internal static extern System.IntPtr cctor(global::System.IntPtr instance, global::System.IntPtr _0);
                }

                internal static readonly ConcurrentDictionary<IntPtr, Npu> NativeToManagedMap = new ConcurrentDictionary<IntPtr, Npu>();

                protected bool __ownsNativeInstance;

                public IntPtr __Instance { get; protected set; }

                public uint index
                {
                    get
                    {
                        return ((__Internal*)__Instance)->index;
                    }

                    set
                    {
                        ((__Internal*)__Instance)->index = value;
                    }
                }

                public uint domainId
                {
                    get
                    {
                        return ((__Internal*)__Instance)->domainId;
                    }

                    set
                    {
                        ((__Internal*)__Instance)->domainId = value;
                    }
                }

                internal static Npu __CreateInstance(IntPtr native, bool skipVTables = false)
                {
                    return new Npu(native.ToPointer(), skipVTables);
                }

                internal static Npu __CreateInstance(__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                private static void* __CopyValue(__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(__Internal));
                    *(__Internal*) ret = native;
                    return ret.ToPointer();
                }

                private Npu(__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                // Initializes a new instance of the <see cref="Npu"/>
                // class from the memory buffer pointed by native.
                protected Npu(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                // Initializes a new instance of the <see cref="Npu"/> class.
                public Npu()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                // Initializes a new instance of the <see cref="Npu"/> class from
                // another instance.
                public Npu(CUptiActivityNvLink3.IdDev1.Npu _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    NativeToManagedMap.TryRemove(__Instance, out var __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            private __Internal __instance;

            internal __Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }

            internal static IdDev1 __CreateInstance(IntPtr native, bool skipVTables = false)
            {
                return new IdDev1(native.ToPointer(), skipVTables);
            }

            internal static IdDev1 __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new IdDev1(native, skipVTables);
            }

            public CUuuid_st UuidDev
            {
                get
                {
                    return CUuuid_st.__CreateInstance(__instance.uuidDev);
                }

                set
                {
                    // A null wrapper is rejected before its __Instance is dereferenced for the
                    // 16-byte copy.
                    if (value == null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.uuidDev = *(CUuuid_st.__Internal*) value.__Instance;
                }
            }

            public Npu npu
            {
                get
                {
                    // Like the IdDev0 getter, every read allocates an owned 8-byte copy that is
                    // freed only by Dispose.
                    return IdDev1.Npu.__CreateInstance(__instance.npu);
                }

                set
                {
                    if (value == null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Writes the first 8 bytes of the union, which overlap the first half of
                    // uuidDev.
                    __instance.npu = *(IdDev1.Npu.__Internal*) value.__Instance;
                }
            }

            // Initializes a new instance of the <see cref="IdDev1"/>struct from
            // another instance.
            public IdDev1(CUptiActivityNvLink3.IdDev1 _0)
            {
                // Zeroes the struct, then copies from the local __copy into the pinned __instance
                // through the native cctor.
                this = default(IdDev1);
                var __copy = _0.__Instance;
                var __native = new IntPtr(&__copy);
                fixed (IdDev1.__Internal* __instancePtr = &__instance)
                {
                    __Internal.cctor(new IntPtr(__instancePtr), __native);
                }
            }

            // Initializes a new instance of the <see cref="IdDev1"/>
            // struct from the memory buffer pointed by native.
            private IdDev1(IdDev1.__Internal native, bool skipVTables = false)
            {
                this = default(IdDev1);
                __instance = native;
            }

            // Initializes a new instance of the <see cref="IdDev1"/>
            // struct from the memory buffer pointed by native.
            private IdDev1(void* native, bool skipVTables = false)
            {
                this = default(IdDev1);
                // Takes a 16-byte snapshot from the given address.
                __instance = *(__Internal*) native;
            }
        }

        /// <summary>
        /// Holds only wrappers that allocated their own record: the default, copy and __Internal
        /// constructors. Wrappers around an outside pointer are not added.
        /// </summary>
        internal static readonly ConcurrentDictionary<IntPtr, CUptiActivityNvLink3> NativeToManagedMap = new ConcurrentDictionary<IntPtr, CUptiActivityNvLink3>();

        public IntPtr __Instance { get; protected set; }

        public CUptiActivityKind kind
        {
            get
            {
                // Each property reads or writes the record at its fixed offset through __Instance,
                // so two wrappers over the same address see each other's changes.
                return ((__Internal*)__Instance)->kind;
            }

            set
            {
                ((__Internal*)__Instance)->kind = value;
            }
        }

        public uint nvlinkVersion
        {
            get
            {
                return ((__Internal*)__Instance)->nvlinkVersion;
            }

            set
            {
                ((__Internal*)__Instance)->nvlinkVersion = value;
            }
        }

        public CUptiDevType typeDev0
        {
            get
            {
                return ((__Internal*)__Instance)->typeDev0;
            }

            set
            {
                ((__Internal*)__Instance)->typeDev0 = value;
            }
        }

        public CUptiDevType typeDev1
        {
            get
            {
                return ((__Internal*)__Instance)->typeDev1;
            }

            set
            {
                ((__Internal*)__Instance)->typeDev1 = value;
            }
        }

        public CUptiActivityNvLink3.IdDev0 idDev0
        {
            get
            {
                // Returns a by-value copy of bytes 16..31. Changing that copy does nothing to the
                // record until it is assigned back through the setter.
                return CUptiActivityNvLink3.IdDev0.__CreateInstance(((__Internal*)__Instance)->idDev0);
            }

            // Writes the struct's full 16-byte union back into the record at offset 16.
            set
            {
                ((__Internal*)__Instance)->idDev0 = value.__Instance;
            }
        }

        public CUptiActivityNvLink3.IdDev1 idDev1
        {
            get
            {
                // By-value copy of bytes 32..47. Assign it back to change the record.
                return CUptiActivityNvLink3.IdDev1.__CreateInstance(((__Internal*)__Instance)->idDev1);
            }

            // Writes all 16 bytes of the second endpoint's union at offset 32.
            set
            {
                ((__Internal*)__Instance)->idDev1 = value.__Instance;
            }
        }

        public uint flag
        {
            get
            {
                return ((__Internal*)__Instance)->flag;
            }

            set
            {
                ((__Internal*)__Instance)->flag = value;
            }
        }

        public uint physicalNvLinkCount
        {
            get
            {
                return ((__Internal*)__Instance)->physicalNvLinkCount;
            }

            set
            {
                ((__Internal*)__Instance)->physicalNvLinkCount = value;
            }
        }

        public ulong bandwidth
        {
            get
            {
                return ((__Internal*)__Instance)->bandwidth;
            }

            set
            {
                ((__Internal*)__Instance)->bandwidth = value;
            }
        }

        public byte nvswitchConnected
        {
            get
            {
                return ((__Internal*)__Instance)->nvswitchConnected;
            }

            set
            {
                ((__Internal*)__Instance)->nvswitchConnected = value;
            }
        }

        // Initializes a new instance of the <see cref="CUptiActivityNvLink3"/> class from
        // another instance.
        public CUptiActivityNvLink3(CUptiActivityNvLink3 _0)
        {
            // Allocates 104 bytes and registers them, then copies every byte from the source,
            // including the port arrays and padding that have no properties.
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        /// <summary>
        /// Set only by the allocating constructors. Dispose checks it before calling FreeHGlobal.
        /// </summary>
        protected bool __ownsNativeInstance;

        // Initializes a new instance of the <see cref="CUptiActivityNvLink3"/>
        // class from the memory buffer pointed by native.
        public CUptiActivityNvLink3(void* native, bool skipVTables = false)
        {
            // Wraps an existing record without copying it. The wrapper neither owns nor registers
            // the memory, so the caller must keep it valid while the wrapper is in use.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Borrows the address. Disposing the result leaves the record allocated.
        /// </summary>
        internal static CUptiActivityNvLink3 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityNvLink3(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies the 104-byte value into memory that the new wrapper owns and frees on Dispose.
        /// </summary>
        internal static CUptiActivityNvLink3 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityNvLink3(native, skipVTables);
        }

        /// <summary>
        /// Copies the whole 104-byte value into a new AllocHGlobal block and hands back its
        /// pointer.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor sets __Instance to the copy first, and then the copy is marked
        /// owned and registered.
        /// </summary>
        private CUptiActivityNvLink3(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        // Initializes a new instance of the <see cref="CUptiActivityNvLink3"/> class.
        public CUptiActivityNvLink3()
        {
            // The new block is not cleared, so every field is unspecified until it is set.
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters the address and frees it only if owned, then zeroes __Instance so a repeated
        /// call does nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NativeToManagedMap.TryRemove(__Instance, out var __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
