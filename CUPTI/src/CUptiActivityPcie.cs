/*
 * Wraps a 168-byte native record that describes a PCIe device, and its nested union parts, for use
 * from managed code. The outer class, like GpuAttr and BridgeAttr, keeps a pointer to unmanaged
 * memory and an ownership flag. Owning constructors register the wrapper in a static map keyed by
 * address, and Dispose frees only owned blocks. Id and Attr are value structs that hold their
 * __Internal data inline and are copied by value. Attr's properties hand out fresh owned wrapper
 * copies of its union members and copy wrapper memory back in, so edits reach Attr only through
 * the setters.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class CUptiActivityPcie : IDisposable
    {
        /// <summary>
        /// Value type over a 4-byte union; copying an Id copies its four bytes, with no unmanaged
        /// memory to free.
        /// </summary>
        public struct Id
        {
            /// <summary>
            /// devId and bridgeId share offset 0, so they are two views of the same 4 bytes.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 4)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal int devId;

                /// <summary>
                /// Writing BridgeId overwrites DevId. For example, storing 0xFFFFFFFF here makes
                /// DevId read -1.
                /// </summary>
                [FieldOffset(0)]
                internal uint bridgeId;

                /// <summary>
                /// Native function from the CUPTI library that the Id(Id) constructor calls with
                /// destination and source addresses.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-id>@CUpti_ActivityPcie@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            public int DevId
            {
                get
                {
                    return __instance.devId;
                }

                set
                {
                    __instance.devId = value;
                }
            }

            public uint BridgeId
            {
                get
                {
                    return __instance.bridgeId;
                }

                set
                {
                    __instance.bridgeId = value;
                }
            }

            private __Internal __instance;
            /// <summary>
            /// Returns a copy of the union value, which is what the copying constructors and
            /// enclosing structs use.
            /// </summary>
            internal __Internal __Instance { get { return __instance; } }

            /// <summary>
            /// Reads 4 bytes from the given address immediately, so the pointer must be valid and
            /// non-null; the Id keeps no link to that memory.
            /// </summary>
            internal static global::CUPTI.CUptiActivityPcie.Id __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityPcie.Id(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiActivityPcie.Id __CreateInstance(global::CUPTI.CUptiActivityPcie.Id.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityPcie.Id(native, skipVTables);
            }

            private Id(global::CUPTI.CUptiActivityPcie.Id.__Internal native, bool skipVTables = false)
            : this()
            {
                __instance = native;
            }

            /// <summary>
            /// Snapshot of the pointed-to bytes: later writes to that memory do not show in this
            /// Id.
            /// </summary>
            private Id(void* native, bool skipVTables = false)
            : this()
            {
                __instance = *(__Internal*) native;
            }

            /// <summary>
            /// Copies through the native function rather than plain assignment. The source value is
            /// first copied to a local so it has a stable address.
            /// </summary>
            public Id(global::CUPTI.CUptiActivityPcie.Id _0)
            : this()
            {
                var __native__0 = _0.__Instance;
                var arg0 = new global::System.IntPtr(&__native__0);
                // Pinning is needed because this struct may sit inside a movable heap object, and
                // the native function receives a raw address.
                fixed (__Internal* __instancePtr = &__instance)
                {
                    global::CUPTI.CUptiActivityPcie.Id.__Internal.cctor(new IntPtr(__instancePtr), arg0);
                }
            }
        }

        /// <summary>
        /// Value type over a 144-byte union of the GPU and bridge attribute layouts; it holds its
        /// bytes inline instead of through a pointer.
        /// </summary>
        public struct Attr
        {
            /// <summary>
            /// Both members start at offset 0. The size, 144, is that of the larger GPU layout; the
            /// bridge layout uses only its first 8 bytes.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 144)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal gpuAttr;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal bridgeAttr;

                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                    EntryPoint="??0<unnamed-type-attr>@CUpti_ActivityPcie@@QEAA@AEBT01@@Z")]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// Pointer-based wrapper for the GPU arm of the union, with the same ownership and map
            /// rules as the outer class.
            /// </summary>
            public class GpuAttr : IDisposable
            {
                /// <summary>
                /// 16-byte uuidDev plus 32 four-byte entries of peerDev (16 + 128) gives the 144
                /// used by every allocation here.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 144)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal global::CUPTI.CUuuid_st.__Internal uuidDev;

                    /// <summary>
                    /// Inline fixed buffer of 32 ints at offsets 16–143, stored in the struct
                    /// itself rather than through a pointer.
                    /// </summary>
                    [FieldOffset(16)]
                    internal fixed int peerDev[32];

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-gpuAttr>@<unnamed-type-attr>@CUpti_ActivityPcie@@QEAA@AEBU012@@Z")]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                protected bool __ownsNativeInstance;

                public IntPtr __Instance { get; protected set; }

                /// <summary>
                /// Protected, so outside code reaches this class through the allocating
                /// constructors, or through __CreateInstance inside the assembly. The wrapped
                /// memory is neither owned nor registered.
                /// </summary>
                protected GpuAttr(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                /// <summary>
                /// Wraps an address without copying; the caller keeps ownership and must keep the
                /// memory alive while the wrapper is used.
                /// </summary>
                internal static global::CUPTI.CUptiActivityPcie.Attr.GpuAttr __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityPcie.Attr.GpuAttr(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Copies the struct into a new owned 144-byte block, so the result must be
                /// disposed to release it.
                /// </summary>
                internal static global::CUPTI.CUptiActivityPcie.Attr.GpuAttr __CreateInstance(global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityPcie.Attr.GpuAttr(native, skipVTables);
                }

                private static void* __CopyValue(global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(144);
                    *(global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                private GpuAttr(global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal native, bool skipVTables = false)
                : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Allocates 144 uninitialised bytes; peerDev and uuidDev hold whatever the
                /// allocator returned until they are written.
                /// </summary>
                public GpuAttr()
                {
                    __Instance = Marshal.AllocHGlobal(144);
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Copies all 144 bytes from _0's block, so _0 must be non-null and not disposed.
                /// </summary>
                public GpuAttr(global::CUPTI.CUptiActivityPcie.Attr.GpuAttr _0)
                {
                    __Instance = Marshal.AllocHGlobal(144);
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }
                /// <summary>
                /// Idempotent: __Instance is cleared at the end, so a second call returns
                /// immediately, and borrowed memory is never freed.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityPcie.Attr.GpuAttr __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }

                /// <summary>
                /// Static, shared by every GpuAttr across threads; only owning constructors add
                /// entries.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie.Attr.GpuAttr> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie.Attr.GpuAttr>();
            }

            /// <summary>
            /// Pointer-based wrapper for the bridge arm of the union, following the same ownership
            /// and map rules with an 8-byte block.
            /// </summary>
            public class BridgeAttr : IDisposable
            {
                /// <summary>
                /// Four 2-byte fields at offsets 0, 2, 4 and 6 fill exactly the 8 bytes allocated
                /// below.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal ushort secondaryBus;

                    [FieldOffset(2)]
                    internal ushort deviceId;

                    [FieldOffset(4)]
                    internal ushort vendorId;

                    [FieldOffset(6)]
                    internal ushort pad0;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="??0<unnamed-type-bridgeAttr>@<unnamed-type-attr>@CUpti_ActivityPcie@@QEAA@AEBU012@@Z")]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                protected bool __ownsNativeInstance;

                public IntPtr __Instance { get; protected set; }

                /// <summary>
                /// Borrows the given memory without taking ownership; a null pointer leaves
                /// __Instance at zero.
                /// </summary>
                protected BridgeAttr(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new IntPtr(native);
                }

                /// <summary>
                /// No copy is made, so writes through this wrapper change the caller's memory
                /// directly.
                /// </summary>
                internal static global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Copies the 8-byte value into a new owned block that the caller must dispose.
                /// </summary>
                internal static global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr __CreateInstance(global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr(native, skipVTables);
                }

                private static void* __CopyValue(global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(8);
                    *(global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                private BridgeAttr(global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal native, bool skipVTables = false)
                : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                public BridgeAttr()
                {
                    __Instance = Marshal.AllocHGlobal(8);
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Reads 8 bytes directly from _0's block, so _0 must be non-null and still live.
                /// </summary>
                public BridgeAttr(global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr _0)
                {
                    __Instance = Marshal.AllocHGlobal(8);
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }
                /// <summary>
                /// Frees only blocks this object allocated, and zeroes __Instance so later calls do
                /// nothing.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance)
                        Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }

                /// <summary>
                /// Static and shared by every BridgeAttr; maps owned native addresses to their
                /// wrappers.
                /// </summary>
                internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr>();
            }

            /// <summary>
            /// Reading and writing this property both copy 144 bytes. Changing the returned object
            /// does not alter this Attr until it is assigned back.
            /// </summary>
            public global::CUPTI.CUptiActivityPcie.Attr.GpuAttr gpuAttr
            {
                get
                {
                    // Each read allocates a new owned block holding a copy, so every returned
                    // wrapper should be disposed.
                    return global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__CreateInstance(__instance.gpuAttr);
                }

                set
                {
                    // A null wrapper has no block to copy from, so it is rejected before any
                    // memory is read.
                    if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies 144 bytes from the wrapper's memory into the union, replacing any
                    // bridge data stored in the same bytes.
                    __instance.gpuAttr = *((global::CUPTI.CUptiActivityPcie.Attr.GpuAttr.__Internal*) value.__Instance);
                }
            }

            public global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr bridgeAttr
            {
                get
                {
                    // Each read copies the union's first 8 bytes into a new owned block that the
                    // caller should dispose.
                    return global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__CreateInstance(__instance.bridgeAttr);
                }

                set
                {
                    if (value is null) throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Writes only the first 8 bytes of the 144-byte union. For example, it
                    // overwrites the first half of uuidDev (bytes 0–7) and leaves bytes 8–143
                    // unchanged.
                    __instance.bridgeAttr = *((global::CUPTI.CUptiActivityPcie.Attr.BridgeAttr.__Internal*) value.__Instance);
                }
            }

            private __Internal __instance;
            /// <summary>
            /// Returns the union by value; the outer record copies it this way.
            /// </summary>
            internal __Internal __Instance { get { return __instance; } }

            /// <summary>
            /// Reads all 144 bytes from the address immediately, so the pointer must be valid and
            /// non-null.
            /// </summary>
            internal static global::CUPTI.CUptiActivityPcie.Attr __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityPcie.Attr(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiActivityPcie.Attr __CreateInstance(global::CUPTI.CUptiActivityPcie.Attr.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityPcie.Attr(native, skipVTables);
            }

            private Attr(global::CUPTI.CUptiActivityPcie.Attr.__Internal native, bool skipVTables = false)
            : this()
            {
                __instance = native;
            }

            /// <summary>
            /// Takes a snapshot of the pointed-to memory; later writes to it do not show in this
            /// Attr.
            /// </summary>
            private Attr(void* native, bool skipVTables = false)
            : this()
            {
                __instance = *(__Internal*) native;
            }

            /// <summary>
            /// Copies through the native function, with the source first moved to a local for a
            /// stable address and the destination pinned while the call runs.
            /// </summary>
            public Attr(global::CUPTI.CUptiActivityPcie.Attr _0)
            : this()
            {
                var __native__0 = _0.__Instance;
                var arg0 = new global::System.IntPtr(&__native__0);
                fixed (__Internal* __instancePtr = &__instance)
                {
                    global::CUPTI.CUptiActivityPcie.Attr.__Internal.cctor(new IntPtr(__instancePtr), arg0);
                }
            }
        }

        /// <summary>
        /// Layout: kind at 0, type at 4, the Id union at 8–11, domain at 12, four 2-byte fields at
        /// 16–23, and the 144-byte Attr union at 24–167, giving 24 + 144 = 168.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 168)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            [FieldOffset(4)]
            internal global::CUPTI.CUptiPcieDeviceType type;

            /// <summary>
            /// Embedded inline as a 4-byte union, so reading devId or bridgeId views the same
            /// bytes.
            /// </summary>
            [FieldOffset(8)]
            internal global::CUPTI.CUptiActivityPcie.Id.__Internal id;

            [FieldOffset(12)]
            internal uint domain;

            [FieldOffset(16)]
            internal ushort pcieGeneration;

            [FieldOffset(18)]
            internal ushort linkRate;

            [FieldOffset(20)]
            internal ushort linkWidth;

            [FieldOffset(22)]
            internal ushort upstreamBus;

            /// <summary>
            /// Embedded inline, so the record's last 144 bytes are either GPU or bridge data, never
            /// both at once.
            /// </summary>
            [FieldOffset(24)]
            internal global::CUPTI.CUptiActivityPcie.Attr.__Internal attr;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPcie@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// True only when this object allocated __Instance; Dispose frees memory only in that case.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and thread-safe, shared by every instance; only owning constructors add entries,
        /// and Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityPcie>();

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a caller-supplied block without owning or registering it; a null pointer leaves
        /// __Instance at zero.
        /// </summary>
        public CUptiActivityPcie(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// No copy: the wrapper reads and writes the caller's memory, which must stay alive while
        /// the wrapper is used.
        /// </summary>
        internal static global::CUPTI.CUptiActivityPcie __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityPcie(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.CUptiActivityPcie __CreateInstance(global::CUPTI.CUptiActivityPcie.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityPcie(native, skipVTables);
        }

        /// <summary>
        /// Puts a by-value copy of the whole 168-byte record into a new block that the resulting
        /// wrapper owns.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityPcie.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(168);
            *(global::CUPTI.CUptiActivityPcie.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Chains to the pointer constructor with the copy, then takes ownership and registers it,
        /// so the struct passed in can be discarded.
        /// </summary>
        private CUptiActivityPcie(global::CUPTI.CUptiActivityPcie.__Internal native, bool skipVTables = false)
        : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates 168 uninitialised bytes; no field is set until it is written.
        /// </summary>
        public CUptiActivityPcie()
        {
            __Instance = Marshal.AllocHGlobal(168);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 168 bytes, including both unions, straight from _0's block, so _0 must be
        /// non-null and not yet disposed.
        /// </summary>
        public CUptiActivityPcie(global::CUPTI.CUptiActivityPcie _0)
        {
            __Instance = Marshal.AllocHGlobal(168);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPcie.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPcie.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        /// <summary>
        /// Removes any map entry, frees owned memory, and zeroes __Instance so later calls return
        /// at once; borrowed memory stays untouched.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityPcie __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
