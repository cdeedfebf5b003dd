namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for PC sampling, SASS instruction correlation.</para>
    /// </summary>
    /// <remarks>
    /// <para>This activity record provides PC sampling data at SASS instruction level with pc offset,</para>
    /// <para>functionId to directly co-relate with SASS instruction.</para>
    /// <para>This will also provide the stallReason (reason for not issuing warp instruction) along with</para>
    /// <para>the latency.</para>
    /// <para>Used in: CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING</para>
    /// <para>kind is CUpti_ActivityKind.CUPTI_ACTIVITY_KIND_PC_SAMPLING</para>
    /// </remarks>
    public unsafe class CUptiActivityPCSampling : IDisposable
    {
        /// <summary>
        /// Eight 4-byte fields fill the 32 bytes exactly, so no pad is needed. All three PC
        /// sampling layouts report the same activity kind, so kind alone does not tell which layout
        /// a record uses.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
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
            /// <para>Valid if flags is CUpti_ActivityFlag.CUPTI_ACTIVITY_FLAG_SOURCE_LOCATOR_VALID.</para>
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
            /// Binds the native copy constructor by its C++ export name, with the destination first
            /// and the source second.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityPCSampling@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Set only by the constructors that allocate. A borrowed record is never freed here.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Only owning wrappers are registered under their native address. The borrowing
        /// constructor adds nothing to this map.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityPCSampling>();

        /// <summary>
        /// Borrows the native record in place, with no copy and no ownership. The record must stay
        /// valid while the wrapper is used.
        /// </summary>
        internal static CUptiActivityPCSampling __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling((CUptiActivityPCSampling.__Internal*) native, skipVTables);
        }

        /// <summary>
        /// Copies the record by value into a 32-byte block owned by the new wrapper.
        /// </summary>
        internal static CUptiActivityPCSampling __CreateInstance(CUptiActivityPCSampling.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityPCSampling(native, skipVTables);
        }

        private static void* __CopyValue(CUptiActivityPCSampling.__Internal native)
        {
            // The size matches the struct's 32 bytes, so the assignment below writes exactly the
            // allocated block.
            var ret = Marshal.AllocHGlobal(32);
            *(CUptiActivityPCSampling.__Internal*) ret = native;
            return ret.ToPointer();
        }

        private CUptiActivityPCSampling(CUptiActivityPCSampling.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero. The wrapper then reads nothing, and
            // Dispose returns at once.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityPCSampling()
        {
            // The block is uninitialized until its fields are written.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityPCSampling(global::CUPTI.CUptiActivityPCSampling _0)
        {
            // Copies all 32 bytes from the source's block. The source must still hold a live
            // pointer.
            __Instance = Marshal.AllocHGlobal(32);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityPCSampling.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityPCSampling.__Internal*) _0.__Instance);
        }

        /// <summary>
        /// No finalizer is declared, so owned memory is released only through this call.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityPCSampling __dummy;
            // Unregistering before freeing keeps a reused address from losing a newer wrapper's
            // entry.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            // Zeroing the pointer makes any further Dispose call return early.
            __Instance = IntPtr.Zero;
        }
    }
}
