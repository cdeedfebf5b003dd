/*
 * Gives managed access to a 72-byte native NvLink activity record and to the two 16-byte device
 * identifiers inside it. The outer class and each nested Npu class hold a pointer to unmanaged
 * memory. That memory is either their own, allocated with Marshal.AllocHGlobal and released in
 * Dispose, or borrowed from a caller, in which case it is never freed. IdDev0 and IdDev1 are value
 * types that hold a copy of their union bytes, so you can read those bytes either as a UUID or as
 * an Npu index/domain pair. Owned instances are entered in a static NativeToManagedMap keyed by
 * address, and Dispose removes them.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>NVLink activity record.</para>
    /// </summary>
    public unsafe class CUptiActivityNvLink : IDisposable
    {
        /// <summary>
        ///<para>Identifiers for NVLINKs.</para>
        /// </summary>
        public struct IdDev0
        {
            /// <summary>
            /// A 16-byte union: uuidDev and npu both start at offset 0 and share the same storage.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                /// <summary>
                /// Npu covers only the first 8 of the 16 bytes, so assigning npu overwrites the low
                /// half of uuidDev and leaves bytes 8 to 15 as they were.
                /// </summary>
                [FieldOffset(0)]
                internal CUptiActivityNvLink.IdDev0.Npu.__Internal npu;

                /// <summary>
                /// Binds the native copy constructor by its mangled name. The first pointer is the
                /// destination union and the second is the source, as the public IdDev0 copy
                /// constructor passes them.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-idDev0>@CUpti_ActivityNvLink@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// Reference wrapper over an 8-byte native index/domain pair. It owns its block when it
            /// creates one and only borrows it when it is given a raw pointer.
            /// </summary>
            public class Npu : IDisposable
            {
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public partial struct __Internal
                {
                    /// <summary>
                    /// Offset 0 holds index and offset 4 holds domainId, which fills the declared
                    /// size of 8 bytes.
                    /// </summary>
                    [FieldOffset(0)]
                    internal uint index;

                    [FieldOffset(4)]
                    internal uint domainId;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-npu>@<unnamed-type-idDev0>@CUpti_ActivityNvLink@@QEAA@AEBU012@@Z")]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                /// <summary>
                /// Maps each owned native block address to its wrapper. Only the owning
                /// constructors add entries, and Dispose removes them, so borrowed wrappers never
                /// appear here.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityNvLink.IdDev0.Npu> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityNvLink.IdDev0.Npu>();

                /// <summary>
                /// Set only by the constructors that allocate. Dispose checks it to decide whether
                /// FreeHGlobal runs.
                /// </summary>
                protected bool __ownsNativeInstance;

                /// <summary>
                /// Address of the 8-byte native block. It is IntPtr.Zero after Dispose or when the
                /// wrapper was built from a null pointer.
                /// </summary>
                public System.IntPtr __Instance { get; protected set; }

                /// <summary>
                /// Wraps an existing address without copying, taking ownership or registering it,
                /// so disposing the result never frees that memory.
                /// </summary>
                internal static global::CUPTI.CUptiActivityNvLink.IdDev0.Npu __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityNvLink.IdDev0.Npu(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Copies the value into a new owned block. The returned Npu is independent of the
                /// union it came from.
                /// </summary>
                internal static Npu __CreateInstance(__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                /// <summary>
                /// Allocates exactly sizeof(__Internal), 8 bytes, and stores the value there. The
                /// caller becomes responsible for the block.
                /// </summary>
                private static void* __CopyValue(__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal));
                    *(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// The chained constructor sets __Instance first, so the ownership flag and the map
                /// entry then refer to the freshly copied block.
                /// </summary>
                private Npu(__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// A null pointer leaves __Instance at IntPtr.Zero, so a later Dispose returns at
                /// once.
                /// </summary>
                protected Npu(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                /// <summary>
                /// Allocates an owned 8-byte block and registers it. The fields hold only what gets
                /// written into them later.
                /// </summary>
                public Npu()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Copies the 8 bytes of another Npu into a new owned block, so later changes to
                /// either one do not affect the other.
                /// </summary>
                public Npu(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                public virtual void Dispose(bool disposing)
                {
                    // Makes repeated Dispose calls do nothing after the first, because the last
                    // step zeroes the pointer.
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityNvLink.IdDev0.Npu __dummy;
                    // The removal runs for borrowed wrappers too. For them it just finds no entry.
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    // Frees only memory this wrapper allocated. Borrowed memory stays with whoever
                    // supplied it.
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// The union is held by value, so each copy of an IdDev0 carries its own 16 bytes.
            /// </summary>
            private __Internal __instance;

            /// <summary>
            /// Returns a copy of the union bytes, not a reference to them.
            /// </summary>
            internal __Internal __Instance { get { return __instance; } }

            /// <summary>
            /// Reads 16 bytes from the pointer right away. Later changes at that address are not
            /// seen by the returned struct.
            /// </summary>
            internal static global::CUPTI.CUptiActivityNvLink.IdDev0 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityNvLink.IdDev0(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiActivityNvLink.IdDev0 __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityNvLink.IdDev0(native, skipVTables);
            }

            /// <summary>
            /// The call to this() zero-fills the struct before the value is assigned.
            /// </summary>
            private IdDev0(__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private IdDev0(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(global::CUPTI.CUptiActivityNvLink.IdDev0.__Internal*) native;
            }

            /// <summary>
            /// Copies another identifier by calling the native copy constructor instead of
            /// assigning the struct directly.
            /// </summary>
            public IdDev0(global::CUPTI.CUptiActivityNvLink.IdDev0 _0)
                : this()
            {
                // The source union is copied into a local variable so that its address can be
                // taken for the native call.
                var __arg0 = _0.__Instance;
                var __arg0Ptr = new IntPtr(&__arg0);
                // The fixed statement pins this struct's own storage so the native code can write
                // into it through the pointer.
                fixed (__Internal* __instancePtr = &__instance)
                {
                    __Internal.cctor(new IntPtr(__instancePtr), __arg0Ptr);
                }
            }

            /// <summary>
            /// Reads and writes the union as a UUID. Setting it replaces all 16 bytes.
            /// </summary>
            public CUuuid_st UuidDev
            {
                get
                {
                    // Builds the UUID wrapper from the union field currently held in this struct.
                    return CUuuid_st.__CreateInstance(__instance.uuidDev);
                }

                set
                {
                    // A null value is rejected because its native bytes are dereferenced and
                    // copied in the next step.
                    if (ReferenceEquals(value, null))
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies the 16 bytes found at value.__Instance into the union, so the struct
                    // does not keep a link to value.
                    __instance.uuidDev = *(CUuuid_st.__Internal*) value.__Instance;
                }
            }

            /// <summary>
            ///<para>NOT VALID with pre-6.5 NvLink devices.</para>
            /// </summary>
            public global::CUPTI.CUptiActivityNvLink.IdDev0.Npu npu
            {
                // Each read allocates a new owned 8-byte Npu. That memory is released only when
                // the returned Npu is disposed.
                get
                {
                    // Goes through the value-copying factory, so edits made on the returned Npu do
                    // not reach this union.
                    return global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__CreateInstance(__instance.npu);
                }

                set
                {
                    // A null value is rejected because the value's native block is read directly.
                    if (ReferenceEquals(value, null))
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Writes only the first 8 bytes of the union. The remaining UUID bytes stay as
                    // they were.
                    __instance.npu = *(global::CUPTI.CUptiActivityNvLink.IdDev0.Npu.__Internal*) value.__Instance;
                }
            }
        }


        /// <summary>
        ///<para>Identifiers for NVLINKs.</para>
        /// </summary>
        public struct IdDev1
        {
            /// <summary>
            /// Same 16-byte union layout as IdDev0, used for the second device of the link.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                /// <summary>
                /// Overlays the first 8 bytes of uuidDev, just as in IdDev0.
                /// </summary>
                [FieldOffset(0)]
                internal CUptiActivityNvLink.IdDev1.Npu.__Internal npu;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-idDev1>@CUpti_ActivityNvLink@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            public class Npu : IDisposable
            {
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public partial struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint index;

                    [FieldOffset(4)]
                    internal uint domainId;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-npu>@<unnamed-type-idDev1>@CUpti_ActivityNvLink@@QEAA@AEBU012@@Z")]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                /// <summary>
                /// Separate from the IdDev0.Npu map, so the two Npu types never share entries.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityNvLink.IdDev1.Npu> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityNvLink.IdDev1.Npu>();

                protected bool __ownsNativeInstance;

                public System.IntPtr __Instance { get; protected set; }

                internal static global::CUPTI.CUptiActivityNvLink.IdDev1.Npu __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityNvLink.IdDev1.Npu(native.ToPointer(), skipVTables);
                }

                internal static Npu __CreateInstance(__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                private static void* __CopyValue(__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal));
                    *(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Copies the value into a new owned block, then registers it, in the same order as
                /// the IdDev0 version.
                /// </summary>
                private Npu(__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                protected Npu(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                public Npu()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                public Npu(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Frees only owned memory and zeroes the pointer, which makes later calls return
                /// early.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityNvLink.IdDev1.Npu __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            private __Internal __instance;

            internal __Internal __Instance { get { return __instance; } }

            internal static global::CUPTI.CUptiActivityNvLink.IdDev1 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityNvLink.IdDev1(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiActivityNvLink.IdDev1 __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityNvLink.IdDev1(native, skipVTables);
            }

            private IdDev1(__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private IdDev1(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(global::CUPTI.CUptiActivityNvLink.IdDev1.__Internal*) native;
            }

            /// <summary>
            /// Copies through the native copy constructor after pinning its own storage, as in
            /// IdDev0.
            /// </summary>
            public IdDev1(global::CUPTI.CUptiActivityNvLink.IdDev1 _0)
                : this()
            {
                var __arg0 = _0.__Instance;
                var __arg0Ptr = new IntPtr(&__arg0);
                fixed (__Internal* __instancePtr = &__instance)
                {
                    __Internal.cctor(new IntPtr(__instancePtr), __arg0Ptr);
                }
            }

            public CUuuid_st UuidDev
            {
                get
                {
                    return CUuuid_st.__CreateInstance(__instance.uuidDev);
                }

                set
                {
                    if (ReferenceEquals(value, null))
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.uuidDev = *(CUuuid_st.__Internal*) value.__Instance;
                }
            }

            /// <summary>
            ///<para>NOT VALID with v1, v2, v3 (pre-6.5 release) NvLink devices.</para>
            /// </summary>
            public global::CUPTI.CUptiActivityNvLink.IdDev1.Npu npu
            {
                get
                {
                    // Each read returns a new owned Npu that the caller has to dispose.
                    return global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__CreateInstance(__instance.npu);
                }

                set
                {
                    if (ReferenceEquals(value, null))
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.npu = *(global::CUPTI.CUptiActivityNvLink.IdDev1.Npu.__Internal*) value.__Instance;
                }
            }
        }

        [StructLayout(LayoutKind.Explicit, Size = 72)]
        public partial struct __Internal
        {
            /// <summary>
            /// Fields are packed at fixed offsets: the ids fill 16 to 47, flag and
            /// physicalNvLinkCount sit at 48 and 52, the four-byte port arrays at 56 and 60, and
            /// bandwidth at 64, giving 72 bytes in total.
            /// </summary>
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint nvlinkVersion;

            [FieldOffset(8)]
            internal CUptiDevType typeDev0;

            [FieldOffset(12)]
            internal CUptiDevType typeDev1;

            /// <summary>
            /// Embeds the IdDev0 union by value, occupying bytes 16 to 31.
            /// </summary>
            [FieldOffset(16)]
            internal CUptiActivityNvLink.IdDev0.__Internal idDev0;

            /// <summary>
            /// Embeds the IdDev1 union by value, occupying bytes 32 to 47.
            /// </summary>
            [FieldOffset(32)]
            internal CUptiActivityNvLink.IdDev1.__Internal idDev1;

            [FieldOffset(48)]
            internal uint flag;

            [FieldOffset(52)]
            internal uint physicalNvLinkCount;

            /// <summary>
            /// Fixed four-element sbyte buffer stored inline within the record, not as a pointer.
            /// </summary>
            [FieldOffset(56)]
            internal fixed sbyte portDev0[4];

            [FieldOffset(60)]
            internal fixed sbyte portDev1[4];

            /// <summary>
            /// <para>Bandwidth in bytes/sec.</para>
            /// </summary>
            [FieldOffset(64)]
            internal ulong bandwidth;

            /// <summary>
            /// Native copy constructor for the whole record. It is declared here but not called by
            /// the code shown in this class.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityNvLink@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Holds only records this class allocated, keyed by their native address.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityNvLink> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityNvLink>();

        protected bool __ownsNativeInstance;

        public System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a caller's pointer without ownership or registration.
        /// </summary>
        internal static CUptiActivityNvLink __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityNvLink(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies all 72 bytes into a newly owned block.
        /// </summary>
        internal static CUptiActivityNvLink __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityNvLink(native, skipVTables);
        }

        /// <summary>
        /// Allocates 72 bytes and stores the record there, then hands back the raw pointer.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.__Internal));
            *(global::CUPTI.CUptiActivityNvLink.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The pointer constructor runs first and sets __Instance, so the ownership flag and the
        /// registration apply to the new copy.
        /// </summary>
        private CUptiActivityNvLink(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Public way to view an existing native record. A null pointer leaves the wrapper empty,
        /// and Dispose never frees the memory it was given.
        /// </summary>
        public CUptiActivityNvLink(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// Allocates an owned 72-byte record and registers it in the map.
        /// </summary>
        public CUptiActivityNvLink()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 72 bytes of another record into new owned memory.
        /// </summary>
        public CUptiActivityNvLink(global::CUPTI.CUptiActivityNvLink _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityNvLink.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityNvLink.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityNvLink.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Ignores repeated calls. It unregisters the wrapper and frees the memory only if this
        /// instance allocated it.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityNvLink __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the pointer makes any later Dispose return at the first check.
            __Instance = IntPtr.Zero;
        }
    }
}
