/*
 * Keeps a 48-byte native parameter block in unmanaged memory and gives typed read/write access to
 * its fields through properties. Each property casts __Instance to __Internal* and reads or writes
 * that field in place, so values live only in native memory and never in managed fields.
 * Allocating constructors own the block and register it in NativeToManagedMap. Dispose removes
 * that entry, frees the owned block and zeroes __Instance.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public unsafe class NVPW_MetricsContextGetMetricNamesBeginParams : IDisposable
    {
        /// <summary>
        /// Offsets 0 to 32 hold five 8-byte fields and bytes 40 to 43 hold one flag byte each;
        /// bytes 44 to 47 belong to no field and only pad the size to 48.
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

            [FieldOffset(24)]
            internal ulong numMetrics;

            [FieldOffset(32)]
            internal global::System.IntPtr ppMetricNames;

            /// <summary>
            /// The four flags are plain bytes rather than bool, so the native side sees exactly the
            /// byte value written.
            /// </summary>
            [FieldOffset(40)]
            internal byte hidePeakSubMetrics;

            [FieldOffset(41)]
            internal byte hidePerCycleSubMetrics;

            [FieldOffset(42)]
            internal byte hidePctOfPeakSubMetrics;

            [FieldOffset(43)]
            internal byte hidePctOfPeakSubMetricsOnThroughputs;


            /// <summary>
            /// Binds a Cdecl export of the CUPTI native library by its exact entry-point name,
            /// taking destination and source addresses.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0NVPW_MetricsContext_GetMetricNames_Begin_Params@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public global::System.IntPtr __Instance { get; protected set; }

        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps each owned block's address to its wrapper; the pointer-wrapping constructor adds no
        /// entry.
        /// </summary>
        internal static readonly global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams> NativeToManagedMap = new global::System.Collections.Concurrent.ConcurrentDictionary<IntPtr, global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams>();

        /// <summary>
        /// Returns a non-owning wrapper, so disposing it only zeroes its own __Instance and frees
        /// nothing.
        /// </summary>
        internal static global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams(native.ToPointer(), skipVTables);
        }

        internal static global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams __CreateInstance(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal native, bool skipVTables = false)
        {
            return new global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams(native, skipVTables);
        }

        /// <summary>
        /// Copies the whole 48-byte value, padding included, into a new block whose pointer goes to
        /// the private constructor.
        /// </summary>
        private static void* __CopyValue(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(48);
            *(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// __CopyValue runs before this body through the constructor chain, so __Instance already
        /// holds the new block when it is registered.
        /// </summary>
        private NVPW_MetricsContextGetMetricNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// A null pointer leaves __Instance at IntPtr.Zero; any property access on such a wrapper
        /// dereferences address zero.
        /// </summary>
        protected NVPW_MetricsContextGetMetricNamesBeginParams(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new global::System.IntPtr(native);
        }

        /// <summary>
        /// The 48 bytes come uninitialised from Marshal.AllocHGlobal, so each field, StructSize
        /// included, must be set before use.
        /// </summary>
        public NVPW_MetricsContextGetMetricNamesBeginParams()
        {
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        /// <summary>
        /// The source block is copied as raw bytes, so the copy shares the source's pMetricsContext
        /// and ppMetricNames targets.
        /// </summary>
        public NVPW_MetricsContextGetMetricNamesBeginParams(global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams _0)
        {
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal*) __Instance) = *((global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// Order matters: unregister, free if owned, then zero __Instance so repeated calls are
        /// harmless.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (__Instance == IntPtr.Zero)
                return;
            global::CUPTI.NVPW_MetricsContextGetMetricNamesBeginParams __dummy;
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        /// <summary>
        /// Reads and writes offset 0 directly; like every property here, it requires a live block
        /// and must not be used after Dispose zeroes __Instance.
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
        /// Each flag property touches one byte at its own offset, 40 to 43, and leaves the
        /// neighbouring bytes as they are.
        /// </summary>
        public byte HidePctOfPeakSubMetrics
        {
            get
            {
                return ((__Internal*) __Instance)->hidePctOfPeakSubMetrics;
            }

            set
            {
                ((__Internal*) __Instance)->hidePctOfPeakSubMetrics = value;
            }
        }

        public byte HidePctOfPeakSubMetricsOnThroughputs
        {
            get
            {
                return ((__Internal*) __Instance)->hidePctOfPeakSubMetricsOnThroughputs;
            }

            set
            {
                ((__Internal*) __Instance)->hidePctOfPeakSubMetricsOnThroughputs = value;
            }
        }

        public byte HidePeakSubMetrics
        {
            get
            {
                return ((__Internal*) __Instance)->hidePeakSubMetrics;
            }

            set
            {
                ((__Internal*) __Instance)->hidePeakSubMetrics = value;
            }
        }

        public byte HidePerCycleSubMetrics
        {
            get
            {
                return ((__Internal*) __Instance)->hidePerCycleSubMetrics;
            }

            set
            {
                ((__Internal*) __Instance)->hidePerCycleSubMetrics = value;
            }
        }

        /// <summary>
        /// Reads the 8-byte count at offset 24 as written by managed or native code; no check ties
        /// it to the array at ppMetricNames.
        /// </summary>
        public ulong NumMetrics
        {
            get
            {
                return ((__Internal*) __Instance)->numMetrics;
            }

            set
            {
                ((__Internal*) __Instance)->numMetrics = value;
            }
        }

        /// <summary>
        /// A zero address reads back as null; otherwise NVPA_MetricsContext.__CreateInstance is
        /// asked for a wrapper of the stored address on every read.
        /// </summary>
        public NVPA_MetricsContext PMetricsContext
        {
            get
            {
                return ((__Internal*) __Instance)->pMetricsContext == IntPtr.Zero ? null : NVPA_MetricsContext.__CreateInstance(((__Internal*) __Instance)->pMetricsContext);
            }

            // Stores only the context's address, with null written as IntPtr.Zero; the context
            // object is neither copied nor kept alive by this block.
            set
            {
                ((__Internal*) __Instance)->pMetricsContext = ReferenceEquals(value, null) ? IntPtr.Zero : value.__Instance;
            }
        }

        /// <summary>
        /// Exposed as a raw address; reading the names it points to is left to the caller.
        /// </summary>
        public global::System.IntPtr PpMetricNames
        {
            get
            {
                return ((__Internal*) __Instance)->ppMetricNames;
            }

            set
            {
                ((__Internal*) __Instance)->ppMetricNames = value;
            }
        }

        /// <summary>
        /// Raw 8-byte pointer at offset 8, passed through unchanged in both directions.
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
    }
}
