namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Activity record of kind CUPTI_ACTIVITY_KIND_FUNCTION (CUpti_ActivityFunction): a global
    /// function of a module, named by its id.
    /// </summary>
    public unsafe class CUptiActivityFunction
    {
        /// <summary>
        /// Image of the native CUpti_ActivityFunction (32 bytes).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [FieldOffset(4)]
            internal uint id;

            [FieldOffset(8)]
            internal uint contextId;

            [FieldOffset(12)]
            internal uint moduleId;

            [FieldOffset(16)]
            internal uint functionIndex;

            [FieldOffset(20)]
            internal uint pad;

            [FieldOffset(24)]
            internal IntPtr name;
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivityFunction(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        public uint Id
        {
            get
            {
                return ((__Internal*) __Instance)->id;
            }
        }

        public string Name
        {
            get
            {
                return Marshal.PtrToStringAnsi(((__Internal*) __Instance)->name);
            }
        }
    }
}
