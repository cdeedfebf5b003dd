namespace CUPTI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Static wrappers over the CUPTI profiler entry points. Each one hands the native block of its
    /// parameter object to the library and returns the CUptiResult unchanged. Nothing is thrown on
    /// a failure code, so callers must check the result themselves. The parameter object keeps
    /// ownership of its block and must stay undisposed for the whole call.
    /// </summary>
    public unsafe class cupti_profiler_target
    {
        /// <summary>
        /// <para>&#64;brief Initializes the Profiling API in the injection path</para>
        /// <para>The Profiling API can be used from injection code (see cuptiProfilerCallback_t). In that case, the user can't explicitly call cuptiProfilerInitialize. Therefore, to inform CUPTI about configuration/version info, through the common API <c>#CUpti_Profiler_Initialize_Params</c> structure, the user needs to call this function at the apropriate callback. See the code sample in the file description for more details.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerInitialize.</param>
        public static CUptiResult CuptiProfilerInitialize(CUptiProfilerInitializeParams pParams)
        {
            // A null parameter object is passed as a zero pointer rather than raising an exception
            // here, so what a null argument yields is decided by the native library.
            var __ret = __Internal.CuptiProfilerInitialize(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief Deinitializes the Profiler API in the injection path.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerDeInitialize.</param>
        public static CUptiResult CuptiProfilerDeInitialize(CUptiProfilerDeInitializeParams pParams)
        {
            var __ret = __Internal.CuptiProfilerDeInitialize(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief Returns size in bytes required for CounterDataImage, based on various sizes configured via counterDataImageOptions.</para>
        /// <para>This API is used for getting size of counter data image which is used for profiling various metric.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerCounterDataImageCalculateSize.</param>
        public static CUptiResult CuptiProfilerCounterDataImageCalculateSize(CUptiProfilerCounterDataImageCalculateSizeParams pParams)
        {
            // Only the address of the block crosses the boundary, so any value the library fills
            // in lands in that same block. Read it from pParams after the call and before
            // disposing it.
            var __ret = __Internal.CuptiProfilerCounterDataImageCalculateSize(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to initialize CounterData Image file based on 'pCounterDataImageOptions'.</para>
        /// <para>This API will add sizes std::strlen(pCounterDataImageOptions->pCounterDataPrefix) and maxSamples * sizeof(uint64_t) to counterDataImageSize and initializes counterDataImage with CounterDataPrefix and maxSamples respectively.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerCounterDataImageInitialize.</param>
        public static CUptiResult CuptiProfilerCounterDataImageInitialize(CUptiProfilerCounterDataImageInitializeParams pParams)
        {
            // Buffers the parameter block points to are passed by address only; this wrapper
            // neither copies nor frees them.
            var __ret = __Internal.CuptiProfilerCounterDataImageInitialize(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief Calculate size of counterDataScratchBuffer which is used to scratch buffer for temporary storage.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerCounterDataImageCalculateScratchBufferSize.</param>
        public static CUptiResult CuptiProfilerCounterDataImageCalculateScratchBufferSize(CUptiProfilerCounterDataImageCalculateScratchBufferSizeParams pParams)
        {
            // The return value carries only the status, so the computed scratch size can only come
            // back through the parameter block, as with the image size.
            var __ret = __Internal.CuptiProfilerCounterDataImageCalculateScratchBufferSize(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to initialize scratch buffer image.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerCounterDataImageInitializeScratchBuffer.</param>
        public static CUptiResult CuptiProfilerCounterDataImageInitializeScratchBuffer(CUptiProfilerCounterDataImageInitializeScratchBufferParams pParams)
        {
            var __ret = __Internal.CuptiProfilerCounterDataImageInitializeScratchBuffer(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to start profiling session</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerBeginSession.</param>
        public static CUptiResult CuptiProfilerBeginSession(CUptiProfilerBeginSessionParams pParams)
        {
            // Begins the session that CuptiProfilerEndSession closes; the config, pass, profiling
            // and range calls below are made between the two.
            var __ret = __Internal.CuptiProfilerBeginSession(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to end profiling session</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerEndSession.</param>
        public static CUptiResult CuptiProfilerEndSession(CUptiProfilerEndSessionParams pParams)
        {
            var __ret = __Internal.CuptiProfilerEndSession(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to set config required by the profiler.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerSetConfig.</param>
        public static CUptiResult CuptiProfilerSetConfig(CUptiProfilerSetConfigParams pParams)
        {
            // SetConfig and UnsetConfig bracket the passes that use that config.
            var __ret = __Internal.CuptiProfilerSetConfig(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to unset config required by the profiler. Typically used to unset the config previously set</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerUnsetConfig.</param>
        public static CUptiResult CuptiProfilerUnsetConfig(CUptiProfilerUnsetConfigParams pParams)
        {
            var __ret = __Internal.CuptiProfilerUnsetConfig(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to start the pass</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerBeginPass.</param>
        public static CUptiResult CuptiProfilerBeginPass(CUptiProfilerBeginPassParams pParams)
        {
            // Each BeginPass is matched by one EndPass; CuptiProfilerIsPassCollected then tells
            // whether the pass was collected.
            var __ret = __Internal.CuptiProfilerBeginPass(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to end the pass</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerEndPass.</param>
        public static CUptiResult CuptiProfilerEndPass(CUptiProfilerEndPassParams pParams)
        {
            var __ret = __Internal.CuptiProfilerEndPass(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to enable profiling.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerEnableProfiling.</param>
        public static CUptiResult CuptiProfilerEnableProfiling(CUptiProfilerEnableProfilingParams pParams)
        {
            // EnableProfiling and DisableProfiling bracket the work to be measured inside a pass.
            var __ret = __Internal.CuptiProfilerEnableProfiling(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to disable profiling</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerDisableProfiling.</param>
        public static CUptiResult CuptiProfilerDisableProfiling(CUptiProfilerDisableProfilingParams pParams)
        {
            var __ret = __Internal.CuptiProfilerDisableProfiling(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to query if the given pass is collected or not</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerIsPassCollected.</param>
        public static CUptiResult CuptiProfilerIsPassCollected(CUptiProfilerIsPassCollectedParams pParams)
        {
            var __ret = __Internal.CuptiProfilerIsPassCollected(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to flush the GPU counter data.</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerFlushCounterData.</param>
        public static CUptiResult CuptiProfilerFlushCounterData(CUptiProfilerFlushCounterDataParams pParams)
        {
            var __ret = __Internal.CuptiProfilerFlushCounterData(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to push user defined named ranges</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerPushRange.</param>
        public static CUptiResult CuptiProfilerPushRange(CUptiProfilerPushRangeParams pParams)
        {
            // Ranges nest like a stack: every push needs a later pop, and a pop closes the most
            // recently pushed range.
            var __ret = __Internal.CuptiProfilerPushRange(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// <para>&#64;brief API to pop user defined named ranges</para>
        /// </summary>
        /// <param name="pParams">Parameter structure for cuptiProfilerPopRange.</param>
        public static CUptiResult CuptiProfilerPopRange(CUptiProfilerPopRangeParams pParams)
        {
            var __ret = __Internal.CuptiProfilerPopRange(pParams == null ? new IntPtr(0) : pParams.__Instance);
            return __ret;
        }

        /// <summary>
        /// Raw P/Invoke entry points. Each takes only a pointer to the parameter block and uses the
        /// Cdecl convention. The library name is resolved by the platform loader at the first call
        /// of each entry point, not when the class loads.
        /// </summary>
        public unsafe struct __Internal
        {
            /// <summary>
            /// SuppressUnmanagedCodeSecurity skips the unmanaged-code permission stack walk on
            /// every call, which removes a per-call cost on .NET Framework; callers of these
            /// methods are not checked for that permission.
            /// </summary>
            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerInitialize")]
            internal static extern CUptiResult CuptiProfilerInitialize(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerDeInitialize")]
            internal static extern CUptiResult CuptiProfilerDeInitialize(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerCounterDataImageCalculateSize")]
            internal static extern CUptiResult CuptiProfilerCounterDataImageCalculateSize(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerCounterDataImageInitialize")]
            internal static extern CUptiResult CuptiProfilerCounterDataImageInitialize(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerCounterDataImageCalculateScratchBufferSize")]
            internal static extern CUptiResult CuptiProfilerCounterDataImageCalculateScratchBufferSize(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerCounterDataImageInitializeScratchBuffer")]
            internal static extern CUptiResult CuptiProfilerCounterDataImageInitializeScratchBuffer(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerBeginSession")]
            internal static extern CUptiResult CuptiProfilerBeginSession(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerEndSession")]
            internal static extern CUptiResult CuptiProfilerEndSession(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerSetConfig")]
            internal static extern CUptiResult CuptiProfilerSetConfig(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerUnsetConfig")]
            internal static extern CUptiResult CuptiProfilerUnsetConfig(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerBeginPass")]
            internal static extern CUptiResult CuptiProfilerBeginPass(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerEndPass")]
            internal static extern CUptiResult CuptiProfilerEndPass(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerEnableProfiling")]
            internal static extern CUptiResult CuptiProfilerEnableProfiling(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerDisableProfiling")]
            internal static extern CUptiResult CuptiProfilerDisableProfiling(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerIsPassCollected")]
            internal static extern CUptiResult CuptiProfilerIsPassCollected(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerFlushCounterData")]
            internal static extern CUptiResult CuptiProfilerFlushCounterData(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerPushRange")]
            internal static extern CUptiResult CuptiProfilerPushRange(IntPtr pParams);

            [SuppressUnmanagedCodeSecurity]
            [DllImport("cupti", CallingConvention = global::System.Runtime.InteropServices.CallingConvention.Cdecl,
                        EntryPoint="cuptiProfilerPopRange")]
            internal static extern CUptiResult CuptiProfilerPopRange(IntPtr pParams);
        }
    }
}
