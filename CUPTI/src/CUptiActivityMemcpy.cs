namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Activity record of kind CUPTI_ACTIVITY_KIND_MEMCPY (CUpti_ActivityMemcpy): one memory copy
    /// with its direction (CUptiActivityMemcpyKind), size and device timestamps in ns.
    /// </summary>
    public unsafe class CUptiActivityMemcpy
    {
        /// <summary>
        /// Image of the native CUpti_ActivityMemcpy (64 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal byte copyKind;

            [FieldOffset(5)]
            internal byte srcKind;

            [FieldOffset(6)]
            internal byte dstKind;

            [FieldOffset(7)]
            internal byte flags;

            [FieldOffset(8)]
            internal ulong bytes;

            [FieldOffset(16)]
            internal ulong start;

            [FieldOffset(24)]
            internal ulong end;

            [FieldOffset(32)]
            internal uint deviceId;

            [FieldOffset(36)]
            internal uint contextId;

            [FieldOffset(40)]
            internal uint streamId;

            [FieldOffset(44)]
            internal uint correlationId;

            [FieldOffset(48)]
            internal uint runtimeCorrelationId;

            [FieldOffset(52)]
            internal uint pad;

            [FieldOffset(56)]
            internal IntPtr reserved0;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivityMemcpy(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public byte CopyKind
        {
            get
            {
                return ((__Internal*) __Instance)->copyKind;
            }
        }

        public CUptiActivityFlag Flags
        {
            get
            {
                return (CUptiActivityFlag) ((__Internal*) __Instance)->flags;
            }
        }

        public ulong Bytes
        {
            get
            {
                return ((__Internal*) __Instance)->bytes;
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

        public uint DeviceId
        {
            get
            {
                return ((__Internal*) __Instance)->deviceId;
            }
        }

        public uint StreamId
        {
            get
            {
                return ((__Internal*) __Instance)->streamId;
            }
        }

        public uint CorrelationId
        {
            get
            {
                return ((__Internal*) __Instance)->correlationId;
            }
        }
    }
}
