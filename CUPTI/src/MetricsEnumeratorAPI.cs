/*
 * Wraps seven fixed-layout native records from the CUPTI library as disposable managed classes.
 * Each class holds the address of a block of unmanaged memory laid out exactly like its nested
 * __Internal struct. A wrapper either allocates and owns its block, through the public
 * constructors or the __Internal-based factory, and registers itself in its class's static
 * NativeToManagedMap under that address; or it only points at memory supplied by the caller,
 * through the IntPtr factory, and neither owns nor registers it. Dispose removes the registration,
 * frees only owned blocks and zeroes the address, so calling it again does nothing.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Managed handle over a 40-byte native options record; every field of the record lives in the
    /// unmanaged block at __Instance, not in the managed object.
    /// </summary>
    public unsafe class NVPA_MetricsEnumerationOptions : IDisposable
    {
        /// <summary>
        /// True only when this wrapper allocated the block behind __Instance; Dispose checks it
        /// before Marshal.FreeHGlobal, so a wrapper over borrowed memory never frees it.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Address of the native record. It is IntPtr.Zero when a borrowed wrapper was given a null
        /// pointer, and again after Dispose, which uses zero as its already-released marker.
        /// </summary>
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Static lookup from native address to the wrapper that owns it, shared by all instances
        /// of this class. Entries are added only by the constructors that allocate and removed in
        /// Dispose, and ConcurrentDictionary lets those run on different threads without extra
        /// locking.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricsEnumerationOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricsEnumerationOptions>();

        /// <summary>
        /// Explicit layout pins each field at its native byte offset. The size of 40 comes from
        /// four 8-byte fields ending at 32, the four flag bytes at 32 to 35, and 4 bytes of padding
        /// that round the total up to a multiple of 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal ulong numMetrics;

            /// <summary>
            /// Stored as a bare address; this wrapper never follows it or frees what it points to,
            /// and copying the record copies only the address.
            /// </summary>
            [FieldOffset(24)]
            internal global::System.IntPtr ppMetricNames;

            /// <summary>
            /// The four flags are single bytes at consecutive offsets 32, 33, 34 and 35 with no
            /// padding between them, since a byte needs no alignment.
            /// </summary>
            [FieldOffset(32)]
            internal byte hidePeakSubMetrics;

            [FieldOffset(33)]
            internal byte hidePerCycleSubMetrics;

            [FieldOffset(34)]
            internal byte hidePctOfPeakSubMetrics;

            [FieldOffset(35)]
            internal byte hidePctOfPeakSubMetricsOnThroughputs;

            /// <summary>
            /// Import from the CUPTI native library with the Cdecl convention, taking a destination
            /// and a source pointer and returning a pointer; SuppressUnmanagedCodeSecurity skips
            /// the per-call permission stack walk.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_MetricsEnumerationOptions@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Wraps an existing native address without copying. The result neither owns the block nor
        /// appears in NativeToManagedMap, so the memory must outlive the wrapper and Dispose leaves
        /// it allocated.
        /// </summary>
        internal static NVPA_MetricsEnumerationOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_MetricsEnumerationOptions(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Takes the record by value and returns an owning, registered wrapper over a fresh copy,
        /// so later writes through the wrapper leave the caller's struct untouched.
        /// </summary>
        internal static NVPA_MetricsEnumerationOptions __CreateInstance(NVPA_MetricsEnumerationOptions.__Internal native, bool skipVTables = false)
        {
            return new NVPA_MetricsEnumerationOptions(native, skipVTables);
        }

        /// <summary>
        /// Allocates 40 unmanaged bytes and stores the whole struct into them in one assignment;
        /// the returned block belongs to whichever constructor receives it.
        /// </summary>
        private static void* __CopyValue(NVPA_MetricsEnumerationOptions.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(40);
            *(NVPA_MetricsEnumerationOptions.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained call runs first, so __Instance already holds the new block when this body
        /// marks it as owned and registers it.
        /// </summary>
        private NVPA_MetricsEnumerationOptions(NVPA_MetricsEnumerationOptions.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Only records the address. A null pointer leaves __Instance at IntPtr.Zero, and ownership
        /// stays false, so Dispose never frees memory that reached the wrapper this way.
        /// </summary>
        protected NVPA_MetricsEnumerationOptions(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Creates an owned, registered 40-byte block. Marshal.AllocHGlobal does not zero memory,
        /// so every field holds leftover bytes until it is written.
        /// </summary>
        public NVPA_MetricsEnumerationOptions()
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates a separate 40-byte block and copies all 40 bytes from the source block.
        /// Pointer fields such as ppMetricNames are copied as addresses, so both wrappers refer to
        /// the same native data while each frees only its own block.
        /// </summary>
        public NVPA_MetricsEnumerationOptions(CUPTI.NVPA_MetricsEnumerationOptions _0)
        {
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            // Registration happens before the copy, using the new block's address, which is
            // distinct from the source's.
            NativeToManagedMap[__Instance] = this;
            *((NVPA_MetricsEnumerationOptions.__Internal*) __Instance) = *((NVPA_MetricsEnumerationOptions.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Forwards to the virtual overload with disposing set to true, where subclasses can add
        /// their own cleanup.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The zero check makes repeated calls harmless: the first call zeroes __Instance, and
        /// later calls return at once.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPA_MetricsEnumerationOptions __dummy;
            // The entry is removed before the free, so once the allocator hands the same address
            // out again, it is not found mapped to this dead wrapper.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Same ownership scheme as the options wrapper, over a 56-byte native record holding three
    /// pointers and two doubles after the common header.
    /// </summary>
    public unsafe class NVPA_MetricProperties : IDisposable
    {
        /// <summary>
        /// Decides whether Dispose frees the block; it is false for wrappers made from a borrowed
        /// pointer.
        /// </summary>
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Per-class map from native address to owning wrapper; it is separate from the other
        /// classes' maps even when addresses could coincide over time.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricProperties> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricProperties>();

        /// <summary>
        /// 56 bytes is seven 8-byte slots laid end to end: structSize, pPriv, three pointers and
        /// two doubles, so no padding is needed.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// pDescription, pDimUnits and ppRawMetricDependencies hold raw addresses; copying the
            /// record duplicates the addresses, not the data behind them.
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pDescription;

            [FieldOffset(24)]
            internal global::System.IntPtr pDimUnits;

            [FieldOffset(32)]
            internal global::System.IntPtr ppRawMetricDependencies;

            /// <summary>
            /// The two doubles sit at offsets 40 and 48, both multiples of 8, matching their
            /// natural alignment.
            /// </summary>
            [FieldOffset(40)]
            internal double gpuBurstRate;

            [FieldOffset(48)]
            internal double gpuSustainedRate;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_MetricProperties@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Borrowing wrapper: no copy, no ownership and no map entry for the given address.
        /// </summary>
        internal static NVPA_MetricProperties __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_MetricProperties(native.ToPointer(), skipVTables);
        }

        internal static NVPA_MetricProperties __CreateInstance(NVPA_MetricProperties.__Internal native, bool skipVTables = false)
        {
            return new NVPA_MetricProperties(native, skipVTables);
        }

        /// <summary>
        /// Allocates 56 bytes and copies the struct in; the calling constructor then takes
        /// ownership.
        /// </summary>
        private static void* __CopyValue(NVPA_MetricProperties.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(56);
            *(NVPA_MetricProperties.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_MetricProperties(NVPA_MetricProperties.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer yields a wrapper whose __Instance is zero, and Dispose returns
        /// immediately for such a wrapper.
        /// </summary>
        protected NVPA_MetricProperties(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Uninitialized 56-byte block, owned and registered; its doubles and pointers hold
        /// leftover bytes until they are set.
        /// </summary>
        public NVPA_MetricProperties()
        {
            __Instance = Marshal.AllocHGlobal(56);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Bitwise copy of all 56 bytes into a new owned block; both records then carry the same
        /// pointer values.
        /// </summary>
        public NVPA_MetricProperties(CUPTI.NVPA_MetricProperties _0)
        {
            __Instance = Marshal.AllocHGlobal(56);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_MetricProperties.__Internal*) __Instance) = *((NVPA_MetricProperties.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees only an owned block, and always clears the map entry and __Instance so a second
        /// call returns early.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPA_MetricProperties __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Wrapper over a 32-byte record: the 16-byte header that every record in this file starts
    /// with, followed by two doubles.
    /// </summary>
    public unsafe class NVPA_MetricUserData : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricUserData> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricUserData>();

        /// <summary>
        /// Size 32 = 8 + 8 + 8 + 8, with frame_duration at offset 16 and region_duration at offset
        /// 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal double frame_duration;

            [FieldOffset(24)]
            internal double region_duration;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_MetricUserData@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Wraps caller memory at the given address; ownership stays false, so the caller's block
        /// survives Dispose.
        /// </summary>
        internal static NVPA_MetricUserData __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_MetricUserData(native.ToPointer(), skipVTables);
        }

        internal static NVPA_MetricUserData __CreateInstance(NVPA_MetricUserData.__Internal native, bool skipVTables = false)
        {
            return new NVPA_MetricUserData(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly the 32 bytes the layout declares and writes the struct into them.
        /// </summary>
        private static void* __CopyValue(NVPA_MetricUserData.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(NVPA_MetricUserData.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Owning path for a by-value record: the copy made by __CopyValue is the block this
        /// wrapper frees on Dispose.
        /// </summary>
        private NVPA_MetricUserData(NVPA_MetricUserData.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPA_MetricUserData(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Owned 32-byte block with unset contents, registered under its new address.
        /// </summary>
        public NVPA_MetricUserData()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// The new block starts as an exact byte copy of the source, doubles included.
        /// </summary>
        public NVPA_MetricUserData(CUPTI.NVPA_MetricUserData _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_MetricUserData.__Internal*) __Instance) = *((NVPA_MetricUserData.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// TryRemove tolerates a missing entry, as with a borrowed wrapper that was never
        /// registered.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPA_MetricUserData __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Parameter record with one context pointer after the header, and the only class here with
    /// typed accessors. Those accessors dereference __Instance, so they read and write the native
    /// block in place rather than a managed copy.
    /// </summary>
    public unsafe class NVPW_MetricsContextDestroyParams : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextDestroyParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextDestroyParams>();

        /// <summary>
        /// 24 bytes: the 16-byte header plus one pointer at offset 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_Destroy_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Non-owning wrapper over an existing record; its property accessors act directly on that
        /// caller-supplied memory.
        /// </summary>
        internal static NVPW_MetricsContextDestroyParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextDestroyParams(native.ToPointer(), skipVTables);
        }

        internal static NVPW_MetricsContextDestroyParams __CreateInstance(NVPW_MetricsContextDestroyParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextDestroyParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_MetricsContextDestroyParams.__Internal native)
        {
            // Allocates 24 bytes for a by-value copy of the record.
            var ret = Marshal.AllocHGlobal(24);
            *(NVPW_MetricsContextDestroyParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextDestroyParams(NVPW_MetricsContextDestroyParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Leaves __Instance at zero for a null pointer; the accessors below assume a non-zero
        /// address.
        /// </summary>
        protected NVPW_MetricsContextDestroyParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public NVPW_MetricsContextDestroyParams()
        {
            // The 24-byte block is not zeroed, so StructSize, PPriv and PMetricsContext read back
            // leftover bytes until they are set.
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Duplicates all 24 bytes, so the copy refers to the same context address as the source.
        /// </summary>
        public NVPW_MetricsContextDestroyParams(CUPTI.NVPW_MetricsContextDestroyParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_MetricsContextDestroyParams.__Internal*) __Instance) = *((NVPW_MetricsContextDestroyParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Ownership decides the free; the map entry and address are cleared in every case.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPW_MetricsContextDestroyParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Reads and writes offset 0 of the native block directly, so a change is visible at once
        /// to any other wrapper or native code sharing that address.
        /// </summary>
        public ulong StructSize
        {
            get
            {
                return ((__Internal*) __Instance)->structSize;
            }

            set
            {
                ((__Internal*) __Instance)->structSize = value;
            }
        }

        /// <summary>
        /// Opaque pointer passed through unchanged in both directions.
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

        /// <summary>
        /// Converts between the raw context address and an NVPA_MetricsContext wrapper. A zero
        /// address reads as null, and a non-zero one goes through
        /// NVPA_MetricsContext.__CreateInstance with the stored address.
        /// </summary>
        public NVPA_MetricsContext PMetricsContext
        {
            get
            {
                return ((__Internal*) __Instance)->pMetricsContext == IntPtr.Zero ? null : NVPA_MetricsContext.__CreateInstance(((__Internal*) __Instance)->pMetricsContext);
            }

            // Null stores IntPtr.Zero; otherwise the wrapper's __Instance address is stored, so
            // the context itself is neither copied nor owned by this record.
            set
            {
                ((__Internal*) __Instance)->pMetricsContext = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }

    /// <summary>
    /// Owning or borrowing wrapper over a 48-byte record that pairs a context pointer with two
    /// further pointers and a one-byte flag.
    /// </summary>
    public unsafe class NVPW_MetricsContextRunScriptParams : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextRunScriptParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextRunScriptParams>();

        /// <summary>
        /// 48 bytes: the 16-byte header, the context pointer at 16, printErrors at 24 with bytes 25
        /// to 31 as padding, then pSource at 32 and pFileName at 40.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            /// <summary>
            /// One byte; the following pointer needs 8-byte alignment, which is why pSource starts
            /// at 32 rather than 25.
            /// </summary>
            [FieldOffset(24)]
            internal byte printErrors;

            /// <summary>
            /// pSource and pFileName hold addresses of native data that the wrapper stores as given
            /// and never allocates or frees.
            /// </summary>
            [FieldOffset(32)]
            internal global::System.IntPtr pSource;

            [FieldOffset(40)]
            internal global::System.IntPtr pFileName;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_RunScript_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Borrowing factory: no allocation and no registration for the given address.
        /// </summary>
        internal static NVPW_MetricsContextRunScriptParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextRunScriptParams(native.ToPointer(), skipVTables);
        }

        internal static NVPW_MetricsContextRunScriptParams __CreateInstance(NVPW_MetricsContextRunScriptParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextRunScriptParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_MetricsContextRunScriptParams.__Internal native)
        {
            // Allocates exactly 48 bytes, matching the declared layout size.
            var ret = Marshal.AllocHGlobal(48);
            *(NVPW_MetricsContextRunScriptParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextRunScriptParams(NVPW_MetricsContextRunScriptParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_MetricsContextRunScriptParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public NVPW_MetricsContextRunScriptParams()
        {
            // New owned block; its pointer fields are unset until written.
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 48 bytes, so both records share the same source and file-name addresses.
        /// </summary>
        public NVPW_MetricsContextRunScriptParams(CUPTI.NVPW_MetricsContextRunScriptParams _0)
        {
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_MetricsContextRunScriptParams.__Internal*) __Instance) = *((NVPW_MetricsContextRunScriptParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// A disposed or null-address wrapper returns at the zero check without touching the map.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPW_MetricsContextRunScriptParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Wrapper over a 56-byte record with a context pointer, two one-byte flags and three further
    /// pointers.
    /// </summary>
    public unsafe class NVPW_MetricsContextExecScriptBeginParams : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextExecScriptBeginParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextExecScriptBeginParams>();

        /// <summary>
        /// isStatement and printErrors share the 8-byte slot at 24 (bytes 24 and 25), leaving 26 to
        /// 31 as padding before pSource at 32; pFileName at 40 and pResultStr at 48 bring the total
        /// to 56.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 56)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [FieldOffset(24)]
            internal byte isStatement;

            [FieldOffset(25)]
            internal byte printErrors;

            [FieldOffset(32)]
            internal global::System.IntPtr pSource;

            [FieldOffset(40)]
            internal global::System.IntPtr pFileName;

            /// <summary>
            /// pResultStr is a pointer slot in the block; the copy constructor duplicates its
            /// address, so a copy and its source point at the same data.
            /// </summary>
            [FieldOffset(48)]
            internal global::System.IntPtr pResultStr;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_ExecScript_Begin_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Wraps caller memory without taking ownership.
        /// </summary>
        internal static NVPW_MetricsContextExecScriptBeginParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextExecScriptBeginParams(native.ToPointer(), skipVTables);
        }

        internal static NVPW_MetricsContextExecScriptBeginParams __CreateInstance(NVPW_MetricsContextExecScriptBeginParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextExecScriptBeginParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_MetricsContextExecScriptBeginParams.__Internal native)
        {
            // Allocates 56 bytes for the by-value copy.
            var ret = Marshal.AllocHGlobal(56);
            *(NVPW_MetricsContextExecScriptBeginParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextExecScriptBeginParams(NVPW_MetricsContextExecScriptBeginParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_MetricsContextExecScriptBeginParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public NVPW_MetricsContextExecScriptBeginParams()
        {
            // Owned, registered block with unset contents.
            __Instance = Marshal.AllocHGlobal(56);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of all 56 bytes, padding included.
        /// </summary>
        public NVPW_MetricsContextExecScriptBeginParams(CUPTI.NVPW_MetricsContextExecScriptBeginParams _0)
        {
            __Instance = Marshal.AllocHGlobal(56);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_MetricsContextExecScriptBeginParams.__Internal*) __Instance) = *((NVPW_MetricsContextExecScriptBeginParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Clears registration and frees only when owned; __Instance is zeroed last so a repeat
        /// call is a no-op.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPW_MetricsContextExecScriptBeginParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Same 24-byte shape as the destroy params, a header plus a context pointer, but without typed
    /// accessors; its fields are reached by casting __Instance to __Internal*.
    /// </summary>
    public unsafe class NVPW_MetricsContextExecScriptEndParams : IDisposable
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextExecScriptEndParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_MetricsContextExecScriptEndParams>();

        /// <summary>
        /// 24 bytes: structSize at 0, pPriv at 8 and pMetricsContext at 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pMetricsContext;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_ExecScript_End_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Borrowing factory; Dispose on the result leaves the caller's block allocated.
        /// </summary>
        internal static NVPW_MetricsContextExecScriptEndParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextExecScriptEndParams(native.ToPointer(), skipVTables);
        }

        internal static NVPW_MetricsContextExecScriptEndParams __CreateInstance(NVPW_MetricsContextExecScriptEndParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_MetricsContextExecScriptEndParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_MetricsContextExecScriptEndParams.__Internal native)
        {
            // Allocates 24 bytes and copies the struct in.
            var ret = Marshal.AllocHGlobal(24);
            *(NVPW_MetricsContextExecScriptEndParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_MetricsContextExecScriptEndParams(NVPW_MetricsContextExecScriptEndParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_MetricsContextExecScriptEndParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        public NVPW_MetricsContextExecScriptEndParams()
        {
            // New owned 24-byte block, registered under its address.
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 24 bytes, so the new record carries the same context address as the source.
        /// </summary>
        public NVPW_MetricsContextExecScriptEndParams(CUPTI.NVPW_MetricsContextExecScriptEndParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_MetricsContextExecScriptEndParams.__Internal*) __Instance) = *((NVPW_MetricsContextExecScriptEndParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs the same release steps as the other wrappers: check for zero, unregister, free if
        /// owned, then zero the address.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            CUPTI.NVPW_MetricsContextExecScriptEndParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
