/*
 * Gives managed access to a 96-byte native record whose layout is CUptiActivityNvLink2.__Internal,
 * with its two 16-byte device-identifier blocks exposed through the value types IdDev0 and IdDev1.
 * The outer class and both nested Npu classes share one ownership pattern: a wrapper either owns
 * unmanaged memory from AllocHGlobal and registers itself in a static map keyed by address, or
 * wraps a caller's pointer without registering. Dispose removes any map entry and frees the memory
 * only when it is owned. The IdDev structs instead hold their bytes inline and copy them in and
 * out, so each read of npu yields a new owning Npu over a fresh copy. Writing npu or UuidDev
 * overwrites the struct's own bytes.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// A wrapper around one native record addressed by __Instance; it exposes no field accessors of
    /// its own, so the record's contents are reached through __Internal or through native code that
    /// receives __Instance.
    /// </summary>
    public unsafe class CUptiActivityNvLink2 : IDisposable
    {
        /// <summary>
        /// A value type that holds the 16-byte identifier union inline, so copying the struct
        /// copies the bytes and no unmanaged memory or disposal is involved.
        /// </summary>
        public struct IdDev0
        {
            /// <summary>
            /// A reference wrapper over an 8-byte native pair made of two uints, index and
            /// domainId.
            /// </summary>
            public class Npu : IDisposable
            {
                /// <summary>
                /// Size = 8 pins the block to exactly the two 4-byte fields, so sizeof gives 8 for
                /// every allocation below.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint index;

                    [FieldOffset(4)]
                    internal uint domainId;

                    /// <summary>
                    /// Takes a destination pointer and a source pointer in that order; no code
                    /// shown here calls it, and the Npu copy constructor copies bytes directly
                    /// instead.
                    /// </summary>
                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint = "??0<unnamed-type-npu>@<unnamed-type-idDev0>@CUpti_ActivityNvLink2@@QEAA@AEBU012@@Z")]
                    internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
                }

                /// <summary>
                /// Set only by the constructors that allocate; Dispose reads it to decide whether
                /// FreeHGlobal may run.
                /// </summary>
                protected bool __ownsNativeInstance;

                /// <summary>
                /// Borrows the given pointer: the result neither owns nor frees it, is not entered
                /// in NativeToManagedMap, and becomes valid only while the caller's memory lives.
                /// </summary>
                internal static Npu __CreateInstance(IntPtr native, bool skipVTables = false)
                {
                    return new Npu(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Unlike the IntPtr overload, this copies the value into new unmanaged memory that
                /// the result owns, so the caller must dispose it to release those 8 bytes.
                /// </summary>
                internal static Npu __CreateInstance(Npu.__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                /// <summary>
                /// The caller takes ownership of the returned block, and nothing frees it unless an
                /// owning wrapper later disposes it.
                /// </summary>
                private static void* __CopyValue(Npu.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    *(Npu.__Internal*)ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Chains to the pointer constructor with a fresh copy, then marks ownership and
                /// registers, because the pointer constructor alone does neither.
                /// </summary>
                private Npu(Npu.__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// A null pointer leaves __Instance at IntPtr.Zero, which makes a later Dispose
                /// return at once.
                /// </summary>
                protected Npu(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                /// <summary>
                /// The 8 allocated bytes are not zeroed, so index and domainId hold whatever the
                /// allocator returned until they are written.
                /// </summary>
                public Npu()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Registers the new address before copying the source's 8 bytes; the source must
                /// not already be disposed, since its __Instance would then be zero.
                /// </summary>
                public Npu(Npu _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((Npu.__Internal*)__Instance) = *((Npu.__Internal*)_0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Repeated calls are harmless because __Instance is cleared at the end and the
                /// first check then returns early. The disposing flag does not change what happens.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    Npu __dummy;
                    // TryRemove simply reports false for borrowed wrappers, which were never
                    // registered.
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    // Borrowed memory belongs to whoever supplied the pointer, so it is freed only
                    // when this wrapper allocated it.
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }

                public IntPtr __Instance { get; protected set; }

                /// <summary>
                /// Holds a strong reference to each owning wrapper until it is disposed, so an
                /// undisposed owner stays reachable through this map. The concurrent dictionary
                /// lets wrappers on different threads register and remove entries without extra
                /// locking.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Npu>
                    NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Npu>();
            }

            /// <summary>
            /// A native union: both members start at offset 0, so npu overlays the first 8 bytes of
            /// the 16-byte block that uuidDev also occupies.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                /// <summary>
                /// Writing npu changes the first 8 bytes of uuidDev, and writing uuidDev changes
                /// npu.
                /// </summary>
                [FieldOffset(0)]
                internal CUptiActivityNvLink2.IdDev0.Npu.__Internal npu;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint = "??0<unnamed-type-idDev0>@CUpti_ActivityNvLink2@@QEAA@AEBT01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }

            /// <summary>
            /// The 16 bytes live inside the struct itself, which is why the copy constructor below
            /// must pin them with fixed before handing out a pointer.
            /// </summary>
            private IdDev0.__Internal __instance;

            internal IdDev0.__Internal __Instance
            {
                get { return __instance; }
            }

            /// <summary>
            /// Reads 16 bytes from the pointer at once; later changes to that memory are not seen
            /// by the result.
            /// </summary>
            internal static IdDev0 __CreateInstance(IntPtr native, bool skipVTables = false)
            {
                return new IdDev0(native.ToPointer(), skipVTables);
            }

            internal static IdDev0 __CreateInstance(IdDev0.__Internal native, bool skipVTables = false)
            {
                return new IdDev0(native, skipVTables);
            }

            private IdDev0(IdDev0.__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private IdDev0(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(IdDev0.__Internal*)native;
            }

            /// <summary>
            /// Copies through the native cctor rather than by plain assignment, giving the import
            /// the source and destination addresses.
            /// </summary>
            public IdDev0(IdDev0 _0)
                : this()
            {
                var __internal = _0.__Instance;
                // The source is first copied to a local so that a stable stack address can be
                // passed to native code.
                var __arg0 = new IntPtr(&__internal);
                fixed (IdDev0.__Internal* __instancePtr = &__instance)
                {
                    // The destination is this struct's own field, pinned for the duration of the
                    // call so it cannot move while native code writes into it.
                    IdDev0.__Internal.cctor(new IntPtr(__instancePtr), __arg0);
                }
            }

            /// <summary>
            /// The getter passes the 16-byte field by value to CUuuid_st.__CreateInstance, and the
            /// setter copies bytes from value.__Instance into the field.
            /// </summary>
            public CUuuid_st UuidDev
            {
                get
                {
                    return CUuuid_st.__CreateInstance(__instance.uuidDev, false);
                }

                set
                {
                    // A null wrapper has no bytes to copy, so it is rejected before the pointer is
                    // dereferenced.
                    if (value == null)
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.uuidDev = *(CUuuid_st.__Internal*)value.__Instance;
                }
            }

            public IdDev0.Npu npu
            {
                get
                {
                    // Each read allocates a new 8-byte owned copy, so changing the returned Npu
                    // never alters this struct; to change it, modify the copy and assign it back.
                    return IdDev0.Npu.__CreateInstance(__instance.npu, false);
                }

                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies the 8 bytes at value.__Instance into the union's start, which
                    // overwrites the leading bytes of uuidDev as well.
                    __instance.npu = *(IdDev0.Npu.__Internal*)value.__Instance;
                }
            }
        }

        /// <summary>
        /// Mirrors IdDev0 member for member and describes the second device of the record; it has
        /// its own Npu type and its own native copy import.
        /// </summary>
        public struct IdDev1
        {
            /// <summary>
            /// Behaves like IdDev0.Npu, but keeps a separate NativeToManagedMap, so the same
            /// address can appear in both maps without conflict.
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
                        EntryPoint = "??0<unnamed-type-npu>@<unnamed-type-idDev1>@CUpti_ActivityNvLink2@@QEAA@AEBU012@@Z")]
                    internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
                }

                protected bool __ownsNativeInstance;

                internal static Npu __CreateInstance(IntPtr native, bool skipVTables = false)
                {
                    return new Npu(native.ToPointer(), skipVTables);
                }

                internal static Npu __CreateInstance(Npu.__Internal native, bool skipVTables = false)
                {
                    return new Npu(native, skipVTables);
                }

                private static void* __CopyValue(Npu.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    *(Npu.__Internal*)ret = native;
                    return ret.ToPointer();
                }

                private Npu(Npu.__Internal native, bool skipVTables = false)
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
                    __Instance = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                public Npu(Npu _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(Npu.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((Npu.__Internal*)__Instance) = *((Npu.__Internal*)_0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    Npu __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }

                public IntPtr __Instance { get; protected set; }

                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Npu>
                    NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, Npu>();
            }

            /// <summary>
            /// The same overlapping layout as IdDev0.__Internal: npu occupies bytes 0 to 7 of the
            /// 16 and shares them with uuidDev.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 16)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUuuid_st.__Internal uuidDev;

                [FieldOffset(0)]
                internal CUptiActivityNvLink2.IdDev1.Npu.__Internal npu;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint = "??0<unnamed-type-idDev1>@CUpti_ActivityNvLink2@@QEAA@AEBT01@@Z")]
                internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
            }

            private IdDev1.__Internal __instance;

            internal IdDev1.__Internal __Instance
            {
                get { return __instance; }
            }

            internal static IdDev1 __CreateInstance(IntPtr native, bool skipVTables = false)
            {
                return new IdDev1(native.ToPointer(), skipVTables);
            }

            internal static IdDev1 __CreateInstance(IdDev1.__Internal native, bool skipVTables = false)
            {
                return new IdDev1(native, skipVTables);
            }

            private IdDev1(IdDev1.__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private IdDev1(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(IdDev1.__Internal*)native;
            }

            /// <summary>
            /// Pins this struct's storage and passes it together with a local copy of the source to
            /// IdDev1's own cctor import.
            /// </summary>
            public IdDev1(IdDev1 _0)
                : this()
            {
                var __internal = _0.__Instance;
                var __arg0 = new IntPtr(&__internal);
                fixed (IdDev1.__Internal* __instancePtr = &__instance)
                {
                    IdDev1.__Internal.cctor(new IntPtr(__instancePtr), __arg0);
                }
            }

            public CUuuid_st UuidDev
            {
                get
                {
                    return CUuuid_st.__CreateInstance(__instance.uuidDev, false);
                }

                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.uuidDev = *(CUuuid_st.__Internal*)value.__Instance;
                }
            }

            /// <summary>
            /// As with IdDev0, each get returns a newly allocated owned copy that the caller should
            /// dispose.
            /// </summary>
            public IdDev1.Npu npu
            {
                get
                {
                    return IdDev1.Npu.__CreateInstance(__instance.npu, false);
                }

                set
                {
                    if (value == null)
                        throw new ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    __instance.npu = *(IdDev1.Npu.__Internal*)value.__Instance;
                }
            }
        }

        /// <summary>
        /// The offsets are packed end to end: 0 to 15 hold four 4-byte fields, 16 to 47 the two
        /// identifier blocks, 48 to 55 two uints, 56 to 87 the two 16-byte port arrays, and 88 to
        /// 95 the 8-byte bandwidth, ending exactly at Size = 96.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 96)]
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
            /// idDev0 fills bytes 16 to 31 and idDev1 bytes 32 to 47, matching the Size = 16 of
            /// their __Internal types.
            /// </summary>
            [FieldOffset(16)]
            internal CUptiActivityNvLink2.IdDev0.__Internal idDev0;

            [FieldOffset(32)]
            internal CUptiActivityNvLink2.IdDev1.__Internal idDev1;

            [FieldOffset(48)]
            internal uint flag;

            [FieldOffset(52)]
            internal uint physicalNvLinkCount;

            /// <summary>
            /// A fixed buffer is stored inline, so these 16 signed bytes are part of the 96 and can
            /// be read only in an unsafe context.
            /// </summary>
            [FieldOffset(56)]
            internal fixed sbyte portDev0[16];

            [FieldOffset(72)]
            internal fixed sbyte portDev1[16];

            [FieldOffset(88)]
            internal ulong bandwidth;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint = "??0CUpti_ActivityNvLink2@@QEAA@AEBU0@@Z")]
            internal static extern IntPtr cctor(IntPtr __instance, IntPtr _0);
        }

        /// <summary>
        /// True only when this wrapper allocated its 96 bytes; Dispose frees them only in that
        /// case.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps the caller's pointer without copying, registering or taking ownership, so the
        /// caller keeps responsibility for that memory.
        /// </summary>
        internal static CUptiActivityNvLink2 __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityNvLink2(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityNvLink2 __CreateInstance(CUptiActivityNvLink2.__Internal native,
            bool skipVTables = false)
        {
            return new CUptiActivityNvLink2(native, skipVTables);
        }

        /// <summary>
        /// Allocates 96 bytes and copies the whole record by value, which includes both fixed port
        /// buffers.
        /// </summary>
        private static void* __CopyValue(CUptiActivityNvLink2.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(CUptiActivityNvLink2.__Internal));
            *(CUptiActivityNvLink2.__Internal*)ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Gives the caller an independent owned copy: later changes to the source value are not
        /// seen, and Dispose frees the copy.
        /// </summary>
        private CUptiActivityNvLink2(CUptiActivityNvLink2.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Public, unlike the nested Npu version, so outside code can wrap any record pointer; a
        /// null pointer yields a wrapper whose __Instance stays zero.
        /// </summary>
        public CUptiActivityNvLink2(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// The 96 bytes are not cleared, so every field is undefined until native code or the
        /// caller fills it.
        /// </summary>
        public CUptiActivityNvLink2()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityNvLink2.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 96 bytes from the source's memory after registering the new address; both
        /// wrappers then own separate memory.
        /// </summary>
        public CUptiActivityNvLink2(CUptiActivityNvLink2 _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiActivityNvLink2.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiActivityNvLink2.__Internal*)__Instance) = *((CUptiActivityNvLink2.__Internal*)_0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Clears __Instance last, so a second call finds IntPtr.Zero and returns without freeing
        /// twice.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUptiActivityNvLink2 __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Keyed by the native address, so each address maps to at most one owning wrapper, and a
        /// new registration at a reused address replaces the old entry.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityNvLink2>
            NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityNvLink2>();
    }
}
