namespace CUPTI
{
    #if __CSCC__
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    #else
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    #endif

    public unsafe partial class NVPA_RawMetricsConfig
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPA_RawMetricsConfig __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPA_RawMetricsConfig(native.ToPointer(), skipVTables);
        }

        internal static NVPA_RawMetricsConfig __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPA_RawMetricsConfig(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_RawMetricsConfig(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        internal NVPA_RawMetricsConfig(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsConfig> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_RawMetricsConfig>();
    }

    public unsafe partial class NVPA_CounterDataBuilder
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPA_CounterDataBuilder __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPA_CounterDataBuilder(native.ToPointer(), skipVTables);
        }

        internal static NVPA_CounterDataBuilder __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPA_CounterDataBuilder(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_CounterDataBuilder(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPA_CounterDataBuilder(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataBuilder> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataBuilder>();
    }

    public unsafe partial class NVPA_MetricsContext
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPA_MetricsContext __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPA_MetricsContext(native.ToPointer(), skipVTables);
        }

        internal static NVPA_MetricsContext __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPA_MetricsContext(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_MetricsContext(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPA_MetricsContext(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricsContext> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_MetricsContext>();
    }

    public unsafe partial class NVPA_CounterDataCombiner
    {
        protected bool __ownsNativeInstance;

        public IntPtr __Instance { get; protected set; }

        internal static NVPA_CounterDataCombiner __CreateInstance(IntPtr native, bool skipVTables = false)
        {
            return new NVPA_CounterDataCombiner(native.ToPointer(), skipVTables);
        }

        internal static NVPA_CounterDataCombiner __CreateInstance(__Internal native, bool skipVTables = false)
        {
            return new NVPA_CounterDataCombiner(native, skipVTables);
        }

        private static void* __CopyValue(__Internal native)
        {
            var ret = Marshal.AllocHGlobal(sizeof(__Internal));
            *(__Internal*) ret = native;
            return ret.ToPointer();
        }

        private NVPA_CounterDataCombiner(__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        protected NVPA_CounterDataCombiner(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataCombiner> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, NVPA_CounterDataCombiner>();
    }
}
