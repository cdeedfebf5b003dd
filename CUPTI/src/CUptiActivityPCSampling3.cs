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
    public unsafe class CUptiActivityPCSampling3 : IDisposable
    {
        /// <summary>
        /// pcOffset becomes a ulong at offset 32, on an 8-byte boundary, which makes 40 bytes with
        /// no pad. latencySamples moves to 20, where CUptiActivityPCSampling2 keeps pcOffset. Bytes
        /// 20 to 23 therefore mean different things in the two layouts, and the shared activity
        /// kind cannot tell them apart. Offsets above uint.MaxValue fit only in this layout.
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
            /// <para>Approximate number of cycles spent by warp, when it was stalled due to the reason as mentioned in stallReason</para>
            /// </summary>
            [FieldOffset(20)]
            internal uint latencySamples;

            /// <summary>
            /// <para>Represents the number of times this PC was sampled</para>
            /// </summary>
            [FieldOffset(24)]
            internal uint samples;

            /// <summary>
            /// <para>Stall reason for the instruction PC</para>
            /// </summary>
            [FieldOffset(28)]
            internal global::CUPTI.CUptiActivityPCSamplingStallReason stallReason;

            /// <summary>
            /// <para>Represents the PC offset</para>
            /// </summary>
            [FieldOffset(32)]
            internal ulong pcOffset;

            /// <summary>
            /// Binds the native copy constructor by its C++ export name, with the destination first
            /// and the source second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPCSampling3@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only where this wrapper allocates, so a borrowed record is never released here.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Maps native addresses to owning wrappers. The borrowing constructor does not register.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling3> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling3>();

        /// <summary>
        /// Wraps an existing record with no copy. That record must stay valid while the wrapper is
        /// in use.
        /// </summary>
        internal static CUptiActivityPCSampling3 __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling3((CUptiActivityPCSampling3.__Internal*) native, skipVTables);
        }

        /// <summary>
        /// Copies the struct into new unmanaged memory that the returned wrapper owns.
        /// </summary>
        internal static CUptiActivityPCSampling3 __CreateInstance(CUptiActivityPCSampling3.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling3(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityPCSampling3.__Internal native)
        {
            // Allocates the 40 bytes of the struct size. The assignment below fills all of them.
            var ret = Marshal.AllocHGlobal(40);
            *(CUptiActivityPCSampling3.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityPCSampling3(CUptiActivityPCSampling3.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            // Runs after the chained constructor has set __Instance, so the map key is the new
            // block.
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling3(void* native, bool skipVTables = false)
        {
            // A null pointer leaves the wrapper empty, and Dispose then returns immediately.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityPCSampling3()
        {
            // The allocated bytes are uninitialized until they are written.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling3(global::CUPTI.CUptiActivityPCSampling3 _0)
        {
            // Copies all 40 bytes from the source. The source's pointer must still be non-zero.
            __Instance = Marshal.AllocHGlobal(40);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPCSampling3.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPCSampling3.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// Owned memory is released only here, since the type declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityPCSampling3 __dummy;
            // The map entry goes first, because after FreeHGlobal the same address may be handed
            // to another registering wrapper.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Repeated Dispose calls stop at the zero check.
            __Instance = IntPtr.Zero;
        }
    }
}
