namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// Value type: each copy carries its own 8 bytes, so a setter called on a copy does not change
    /// the original.
    /// </summary>
    public unsafe struct CUptiMetricValue
    {
        /// <summary>
        /// All fields share offset 0 in 8 bytes, so only the one matching the metric's value kind
        /// is meaningful, and writing any field overwrites the others. Writing MetricValueUint64 =
        /// 1 reads back as 1 from MetricValueInt64, but as a tiny denormal, not 1.0, from
        /// MetricValueDouble.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal double metricValueDouble;

            [FieldOffset(0)]
            internal ulong metricValueUint64;

            [FieldOffset(0)]
            internal long metricValueInt64;

            [FieldOffset(0)]
            internal double metricValuePercent;

            [FieldOffset(0)]
            internal ulong metricValueThroughput;

            [FieldOffset(0)]
            internal CUPTI.CUptiMetricValueUtilizationLevel metricValueUtilizationLevel;

            /// <summary>
            /// Binds to the native copy constructor by its exact exported name.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_MetricValue@@QEAA@AEBT0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Held inline with no unmanaged memory, so there is nothing to dispose.
        /// </summary>
        private CUPTI.CUptiMetricValue.__Internal __instance;

        /// <summary>
        /// Returns a copy of the 8 bytes, not a reference to them.
        /// </summary>
        internal CUPTI.CUptiMetricValue.__Internal __Instance
        {
            get
            {
                return __instance;
            }
        }

        internal static CUptiMetricValue __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiMetricValue((void*) native, skipVTables);
        }

        internal static CUptiMetricValue __CreateInstance(CUPTI.CUptiMetricValue.__Internal native, bool
            skipVTables = false)
        {
            return new CUptiMetricValue(native, skipVTables);
        }

        internal CUptiMetricValue(CUPTI.CUptiMetricValue.__Internal native, bool skipVTables = false)
        {
            __instance = native;
        }

        /// <summary>
        /// native must be non-null and readable for 8 bytes. The value is copied, so later changes
        /// at that address are not seen.
        /// </summary>
        private CUptiMetricValue(void* native, bool skipVTables = false)
        {
            __instance = *(CUPTI.CUptiMetricValue.__Internal*) native;
        }

        public CUptiMetricValue(CUPTI.CUptiMetricValue _0)
        {
            // Assigns every field first, so taking the address of this.__instance is allowed.
            this = default(CUptiMetricValue);
            // The address of a property result cannot be taken, so the source is copied into a
            // local first.
            var __arg0 = _0.__Instance;
            // Pins __instance, because this struct may live inside a heap object the GC can move
            // while native code writes into it.
            fixed (__Internal* __instancePtr = &this.__instance)
                CUPTI.CUptiMetricValue.__Internal.cctor(new IntPtr(__instancePtr), new IntPtr(&__arg0));
        }

        public double MetricValueDouble
        {
            get
            {
                return __instance.metricValueDouble;
            }

            set
            {
                __instance.metricValueDouble = value;
            }
        }

        public ulong MetricValueUint64
        {
            get
            {
                return __instance.metricValueUint64;
            }

            set
            {
                __instance.metricValueUint64 = value;
            }
        }

        public long MetricValueInt64
        {
            get
            {
                return __instance.metricValueInt64;
            }

            set
            {
                __instance.metricValueInt64 = value;
            }
        }

        public double MetricValuePercent
        {
            get
            {
                return __instance.metricValuePercent;
            }

            set
            {
                __instance.metricValuePercent = value;
            }
        }

        public ulong MetricValueThroughput
        {
            get
            {
                return __instance.metricValueThroughput;
            }

            set
            {
                __instance.metricValueThroughput = value;
            }
        }

        public CUPTI.CUptiMetricValueUtilizationLevel MetricValueUtilizationLevel
        {
            get
            {
                return __instance.metricValueUtilizationLevel;
            }

            set
            {
                __instance.metricValueUtilizationLevel = value;
            }
        }
    }
}
