namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for Unified Memory counters</para>
    /// </summary>
    /// <remarks>
    /// <para>This activity record represents a Unified Memory counter value at the</para>
    /// <para>time of the activity.</para>
    /// <para>Used in: <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_UNIFIED_MEMORY_COUNTER"/></para>
    /// <para>kind is <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_UNIFIED_MEMORY_COUNTER"/></para>
    /// </remarks>
    public unsafe class CUptiActivityUnifiedMemoryCounter2 : IDisposable
    {
        /// <summary>
        /// Compared with CUptiActivityUnifiedMemoryCounter, this layout has no scope or deviceId,
        /// value moves to 8, and a start/end pair replaces timestamp. Start 1000 and end 1500 give
        /// 500 ns. If both are 0 there is no timing, so check that before subtracting. srcId and
        /// dstId are uint, so their invalid value 0xffffffff equals uint.MaxValue, not -1. flags is
        /// a plain uint, so flag values must be compared as uint.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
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
            /// <para>Unified Memory counter value value.</para>
            /// </summary>
            [FieldOffset(8)]
            internal ulong value;

            /// <summary>
            /// <para>Start timestamp for this counter, in ns. A value of 0 for both</para>
            /// <para>the start and end timestamps indicates that timestamp information</para>
            /// <para>could not be collected for this counter.</para>
            /// </summary>
            [FieldOffset(16)]
            internal ulong start;

            /// <summary>
            /// <para>End timestamp for this counter, in ns. A value of 0 for both</para>
            /// <para>the start and end timestamps indicates that timestamp information</para>
            /// <para>could not be collected for this counter.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong end;

            /// <summary>
            /// <para>Address at which the memory transfer occured</para>
            /// <para>Value is non-zero for the following counter kinds</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_HTOD</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_DTOH</para>
            /// </summary>
            [FieldOffset(32)]
            internal ulong address;

            /// <summary>
            /// <para>Id of the source CPU or GPU involved in memory transfer</para>
            /// <para>Id is invalid for CPU below case (stored as 0xffffffff)</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_HTOD</para>
            /// </summary>
            [FieldOffset(40)]
            internal uint srcId;

            /// <summary>
            /// <para>Id of the destination CPU or GPU involved in memory transfer</para>
            /// <para>Id is invalid for CPU below case (stored as 0xffffffff)</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_DTOH</para>
            /// </summary>
            [FieldOffset(44)]
            internal uint dstId;

            /// <summary>
            /// <para>Id of the stream on which the memory transfer is done</para>
            /// <para>Value is non-zero for</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_HTOD</para>
            /// <para>CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_KIND_BYTES_TRANSFER_DTOH</para>
            /// </summary>
            [FieldOffset(48)]
            internal uint streamId;

            /// <summary>
            /// <para>The ID of the process that is triggering unified memory events</para>
            /// <para>Valid for CUPTI_ACTIVITY_UNIFIED_MEMORY_COUNTER_SCOPE_SINGLE_PROCESS</para>
            /// </summary>
            [FieldOffset(52)]
            internal uint processId;

            /// <summary>
            /// <para>Flags could store information on different attributes</para>
            /// <para>Value is non-zero for HTOD and DTOH faults triggered on GPU</para>
            /// <para>See CUpti_ActivityUnifiedMemoryFlag enum for more details</para>
            /// </summary>
            [FieldOffset(56)]
            internal uint flags;

            /// <summary>
            /// Fields end at byte 60, and the pad fills bytes 60 to 63 so the record spans 64, a
            /// multiple of the ulong alignment.
            /// </summary>
            [FieldOffset(60)]
            internal uint pad;

            /// <summary>
            /// Binds the native copy constructor by its C++ export name, with the destination
            /// pointer first.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityUnifiedMemoryCounter2@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only where this wrapper allocated the block, so borrowed records are never freed
        /// here.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Only owning wrappers are registered, keyed by native address, and they stay reachable
        /// until disposed.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounter2> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityUnifiedMemoryCounter2>();

        /// <summary>
        /// Borrows the native record with no copy and no ownership. The memory must outlive the
        /// wrapper.
        /// </summary>
        internal static CUptiActivityUnifiedMemoryCounter2 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounter2((CUptiActivityUnifiedMemoryCounter2.__Internal*) native, skipVTables);
        }

        /// <summary>
        /// Takes a value copy into an owned 64-byte block.
        /// </summary>
        internal static CUptiActivityUnifiedMemoryCounter2 __CreateInstance(CUptiActivityUnifiedMemoryCounter2.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityUnifiedMemoryCounter2(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityUnifiedMemoryCounter2.__Internal native)
        {
            // Allocates the struct's 64 bytes. AllocHGlobal throws OutOfMemoryException rather
            // than returning zero.
            var ret = Marshal.AllocHGlobal(64);
            *(CUptiActivityUnifiedMemoryCounter2.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityUnifiedMemoryCounter2(CUptiActivityUnifiedMemoryCounter2.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // The chained constructor has set __Instance, so ownership and the map entry refer to
            // the new copy.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityUnifiedMemoryCounter2(void* native, bool skipVTables = false)
        {
            // A null pointer leaves the wrapper empty, and Dispose then does nothing.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityUnifiedMemoryCounter2()
        {
            // Memory from AllocHGlobal is not zeroed, so fields hold arbitrary bytes until
            // written.
            __Instance = Marshal.AllocHGlobal(64);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityUnifiedMemoryCounter2(global::CUPTI.CUptiActivityUnifiedMemoryCounter2 _0)
        {
            // Copies all 64 bytes from the source block. The source must not have been disposed.
            __Instance = Marshal.AllocHGlobal(64);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityUnifiedMemoryCounter2.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityUnifiedMemoryCounter2.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// No finalizer is declared, so owned memory is released only here.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityUnifiedMemoryCounter2 __dummy;
            // The entry goes before the free, because a freed address may be reused and registered
            // by another wrapper.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the pointer turns later Dispose calls into no-ops.
            __Instance = IntPtr.Zero;
        }
    }
}
