/*
 * Wraps the fixed-layout native records of the raw-metric and pass-group profiling calls as
 * managed classes, each holding __Instance, the address of an unmanaged block shaped like its
 * nested __Internal struct. Properties read and write fields straight through that address, so a
 * change is visible to native code at once and nothing is cached on the managed side. Public
 * constructors and the by-value __CreateInstance allocate a block, own it and register it in the
 * class's static NativeToManagedMap. __CreateInstance(IntPtr) only wraps an address it is given,
 * without owning or registering it. Dispose unregisters, frees the block only when owned, and
 * zeroes __Instance so later calls do nothing.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using __CallingConvention = global::System.Runtime.InteropServices.CallingConvention;
    using __IntPtr = global::System.IntPtr;

    /// <summary>
    /// <para>Raw metric properties.</para>
    /// </summary>
    public unsafe class NVPA_RawMetricProperties : IDisposable
    {
        /// <summary>
        /// Native layout of 32 bytes: structSize at 0, pPriv at 8, pMetricName at 16, then the two
        /// one-byte flags at 24 and 25; bytes 26 to 31 are padding up to Size, which is why every
        /// allocation in this class asks for 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metric name.</para>
            /// <para>Refer this field for all your raw metrics queries and pulling collected raw</para>
            /// <para>metric counter values from raw metrics binary data.</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pMetricName;

            /// <summary>
            /// <para>[out] Non-zero if raw metric supports collection over pipelined passes,</para>
            /// <para>where all the counters required for the raw metric cannot be collected within</para>
            /// <para>a single pass, which is the default behaviour. If so, a set of configs should</para>
            /// <para>be enabled and verified via Begin/EndPassGroup and multiple passes should be</para>
            /// <para>run to profile the raw metric. Please refer Pause/Resume/EndPass/BeginPass</para>
            /// <para>API functions for EventGroup based programming model.</para>
            /// <para>If not supported, all the counters required for the raw metric must be collected</para>
            /// <para>within a single pass and VerifyConfigIsValidInOnePass must be called.</para>
            /// <para>It's mutual exclusive with isolated flag, one composite metric have only one</para>
            /// <para>raw metric support one of below.</para>
            /// </summary>
            [FieldOffset(24)]
            internal byte supportsPipelined;

            /// <summary>
            /// <para>[out] Non-zero if raw metric supports collection over isolated passes,</para>
            /// <para>where a single raw metric cannot be collected within single pass.</para>
            /// <para>If so, the config for this raw metric must be enabled and verified via</para>
            /// <para>Begin/EndPassGroup following the pass collections.</para>
            /// <para>If both supportsPipelined and supportsIsolated are 0, all the HWUnit counters</para>
            /// <para>required for the raw metric must be collected within a single pass and written</para>
            /// <para>into the counterBlob or counterData. Counter sample-values from the counterBlob</para>
            /// <para>can be extracted into the counterData using VerifyConfigIsValidInOnePass function</para>
            /// <para>where VerifyConfig* set of API functions are for EventCollector programming model.</para>
            /// </summary>
            [FieldOffset(25)]
            internal byte supportsIsolated;

            /// <summary>
            /// Binds to the native export given in EntryPoint with the cdecl convention; the
            /// signature takes the destination block's address and the source block's address and
            /// returns an address.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_RawMetricProperties@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the unmanaged block; it is zero after Dispose or when a null pointer was
        /// wrapped, and every field access dereferences it.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this object allocated the block itself; Dispose frees memory only in that
        /// case, so a wrapper over someone else's pointer never releases it.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing native address as is: nothing is copied, the wrapper does not own the
        /// memory and is not added to NativeToManagedMap, so whoever allocated it must keep it
        /// alive and free it.
        /// </summary>
        internal static NVPA_RawMetricProperties __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            // IntPtr.Zero becomes a null void*, which the pointer constructor turns into a wrapper
            // whose __Instance stays zero.
            return new NVPA_RawMetricProperties(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Takes the struct by value, so the result is a fresh owned copy and later writes through
        /// it never reach the struct the caller passed.
        /// </summary>
        internal static NVPA_RawMetricProperties __CreateInstance(NVPA_RawMetricProperties.__Internal native, bool skipVTables = false)
        {
            return new NVPA_RawMetricProperties(native, skipVTables);
        }
        /// <summary>
        /// Shared by every instance of this class on all threads, hence the concurrent dictionary;
        /// it maps a block's address to its owning wrapper. Only owning wrappers are added, and
        /// because the static map holds a strong reference, an undisposed owning wrapper is never
        /// collected.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricProperties> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricProperties>();


        /// <summary>
        /// Allocates a block the size of __Internal, stores the whole struct into it, and hands
        /// back the raw pointer; the caller becomes responsible for freeing it.
        /// </summary>
        private static void* __CopyValue(NVPA_RawMetricProperties.__Internal native)
        {
            // AllocHGlobal throws OutOfMemoryException on failure, so the copy below never writes
            // through a zero pointer.
            var ret = Marshal.AllocHGlobal(32);
            *(NVPA_RawMetricProperties.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor sets __Instance first; ownership and registration must come
        /// after, because the map key is that address.
        /// </summary>
        private NVPA_RawMetricProperties(NVPA_RawMetricProperties.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // Marks the copied block as owned so Dispose frees it.
            __ownsNativeInstance = true;
            // The indexer overwrites any entry already stored for this address instead of failing
            // on a duplicate.
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Leaves __ownsNativeInstance false, so this wrapper borrows the memory; skipVTables is
        /// accepted but this body does not read it.
        /// </summary>
        protected NVPA_RawMetricProperties(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, which makes Dispose return at once.
            if (native == null)
                return;
            // Stores the address only; the fields in the block keep whatever the pointer's owner
            // put there.
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates a new 32-byte block; AllocHGlobal does not clear memory, so every field holds
        /// arbitrary bytes until it is written.
        /// </summary>
        public NVPA_RawMetricProperties()
        {
            // Allocation failure throws before ownership is set or the map is touched.
            __Instance = Marshal.AllocHGlobal(32);
            // Owned blocks are the only ones Dispose releases.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Builds an independent owned block and copies all 32 bytes from the source; pointer
        /// fields are copied as addresses, so both objects then point at the same name string. The
        /// source must not be disposed, since its zero address would be dereferenced.
        /// </summary>
        public NVPA_RawMetricProperties(CUPTI.NVPA_RawMetricProperties _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_RawMetricProperties.__Internal*) __Instance) = *((NVPA_RawMetricProperties.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Same as calling Dispose(true); each call after the first finds __Instance zero and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Order matters: the map entry is removed by address before the memory is freed and the
        /// address is cleared, so the map never keeps a key for freed memory. The disposing flag
        /// does not change what happens.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            // Guards against double free on a second Dispose and against wrappers built over a
            // null pointer.
            if (__Instance == IntPtr.Zero)
                return;
            NVPA_RawMetricProperties removed;
            // TryRemove simply returns false for a non-owning wrapper, which was never registered.
            NativeToManagedMap.TryRemove(__Instance, out removed);
            // A borrowed block is left for its owner to free.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the address is what makes repeated Dispose calls harmless.
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// <para>Raw metric request for raw metric evaluation. Please refer to the</para>
    /// <para>nvperf_host API documentation for more details.</para>
    /// </summary>
    public unsafe class NVPA_RawMetricRequest : IDisposable
    {
        /// <summary>
        /// Same 32-byte shape as the properties record: three 8-byte fields, then the isolated and
        /// keepInstances flag bytes at 24 and 25, with padding after them.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metric name, unique raw metric name;</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pMetricName;

            /// <summary>
            /// <para>[in] Non-zero, if want the isolated values as output of raw metric</para>
            /// <para>otherwise it's an aggregated value.</para>
            /// </summary>
            [FieldOffset(24)]
            internal byte isolated;

            /// <summary>
            /// <para>[in] Keep instances for range isolated raw metric values,</para>
            /// </summary>
            [FieldOffset(25)]
            internal byte keepInstances;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking the destination and source
            /// block addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_RawMetricRequest@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Block address read by every property below; zero once disposed.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Decides whether Dispose frees the block; only self-allocating constructors set it.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowing wrapper over an existing address: no copy, no ownership, no registration.
        /// </summary>
        internal static NVPA_RawMetricRequest __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPA_RawMetricRequest(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies the struct into a freshly owned, registered block.
        /// </summary>
        internal static NVPA_RawMetricRequest __CreateInstance(NVPA_RawMetricRequest.__Internal native, bool skipVTables = false)
        {
            return new NVPA_RawMetricRequest(native, skipVTables);
        }
        /// <summary>
        /// Static map from block address to owning wrapper, shared across threads; it holds owning
        /// wrappers alive until Dispose removes them.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricRequest> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricRequest>();


        /// <summary>
        /// Allocates 32 bytes, writes the struct there and returns the pointer for the caller to
        /// own.
        /// </summary>
        private static void* __CopyValue(NVPA_RawMetricRequest.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(NVPA_RawMetricRequest.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __Instance must be set by the chained constructor before it is used as the map key.
        /// </summary>
        private NVPA_RawMetricRequest(NVPA_RawMetricRequest.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at zero; otherwise the address is borrowed, not owned.
        /// </summary>
        protected NVPA_RawMetricRequest(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The new 32-byte block is not cleared, so StructSize, PMetricName and both flags have to
        /// be set before native code reads them.
        /// </summary>
        public NVPA_RawMetricRequest()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the source's 32 bytes into a new owned block, including the pMetricName address,
        /// so both requests then refer to the same string memory.
        /// </summary>
        public NVPA_RawMetricRequest(CUPTI.NVPA_RawMetricRequest _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPA_RawMetricRequest.__Internal*) __Instance) = *((NVPA_RawMetricRequest.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Delegates to Dispose(true); repeated calls are no-ops.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters, frees only an owned block, then clears the address so a second call returns
        /// early.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPA_RawMetricRequest removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Reads or writes the 8 bytes at offset 0 with no conversion; the instance must not be
        /// disposed, since __Instance would then be zero.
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
        /// Raw byte at offset 24; any nonzero value counts as asking for isolated values, per the
        /// field's own description.
        /// </summary>
        public byte Isolated
        {
            get
            {
                return ((__Internal*) __Instance)->isolated;
            }

            set
            {
                ((__Internal*) __Instance)->isolated = value;
            }
        }

        /// <summary>
        /// Raw byte at offset 25, stored and returned unchanged.
        /// </summary>
        public byte KeepInstances
        {
            get
            {
                return ((__Internal*) __Instance)->keepInstances;
            }

            set
            {
                ((__Internal*) __Instance)->keepInstances = value;
            }
        }

        /// <summary>
        /// Exposes the pointer at offset 8 as a plain address; nothing is allocated or freed for
        /// it.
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
        /// Marshals between a managed string and the ANSI pointer at offset 16.
        /// </summary>
        public string PMetricName
        {
            get
            {
                // Reads a null-terminated ANSI string at the stored address; a zero address gives
                // null.
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->pMetricName);
            }

            // Each set makes a new unmanaged ANSI copy with StringToHGlobalAnsi and stores only
            // its address; that copy is a separate allocation from the 32-byte block Dispose
            // frees, and a null value stores zero.
            set
            {
                ((__Internal*) __Instance)->pMetricName = Marshal.StringToHGlobalAnsi(value);
            }
        }
    }

    /// <summary>
    /// <para>Params for NVPW_GetSupportedChipNames.</para>
    /// </summary>
    public unsafe class NVPW_GetSupportedChipNamesParams : IDisposable
    {
        /// <summary>
        /// 32-byte record: after structSize and pPriv, ppChipNames at 16 receives a list address
        /// and numChipNames at 24 its element count. This class declares no property accessors, so
        /// these fields are read by casting __Instance to __Internal*.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] reserved for future use, set to NULL.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[out] List of all supported chips.</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr ppChipNames;

            /// <summary>
            /// <para>[out] Size of @ref NVPW_GetSupportedChipNamesParams::ppChipNames list.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong numChipNames;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking destination and source
            /// addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_GetSupportedChipNames_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 32-byte block, zero after Dispose.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by the allocating constructors; guards FreeHGlobal in Dispose.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows an existing block without owning or registering it.
        /// </summary>
        internal static NVPW_GetSupportedChipNamesParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_GetSupportedChipNamesParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Copies the struct into a new owned block.
        /// </summary>
        internal static NVPW_GetSupportedChipNamesParams __CreateInstance(NVPW_GetSupportedChipNamesParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_GetSupportedChipNamesParams(native, skipVTables);
        }
        /// <summary>
        /// Per-class static registry of owning wrappers by address, safe for concurrent use.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_GetSupportedChipNamesParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_GetSupportedChipNamesParams>();


        /// <summary>
        /// Copies the struct into a new 32-byte block whose pointer the caller then owns.
        /// </summary>
        private static void* __CopyValue(NVPW_GetSupportedChipNamesParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(NVPW_GetSupportedChipNamesParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Registers only after the chained constructor has stored the address.
        /// </summary>
        private NVPW_GetSupportedChipNamesParams(NVPW_GetSupportedChipNamesParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Null input leaves the wrapper empty with a zero address.
        /// </summary>
        protected NVPW_GetSupportedChipNamesParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an uncleared block; structSize and pPriv must be written before any native
        /// call reads them.
        /// </summary>
        public NVPW_GetSupportedChipNamesParams()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of the source block; ppChipNames is copied as an address, so both
        /// objects see the same list.
        /// </summary>
        public NVPW_GetSupportedChipNamesParams(CUPTI.NVPW_GetSupportedChipNamesParams _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_GetSupportedChipNamesParams.__Internal*) __Instance) = *((NVPW_GetSupportedChipNamesParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Forwards to Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregister, free if owned, clear the address; a second call stops at the zero check.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_GetSupportedChipNamesParams removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }

    /// <summary>
    /// <para>Params for NVPW_RawMetricsConfig_Destroy</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigDestroyParams : IDisposable
    {
        /// <summary>
        /// Only three 8-byte fields and no padding, so Size is 24, and every allocation and copy in
        /// this class uses 24 bytes, not 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metrics config object</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking destination and source
            /// addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_Destroy_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 24-byte block; zero once disposed.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Only allocating constructors set this, so only they lead Dispose to free memory.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows a native address without copying it.
        /// </summary>
        internal static NVPW_RawMetricsConfigDestroyParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigDestroyParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Owned copy of the given struct.
        /// </summary>
        internal static NVPW_RawMetricsConfigDestroyParams __CreateInstance(NVPW_RawMetricsConfigDestroyParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigDestroyParams(native, skipVTables);
        }
        /// <summary>
        /// Static address-to-wrapper registry for owning instances of this class.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigDestroyParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigDestroyParams>();


        /// <summary>
        /// 24 bytes here to match __Internal; copying 24 bytes into a smaller block would overrun
        /// it.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigDestroyParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(24);
            *(NVPW_RawMetricsConfigDestroyParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Address is set first, then ownership and registration.
        /// </summary>
        private NVPW_RawMetricsConfigDestroyParams(NVPW_RawMetricsConfigDestroyParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance zero.
        /// </summary>
        protected NVPW_RawMetricsConfigDestroyParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an uncleared 24-byte block and registers it.
        /// </summary>
        public NVPW_RawMetricsConfigDestroyParams()
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 24 bytes; the stored config address is shared with the source.
        /// </summary>
        public NVPW_RawMetricsConfigDestroyParams(CUPTI.NVPW_RawMetricsConfigDestroyParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_RawMetricsConfigDestroyParams.__Internal*) __Instance) = *((NVPW_RawMetricsConfigDestroyParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Equivalent to Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees the block only when owned and clears the address so a repeat call returns early.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_RawMetricsConfigDestroyParams removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Eight bytes at offset 0, read or written directly.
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
        /// Address at offset 8, passed through unchanged.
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
        /// Connects these params to a config wrapper through the address at offset 16.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                // A zero address reads as null; otherwise the stored address is handed to
                // NVPA_RawMetricsConfig.__CreateInstance to get a wrapper.
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            // Stores only value.__Instance, not the object, so the config must stay undisposed
            // while these params are in use; null stores zero.
            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }

    /// <summary>
    /// <para>Params for NVPW_RawMetricsConfig_BeginPassGroup.</para>
    /// <para>PassGroup begins where adding the raw metrics and constrains to schedule them</para>
    /// <para>in the same pass. PassGroup ends by EndPassGroup Api.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigBeginPassGroupParams : IDisposable
    {
        /// <summary>
        /// 32-byte record: config address at 16 and maxPassCount at 24, where 0 means no pass limit
        /// and any other value caps the passes scheduled, per the field's own description.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metrics config object to configure raw metrics.</para>
            /// <para>This raw metrics config is associated with raw counter availability.</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            /// <summary>
            /// <para>[in] Maximum pass count to be scheduled/used/collected. Collecting outside of these</para>
            /// <para>many passes for the scheduled raw metric counters becomes a no-op. '0' = no limit.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong maxPassCount;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking destination and source
            /// addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_BeginPassGroup_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 32-byte block; zero after Dispose.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Controls whether Dispose frees the block.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing address without taking ownership.
        /// </summary>
        internal static NVPW_RawMetricsConfigBeginPassGroupParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigBeginPassGroupParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Owned copy of a by-value struct.
        /// </summary>
        internal static NVPW_RawMetricsConfigBeginPassGroupParams __CreateInstance(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigBeginPassGroupParams(native, skipVTables);
        }
        /// <summary>
        /// Static registry of owning wrappers keyed by block address.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigBeginPassGroupParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigBeginPassGroupParams>();


        /// <summary>
        /// Allocates 32 bytes for the struct and returns the owned pointer.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Registration uses the address stored by the chained constructor.
        /// </summary>
        private NVPW_RawMetricsConfigBeginPassGroupParams(NVPW_RawMetricsConfigBeginPassGroupParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Null input leaves the address zero and nothing owned.
        /// </summary>
        protected NVPW_RawMetricsConfigBeginPassGroupParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The uncleared block means maxPassCount is arbitrary until written, so a caller wanting
        /// no limit must write 0 explicitly through __Instance.
        /// </summary>
        public NVPW_RawMetricsConfigBeginPassGroupParams()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 32 bytes, including the config address and pass limit.
        /// </summary>
        public NVPW_RawMetricsConfigBeginPassGroupParams(CUPTI.NVPW_RawMetricsConfigBeginPassGroupParams _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_RawMetricsConfigBeginPassGroupParams.__Internal*) __Instance) = *((NVPW_RawMetricsConfigBeginPassGroupParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Forwards to Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Same release order as the other params: unregister, free if owned, zero the address.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_RawMetricsConfigBeginPassGroupParams removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Direct access to the 8 bytes at offset 0.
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
        /// Same translation between address and wrapper as the destroy params: zero maps to null in
        /// both directions.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                // Zero reads as null; any other address goes to
                // NVPA_RawMetricsConfig.__CreateInstance.
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            // Keeps only the address, so the config object's block must outlive this record's use.
            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }

    /// <summary>
    /// <para>Params for NVPW_RawMetricsConfig_EndPassGroup</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigEndPassGroupParams : IDisposable
    {
        /// <summary>
        /// 24 bytes: structSize, pPriv and the config address, with no further fields or padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metrics config object to configure raw metrics.</para>
            /// <para>This raw metrics config is associated with raw counter availability.</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking destination and source
            /// addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_EndPassGroup_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 24-byte block.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only when this object allocated the block.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowing wrapper; the caller keeps ownership of the memory.
        /// </summary>
        internal static NVPW_RawMetricsConfigEndPassGroupParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigEndPassGroupParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Owned copy of the struct.
        /// </summary>
        internal static NVPW_RawMetricsConfigEndPassGroupParams __CreateInstance(NVPW_RawMetricsConfigEndPassGroupParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigEndPassGroupParams(native, skipVTables);
        }
        /// <summary>
        /// Static owning-wrapper registry for this class.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigEndPassGroupParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigEndPassGroupParams>();


        /// <summary>
        /// Uses 24 bytes to match __Internal.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigEndPassGroupParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(24);
            *(NVPW_RawMetricsConfigEndPassGroupParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Address first, then ownership and the map entry.
        /// </summary>
        private NVPW_RawMetricsConfigEndPassGroupParams(NVPW_RawMetricsConfigEndPassGroupParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Null leaves the wrapper empty.
        /// </summary>
        protected NVPW_RawMetricsConfigEndPassGroupParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an uncleared 24-byte block.
        /// </summary>
        public NVPW_RawMetricsConfigEndPassGroupParams()
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the 24 bytes; the config address is then shared by both records.
        /// </summary>
        public NVPW_RawMetricsConfigEndPassGroupParams(CUPTI.NVPW_RawMetricsConfigEndPassGroupParams _0)
        {
            __Instance = Marshal.AllocHGlobal(24);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_RawMetricsConfigEndPassGroupParams.__Internal*) __Instance) = *((NVPW_RawMetricsConfigEndPassGroupParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Same as Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters, frees an owned block, and clears the address.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_RawMetricsConfigEndPassGroupParams removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Reads or writes offset 0 as is.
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
        /// Zero address and null wrapper stand for each other; otherwise the config's own
        /// __Instance is stored.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                // Non-zero addresses are handed to NVPA_RawMetricsConfig.__CreateInstance.
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            // Only the address is written, so the config must stay alive while this record is
            // used.
            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }

    /// <summary>
    /// <para>Params for NVPW_RawMetricsConfig_GetNumMetrics</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigGetNumMetricsParams : IDisposable
    {
        /// <summary>
        /// 32 bytes: config address at 16 and numMetrics at 24, which native code fills with the
        /// count of raw metrics added; it is read through __Instance cast to __Internal*.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] Struct's size.</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] Private data, must not be touched.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Raw metrics config object</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            /// <summary>
            /// <para>[out] Number of raw metrics that were added.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong numMetrics;

            /// <summary>
            /// Binds the export named in EntryPoint with cdecl, taking destination and source
            /// addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_GetNumMetrics_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 32-byte block, zero after Dispose.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Decides whether Dispose frees the block.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrows an existing address with no copy.
        /// </summary>
        internal static NVPW_RawMetricsConfigGetNumMetricsParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigGetNumMetricsParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Owned copy of a by-value struct.
        /// </summary>
        internal static NVPW_RawMetricsConfigGetNumMetricsParams __CreateInstance(NVPW_RawMetricsConfigGetNumMetricsParams.__Internal native, bool skipVTables = false)
        {
            return new NVPW_RawMetricsConfigGetNumMetricsParams(native, skipVTables);
        }
        /// <summary>
        /// Static registry of owning wrappers by address.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigGetNumMetricsParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPW_RawMetricsConfigGetNumMetricsParams>();


        /// <summary>
        /// Allocates 32 bytes, stores the struct, returns the owned pointer.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigGetNumMetricsParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(32);
            *(NVPW_RawMetricsConfigGetNumMetricsParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Registers after the chained constructor sets the address.
        /// </summary>
        private NVPW_RawMetricsConfigGetNumMetricsParams(NVPW_RawMetricsConfigGetNumMetricsParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Null input gives a wrapper with a zero address.
        /// </summary>
        protected NVPW_RawMetricsConfigGetNumMetricsParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates an uncleared block; numMetrics means nothing until native code has written it.
        /// </summary>
        public NVPW_RawMetricsConfigGetNumMetricsParams()
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies all 32 bytes, so an already returned numMetrics carries over to the new record.
        /// </summary>
        public NVPW_RawMetricsConfigGetNumMetricsParams(CUPTI.NVPW_RawMetricsConfigGetNumMetricsParams _0)
        {
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((NVPW_RawMetricsConfigGetNumMetricsParams.__Internal*) __Instance) = *((NVPW_RawMetricsConfigGetNumMetricsParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Forwards to Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Unregisters, frees the block only when owned, and zeroes the address so later calls
        /// return early.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            NVPW_RawMetricsConfigGetNumMetricsParams removed;
            NativeToManagedMap.TryRemove(__Instance, out removed);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
