namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Activity record of kind CUPTI_ACTIVITY_KIND_CUDA_EVENT (CUpti_ActivityCudaEvent): the
    /// context and stream a CUDA event was recorded on.
    /// </summary>
    public unsafe class CUptiActivityCudaEvent
    {
        /// <summary>
        /// Image of the native CUpti_ActivityCudaEvent (24 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint correlationId;

            [FieldOffset(8)]
            internal uint contextId;

            [FieldOffset(12)]
            internal uint streamId;

            [FieldOffset(16)]
            internal uint eventId;

            [FieldOffset(20)]
            internal uint pad;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivityCudaEvent(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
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

        public uint EventId
        {
            get
            {
                return ((__Internal*) __Instance)->eventId;
            }
        }
    }
}
