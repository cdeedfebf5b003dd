/*
 * Exposes one 64-byte native configuration block to managed code and reads and writes each field
 * in place through __Instance. The public constructors allocate and own their block: the
 * parameterless one zero-fills it, and the copy constructor duplicates another wrapper's bytes.
 * The internal __CreateInstance overloads either borrow an existing address or copy a struct value
 * into a new owned block. Ownership decides how the block ends: Dispose drops the map entry, frees
 * only owned memory and zeroes __Instance, after which no property may be used.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Wraps a 64-byte native configuration block.
    /// </summary>
    public unsafe class CUptiProfilerSetConfigParams : IDisposable
    {
        /// <summary>
        /// IntPtr.Zero marks a wrapper that was released or never attached. Every property
        /// dereferences this value without checking it.
        /// </summary>
        public global::System.IntPtr __Instance { get; protected set; }

        /// <summary>
        /// One ConcurrentDictionary for all instances of this type, usable from several threads at
        /// once. Keys are block addresses, so a later registration under the same address replaces
        /// the earlier entry.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerSetConfigParams> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiProfilerSetConfigParams>();

        /// <summary>
        /// Set only by the allocating constructors. A borrowed wrapper keeps false, and Dispose
        /// then never frees its block.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Borrowed memory: not freed by Dispose and not added to the map. Null leaves __Instance
        /// at zero.
        /// </summary>
        protected CUptiProfilerSetConfigParams(void* native, bool skipVTables = false)
        {
            // Null returns early, so __Instance stays zero and a later Dispose does nothing.
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// For example, after new CUptiProfilerSetConfigParams(), PassIndex reads 0, ConfigSize
        /// reads 0 and PConfig reads null until each is set.
        /// </summary>
        public CUptiProfilerSetConfigParams()
        {
            // The block is zero-filled right after allocation, so each field reads 0 until the
            // caller sets it.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerSetConfigParams.__Internal));
            *((__Internal*) __Instance) = new __Internal();
            // Ownership and registration come after the zero-fill, so this constructor registers
            // only a block whose contents are defined.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// _0 must be non-null with a live block. Its bytes are read through _0.__Instance after
        /// the new block is allocated and registered.
        /// </summary>
        public CUptiProfilerSetConfigParams(CUptiProfilerSetConfigParams _0)
        {
            // This path does not zero-fill. All 64 bytes come from _0, including pConfig as a
            // shared address.
            __Instance = Marshal.AllocHGlobal(sizeof(CUptiProfilerSetConfigParams.__Internal));
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((CUptiProfilerSetConfigParams.__Internal*) __Instance) = *((CUptiProfilerSetConfigParams.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Borrows native: it does not allocate, own or register it.
        /// </summary>
        internal static CUptiProfilerSetConfigParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiProfilerSetConfigParams((void*) native, skipVTables);
        }

        /// <summary>
        /// native is a by-value copy, so later changes to the caller's struct do not reach the new
        /// block.
        /// </summary>
        private static void* __CopyValue(CUptiProfilerSetConfigParams.__Internal native)
        {
            // Copies native into memory the caller then owns.
            var ret = Marshal.AllocHGlobal(sizeof(CUptiProfilerSetConfigParams.__Internal));
            *(CUptiProfilerSetConfigParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The pointer constructor only stores the address. This body then adds ownership and
        /// registration, so Dispose will free the copy.
        /// </summary>
        private CUptiProfilerSetConfigParams(CUptiProfilerSetConfigParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal static CUptiProfilerSetConfigParams __CreateInstance(CUptiProfilerSetConfigParams.__Internal native, bool skipVTables = false)
        {
            return new CUptiProfilerSetConfigParams(native, skipVTables);
        }

        public virtual void Dispose(bool disposing)
        {
            // Repeat Dispose calls stop here.
            if (__Instance == IntPtr.Zero)
                return;
            CUptiProfilerSetConfigParams __dummy;
            // Removed before freeing so no lookup returns a released address.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            // Unowned memory is not freed, but __Instance is still zeroed below and the wrapper
            // stops working.
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// 64 bytes including padding. Changing any field width shifts every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal ulong structSize;

            [FieldOffset(8)]
            internal global::System.IntPtr pPriv;

            [FieldOffset(16)]
            internal global::System.IntPtr ctx;

            /// <summary>
            /// Stored as an IntPtr here but exposed as byte* through PConfig. This wrapper does not
            /// own the bytes it points at.
            /// </summary>
            [FieldOffset(24)]
            internal global::System.IntPtr pConfig;

            /// <summary>
            /// Written and read only through ConfigSize. No code here derives it from pConfig.
            /// </summary>
            [FieldOffset(32)]
            internal ulong configSize;

            /// <summary>
            /// Two 2-byte fields share bytes 40 to 43. Bytes 44 to 47 pad passIndex to 48.
            /// </summary>
            [FieldOffset(40)]
            internal ushort minNestingLevel;

            /// <summary>
            /// Occupies bytes 42 and 43, straight after minNestingLevel's two bytes at 40.
            /// </summary>
            [FieldOffset(42)]
            internal ushort numNestingLevels;

            /// <summary>
            /// 44 rounded up to the next multiple of 8 gives 48, which keeps this 8-byte field
            /// aligned.
            /// </summary>
            [FieldOffset(48)]
            internal ulong passIndex;

            /// <summary>
            /// Two bytes at 56. Bytes 58 to 63 are tail padding up to the 64-byte size.
            /// </summary>
            [FieldOffset(56)]
            internal ushort targetNestingLevel;

            /// <summary>
            /// Cdecl import that takes a destination address and a source address and returns an
            /// address. Its symbol name has to equal the library's export.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_Profiler_SetConfig_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The parameterless constructor leaves this 0, and a copy inherits _0's value.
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
        /// Each read wraps the stored address in a fresh CUctx_st, or returns null when it is zero.
        /// Writing null stores zero.
        /// </summary>
        public CUctx_st Ctx
        {
            get
            {
                return ((__Internal*) __Instance)->ctx == IntPtr.Zero ? null : new CUctx_st(((__Internal*) __Instance)->ctx.ToPointer());
            }

            set
            {
                ((__Internal*) __Instance)->ctx = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// The nesting-level fields are 16-bit, so they cannot hold values above 65535, and
        /// assignments from wider integer types need an explicit cast.
        /// </summary>
        public ushort MinNestingLevel
        {
            get
            {
                return ((__Internal*) __Instance)->minNestingLevel;
            }

            set
            {
                ((__Internal*) __Instance)->minNestingLevel = value;
            }
        }

        public ushort NumNestingLevels
        {
            get
            {
                return ((__Internal*) __Instance)->numNestingLevels;
            }

            set
            {
                ((__Internal*) __Instance)->numNestingLevels = value;
            }
        }

        public ushort TargetNestingLevel
        {
            get
            {
                return ((__Internal*) __Instance)->targetNestingLevel;
            }

            set
            {
                ((__Internal*) __Instance)->targetNestingLevel = value;
            }
        }

        public ulong PassIndex
        {
            get
            {
                return ((__Internal*) __Instance)->passIndex;
            }

            set
            {
                ((__Internal*) __Instance)->passIndex = value;
            }
        }

        public ulong ConfigSize
        {
            get
            {
                return ((__Internal*) __Instance)->configSize;
            }

            set
            {
                ((__Internal*) __Instance)->configSize = value;
            }
        }

        /// <summary>
        /// The getter casts the stored IntPtr to byte*, and the setter wraps a byte* in a new
        /// IntPtr. A null pointer round-trips as IntPtr.Zero, and the bytes it points at are never
        /// copied.
        /// </summary>
        public byte* PConfig
        {
            get
            {
                return (byte*) ((__Internal*) __Instance)->pConfig;
            }

            set
            {
                ((__Internal*) __Instance)->pConfig = new IntPtr(value);
            }
        }
    }
}
