namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Activity record of kind CUPTI_ACTIVITY_KIND_MEMSET: a memory set. The profilers skip these
    /// records, so no field is read.
    /// </summary>
    public unsafe class CUptiActivityMemset
    {
        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside a CUPTI activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivityMemset(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }
    }
}
