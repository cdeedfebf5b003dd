/*
 * Wraps two 40-byte native CUPTI activity records, and the 20-byte union nested in the environment
 * record, as managed objects backed by unmanaged memory. Each wrapper class keeps the record's
 * address in __Instance and reads or writes fields by casting that address to its explicit-layout
 * __Internal struct, so every offset must match the native layout byte for byte. A wrapper either
 * allocates and owns a block from Marshal.AllocHGlobal and registers it in a per-class static
 * address-to-object map, or borrows an existing address without owning or registering it. Dispose
 * removes the map entry, frees only owned blocks and zeroes the address. The Data struct instead
 * holds its union by value, and its four view properties copy one overlaid view into or out of a
 * freshly allocated owning wrapper.
 */
#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    #region Classes

    /// <summary>
    /// Managed handle to one 40-byte overhead record; OverheadKind is its only field accessor, and
    /// the other fields are reached by casting __Instance to __Internal.
    /// </summary>
    public unsafe class CUptiActivityOverhead : IDisposable
    {
        /// <summary>
        /// Byte layout of the record: kind at 0, overheadKind at 4, objectKind at 8, the inline
        /// objectId struct from 12, start at 24 and end at 32, so end fills bytes 32 to 39 and Size
        /// is 40. Moving any FieldOffset makes every read through __Instance land on the wrong
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivityOverheadKind overheadKind;

            [FieldOffset(8)]
            internal CUptiActivityObjectKind objectKind;

            /// <summary>
            /// Stored inline as a nested struct value rather than as a pointer, so copying
            /// __Internal copies the object id too.
            /// </summary>
            [FieldOffset(12)]
            internal CUptiActivityObjectKindId.__Internal objectId;

            [FieldOffset(24)]
            internal ulong start;

            [FieldOffset(32)]
            internal ulong end;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", EntryPoint = "??0CUpti_ActivityOverhead@@QEAA@AEBU0@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// IntPtr.Zero means there is no record, either because a null pointer was wrapped or
        /// because Dispose ran; field accessors dereference this address without checking it.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Shared by every instance of this class and keyed by native address; only the
        /// constructors that allocate their own block add an entry, and Dispose removes it. Because
        /// the map holds a strong reference, an owning wrapper stays reachable until it is
        /// disposed.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityOverhead> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityOverhead>();

        /// <summary>
        /// True only when this object allocated the block itself, so Dispose frees it; borrowed
        /// addresses stay false and are left for their owner to free.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing address without copying, owning or registering it; the caller must
        /// keep that memory alive while the wrapper is used. IntPtr.Zero yields a wrapper whose
        /// __Instance stays zero.
        /// </summary>
        internal static global::CUPTI.CUptiActivityOverhead __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityOverhead(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies a record held by value into new unmanaged memory, so the returned wrapper owns
        /// its own block and must be disposed to release it.
        /// </summary>
        internal static global::CUPTI.CUptiActivityOverhead __CreateInstance(global::CUPTI.CUptiActivityOverhead.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityOverhead(native, skipVTables);
        }

        /// <summary>
        /// Allocates sizeof(__Internal) bytes, 40 here, and writes the struct into them in one
        /// assignment; ownership of the block passes to the caller.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityOverhead.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityOverhead.__Internal));
            *(global::CUPTI.CUptiActivityOverhead.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor first sets __Instance to the copied block; only then is
        /// ownership marked and the address registered, because both steps need the final address.
        /// </summary>
        private CUptiActivityOverhead(global::CUPTI.CUptiActivityOverhead.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Borrowing constructor: the object neither owns nor registers the address, so disposing
        /// it only clears __Instance.
        /// </summary>
        public CUptiActivityOverhead(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at IntPtr.Zero, and later field access would
            // dereference address zero.
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// AllocHGlobal does not zero memory, so every field of a new record holds arbitrary bytes
        /// until it is written.
        /// </summary>
        public CUptiActivityOverhead()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityOverhead.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Makes an independent owned copy: a new 40-byte block receives _0's bytes, so later
        /// changes to either object do not affect the other. _0 must be non-null and not disposed,
        /// because its block is read directly.
        /// </summary>
        public CUptiActivityOverhead(global::CUPTI.CUptiActivityOverhead _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityOverhead.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityOverhead.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityOverhead.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Safe to call more than once, since the zero check in Dispose(bool) turns later calls
        /// into no-ops.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The disposing flag does not change the steps; both paths unregister, free if owned, and
        /// clear the address.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityOverhead __dummy;
            // TryRemove does nothing when the address was never registered, as with borrowed
            // wrappers, so this line never throws for them.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // Unregistering comes before freeing so the map never holds an address that may
            // already be reused by a new allocation.
            if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
            // Clearing the address makes later Dispose calls return early instead of freeing the
            // same block twice.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Reads and writes bytes 4 to 7 of the native record in place, so changes are visible to
        /// anything else sharing the same address; it requires a live, non-zero __Instance.
        /// </summary>
        public CUptiActivityOverheadKind OverheadKind
        {
            get
            {
                return ((__Internal*) __Instance)->overheadKind;
            }

            set
            {
                ((__Internal*) __Instance)->overheadKind = value;
            }
        }
    }

    /// <summary>
    /// Managed handle to one 40-byte environment record; it follows the same allocate, borrow,
    /// register and dispose rules as CUptiActivityOverhead, but offers no field accessors of its
    /// own.
    /// </summary>
    public unsafe class CUptiActivityEnvironment : IDisposable
    {
        /// <summary>
        /// Layout: kind at 0, deviceId at 4, the 64-bit timestamp at 8 to 15, environmentKind at
        /// 16, and the 20-byte data union at 20 to 39, which accounts for Size 40.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint deviceId;

            [FieldOffset(8)]
            internal ulong timestamp;

            [FieldOffset(16)]
            internal CUptiActivityEnvironmentKind environmentKind;

            /// <summary>
            /// The union is stored inline; its 20 bytes plus the 20-byte header give exactly the
            /// declared 40.
            /// </summary>
            [FieldOffset(20)]
            internal global::CUPTI.CUptiActivityEnvironment.Data.__Internal data;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", EntryPoint = "??0CUpti_ActivityEnvironment@@QEAA@AEBU0@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Zero when this wrapper has no record or has been disposed.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// A separate map from the overhead class, so addresses of the two record types never share
        /// a dictionary.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment>();

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowing wrapper around an existing record; no copy is made and Dispose will not free
        /// it.
        /// </summary>
        internal static global::CUPTI.CUptiActivityEnvironment __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEnvironment(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Returns an owning wrapper over a fresh 40-byte copy of the given value.
        /// </summary>
        internal static global::CUPTI.CUptiActivityEnvironment __CreateInstance(global::CUPTI.CUptiActivityEnvironment.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.CUptiActivityEnvironment(native, skipVTables);
        }

        /// <summary>
        /// Copies the whole 40-byte record, union included, into a newly allocated block owned by
        /// the caller.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.CUptiActivityEnvironment.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.__Internal));
            *(global::CUPTI.CUptiActivityEnvironment.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __Instance is set by the chained constructor before ownership is marked and the address
        /// registered.
        /// </summary>
        private CUptiActivityEnvironment(global::CUPTI.CUptiActivityEnvironment.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Unlike the nested Data classes, this borrowing constructor is public, so any caller can
        /// wrap a raw record pointer.
        /// </summary>
        public CUptiActivityEnvironment(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The new block's bytes, including the union, are uninitialized until written.
        /// </summary>
        public CUptiActivityEnvironment()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of _0's whole record into a new owned block; _0 must still hold a
        /// live address.
        /// </summary>
        public CUptiActivityEnvironment(global::CUPTI.CUptiActivityEnvironment _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityEnvironment.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEnvironment.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Repeated calls are harmless because of the zero check; only owned blocks are freed.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.CUptiActivityEnvironment __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// A value type that embeds the union's 20 bytes directly instead of pointing at native
        /// memory, so every copy of a Data value is independent. Each of its four properties
        /// exposes one view of the same overlaid bytes.
        /// </summary>
        public unsafe struct Data
        {
            /// <summary>
            /// Owning or borrowing handle to one 20-byte speed view; it follows the same lifetime
            /// rules as the outer classes.
            /// </summary>
            public class Speed : IDisposable
            {
                /// <summary>
                /// Five consecutive 4-byte fields from offset 0 to 19; being the largest view, it
                /// sets the union's 20-byte size.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 20)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint smClock;

                    [FieldOffset(4)]
                    internal uint memoryClock;

                    [FieldOffset(8)]
                    internal uint pcieLinkGen;

                    [FieldOffset(12)]
                    internal uint pcieLinkWidth;

                    /// <summary>
                    /// An enum value occupying the final 4 bytes, 16 to 19, of the view.
                    /// </summary>
                    [FieldOffset(16)]
                    internal CUptiEnvironmentClocksThrottleReason clocksThrottleReasons;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", EntryPoint = "??0<unnamed-type-speed>@<unnamed-type-data>@CUpti_ActivityEnvironment@@QEAA@AEBU012@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                public global::System.IntPtr __Instance { get; protected set; }

                /// <summary>
                /// Speed keeps its own map, separate from the outer classes and from the other
                /// views.
                /// </summary>
                internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Speed> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Speed>();

                protected bool __ownsNativeInstance;

                /// <summary>
                /// Borrows the address without copying; since the borrowing constructor is
                /// protected, this is the route code inside the assembly uses to wrap existing
                /// memory.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Speed __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Speed(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Used by the Data.speed getter, so each read of that property allocates a new
                /// 20-byte block owned by the returned object.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Speed __CreateInstance(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Speed(native, skipVTables);
                }

                /// <summary>
                /// Allocates 20 bytes and copies the view in; the private constructor then takes
                /// ownership.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal));
                    *(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Registration follows the chained constructor, which is where __Instance gets its
                /// value.
                /// </summary>
                private Speed(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Protected, so outside code cannot wrap a raw pointer directly and must go
                /// through __CreateInstance or a subclass.
                /// </summary>
                protected Speed(void* native, bool skipVTables = false)
                {
                    // A null pointer leaves __Instance at zero.
                    if (native == null)
                        return;
                    __Instance = new global::System.IntPtr(native);
                }

                /// <summary>
                /// The 20 fresh bytes are not zeroed, so clocks and link values must be set before
                /// they are read.
                /// </summary>
                public Speed()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Copies all 20 bytes from _0's block into a new owned block; _0 must be non-null
                /// and not disposed.
                /// </summary>
                public Speed(global::CUPTI.CUptiActivityEnvironment.Data.Speed _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Unregisters, frees only an owned block, then zeroes the address so a second call
                /// returns at once.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityEnvironment.Data.Speed __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Handle to the 4-byte temperature view, with the same lifetime rules as Speed.
            /// </summary>
            public class Temperature : IDisposable
            {
                /// <summary>
                /// A single 4-byte field at offset 0, so inside the union it shares its bytes with
                /// speed's first field.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 4)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint gpuTemperature;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", EntryPoint = "??0<unnamed-type-temperature>@<unnamed-type-data>@CUpti_ActivityEnvironment@@QEAA@AEBU012@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                public global::System.IntPtr __Instance { get; protected set; }

                internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Temperature> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Temperature>();

                protected bool __ownsNativeInstance;

                /// <summary>
                /// Borrows an existing 4-byte block without owning it.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Temperature __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Temperature(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Produces an owning copy; the Data.temperature getter calls this, so each read
                /// allocates.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Temperature __CreateInstance(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Temperature(native, skipVTables);
                }

                /// <summary>
                /// Allocates 4 bytes and stores the view there for the caller to own.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal));
                    *(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Ownership and map registration happen after the chained constructor has set
                /// __Instance.
                /// </summary>
                private Temperature(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Protected borrowing constructor; null leaves the address at zero.
                /// </summary>
                protected Temperature(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new global::System.IntPtr(native);
                }

                /// <summary>
                /// The allocated 4 bytes start with arbitrary contents.
                /// </summary>
                public Temperature()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Independent 4-byte copy of _0's view.
                /// </summary>
                public Temperature(global::CUPTI.CUptiActivityEnvironment.Data.Temperature _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Same order as the other Dispose methods: unregister, free if owned, clear.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityEnvironment.Data.Temperature __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Handle to the 8-byte power view, with the same lifetime rules as Speed.
            /// </summary>
            public class Power : IDisposable
            {
                /// <summary>
                /// Two 4-byte fields at offsets 0 and 4; inside the union they overlay speed's
                /// first two fields.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 8)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint power;

                    [FieldOffset(4)]
                    internal uint powerLimit;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", EntryPoint = "??0<unnamed-type-power>@<unnamed-type-data>@CUpti_ActivityEnvironment@@QEAA@AEBU012@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                public global::System.IntPtr __Instance { get; protected set; }

                internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Power> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Power>();

                protected bool __ownsNativeInstance;

                /// <summary>
                /// Wraps an existing 8-byte block without taking ownership.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Power __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Power(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Used by the Data.power getter; every call returns a newly allocated owning copy.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Power __CreateInstance(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Power(native, skipVTables);
                }

                /// <summary>
                /// Allocates 8 bytes and hands them to the caller with the copied value inside.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal));
                    *(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Marks ownership and registers only after __Instance is known.
                /// </summary>
                private Power(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Protected borrowing constructor; a null pointer leaves the address zero.
                /// </summary>
                protected Power(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new global::System.IntPtr(native);
                }

                /// <summary>
                /// The new 8 bytes are uninitialized.
                /// </summary>
                public Power()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Copies both fields from _0's block into a new owned block.
                /// </summary>
                public Power(global::CUPTI.CUptiActivityEnvironment.Data.Power _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Unregisters, frees only if owned, then clears the address, so repeated calls do
                /// nothing.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityEnvironment.Data.Power __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Handle to the 4-byte cooling view, with the same lifetime rules as Speed.
            /// </summary>
            public class Cooling : IDisposable
            {
                /// <summary>
                /// One 4-byte field at offset 0, overlaying the same bytes as temperature and
                /// speed's first field.
                /// </summary>
                [StructLayout(LayoutKind.Explicit, Size = 4)]
                public struct __Internal
                {
                    [FieldOffset(0)]
                    internal uint fanSpeed;

                    [SuppressUnmanagedCodeSecurity]
                    [DllImport("CUPTI", EntryPoint = "??0<unnamed-type-cooling>@<unnamed-type-data>@CUpti_ActivityEnvironment@@QEAA@AEBU012@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
                    internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
                }

                public global::System.IntPtr __Instance { get; protected set; }

                internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Cooling> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.CUptiActivityEnvironment.Data.Cooling>();

                protected bool __ownsNativeInstance;

                /// <summary>
                /// Borrows an existing 4-byte block; Dispose on the result will not free it.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Cooling __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Cooling(native.ToPointer(), skipVTables);
                }

                /// <summary>
                /// Used by the Data.cooling getter, so each read returns a new owning copy.
                /// </summary>
                internal static global::CUPTI.CUptiActivityEnvironment.Data.Cooling __CreateInstance(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal native, bool skipVTables = false)
                {
                    return new global::CUPTI.CUptiActivityEnvironment.Data.Cooling(native, skipVTables);
                }

                /// <summary>
                /// Allocates 4 bytes holding a copy of the view, owned by the caller.
                /// </summary>
                private static void* __CopyValue(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal native)
                {
                    var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal));
                    *(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal*) ret = native;
                    return ret.ToPointer();
                }

                /// <summary>
                /// Takes ownership and registers once the chained constructor has set the address.
                /// </summary>
                private Cooling(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal native, bool skipVTables = false)
                    : this(__CopyValue(native), skipVTables)
                {
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Protected borrowing constructor; null leaves __Instance at zero.
                /// </summary>
                protected Cooling(void* native, bool skipVTables = false)
                {
                    if (native == null)
                        return;
                    __Instance = new global::System.IntPtr(native);
                }

                /// <summary>
                /// The 4 bytes start uninitialized.
                /// </summary>
                public Cooling()
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                }

                /// <summary>
                /// Independent copy of _0's 4 bytes.
                /// </summary>
                public Cooling(global::CUPTI.CUptiActivityEnvironment.Data.Cooling _0)
                {
                    __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal));
                    __ownsNativeInstance = true;
                    NativeToManagedMap[__Instance] = this;
                    *((global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal*) _0.__Instance);
                }

                public void Dispose()
                {
                    Dispose(disposing: true);
                }

                /// <summary>
                /// Dispose is idempotent here too: after the first call the address is zero and the
                /// method returns early.
                /// </summary>
                public virtual void Dispose(bool disposing)
                {
                    if (__Instance == IntPtr.Zero)
                        return;
                    global::CUPTI.CUptiActivityEnvironment.Data.Cooling __dummy;
                    NativeToManagedMap.TryRemove(__Instance, out __dummy);
                    if (__ownsNativeInstance) Marshal.FreeHGlobal(__Instance);
                    __Instance = IntPtr.Zero;
                }
            }

            /// <summary>
            /// All four views start at offset 0, so they overlay one another and writing one
            /// changes what the others read. For example, bytes 0 to 3 are speed.smClock,
            /// temperature.gpuTemperature, power.power and cooling.fanSpeed at once, and bytes 4 to
            /// 7 are both speed.memoryClock and power.powerLimit.
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 20)]
            public struct __Internal
            {
                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal speed;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal temperature;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal power;

                [FieldOffset(0)]
                internal global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal cooling;

                /// <summary>
                /// Data's copy constructor passes it the address of the new value's storage first
                /// and the address of the source union second.
                /// </summary>
                [SuppressUnmanagedCodeSecurity]
                [DllImport("CUPTI", EntryPoint = "??0<unnamed-type-data>@CUpti_ActivityEnvironment@@QEAA@AEBT01@@Z", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
                internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
            }

            /// <summary>
            /// Holds the union's 20 bytes by value; the view properties read from and write into
            /// this field.
            /// </summary>
            private global::CUPTI.CUptiActivityEnvironment.Data.__Internal __instance;

            /// <summary>
            /// Returns a copy of the struct, not a reference, so changing the result does not
            /// change this Data.
            /// </summary>
            internal global::CUPTI.CUptiActivityEnvironment.Data.__Internal __Instance
            {
                get { return __instance; }
            }

            /// <summary>
            /// Copies 20 bytes out of the given address at once and keeps no link to it; native
            /// must not be zero, since it is dereferenced immediately.
            /// </summary>
            internal static global::CUPTI.CUptiActivityEnvironment.Data __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityEnvironment.Data(native.ToPointer(), skipVTables);
            }

            internal static global::CUPTI.CUptiActivityEnvironment.Data __CreateInstance(global::CUPTI.CUptiActivityEnvironment.Data.__Internal native, bool skipVTables = false)
            {
                return new global::CUPTI.CUptiActivityEnvironment.Data(native, skipVTables);
            }

            /// <summary>
            /// Stores the given union by value; no unmanaged memory is allocated.
            /// </summary>
            private Data(global::CUPTI.CUptiActivityEnvironment.Data.__Internal native, bool skipVTables = false)
                : this()
            {
                __instance = native;
            }

            /// <summary>
            /// Calling this() first zero-initializes the struct so every field is assigned before
            /// the copy overwrites __instance.
            /// </summary>
            private Data(void* native, bool skipVTables = false) : this()
            {
                __instance = *((global::CUPTI.CUptiActivityEnvironment.Data.__Internal*) native);
            }

            /// <summary>
            /// Copies _0's union through the imported native routine instead of a plain struct
            /// assignment.
            /// </summary>
            public Data(global::CUPTI.CUptiActivityEnvironment.Data _0)
                : this()
            {
                // Takes a local copy of _0's bytes so there is a stable stack address to pass as
                // the source.
                var __native = _0.__Instance;
                var __source = new global::System.IntPtr(&__native);
                // __instance is a field of this struct, which may live on the managed heap, so it
                // must be pinned before its address is handed to native code.
                fixed (global::CUPTI.CUptiActivityEnvironment.Data.__Internal* __instancePtr = &__instance)
                {
                    __Internal.cctor(new IntPtr(__instancePtr), __source);
                }
            }

            /// <summary>
            /// Reads return a new owning Speed over a 20-byte copy of the union, so the caller
            /// should dispose it, and changes to it reach this Data only by assigning it back.
            /// </summary>
            public global::CUPTI.CUptiActivityEnvironment.Data.Speed speed
            {
                get
                {
                    return global::CUPTI.CUptiActivityEnvironment.Data.Speed.__CreateInstance(__instance.speed, false);
                }

                set
                {
                    // A null value is rejected because its bytes are copied in by value and there
                    // would be nothing to read.
                    if (value == null)
                        throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies 20 bytes from value's block, replacing the whole union; value must
                    // not be disposed, because its address is dereferenced here.
                    __instance.speed = *((global::CUPTI.CUptiActivityEnvironment.Data.Speed.__Internal*) value.__Instance);
                }
            }

            /// <summary>
            /// Reads and writes only bytes 0 to 3. Setting temperature after speed replaces
            /// smClock's bytes, while memoryClock through clocksThrottleReasons keep their earlier
            /// values.
            /// </summary>
            public global::CUPTI.CUptiActivityEnvironment.Data.Temperature temperature
            {
                get
                {
                    return global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__CreateInstance(__instance.temperature, false);
                }

                set
                {
                    if (value == null)
                        throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies only 4 bytes, so the remaining 16 bytes of the union are left as they
                    // were.
                    __instance.temperature = *((global::CUPTI.CUptiActivityEnvironment.Data.Temperature.__Internal*) value.__Instance);
                }
            }

            /// <summary>
            /// Reads and writes bytes 0 to 7. For example, after setting speed and then
            /// temperature, reading power gives power equal to gpuTemperature and powerLimit equal
            /// to the old memoryClock.
            /// </summary>
            public global::CUPTI.CUptiActivityEnvironment.Data.Power power
            {
                get
                {
                    return global::CUPTI.CUptiActivityEnvironment.Data.Power.__CreateInstance(__instance.power, false);
                }

                set
                {
                    if (value == null)
                        throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies 8 bytes, overwriting the union's first two 4-byte slots and leaving
                    // bytes 8 to 19 untouched.
                    __instance.power = *((global::CUPTI.CUptiActivityEnvironment.Data.Power.__Internal*) value.__Instance);
                }
            }

            /// <summary>
            /// Reads and writes bytes 0 to 3, the same bytes as temperature, so reading fanSpeed
            /// after setting temperature returns the gpuTemperature value.
            /// </summary>
            public global::CUPTI.CUptiActivityEnvironment.Data.Cooling cooling
            {
                get
                {
                    return global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__CreateInstance(__instance.cooling, false);
                }

                set
                {
                    if (value == null)
                        throw new global::System.ArgumentNullException("value", "Cannot be null because it is passed by value.");
                    // Copies 4 bytes from value's live block into the start of the union; the
                    // other 16 bytes are not changed.
                    __instance.cooling = *((global::CUPTI.CUptiActivityEnvironment.Data.Cooling.__Internal*) value.__Instance);
                }
            }
        }
    }

    #endregion
}
