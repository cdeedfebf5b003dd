/*
 * Wraps one 32-byte native PC sampling record-info block behind a disposable managed object. The
 * nested struct fixes the byte layout, and the class holds a pointer to a block of that layout.
 * The pointer either borrows memory supplied by the caller or points to a block the wrapper
 * allocated itself, and the ownership flag records which. Wrappers that allocate their own block
 * register in a shared static map keyed by address, and Dispose removes them from it.
 */
namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for PC sampling data dropped information</para>
    /// </summary>
    /// <remarks>
    /// <para>PC sampling data issues notification to report number of PC samples dropped because of </para>
    /// <para>hardware buffer full.</para>
    /// <para>Used in: CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING_RECORD_INFO</para>
    /// <para>kind is CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING_RECORD_INFO</para>
    /// </remarks>
    public unsafe class CUptiActivityPCSamplingRecordInfo : IDisposable
    {
        /// <summary>
        /// The explicit offsets total 32 bytes: two 4-byte fields at 0 and 4, then three 8-byte
        /// counters at 8, 16 and 24. Every AllocHGlobal call below uses this same size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            /// <summary>
            /// <para>The kind of activity record</para>
            /// </summary>
            [FieldOffset(0)]
            internal global::CUPTI.CUptiActivityKind kind;

            /// <summary>
            /// <para>The ID to correlate with CUDA driver or runtime API activity.</para>
            /// <para>This field matches correlationId of CUpti_ActivityKernel3,</para>
            /// <para>CUpti_ActivityMemcpy, CUpti_ActivityMemcpy2 and</para>
            /// <para>CUpti_ActivityMemset.</para>
            /// </summary>
            [FieldOffset(4)]
            internal uint correlationId;

            /// <summary>
            /// <para>Number of samples we got</para>
            /// </summary>
            [FieldOffset(8)]
            internal ulong totalSamples;

            /// <summary>
            /// <para>Number of samples that dropped because of hardware buffer full</para>
            /// </summary>
            [FieldOffset(16)]
            internal ulong droppedSamples;

            /// <summary>
            /// <para>Sampling period in cycles</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong samplingPeriodInCycles;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPCSamplingRecordInfo@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        /// <summary>
        /// Is zero after Dispose, or when the wrapper was built from a null pointer.
        /// </summary>
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by the constructors that allocate with AllocHGlobal. Dispose frees the block
        /// only when this is true.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Static and shared by all threads. Entries are added only by the constructors that
        /// allocate, so wrappers around borrowed pointers never appear here.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSamplingRecordInfo> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSamplingRecordInfo>();

        internal static CUptiActivityPCSamplingRecordInfo __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            // Wraps the existing memory without copying it or taking ownership, so the caller must
            // keep that block alive for as long as the wrapper is used.
            return new CUptiActivityPCSamplingRecordInfo((CUptiActivityPCSamplingRecordInfo.__Internal*) native, skipVTables);
        }

        internal static CUptiActivityPCSamplingRecordInfo __CreateInstance(CUptiActivityPCSamplingRecordInfo.__Internal native, bool skipVTables = false)
        {
            // Copies the struct by value into a new block owned by the wrapper.
            return new CUptiActivityPCSamplingRecordInfo(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityPCSamplingRecordInfo.__Internal native)
        {
            // The new block is exactly the struct size, so the assignment below fills all of it.
            var ret = Marshal.AllocHGlobal(32);
            *(CUptiActivityPCSamplingRecordInfo.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityPCSamplingRecordInfo(CUptiActivityPCSamplingRecordInfo.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // The chained pointer constructor has already set __Instance, so ownership and
            // registration refer to the copied block.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSamplingRecordInfo(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, and nothing is registered.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityPCSamplingRecordInfo()
        {
            // AllocHGlobal does not zero memory, so fields hold leftover bytes until they are
            // written.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSamplingRecordInfo(global::CUPTI.CUptiActivityPCSamplingRecordInfo _0)
        {
            // The source wrapper must not be disposed, because its __Instance is dereferenced to
            // copy all 32 bytes.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPCSamplingRecordInfo.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPCSamplingRecordInfo.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless, because __Instance is zeroed at the end.
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityPCSamplingRecordInfo __dummy;
            // Removal runs even for borrowed pointers. Such a wrapper was never registered, so the
            // call simply finds nothing.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }
    }
}
