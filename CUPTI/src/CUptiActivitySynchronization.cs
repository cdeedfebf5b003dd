namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Activity record of kind CUPTI_ACTIVITY_KIND_SYNCHRONIZATION (CUpti_ActivitySynchronization):
    /// a context, stream or event synchronization and how long the host waited.
    /// </summary>
    public unsafe class CUptiActivitySynchronization
    {
        /// <summary>
        /// Image of the native CUpti_ActivitySynchronization (40 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal CUptiActivitySynchronizationType type;

            [FieldOffset(8)]
            internal ulong start;

            [FieldOffset(16)]
            internal ulong end;

            [FieldOffset(24)]
            internal uint correlationId;

            [FieldOffset(28)]
            internal uint contextId;

            [FieldOffset(32)]
            internal uint streamId;

            [FieldOffset(36)]
            internal uint cudaEventId;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivitySynchronization(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public CUptiActivitySynchronizationType Type
        {
            get
            {
                return ((__Internal*) __Instance)->type;
            }
        }

        public ulong Start
        {
            get
            {
                return ((__Internal*) __Instance)->start;
            }
        }

        public ulong End
        {
            get
            {
                return ((__Internal*) __Instance)->end;
            }
        }

        public uint CorrelationId
        {
            get
            {
                return ((__Internal*) __Instance)->correlationId;
            }
        }

        public uint ContextId
        {
            get
            {
                return ((__Internal*) __Instance)->contextId;
            }
        }

        public uint StreamId
        {
            get
            {
                return ((__Internal*) __Instance)->streamId;
            }
        }

        public uint CudaEventId
        {
            get
            {
                return ((__Internal*) __Instance)->cudaEventId;
            }
        }
    }
}
