/*
 * Wraps fixed-layout activity records held in unmanaged memory so managed code can create, read
 * and copy them. Each class keeps a pointer, __Instance, to a block laid out exactly like its
 * nested __Internal struct, plus a flag saying whether the wrapper allocated that block. A wrapper
 * is made in one of three ways: by borrowing an existing native address, by copying a struct value
 * into a new HGlobal block, or by allocating an empty block. Only the last two own their memory
 * and register in the class-wide NativeToManagedMap. Dispose unregisters the address, frees it
 * when owned and zeroes the pointer, so a second call does nothing. The device attribute record
 * also carries two small union structs whose overlapping fields reinterpret the same bytes.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    // <summary>
    // <para>Attributes about the device.</para>
    // </summary>
    public unsafe class CUptiActivityDeviceAttribute : IDisposable
    {
        // <summary>
        // <para>An attribute ID.</para>
        // </summary>
        public struct Attribute
        {
            /// <summary>
            /// Four-byte union: cu and cupti both start at offset 0, so writing one overwrites the
            /// bytes the other reads.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 4)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal CUdevice_attribute_enum cu;

                [FieldOffset(0)]
                internal CUptiDeviceAttribute cupti;

                /// <summary>
                /// Binds a copy routine exported by the CUPTI library under the given EntryPoint.
                /// The copy constructor below passes the destination address first and the source
                /// address second. If the library or the export cannot be found, the runtime throws
                /// when the routine is first called.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                    EntryPoint = "??0<unnamed-type-attribute>@CUpti_ActivityDeviceAttribute@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// The union is held inline. Because Attribute is a value type, each copy of it carries
            /// its own four bytes rather than pointing at native memory.
            /// </summary>
            private __Internal __instance;

            /// <summary>
            /// Returns a copy of the union, not a reference to it, so changes to the result do not
            /// reach this value.
            /// </summary>
            internal __Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }

            /// <summary>
            /// Reads four bytes from the given address into a new value. native must point to
            /// readable memory at least that large, and later writes to that memory are not seen by
            /// the result.
            /// </summary>
            internal static Attribute __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new Attribute(native.ToPointer(), skipVTables);
            }

            internal static Attribute __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new Attribute(native, skipVTables);
            }

            private Attribute(__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private Attribute(void* native, bool skipVTables = false)
                : this()
            {
                // The pointer is dereferenced once and the struct is copied by value; the address
                // is not kept.
                __instance = *(__Internal*) native;
            }

            /// <summary>
            /// Copy constructor that hands the bytes to the native copy routine instead of
            /// assigning them directly.
            /// </summary>
            public Attribute(Attribute _0)
                : this()
            {
                // The source union is first copied into a local, because the native routine needs
                // an address and a property result has none.
                var argValue = _0.__Instance;
                var argPtr = new global::System.IntPtr(&argValue);
                // Pinning this struct's own storage gives the native routine a stable destination
                // address for the length of the call; the pin ends with the block.
                fixed (__Internal* instancePtr = &__instance)
                {
                    // The routine's return value is ignored. The result is whatever the routine
                    // wrote into __instance.
                    __Internal.cctor(new global::System.IntPtr(instancePtr), argPtr);
                }
            }

            // <summary>
            // <para>An attribute ID.</para>
            // </summary>
            public CUdevice_attribute_enum Cu
            {
                // Reads the shared four bytes as a driver attribute id. If Cupti was written last,
                // the same bytes come back reinterpreted.
                get
                {
                    return __instance.cu;
                }

                set
                {
                    __instance.cu = value;
                }
            }

            // <summary>
            // <para>An attribute ID.</para>
            // </summary>
            public CUptiDeviceAttribute Cupti
            {
                // Views the same four bytes as Cu does.
                get
                {
                    return __instance.cupti;
                }

                set
                {
                    __instance.cupti = value;
                }
            }
        }

        /// <summary>
        /// Eight-byte union of numeric views over the attribute's value. Nothing inside the union
        /// records which view was last written.
        /// </summary>
        public struct Value
        {
            /// <summary>
            /// All five fields start at offset 0, so a write through one property changes what the
            /// others read. For example, setting VInt64 to -1 fills all eight bytes with 0xFF,
            /// after which VUint32 reads 4294967295 and VDouble reads a NaN.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 8)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal double vDouble;

                [FieldOffset(0)]
                internal uint vUint32;

                [FieldOffset(0)]
                internal ulong vUint64;

                [FieldOffset(0)]
                internal int vInt32;

                [FieldOffset(0)]
                internal long vInt64;

                /// <summary>
                /// Same kind of copy binding as Attribute's, for the eight-byte union.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                    EntryPoint = "??0<unnamed-type-value>@CUpti_ActivityDeviceAttribute@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            private __Internal __instance;

            internal __Internal __Instance
            {
                get
                {
                    return __instance;
                }
            }

            /// <summary>
            /// Copies eight bytes from native. The same precondition applies as for Attribute's
            /// pointer overload.
            /// </summary>
            internal static Value __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new Value(native.ToPointer(), skipVTables);
            }

            internal static Value __CreateInstance(__Internal native, bool skipVTables = false)
            {
                return new Value(native, skipVTables);
            }

            private Value(__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            private Value(void* native, bool skipVTables = false)
                : this()
            {
                __instance = *(__Internal*) native;
            }

            /// <summary>
            /// Copies through the native routine the same way Attribute's copy constructor does.
            /// </summary>
            public Value(Value _0)
                : this()
            {
                var argValue = _0.__Instance;
                var argPtr = new global::System.IntPtr(&argValue);
                fixed (__Internal* instancePtr = &__instance)
                {
                    __Internal.cctor(new global::System.IntPtr(instancePtr), argPtr);
                }
            }

            public double VDouble
            {
                get
                {
                    return __instance.vDouble;
                }

                set
                {
                    __instance.vDouble = value;
                }
            }

            public uint VUint32
            {
                get
                {
                    return __instance.vUint32;
                }

                // A four-byte write leaves the upper four bytes as they were, so a later VUint64
                // or VDouble read mixes old and new bytes.
                set
                {
                    __instance.vUint32 = value;
                }
            }

            public ulong VUint64
            {
                get
                {
                    return __instance.vUint64;
                }

                set
                {
                    __instance.vUint64 = value;
                }
            }

            public int VInt32
            {
                get
                {
                    return __instance.vInt32;
                }

                set
                {
                    __instance.vInt32 = value;
                }
            }

            public long VInt64
            {
                get
                {
                    return __instance.vInt64;
                }

                set
                {
                    __instance.vInt64 = value;
                }
            }
        }

        /// <summary>
        /// The native record is 24 bytes: kind at 0, flags at 4, deviceId at 8, the four-byte
        /// attribute union at 12 and the eight-byte value union at 16, ending exactly at 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal uint deviceId;

            /// <summary>
            /// Embeds the raw union structs, not their wrappers, so sizeof and whole-record pointer
            /// copies cover the unions too.
            /// </summary>
            [FieldOffset(12)]
            internal global::CUPTI.CUptiActivityDeviceAttribute.Attribute.__Internal attribute;

            [FieldOffset(16)]
            internal global::CUPTI.CUptiActivityDeviceAttribute.Value.__Internal value;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityDeviceAttribute@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the native record. IntPtr.Zero means there is none, either because a null
        /// pointer was wrapped or because Dispose has already run. The setter is protected, so
        /// subclasses can rebind it.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Shared by every instance of this class and safe to use across threads. It maps each
        /// owned block's address to its wrapper. Entries hold strong references, so a registered
        /// wrapper stays reachable until Dispose removes it. Borrowed addresses are never added.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityDeviceAttribute> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityDeviceAttribute>();

        /// <summary>
        /// True when this wrapper allocated __Instance and must free it. False for wrappers over
        /// memory that is managed elsewhere.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing native address without copying, owning or registering it. The caller
        /// must keep that memory alive for as long as the wrapper is used, and must free it
        /// separately.
        /// </summary>
        internal static CUptiActivityDeviceAttribute __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityDeviceAttribute(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies a struct value into newly allocated unmanaged memory that the returned wrapper
        /// owns.
        /// </summary>
        internal static CUptiActivityDeviceAttribute __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityDeviceAttribute(native, skipVTables);
        }

        /// <summary>
        /// Allocates an HGlobal block the size of the record and stores the value in it. The caller
        /// must free the block; here that falls to Dispose once the ownership flag is set.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained pointer constructor runs first and sets __Instance to the fresh copy. Only
        /// after that can this body mark ownership and register the address.
        /// </summary>
        private CUptiActivityDeviceAttribute(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Borrows native as it is. A null pointer leaves __Instance at IntPtr.Zero, and Dispose on
        /// such a wrapper returns at once.
        /// </summary>
        public CUptiActivityDeviceAttribute(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an owned record. Marshal.AllocHGlobal does not zero memory, so every field is
        /// indeterminate until it is written.
        /// </summary>
        public CUptiActivityDeviceAttribute()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates a new owned block and copies all 24 bytes of the source record into it. The
        /// source must have a live __Instance.
        /// </summary>
        public CUptiActivityDeviceAttribute(CUptiActivityDeviceAttribute _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        /// <summary>
        /// Releases through the virtual overload, so subclasses can extend cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Owned memory is released only here. The zero check makes repeated calls harmless: the
        /// first call unregisters the address, frees it when owned and clears __Instance, and later
        /// calls find IntPtr.Zero and return.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityDeviceAttribute removed;
            // TryRemove tolerates a missing key, which is the expected case for borrowed wrappers
            // because they were never registered.
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Clearing the pointer after the free keeps the released address from being read or
            // freed again through this wrapper.
            __Instance = global::System.IntPtr.Zero;
        }
    }

    // <summary>
    // <para>The activity record for a context.</para>
    // </summary>
    public unsafe class CUptiActivityContext : IDisposable
    {
        /// <summary>
        /// Uses the same ownership and lifetime scheme as the device attribute wrapper. The 16-byte
        /// record holds kind at 0, contextId at 4 and deviceId at 8, then two 16-bit fields at 12
        /// and 14 with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint contextId;

            [FieldOffset(8)]
            internal uint deviceId;

            [FieldOffset(12)]
            internal ushort computeApiKind;

            [FieldOffset(14)]
            internal ushort nullStreamId;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityContext@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityContext> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityContext>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows native without owning or registering it; the caller keeps the memory alive.
        /// </summary>
        internal static CUptiActivityContext __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityContext(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityContext __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityContext(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor on the fresh copy, then marks ownership and registers
        /// the address.
        /// </summary>
        private CUptiActivityContext(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityContext(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The allocated fields hold whatever bytes were already in the memory until they are
        /// written.
        /// </summary>
        public CUptiActivityContext()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 16 bytes of the source record into the new block.
        /// </summary>
        public CUptiActivityContext(CUptiActivityContext _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Safe to call more than once; only an owned block is freed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityContext removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }

    // <summary>
    // <para>The activity record for naming of resources.</para>
    // </summary>
    public unsafe class CUptiActivityName : IDisposable
    {
        /// <summary>
        /// 32-byte layout: kind at 0, objectKind at 4, the object id struct in the 12 bytes from 8
        /// to 20, pad at 20, and the name pointer at 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityObjectKind objectKind;

            [FieldOffset(8)]
            internal CUptiActivityObjectKindId.__Internal objectId;

            /// <summary>
            /// Four bytes of padding put name on an 8-byte boundary.
            /// </summary>
            [FieldOffset(20)]
            internal uint pad;

            /// <summary>
            /// Address of native string data. The wrapper never reads, copies or frees what it
            /// points to.
            /// </summary>
            [FieldOffset(24)]
            internal global::System.IntPtr name;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityName@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityName> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityName>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows native without owning or registering it.
        /// </summary>
        internal static CUptiActivityName __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityName(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityName __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityName(native, skipVTables);
        }

        /// <summary>
        /// The block it returns is freed by Dispose once the constructor marks it owned.
        /// </summary>
        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityName(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityName(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityName()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// The copy shares the source's name pointer, so both records refer to the same string
        /// memory, and disposing either one does not touch it.
        /// </summary>
        public CUptiActivityName(CUptiActivityName _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees only this record's 32 bytes and never the memory name points to.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityName removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }

    // <summary>
    // <para>The activity record for a marker.</para>
    // </summary>
    public unsafe class CUptiActivityMarker : IDisposable
    {
        /// <summary>
        /// 48-byte layout: kind at 0, flags at 4, the 64-bit timestamp at 8, id at 16, objectKind
        /// at 20, the object id from 24 to 36, pad at 36 and the name pointer at 40.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal ulong timestamp;

            [FieldOffset(16)]
            internal uint id;

            [FieldOffset(20)]
            internal CUptiActivityObjectKind objectKind;

            [FieldOffset(24)]
            internal CUptiActivityObjectKindId.__Internal objectId;

            /// <summary>
            /// Padding puts name on an 8-byte boundary.
            /// </summary>
            [FieldOffset(36)]
            internal uint pad;

            [FieldOffset(40)]
            internal global::System.IntPtr name;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityMarker@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarker> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarker>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows native without owning or registering it.
        /// </summary>
        internal static CUptiActivityMarker __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityMarker(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityMarker __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityMarker(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityMarker(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityMarker(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityMarker()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 48 bytes; name is copied as an address, not as string data.
        /// </summary>
        public CUptiActivityMarker(CUptiActivityMarker _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Repeated calls are harmless because __Instance is zero after the first one.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityMarker removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }

    // <summary>
    // <para>The activity record for a marker.</para>
    // </summary>
    public unsafe class CUptiActivityMarker2 : IDisposable
    {
        /// <summary>
        /// Extends the marker layout by one pointer: the first 48 bytes match CUptiActivityMarker's
        /// offsets, and domain sits at 48, giving 56 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal ulong timestamp;

            [FieldOffset(16)]
            internal uint id;

            [FieldOffset(20)]
            internal CUptiActivityObjectKind objectKind;

            [FieldOffset(24)]
            internal CUptiActivityObjectKindId.__Internal objectId;

            [FieldOffset(36)]
            internal uint pad;

            [FieldOffset(40)]
            internal global::System.IntPtr name;

            /// <summary>
            /// Like name, domain is an address the wrapper neither reads nor frees.
            /// </summary>
            [FieldOffset(48)]
            internal global::System.IntPtr domain;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityMarker2@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarker2> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarker2>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows native without owning or registering it.
        /// </summary>
        internal static CUptiActivityMarker2 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityMarker2(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityMarker2 __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityMarker2(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityMarker2(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityMarker2(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityMarker2()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 56 bytes. The copy shares both the name and the domain pointers with its
        /// source.
        /// </summary>
        public CUptiActivityMarker2(CUptiActivityMarker2 _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees only the 56-byte record when it is owned.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityMarker2 removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }

    // <summary>
    // <para>The activity record for a marker.</para>
    // </summary>
    public unsafe class CUptiActivityMarkerData : IDisposable
    {
        /// <summary>
        /// 32-byte layout: kind, flags, id and payloadKind fill the first 16 bytes, payload takes
        /// 16 to 24, then color sits at 24 and category at 28.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityFlag flags;

            [FieldOffset(8)]
            internal uint id;

            /// <summary>
            /// The wrapper never checks payloadKind against payload; the two are stored and copied
            /// together as raw bytes.
            /// </summary>
            [FieldOffset(12)]
            internal CUptiMetricValueKind payloadKind;

            [FieldOffset(16)]
            internal global::CUPTI.CUptiMetricValue.__Internal payload;

            [FieldOffset(24)]
            internal uint color;

            [FieldOffset(28)]
            internal uint category;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false,
                EntryPoint = "??0CUpti_ActivityMarkerData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarkerData> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<global::System.IntPtr, CUptiActivityMarkerData>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows native without owning or registering it.
        /// </summary>
        internal static CUptiActivityMarkerData __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityMarkerData(native.ToPointer(), skipVTables);
        }

        internal static CUptiActivityMarkerData __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityMarkerData(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityMarkerData(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero.
        /// </summary>
        public CUptiActivityMarkerData(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public CUptiActivityMarkerData()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 32 bytes, including the payload bytes as they stand.
        /// </summary>
        public CUptiActivityMarkerData(CUptiActivityMarkerData _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *(__Internal*) __Instance = *(__Internal*) _0.__Instance;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Unregisters the address, frees the block when owned, and leaves __Instance zero so later
        /// calls return at once.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == global::System.IntPtr.Zero)
                return;
            CUptiActivityMarkerData removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = global::System.IntPtr.Zero;
        }
    }
}
