namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for PC sampling, SASS instruction correlation with latency information.</para>
    /// </summary>
    /// <remarks>
    /// <para>This activity record provides PC sampling data at SASS instruction level with pc offset,</para>
    /// <para>functionId to directly co-relate with SASS instruction.</para>
    /// <para>This will also provide the stallReason (reason for not issuing warp instruction) along with</para>
    /// <para>the latency samples.</para>
    /// <para>latencySamples is approximate number of cycles that were waited by that warp soon after issuing,</para>
    /// <para>before being stalled. i.e. If warps are available to pick every cycle, then total number of cycles wasted will be equal</para>
    /// <para>to latencySamples</para>
    /// <para>Used in: CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING</para>
    /// <para>kind is CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING</para>
    /// </remarks>
    public unsafe class CUptiActivityPCSampling2 : IDisposable
    {
        /// <summary>
        /// latencySamples at 24 moves samples to 28 and stallReason to 32, compared with
        /// CUptiActivityPCSampling. Both carry the same activity kind, so reading a record through
        /// the wrong layout mixes these fields up. For example, a latencySamples of 120 means about
        /// 120 cycles waited, if a warp could be picked every cycle.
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
            /// <para>The activity record flags.</para>
            /// </summary>
            [FieldOffset(4)]
            internal global::CUPTI.CUptiActivityFlag flags;

            /// <summary>
            /// <para>The cubin-defined id that refers to the source locator.</para>
            /// <para>Valid if flags is CUPTI_ACTIVITY_FLAG_SOURCE_LOCATOR_VALID.</para>
            /// </summary>
            [FieldOffset(8)]
            internal uint sourceLocatorId;

            /// <summary>
            /// <para>The ID to correlate with CUDA driver or runtime API activity.</para>
            /// <para>This field matches correlationId of <see cref="CUPTI.CUptiActivityKernel3"/>,
            /// <see cref="CUPTI.CUptiActivityMemcpy"/>, <see cref="CUPTI.CUptiActivityMemcpy2"/>, <see cref="CUPTI.CUptiActivityMemset"/> and
            /// <see cref="CUPTI.CUptiActivityMemset2"/>.</para>
            /// </summary>
            [FieldOffset(12)]
            internal uint correlationId;

            /// <summary>
            /// <para>The ID of function containing the PC.</para>
            /// </summary>
            [FieldOffset(16)]
            internal uint functionId;

            /// <summary>
            /// <para>Represents the PC offset</para>
            /// </summary>
            [FieldOffset(20)]
            internal uint pcOffset;

            /// <summary>
            /// <para>Approximate number of cycles spent by warp, when it was stalled due to the reason as mentioned in stallReason</para>
            /// </summary>
            [FieldOffset(24)]
            internal uint latencySamples;

            /// <summary>
            /// <para>Represents the number of times this PC was sampled</para>
            /// </summary>
            [FieldOffset(28)]
            internal uint samples;

            /// <summary>
            /// <para>Stall reason for the instruction PC</para>
            /// </summary>
            [FieldOffset(32)]
            internal global::CUPTI.CUptiActivityPCSamplingStallReason stallReason;

            /// <summary>
            /// Fills bytes 36 to 39 so the struct spans the full declared 40 bytes.
            /// </summary>
            [FieldOffset(36)]
            internal uint pad;

            /// <summary>
            /// Binds the native copy constructor by its C++ export name. The destination pointer
            /// comes first.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPCSampling2@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only for blocks this wrapper allocated. Dispose frees nothing for borrowed records.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Holds owning wrappers by native address. A registered wrapper stays reachable from this
        /// static map until disposed.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling2> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling2>();

        /// <summary>
        /// Reads the native record in place. The caller keeps ownership, and the memory must
        /// outlive the wrapper.
        /// </summary>
        internal static CUptiActivityPCSampling2 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling2((CUptiActivityPCSampling2.__Internal*) native, skipVTables);
        }

        /// <summary>
        /// Takes a value copy, so later changes to the caller's struct do not reach this wrapper.
        /// </summary>
        internal static CUptiActivityPCSampling2 __CreateInstance(CUptiActivityPCSampling2.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling2(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityPCSampling2.__Internal native)
        {
            // Allocates the struct's 40 bytes. AllocHGlobal throws on failure instead of returning
            // zero.
            var ret = Marshal.AllocHGlobal(40);
            *(CUptiActivityPCSampling2.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityPCSampling2(CUptiActivityPCSampling2.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // Runs after the chained constructor has stored the new block's address.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling2(void* native, bool skipVTables = false)
        {
            // With a null pointer nothing is stored, so the wrapper stays empty and Dispose is a
            // no-op.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityPCSampling2()
        {
            // The memory is not zeroed, so every field needs a value before it is read.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling2(global::CUPTI.CUptiActivityPCSampling2 _0)
        {
            // Copies the source's 40 bytes bit for bit. The source must not have been disposed.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPCSampling2.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPCSampling2.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Nothing else frees owned memory, because this type has no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityPCSampling2 __dummy;
            // Removal comes before the free, because a freed address can be reused and
            // re-registered by another wrapper.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Leaves the wrapper in the empty state, so a second Dispose does nothing.
            __Instance = IntPtr.Zero;
        }
    }
}
