namespace CUPTI
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using global::System.Security;

    /// <summary>
    /// The common head of every activity record (CUpti_Activity: its kind), and the activity API
    /// of cupti_activity.h that fills and walks the activity buffers. Each function returns the
    /// native CUptiResult unchanged.
    /// </summary>
    public unsafe class CUptiActivity
    {
        [StructLayout(LayoutKind.Explicit, Size = 4)]
        public struct __Internal
        {
            [FieldOffset(0)]
            internal CUptiActivityKind kind;

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityEnable")]
            internal static extern CUptiResult CuptiActivityEnable(CUptiActivityKind kind);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityDisable")]
            internal static extern CUptiResult CuptiActivityDisable(CUptiActivityKind kind);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityFlushAll")]
            internal static extern CUptiResult CuptiActivityFlushAll(uint flag);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityGetNextRecord")]
            internal static extern CUptiResult CuptiActivityGetNextRecord(byte* buffer, ulong validBufferSizeBytes, IntPtr* record);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityGetNumDroppedRecords")]
            internal static extern CUptiResult CuptiActivityGetNumDroppedRecords(IntPtr context, uint streamId, ulong* dropped);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiActivityRegisterCallbacks")]
            internal static extern CUptiResult CuptiActivityRegisterCallbacks(IntPtr funcBufferRequested, IntPtr funcBufferCompleted);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiGetTimestamp")]
            internal static extern CUptiResult CuptiGetTimestamp(ulong* timestamp);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiGetContextId")]
            internal static extern CUptiResult CuptiGetContextId(IntPtr context, uint* contextId);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = CallingConvention.Cdecl, EntryPoint = "cuptiGetVersion")]
            internal static extern CUptiResult CuptiGetVersion(uint* version);
        }

        public IntPtr __Instance { get; protected set; }

        /// <summary>
        /// Wraps a record inside an activity buffer; the buffer keeps ownership.
        /// </summary>
        public CUptiActivity(void* native, bool skipVTables = false)
        {
            if (native == null)
                return;
            __Instance = new IntPtr(native);
        }

        /// <summary>
        /// The kind of the record, which tells the record type to read it with.
        /// </summary>
        public CUptiActivityKind Kind
        {
            get
            {
                return ((__Internal*) __Instance)->kind;
            }
        }

        public static CUptiResult CuptiActivityEnable(CUptiActivityKind kind)
        {
            return __Internal.CuptiActivityEnable(kind);
        }

        public static CUptiResult CuptiActivityDisable(CUptiActivityKind kind)
        {
            return __Internal.CuptiActivityDisable(kind);
        }

        /// <summary>
        /// Hands every buffer that holds records to the completion callback (flag 1 forces
        /// incomplete buffers out too).
        /// </summary>
        public static CUptiResult CuptiActivityFlushAll(uint flag)
        {
            return __Internal.CuptiActivityFlushAll(flag);
        }

        /// <summary>
        /// Steps to the record after <paramref name="record"/> (the first one when it is null).
        /// CUPTI_ERROR_MAX_LIMIT_REACHED tells that the buffer holds no further record.
        /// </summary>
        public static CUptiResult CuptiActivityGetNextRecord(byte* buffer, ulong validBufferSizeBytes, ref CUptiActivity record)
        {
            IntPtr current = ReferenceEquals(record, null) ? IntPtr.Zero : record.__Instance;
            CUptiResult result = __Internal.CuptiActivityGetNextRecord(buffer, validBufferSizeBytes, &current);
            if (result == CUptiResult.CUPTI_SUCCESS)
                record = new CUptiActivity(current.ToPointer());
            return result;
        }

        public static CUptiResult CuptiActivityGetNumDroppedRecords(CUctx_st context, uint streamId, ref ulong dropped)
        {
            IntPtr ctx = ReferenceEquals(context, null) ? IntPtr.Zero : context.__Instance;
            fixed (ulong* droppedPtr = &dropped)
                return __Internal.CuptiActivityGetNumDroppedRecords(ctx, streamId, droppedPtr);
        }

        /// <summary>
        /// Native code keeps only function pointers: the caller must keep both delegates alive
        /// while activities are recorded.
        /// </summary>
        public static CUptiResult CuptiActivityRegisterCallbacks(CUptiBuffersCallbackRequestFunc funcBufferRequested, CUptiBuffersCallbackCompleteFunc funcBufferCompleted)
        {
            IntPtr requested = funcBufferRequested == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(funcBufferRequested);
            IntPtr completed = funcBufferCompleted == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(funcBufferCompleted);
            return __Internal.CuptiActivityRegisterCallbacks(requested, completed);
        }

        /// <summary>
        /// The CUPTI timestamp in ns, on the clock of the activity records.
        /// </summary>
        public static CUptiResult CuptiGetTimestamp(ref ulong timestamp)
        {
            fixed (ulong* ptr = &timestamp)
                return __Internal.CuptiGetTimestamp(ptr);
        }

        public static CUptiResult CuptiGetContextId(CUctx_st context, ref uint contextId)
        {
            IntPtr ctx = ReferenceEquals(context, null) ? IntPtr.Zero : context.__Instance;
            fixed (uint* ptr = &contextId)
                return __Internal.CuptiGetContextId(ctx, ptr);
        }

        /// <summary>
        /// The API version of the CUPTI library (CUPTI_API_VERSION of its headers).
        /// </summary>
        public static CUptiResult CuptiGetVersion(ref uint version)
        {
            fixed (uint* ptr = &version)
                return __Internal.CuptiGetVersion(ptr);
        }
    }
}
