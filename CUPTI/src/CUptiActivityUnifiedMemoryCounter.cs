namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for Unified Memory counters. This activity</para>
    /// <para>record represents a Unified Memory counter value at the</para>
    /// <para>time of the activity.</para>
    /// </summary>
    /// <remarks>
    /// <para>Used in: <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_UNIFIED_MEMORY_COUNTER"/></para>
    /// <para>kind is <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_UNIFIED_MEMORY_COUNTER"/></para>
    /// </remarks>
    public unsafe class CUptiActivityUnifiedMemoryCounter : IDisposable
    {
        /// <summary>
        /// The enums at 4 and 8 occupy 4 bytes each, as their offsets show. value and timestamp are
        /// ulongs at 16 and 24, on 8-byte boundaries.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            /// <summary>
            /// <para>The kind of activity record.</para>
            /// </summary>
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            /// <summary>
            /// <para>The kind of Unified Memory counter represented by the</para>
            /// <para>value.</para>
            /// </summary>
            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityUnifiedMemoryCounterKind counterKind;

            /// <summary>
            /// <para>The scope for the Unified Memory counter value.</para>
            /// </summary>
            [FieldOffset(8)]
            internal global::CUPTI.CUptiActivityUnifiedMemoryCounterScope scope;

            /// <summary>
            /// <para>The device id for which this value is reported.</para>
            /// </summary>
            [FieldOffset(12)]
            internal uint deviceId;

            /// <summary>
            /// <para>Unified Memory counter value value.</para>
            /// </summary>
            [FieldOffset(16)]
            internal ulong value;

            /// <summary>
            /// <para>The timestamp when this value was sampled.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong timestamp;

            /// <summary>
            /// <para>The ID of the process that is triggering unified memory events</para>
            /// <para>Valid for CUpti_ActivityUnifiedMemoryCounterScope.CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_SCOPE_SINGLE_PROCESS</para>
            /// </summary>
            [FieldOffset(32)]
            internal uint processId;

            /// <summary>
            /// processId ends at byte 36, and the pad brings the size to 40, a multiple of 8.
            /// CUptiActivityUnifiedMemoryCounter2 reports the same activity kind with a different
            /// layout, so the reader must know which one applies.
            /// </summary>
            [FieldOffset(36)]
            internal uint pad;

            /// <summary>
            /// Binds the native copy constructor by its C++ export name, with the destination first
            /// and the source second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityUnifiedMemoryCounter@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by allocating constructors. Dispose leaves borrowed memory alone.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Registers owning wrappers by native address. Each stays reachable here until Dispose.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounter> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounter>();

        /// <summary>
        /// Wraps native memory in place. That memory must outlive the wrapper, which never frees
        /// it.
        /// </summary>
        internal static CUptiActivityUnifiedMemoryCounter __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounter((CUptiActivityUnifiedMemoryCounter.__Internal*) native, skipVTables);
        }

        /// <summary>
        /// Copies the struct into a new owned block of 40 bytes.
        /// </summary>
        internal static CUptiActivityUnifiedMemoryCounter __CreateInstance(CUptiActivityUnifiedMemoryCounter.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounter(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityUnifiedMemoryCounter.__Internal native)
        {
            // The size matches the struct's 40 bytes. AllocHGlobal throws on failure.
            var ret = Marshal.AllocHGlobal(40);
            *(CUptiActivityUnifiedMemoryCounter.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityUnifiedMemoryCounter(CUptiActivityUnifiedMemoryCounter.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // The chained constructor stores the new block's address before this line registers
            // it.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityUnifiedMemoryCounter(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, so the wrapper reads nothing and Dispose
            // is a no-op.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityUnifiedMemoryCounter()
        {
            // Not zeroed, so each field must be set before it is read.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityUnifiedMemoryCounter(global::CUPTI.CUptiActivityUnifiedMemoryCounter _0)
        {
            // Copies 40 bytes from the source, which must still be live.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityUnifiedMemoryCounter.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityUnifiedMemoryCounter.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// The type has no finalizer, so owned memory is freed only through this call.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityUnifiedMemoryCounter __dummy;
            // Removing before freeing keeps a reused address from dropping a newer wrapper's
            // entry.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Clearing the pointer makes a second Dispose return at once.
            __Instance = IntPtr.Zero;
        }
    }
}
