/*
 * Keeps native CUPTI parameter and option structures in unmanaged memory and reads or writes their
 * fields through pointer casts. Each class nests an __Internal struct that fixes the byte layout
 * with explicit offsets, keeps the block's address in __Instance, and, where it has properties,
 * casts that address to __Internal* to reach one field. The public constructors allocate and own a
 * block and register the wrapper in a per-class static map keyed by that address. __CreateInstance
 * from an IntPtr only wraps an existing block, without owning or registering it. Callers set the
 * fields, pass __Instance to native code, read outputs through the same properties, and call
 * Dispose to remove the map entry and free any owned block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace CUPTI
{
    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_GetMetricProperties.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigGetMetricPropertiesParams : IDisposable
    {
        /// <summary>
        /// Native layout: an 8-byte size slot, an 8-byte private pointer, a config pointer at 16, a
        /// 64-bit index at 24 and a name pointer at 32, then two one-byte flags at 40 and 41. Bytes
        /// 42 to 47 are padding that makes sizeof equal the declared 48, which is the size the
        /// constructors allocate.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            /// <summary>
            /// Offset 0 holds the structure size, as in every __Internal here. This class has no
            /// property that writes it, so it stays unset until someone writes it through
            /// __Instance.
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            [FieldOffset(24)]
            internal ulong metricIndex;

            /// <summary>
            /// Holds only an unmanaged address, with no managed string attached, so whatever text
            /// it points at is stored outside this wrapper.
            /// </summary>
            [FieldOffset(32)]
            internal global::System.IntPtr pMetricName;

            /// <summary>
            /// Each flag takes a single byte, so both fit in the slot that starts at offset 40,
            /// before the trailing padding.
            /// </summary>
            [FieldOffset(40)]
            internal byte supportsPipelined;

            [FieldOffset(41)]
            internal byte supportsIsolated;


            /// <summary>
            /// Imports an entry point from the CUPTI library using the C calling convention. It
            /// takes a destination instance pointer and a source pointer and returns a pointer.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_GetMetricProperties_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the unmanaged __Internal block. IntPtr.Zero means there is no block, either
        /// because a null pointer was wrapped or because Dispose has already run.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block itself, which makes Dispose responsible
        /// for freeing it. Wrappers over an address supplied from outside leave it false.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing native address without copying it, owning it or adding a map entry.
        /// Disposing the result only clears its own pointer and leaves the memory to whoever
        /// allocated it.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams(native.ToPointer(), skipVTables);
        }

        /// <summary>
        /// Builds an owning wrapper from a struct value. The value is copied into a new unmanaged
        /// block, so later writes through the wrapper never reach the caller's struct.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly sizeof(__Internal) bytes (48 for this struct) and copies the struct
        /// into them by value. The returned pointer becomes __Instance and must later be released
        /// with FreeHGlobal.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor runs first and sets __Instance from the copied block. The
        /// address therefore exists when this body marks it owned and uses it as the map key.
        /// </summary>
        private NVPW_RawMetricsConfigGetMetricPropertiesParams(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Stores the given address without allocating. A null pointer leaves __Instance at
        /// IntPtr.Zero, which makes a later Dispose return at once.
        /// </summary>
        protected NVPW_RawMetricsConfigGetMetricPropertiesParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates a new 48-byte block that this wrapper owns. No field is written, so every
        /// field must be set before the block is handed to native code.
        /// </summary>
        public NVPW_RawMetricsConfigGetMetricPropertiesParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal));
            __ownsNativeInstance = true;
            // Registering here puts a strong reference in the static map, which keeps this wrapper
            // reachable until Dispose removes it.
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Allocates and registers a new owned block, then copies all 48 bytes of the other
        /// wrapper's block into it. Pointer fields are copied as addresses, so both wrappers then
        /// refer to the same config and name memory, but each frees only its own block.
        /// </summary>
        public NVPW_RawMetricsConfigGetMetricPropertiesParams(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Public cleanup entry that forwards to the virtual overload, so a subclass can extend how
        /// the block is released.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Releases in a fixed order. A zero address returns at once, which makes repeated calls
        /// harmless. Otherwise the map entry for the address is removed, the block is freed only
        /// when owned, and __Instance is reset to zero.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Resetting to zero after the free is what lets the guard at the top turn a second
            // Dispose into a no-op.
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Static for each class and shared across threads, which is why a concurrent dictionary is
        /// used. It maps each registered native address back to its wrapper.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetMetricPropertiesParams>();
    }

    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_AddMetrics.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigAddMetricsParams : IDisposable
    {
        /// <summary>
        /// 40-byte layout of five 8-byte slots: size at 0, private pointer at 8, config at 16,
        /// request data address at 24 and request count at 32. Five slots times 8 bytes fill it
        /// exactly, so there is no padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            /// <summary>
            /// Stores only the address of the request data. The count at offset 32 is a separate
            /// field, and the wrapper does not link the two.
            /// </summary>
            [FieldOffset(24)]
            internal global::System.IntPtr pRawMetricRequests;

            [FieldOffset(32)]
            internal ulong numMetricRequests;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_AddMetrics_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Non-owning wrap of a block allocated elsewhere. The pointer is used exactly as given.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_RawMetricsConfigAddMetricsParams.__Internal native)
        {
            // Copies the 40-byte struct value into a new unmanaged block that the caller of this
            // helper must treat as owned.
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Delegates to the pointer constructor for the address, then takes ownership and registers
        /// the copied block.
        /// </summary>
        private NVPW_RawMetricsConfigAddMetricsParams(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer returns early, leaving __Instance at zero and the wrapper unusable for
        /// field access.
        /// </summary>
        protected NVPW_RawMetricsConfigAddMetricsParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The new block comes from AllocHGlobal and is not filled in, so StructSize and the other
        /// fields need explicit values before use.
        /// </summary>
        public NVPW_RawMetricsConfigAddMetricsParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Shallow copy: the request data address and the config address are duplicated, not the
        /// memory behind them. Both wrappers then share that memory, while each owns a separate
        /// 40-byte parameter block.
        /// </summary>
        public NVPW_RawMetricsConfigAddMetricsParams(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// A zero address returns at once. Otherwise the entry is dropped from the map before the
        /// owned block is freed and the pointer cleared.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// A separate map from those of the other classes, because the field is static in this
        /// generic-free class. Addresses registered here are never visible to other wrapper types.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigAddMetricsParams>();

        /// <summary>
        /// Reads and writes the size slot at offset 0 directly in unmanaged memory. Nothing sets it
        /// automatically, so it must be assigned after construction and before the block goes to a
        /// native call.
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
        /// The getter turns a zero address into null and otherwise passes the stored address to
        /// NVPA_RawMetricsConfig.__CreateInstance. The setter stores zero for null, or the object's
        /// __Instance. Only the address is kept, so the config object must stay alive for as long
        /// as native code uses this block.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// Raw unmanaged address with no conversion. The wrapper neither allocates nor frees what
        /// it points to, so the caller owns that memory and keeps it valid while it is in use.
        /// </summary>
        public global::System.IntPtr PRawMetricRequests
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricRequests;
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricRequests = value;
            }
        }

        /// <summary>
        /// Count stored as an unsigned 64-bit value at offset 32. For example, three requests are
        /// written as 3, and matching that number to the data at PRawMetricRequests is up to the
        /// caller.
        /// </summary>
        public ulong NumMetricRequests
        {
            get
            {
                return ((__Internal*) __Instance)->numMetricRequests;
            }

            set
            {
                ((__Internal*) __Instance)->numMetricRequests = value;
            }
        }
    }

    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_IsAddMetricsPossible.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigIsAddMetricsPossibleParams : IDisposable
    {
        /// <summary>
        /// Same first five slots as the add-metrics layout, plus a one-byte result at offset 40.
        /// Size 48 rounds the 41 bytes in use up to the next multiple of 8, leaving 7 padding
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            [FieldOffset(24)]
            internal global::System.IntPtr pRawMetricRequests;

            [FieldOffset(32)]
            internal ulong numMetricRequests;

            /// <summary>
            /// Single byte rather than a wider integer, so it occupies only offset 40 of the final
            /// 8-byte slot.
            /// </summary>
            [FieldOffset(40)]
            internal byte isPossible;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_IsAddMetricsPossible_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Zero after Dispose, or when constructed over a null pointer.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an existing native address without ownership, so Dispose on the result never frees
        /// that memory.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams(native, skipVTables);
        }

        /// <summary>
        /// Copies the 48-byte struct, including the result byte and padding, into a new unmanaged
        /// block.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Marks the copied block as owned and maps its address to this wrapper once the chained
        /// constructor has set __Instance.
        /// </summary>
        private NVPW_RawMetricsConfigIsAddMetricsPossibleParams(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_RawMetricsConfigIsAddMetricsPossibleParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Owns a new 48-byte block whose contents, including the result byte, are not initialized
        /// by this constructor.
        /// </summary>
        public NVPW_RawMetricsConfigIsAddMetricsPossibleParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Byte-for-byte copy of the source block, so the result byte is copied as well. A copy
        /// made after a native call carries that call's answer.
        /// </summary>
        public NVPW_RawMetricsConfigIsAddMetricsPossibleParams(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Guarded by the zero check, so a second call returns before touching the map or freeing
        /// memory.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigIsAddMetricsPossibleParams>();

        /// <summary>
        /// Same size-slot accessor as in the other parameter classes. It must be written before
        /// native use because no constructor fills it.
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
        /// A zero address reads back as null. Assigning null writes zero, so a cleared config
        /// round-trips as null.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// Address passed through unchanged in both directions. The memory it names is not managed
        /// by this wrapper.
        /// </summary>
        public global::System.IntPtr PRawMetricRequests
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricRequests;
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricRequests = value;
            }
        }

        /// <summary>
        /// Unsigned 64-bit count at offset 32. Assigning 0 stores 0, and no check ties it to
        /// PRawMetricRequests.
        /// </summary>
        public ulong NumMetricRequests
        {
            get
            {
                return ((__Internal*) __Instance)->numMetricRequests;
            }

            set
            {
                ((__Internal*) __Instance)->numMetricRequests = value;
            }
        }

        /// <summary>
        /// Exposes the raw byte at offset 40 without converting it to bool, so callers compare it
        /// to zero themselves. Because no constructor sets it, read it only after native code has
        /// written it.
        /// </summary>
        public byte IsPossible
        {
            get
            {
                return ((__Internal*) __Instance)->isPossible;
            }

            set
            {
                ((__Internal*) __Instance)->isPossible = value;
            }
        }
    }

    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_GenerateConfigImage.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigGenerateConfigImageParams : IDisposable
    {
        /// <summary>
        /// Smallest layout in the file: three 8-byte slots totalling 24 bytes, which hold only the
        /// size, the private pointer and the config pointer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// The only payload in this layout besides the size and private slots. It is stored as
            /// a plain address.
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_GenerateConfigImage_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Non-owning wrapper over a 24-byte block allocated elsewhere.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams(native, skipVTables);
        }

        /// <summary>
        /// Allocates 24 bytes and copies the struct into them. The block belongs to whichever
        /// wrapper receives the pointer.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_RawMetricsConfigGenerateConfigImageParams(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null argument leaves __Instance at zero. Otherwise the pointer is stored without
        /// ownership or registration.
        /// </summary>
        protected NVPW_RawMetricsConfigGenerateConfigImageParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates and owns a 24-byte block and registers it. Fields start unset until the
        /// properties are assigned.
        /// </summary>
        public NVPW_RawMetricsConfigGenerateConfigImageParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the three slots of the source block, so the copy refers to the same config
        /// address as the source.
        /// </summary>
        public NVPW_RawMetricsConfigGenerateConfigImageParams(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees the block only when this wrapper allocated it, and always clears __Instance after
        /// a non-zero start.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Static registry for this class's owned blocks. Entries are added by the owning
        /// constructors and removed in Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGenerateConfigImageParams>();

        /// <summary>
        /// Unsigned 64-bit slot at offset 0, read and written in place.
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
        /// Null maps to a zero address and back. A non-zero address is wrapped through
        /// NVPA_RawMetricsConfig.__CreateInstance on each read.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }
    }

    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_GetConfigImage.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigGetConfigImageParams : IDisposable
    {
        /// <summary>
        /// Six 8-byte slots totalling 48 bytes: size, private pointer, config, a 64-bit count at
        /// 24, a buffer address at 32 and another 64-bit count at 40.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            [FieldOffset(24)]
            internal ulong bytesAllocated;

            /// <summary>
            /// The buffer address sits between the two counts, at offset 32.
            /// </summary>
            [FieldOffset(32)]
            internal global::System.IntPtr pBuffer;

            [FieldOffset(40)]
            internal ulong bytesCopied;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_GetConfigImage_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps a 48-byte block allocated elsewhere. The wrapper does not own it, so Dispose
        /// leaves it in place.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams(native, skipVTables);
        }

        private static void* __CopyValue(NVPW_RawMetricsConfigGetConfigImageParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// Owns the copied block. The buffer address inside it is copied as a plain value, not as
        /// the memory it points to.
        /// </summary>
        private NVPW_RawMetricsConfigGetConfigImageParams(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_RawMetricsConfigGetConfigImageParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates the 48-byte parameter block only. No buffer is allocated for PBuffer, so the
        /// caller supplies one.
        /// </summary>
        public NVPW_RawMetricsConfigGetConfigImageParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Both wrappers end up with the same PBuffer address after the copy. Each frees only its
        /// own parameter block.
        /// </summary>
        public NVPW_RawMetricsConfigGetConfigImageParams(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees only the owned parameter block and never touches the memory at PBuffer, which
        /// remains the caller's to release.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetConfigImageParams>();

        /// <summary>
        /// Offset-0 size slot, assigned directly in unmanaged memory.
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
        /// Only the config address is stored, so the config object must remain valid while native
        /// code reads this block.
        /// </summary>
        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// Unsigned 64-bit value at offset 24, kept separately from PBuffer. A caller that sets
        /// PBuffer to a 4096-byte block supplies both the address and the value 4096 here itself.
        /// </summary>
        public ulong BytesAllocated
        {
            get
            {
                return ((__Internal*) __Instance)->bytesAllocated;
            }

            set
            {
                ((__Internal*) __Instance)->bytesAllocated = value;
            }
        }

        /// <summary>
        /// Raw buffer address at offset 32, passed through unchanged. The caller allocates and
        /// frees that memory.
        /// </summary>
        public global::System.IntPtr PBuffer
        {
            get
            {
                return ((__Internal*) __Instance)->pBuffer;
            }

            set
            {
                ((__Internal*) __Instance)->pBuffer = value;
            }
        }

        /// <summary>
        /// Unsigned 64-bit value at offset 40. Since no constructor writes it, read it only after
        /// native code has filled it in.
        /// </summary>
        public ulong BytesCopied
        {
            get
            {
                return ((__Internal*) __Instance)->bytesCopied;
            }

            set
            {
                ((__Internal*) __Instance)->bytesCopied = value;
            }
        }
    }

    /// <summary>
    /// <para>See NVPW_RawMetricsConfig_GetNumPasses.</para>
    /// </summary>
    public unsafe class NVPW_RawMetricsConfigGetNumPassesParams : IDisposable
    {
        /// <summary>
        /// 40 bytes in five 8-byte slots: size, private pointer, config, and two unsigned 64-bit
        /// counters at 24 and 32.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr pRawMetricsConfig;

            [FieldOffset(24)]
            internal ulong numPipelinedPasses;

            [FieldOffset(32)]
            internal ulong numIsolatedPasses;


            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_RawMetricsConfig_GetNumPasses_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Non-owning wrap of a 40-byte block allocated elsewhere.
        /// </summary>
        internal static global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams __CreateInstance(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams(native, skipVTables);
        }

        /// <summary>
        /// Copies the 40-byte struct, both counters included, into a new unmanaged block.
        /// </summary>
        private static void* __CopyValue(NVPW_RawMetricsConfigGetNumPassesParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal));
            *(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPW_RawMetricsConfigGetNumPassesParams(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPW_RawMetricsConfigGetNumPassesParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Owns a 40-byte block whose counters start unset. Read them only after native code has
        /// written them.
        /// </summary>
        public NVPW_RawMetricsConfigGetNumPassesParams()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies both counters along with the config address, so the copy reflects the source at
        /// the moment of construction.
        /// </summary>
        public NVPW_RawMetricsConfigGetNumPassesParams(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The zero check comes first, so disposing twice or disposing a wrapper over a null
        /// pointer does nothing.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_RawMetricsConfigGetNumPassesParams>();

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

        public NVPA_RawMetricsConfig PRawMetricsConfig
        {
            get
            {
                return ((__Internal*) __Instance)->pRawMetricsConfig == IntPtr.Zero ? null : NVPA_RawMetricsConfig.__CreateInstance(((__Internal*) __Instance)->pRawMetricsConfig);
            }

            set
            {
                ((__Internal*) __Instance)->pRawMetricsConfig = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// First counter, an unsigned 64-bit value at offset 24, read and written directly in the
        /// block.
        /// </summary>
        public ulong NumPipelinedPasses
        {
            get
            {
                return ((__Internal*) __Instance)->numPipelinedPasses;
            }

            set
            {
                ((__Internal*) __Instance)->numPipelinedPasses = value;
            }
        }

        /// <summary>
        /// Second counter at offset 32. It is independent of the first, and no relation between the
        /// two is enforced.
        /// </summary>
        public ulong NumIsolatedPasses
        {
            get
            {
                return ((__Internal*) __Instance)->numIsolatedPasses;
            }

            set
            {
                ((__Internal*) __Instance)->numIsolatedPasses = value;
            }
        }
    }

    /// <summary>
    /// <para>Options for NVPA_CounterDataBuilder_Create.</para>
    /// </summary>
    public unsafe class NVPA_CounterDataBuilderOptions : IDisposable
    {
        /// <summary>
        /// 24-byte options layout of three 8-byte slots. This class exposes no field properties, so
        /// the fields are reached by casting __Instance to __Internal*.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            /// <summary>
            /// <para>[in] must be set to NVPA_CounterDataBuilderOptions_STRUCT_SIZE</para>
            /// </summary>
            [FieldOffset(0)]
            internal ulong structSize;

            /// <summary>
            /// <para>[in] assign to NULL</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            /// <summary>
            /// <para>[in] Chip name.</para>
            /// </summary>
            [FieldOffset(16)]
            internal global::System.IntPtr pChipName;


            /// <summary>
            /// Imports a CUPTI entry point with the C calling convention that takes destination and
            /// source instance pointers and returns a pointer.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPA_CounterDataBuilderOptions@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Address of the 24-byte options block, or zero when no block is held.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Wraps an address without ownership, so the options memory stays with its allocator.
        /// </summary>
        internal static global::CUPTI.NVPA_CounterDataBuilderOptions __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPA_CounterDataBuilderOptions(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPA_CounterDataBuilderOptions __CreateInstance(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPA_CounterDataBuilderOptions(native, skipVTables);
        }

        /// <summary>
        /// Allocates 24 bytes and copies the options struct in by value, including the chip-name
        /// address.
        /// </summary>
        private static void* __CopyValue(NVPA_CounterDataBuilderOptions.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal));
            *(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_CounterDataBuilderOptions(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPA_CounterDataBuilderOptions(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// Allocates and owns a 24-byte block. The size, private and chip-name slots must be
        /// written through __Instance before use.
        /// </summary>
        public NVPA_CounterDataBuilderOptions()
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// Copies the source options, so both blocks point at the same chip-name memory. That
        /// memory is not freed by either wrapper.
        /// </summary>
        public NVPA_CounterDataBuilderOptions(global::CUPTI.NVPA_CounterDataBuilderOptions _0)
        {
            __Instance = Marshal.AllocHGlobal(sizeof(global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal*) __Instance) = *((global::CUPTI.NVPA_CounterDataBuilderOptions.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Frees the owned 24-byte block after removing its map entry, then zeroes __Instance so
        /// later calls return early.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPA_CounterDataBuilderOptions __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Static map of owned options blocks keyed by address. Its strong references keep
        /// undisposed owned wrappers alive.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPA_CounterDataBuilderOptions> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPA_CounterDataBuilderOptions>();
    }
}
