namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// <para>Activity record for source level instruction execution.</para>
    /// </summary>
    /// <remarks>
    /// <para>This activity record provides instruction execution</para>
    /// <para>at source correlation level for functions compiled with</para>
    /// <para>lineinfo. For instructions where the corresponding source is not</para>
    /// <para>available due to the function not being compiled with lineinfo,</para>
    /// <para><see cref="CUPTI.CUptiActivityInstructionExecution.__Internal.sourceLocatorId"/> would be</para>
    /// <para>CUPTI_SOURCE_LOCATOR_ID_UNKNOWN.</para>
    /// <para>Used in: <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION"/></para>
    /// <para>kind is <see cref="CUPTI.CUptiActivityKind.CUPTI_ACTIVITY_KIND_INSTRUCTION_EXECUTION"/></para>
    /// </remarks>
    public unsafe class CUptiActivityInstructionExecution : IDisposable
    {
        /// <summary>
        /// Offsets and the 48-byte size must match the native record exactly, because wrappers read
        /// and copy it in place. The ulong counters at 24 and 32 sit on 8-byte boundaries. For
        /// example, an executed count of 1000 at a latency of 4 cycles gives an estimate of 4000
        /// cycles.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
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
            /// <para>The cubin-defined id that refers to the source locator/</para>
            /// <para>Valid if flags is CUpti_ActivityFlag.CUPTI_ACTIVITY_FLAG_SOURCE_LOCATOR_VALID.</para>
            /// </summary>
            [FieldOffset(8)]
            internal uint sourceLocatorId;

            /// <summary>
            /// <para>The ID to correlate with CUPTI Driver and Runtime API.</para>
            /// <para>Valid if flags is CUpti_ActivityFlag.CUPTI_ACTIVITY_FLAG_INSTRUMENTED.</para>
            /// </summary>
            [FieldOffset(12)]
            internal uint correlationId;

            /// <summary>
            /// <para>The function's unique symbol index in the module.</para>
            /// </summary>
            [FieldOffset(16)]
            internal uint functionId;

            /// <summary>
            /// <para>The pc offset for the instruction.</para>
            /// </summary>
            [FieldOffset(20)]
            internal uint pcOffset;

            /// <summary>
            /// <para>The count of threads that executed the instruction.</para>
            /// </summary>
            [FieldOffset(24)]
            internal ulong threadsExecuted;

            /// <summary>
            /// <para>The count of threads that executed the instruction</para>
            /// <para>with a predicate value of true.</para>
            /// </summary>
            [FieldOffset(32)]
            internal ulong notPredOffThreadsExecuted;

            /// <summary>
            /// <para>Represents the total number of times an instruction was executed by all</para>
            /// <para>threads. Note: This counter can be used to calculate an estimate</para>
            /// <para>of the total amount of time spent globally by each SASS instruction</para>
            /// <para>within a kernel. This requires multiplying the executed count with</para>
            /// <para>the respective instruction latency on a target device.</para>
            /// </summary>
            [FieldOffset(40)]
            internal uint executed;

            /// <summary>
            /// Fields end at byte 44. The pad fills bytes 44 to 47 so the record spans 48, a
            /// multiple of the 8-byte ulong alignment.
            /// </summary>
            [FieldOffset(44)]
            internal uint pad;

            /// <summary>
            /// The entry point is the C++ export name of the native copy constructor. The first
            /// pointer is the destination and the second is the source.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("CUPTI", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                EntryPoint="??0CUpti_ActivityInstructionExecution@@QEAA@AEBU0@@Z")]
            internal static extern global::System.IntPtr cctor(global::System.IntPtr __instance, global::System.IntPtr _0);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// True only when this wrapper allocated the block. Dispose frees memory only then, so a
        /// borrowed record stays with its owner.
        /// </summary>
        protected bool __ownsNativeInstance;

        /// <summary>
        /// Keyed by native address, and only owning wrappers register. The static map keeps a
        /// registered wrapper reachable until Dispose removes it.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityInstructionExecution> NativeToManagedMap = new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, CUptiActivityInstructionExecution>();

        /// <summary>
        /// Wraps memory held elsewhere without copying or registering it. That memory must outlive
        /// the wrapper.
        /// </summary>
        internal static CUptiActivityInstructionExecution __CreateInstance(global::System.IntPtr native, bool skipVTables = false)
        {
            return new CUptiActivityInstructionExecution((CUptiActivityInstructionExecution.__Internal*) native, skipVTables);
        }

        internal static CUptiActivityInstructionExecution __CreateInstance(CUptiActivityInstructionExecution.__Internal native, bool skipVTables = false)
        {
            return new CUptiActivityInstructionExecution(native, skipVTables);
        }

        /// <summary>
        /// Allocates exactly the 48-byte struct size. AllocHGlobal throws OutOfMemoryException
        /// rather than returning zero.
        /// </summary>
        private static void* __CopyValue(CUptiActivityInstructionExecution.__Internal native)
        {
            var ret = Marshal.AllocHGlobal(48);
            *(CUptiActivityInstructionExecution.__Internal*) ret = native;
            return ret.ToPointer();
        }

        /// <summary>
        /// The chained constructor sets __Instance first, so ownership and registration apply to
        /// the new copy.
        /// </summary>
        private CUptiActivityInstructionExecution(CUptiActivityInstructionExecution.__Internal native, bool skipVTables = false)
            : this(__CopyValue(native), skipVTables)
        {
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityInstructionExecution(void* native, bool skipVTables = false)
        {
            // A null pointer leaves __Instance at zero, which makes Dispose a no-op.
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivityInstructionExecution()
        {
            // AllocHGlobal does not zero memory, so the fields hold arbitrary bytes until they are
            // written.
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
        }

        public CUptiActivityInstructionExecution(global::CUPTI.CUptiActivityInstructionExecution _0)
        {
            // Makes a bitwise copy into a new owned block. The source must not be disposed,
            // because its pointer is then zero.
            __Instance = Marshal.AllocHGlobal(48);
            __ownsNativeInstance = true;
            NativeToManagedMap[__Instance] = this;
            *((global::CUPTI.CUptiActivityInstructionExecution.__Internal*) __Instance) = *((global::CUPTI.CUptiActivityInstructionExecution.__Internal*) _0.__Instance);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        public virtual void Dispose(bool disposing)
        {
            if(__Instance == IntPtr.Zero)
                return;

            global::CUPTI.CUptiActivityInstructionExecution __dummy;
            // The entry is removed before the free. Once freed, the address can go to a new
            // allocation that registers under the same key.
            NativeToManagedMap.TryRemove(__Instance, out __dummy);
            if (__ownsNativeInstance)
                Marshal.FreeHGlobal(__Instance);
            __Instance = IntPtr.Zero;
        }

        public uint SourceLocatorId
        {
            get
            {
                return ((__Internal*) __Instance)->sourceLocatorId;
            }

            set
            {
                ((__Internal*) __Instance)->sourceLocatorId = value;
            }
        }

        public uint Executed
        {
            get
            {
                return ((__Internal*) __Instance)->executed;
            }

            set
            {
                ((__Internal*) __Instance)->executed = value;
            }
        }

        public ulong ThreadsExecuted
        {
            get
            {
                return ((__Internal*) __Instance)->threadsExecuted;
            }

            set
            {
                ((__Internal*) __Instance)->threadsExecuted = value;
            }
        }

        public ulong NotPredOffThreadsExecuted
        {
            get
            {
                return ((__Internal*) __Instance)->notPredOffThreadsExecuted;
            }

            set
            {
                ((__Internal*) __Instance)->notPredOffThreadsExecuted = value;
            }
        }

        public uint FunctionId
        {
            get
            {
                return ((__Internal*) __Instance)->functionId;
            }

            set
            {
                ((__Internal*) __Instance)->functionId = value;
            }
        }

        public uint PcOffset
        {
            get
            {
                return ((__Internal*) __Instance)->pcOffset;
            }

            set
            {
                ((__Internal*) __Instance)->pcOffset = value;
            }
        }
    }
}
